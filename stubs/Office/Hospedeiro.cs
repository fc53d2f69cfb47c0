/*
 * Stand-in for the Office program that loads the add-in: it does Office's part and no more. It
 * creates the stand-in application for the program named on the command line with the given files
 * open (for Outlook, directories are mail folders and files are selected messages), shows a main
 * window and brings it to the front, creates the real Connect and calls OnConnection,
 * OnStartupComplete and GetCustomUI for the window whose ribbon holds the button, then the named
 * ribbon callback with a control whose Context is that window (or a public method of Connect with
 * the given arguments), and at the end OnBeginShutdown and OnDisconnection.
 *
 *   OfficeHost <word|excel|powerpoint|outlook> [arquivo...] <Metodo> [argumento...] [--esperar segundos]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TalbeRa.OfficeAddin;

namespace TalbeRa.OfficeHost
{
    /// <summary>O objeto COMAddIn que o Office passa em OnConnection.</summary>
    public sealed class SuplementoDoOffice
    {
        public object Object { get; set; }
    }

    /// <summary>O IRibbonControl de um botão.</summary>
    public sealed class Controle
    {
        internal Controle(string id, object contexto) { Id = id; Context = contexto; }

        public string Id { get; }
        public object Context { get; }
    }

    public sealed class Hospedeiro : IDisposable
    {
        static readonly string[] JanelasDoOutlook = { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Mail.Read", "Microsoft.Outlook.Mail.Compose" };

        public object Aplicativo { get; }
        public Connect Suplemento { get; } = new Connect();
        public Form Janela { get; }
        readonly string programa;
        readonly List<Pasta> pastas = new List<Pasta>();
        readonly List<object> mensagens = new List<object>();

        public Hospedeiro(string programa, IEnumerable<string> arquivos)
        {
            this.programa = programa.ToLowerInvariant();
            switch (this.programa)
            {
                case "word": var w = new Word(); foreach (var a in arquivos) w.Documents.Open(a); Aplicativo = w; break;
                case "excel": var x = new Excel(); foreach (var a in arquivos) x.Workbooks.Open(a); Aplicativo = x; break;
                case "powerpoint": var p = new PowerPoint(); foreach (var a in arquivos) p.Presentations.Open(a); Aplicativo = p; break;
                case "outlook":
                    var o = new Outlook();
                    foreach (var a in arquivos)
                        if (Directory.Exists(a)) pastas.Add(new Pasta(a, null));
                        else mensagens.Add(o.Session.GetItemFromID(Path.GetFullPath(a)));
                    o.Session.Pastas.AddRange(pastas);
                    Aplicativo = o;
                    break;
                default: throw new ArgumentException("Programa desconhecido: " + programa + " (word, excel, powerpoint ou outlook).");
            }
            Janela = new Form { Text = Aplicativo.GetType().Name + " (substituto)", Width = 640, Height = 400 };
            Janela.Show();
            SetForegroundWindow(Janela.Handle);
            Array custom = new object[0];
            Suplemento.OnConnection(Aplicativo, 0, new SuplementoDoOffice(), ref custom);
            Suplemento.OnStartupComplete(ref custom);
        }

        /// <summary>Chama o botão do ribbon ou o método público de Connect com esse nome.</summary>
        public object Executar(string metodo, params string[] argumentos)
        {
            MethodInfo m = typeof(Connect).GetMethod(metodo);
            if (m == null)
            {
                PropertyInfo p = typeof(Connect).GetProperty(metodo) ?? throw new ArgumentException("Connect não tem " + metodo + ".");
                return p.GetValue(Suplemento);
            }
            ParameterInfo[] ps = m.GetParameters();
            bool botao = ps.Length == 1 && ps[0].Name == "control";
            object[] valores = botao ? new object[] { Controle(metodo) }
                : ps.Select((p, i) => Valor(p.ParameterType, argumentos[i])).ToArray();
            object resultado = m.Invoke(Suplemento, valores);
            if (botao && ((Controle)valores[0]).Context is Inspetor inspetor) resultado = inspetor.CurrentItem;
            return resultado;
        }

        /// <summary>O controle do botão, com o contexto da janela cujo ribbon tem esse botão.</summary>
        Controle Controle(string metodo)
        {
            var janelas = programa == "outlook" ? JanelasDoOutlook : new[] { "Microsoft." + Aplicativo.GetType().Name + "." + Documento() };
            for (int i = 0; i < janelas.Length; i++)
            {
                string xml = Suplemento.GetCustomUI(janelas[i]) ?? "";
                if (xml.IndexOf("onAction=\"" + metodo + "\"", StringComparison.Ordinal) < 0) continue;
                if (programa != "outlook") return new Controle(metodo, Janela);
                if (i == 0) return new Controle(metodo, new Explorador(pastas.FirstOrDefault() ?? (mensagens.FirstOrDefault() as Mensagem)?.Parent, mensagens));
                return new Controle(metodo, new Inspetor(i == 1 ? mensagens.FirstOrDefault() as Mensagem : ((Outlook)Aplicativo).CreateItem(0)));
            }
            throw new ArgumentException("Nenhum ribbon do " + Aplicativo.GetType().Name + " tem o botão " + metodo + ".");
        }

        string Documento() => programa == "word" ? "Document" : programa == "excel" ? "Workbook" : "Presentation";

        /// <summary>Texto, número ou sim/não; no Outlook, um objeto é a mensagem gravada nesse arquivo.</summary>
        object Valor(Type tipo, string texto)
        {
            if (tipo == typeof(object)) return ((Outlook)Aplicativo).Session.OpenSharedItem(texto);
            return Convert.ChangeType(texto, tipo, CultureInfo.InvariantCulture);
        }

        /// <summary>Processa as mensagens da janela por algum tempo (o relógio do arquivamento, por exemplo).</summary>
        public static void Esperar(double segundos)
        {
            DateTime fim = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < fim)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Array custom = new object[0];
            Suplemento.OnBeginShutdown(ref custom);
            Suplemento.OnDisconnection(1, ref custom);
            Janela.Dispose();
        }

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr janela);

        [STAThread]
        static int Main(string[] args)
        {
            var lista = args.ToList();
            double esperar = 0;
            int e = lista.IndexOf("--esperar");
            if (e >= 0) { esperar = double.Parse(lista[e + 1], CultureInfo.InvariantCulture); lista.RemoveRange(e, 2); }
            int m = lista.FindIndex(1, a => typeof(Connect).GetMember(a).Length > 0);
            if (lista.Count < 2 || m < 0)
            {
                Console.Error.WriteLine("Uso: OfficeHost <word|excel|powerpoint|outlook> [arquivo...] <Metodo> [argumento...] [--esperar segundos]");
                return 2;
            }
            Application.EnableVisualStyles();
            using (var h = new Hospedeiro(lista[0], lista.GetRange(1, m - 1)))
            {
                try
                {
                    object r = h.Executar(lista[m], lista.Skip(m + 1).ToArray());
                    if (r != null) Console.WriteLine(r);
                }
                catch (TargetInvocationException erro)
                {
                    Console.Error.WriteLine(erro.InnerException.Message);
                    return 1;
                }
                Esperar(esperar);
            }
            return 0;
        }
    }
}
