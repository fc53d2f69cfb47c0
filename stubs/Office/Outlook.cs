/*
 * Stand-in for Outlook, which this machine lacks: the application, session, folders, explorer,
 * inspector and mail items that the add-in reaches by late binding, with only the members it
 * calls. The mail store is the disk: a mail folder is a directory and a message is a file in this
 * stand-in's own text format (header lines, attachments in base64, a blank line, the HTML body),
 * which SaveAs also writes for .msg; the EntryID of a stored message or folder is its full path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TalbeRa.OfficeHost
{
    /// <summary>
    /// Imitates Outlook's object model over the disk. The session hands out folders and messages
    /// built from paths. A message loads its header lines into a dictionary and writes them back on
    /// SaveAs. Its attachments sit in an in-memory list that Add and Delete change. CreateItem
    /// ignores its type and always gives a mail item, whereas Outlook makes the item type asked
    /// for.
    /// </summary>
    [ProgId("Outlook.Application")]
    public sealed class Outlook
    {
        public string Name => "Outlook";
        public Sessao Session { get; } = new Sessao();

        /// <summary>Só o tipo 0 (mensagem) é pedido.</summary>
        public Mensagem CreateItem(int tipo) => new Mensagem(null, null);
    }

    public sealed class Sessao
    {
        internal const string Loja = "Substituto";
        /// <summary>As pastas de cima, que o seletor de pastas mostra.</summary>
        internal readonly List<Pasta> Pastas = new List<Pasta>();

        public Mensagem GetItemFromID(string EntryID) => Mensagem.Ler(EntryID, true);

        public Mensagem GetItemFromID(string EntryID, string StoreID) => Mensagem.Ler(EntryID, true);

        public Pasta GetFolderFromID(string EntryID, string StoreID)
        {
            if (StoreID != Loja || !Directory.Exists(EntryID)) throw new COMException("Pasta não encontrada: " + EntryID);
            return new Pasta(EntryID, null);
        }

        public Mensagem OpenSharedItem(string Path) => Mensagem.Ler(Path, false);

        /// <summary>O seletor de pastas: uma lista das pastas e subpastas; null se cancelado.</summary>
        public Pasta PickFolder()
        {
            var todas = new List<Pasta>();
            Action<Pasta> juntar = null;
            juntar = p => { todas.Add(p); foreach (var f in p.Filhas()) juntar(f); };
            Pastas.ForEach(juntar);
            using (var janela = new Form { Text = "Selecionar pasta", Width = 400, Height = 300 })
            {
                var lista = new ListBox { Dock = DockStyle.Fill, DataSource = todas, DisplayMember = "FolderPath" };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                janela.Controls.AddRange(new Control[] { lista, ok, cancelar });
                return janela.ShowDialog() == DialogResult.OK ? lista.SelectedItem as Pasta : null;
            }
        }
    }

    public sealed class Pasta
    {
        readonly string diretorio;
        readonly Pasta pai;

        internal Pasta(string diretorio, Pasta pai)
        {
            this.diretorio = System.IO.Path.GetFullPath(diretorio).TrimEnd('/', '\\');
            this.pai = pai;
        }

        public int Class => 2;
        public int DefaultItemType => 0;
        public string Name => System.IO.Path.GetFileName(diretorio);
        public string EntryID => diretorio;
        public string StoreID => Sessao.Loja;
        public string FolderPath => (pai == null ? "\\" : pai.FolderPath) + "\\" + Name;
        public Colecao Folders => new Colecao(Filhas().ToList<object>(), 0);
        public Itens Items => new Itens(Directory.GetFiles(diretorio, "*.msg").OrderBy(a => a, StringComparer.Ordinal)
            .Select(a => Mensagem.Ler(a, true)).ToList());

        internal IEnumerable<Pasta> Filhas() =>
            Directory.GetDirectories(diretorio).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Pasta(d, this));
    }

    /// <summary>Uma coleção com Count e Item(1..Count): subpastas (Class 0) ou uma seleção (Class 74).</summary>
    public sealed class Colecao
    {
        readonly List<object> itens;

        internal Colecao(List<object> itens, int classe) { this.itens = itens; Class = classe; }

        public int Class { get; }
        public int Count => itens.Count;
        public object Item(int Index) => itens[Index - 1];
    }

    public sealed class Itens
    {
        List<Mensagem> itens;
        int atual;

        internal Itens(List<Mensagem> itens) { this.itens = itens; }

        public int Count => itens.Count;

        /// <summary>Ordena pela propriedade entre colchetes, como "[ReceivedTime]".</summary>
        public void Sort(string Property, bool Descending)
        {
            var p = typeof(Mensagem).GetProperty(Property.Trim('[', ']'));
            itens = (Descending ? itens.OrderByDescending(m => p.GetValue(m)) : itens.OrderBy(m => p.GetValue(m))).ToList();
        }

        public Mensagem GetFirst() { atual = 0; return GetNext(); }

        public Mensagem GetNext() => atual < itens.Count ? itens[atual++] : null;
    }

    public sealed class Explorador
    {
        internal Explorador(Pasta pasta, List<object> selecao) { CurrentFolder = pasta; Selection = new Colecao(selecao, 74); }

        public int Class => 34;
        public Pasta CurrentFolder { get; }
        public Colecao Selection { get; }
    }

    public sealed class Inspetor
    {
        internal Inspetor(Mensagem item) { CurrentItem = item; }

        public int Class => 35;
        public Mensagem CurrentItem { get; }
    }

    public sealed class Mensagem
    {
        /// <summary>Quando uma data não existe, o Outlook dá 1º de janeiro de 4501.</summary>
        static readonly DateTime Nenhuma = new DateTime(4501, 1, 1);
        readonly Dictionary<string, string> cabecalho = new Dictionary<string, string>();
        readonly string arquivo;
        readonly Pasta pasta;

        internal Mensagem(string arquivo, Pasta pasta)
        {
            this.arquivo = arquivo;
            this.pasta = pasta;
            Attachments = new Anexos(this);
            CreationTime = DateTime.Now;
        }

        internal static Mensagem Ler(string arquivo, bool daLoja)
        {
            if (!File.Exists(arquivo)) throw new COMException("Item não encontrado: " + arquivo);
            string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(arquivo));
            // The Parent of a message read from the store is built with no parent folder, so its
            // FolderPath holds only its own directory name, whereas Outlook gives the full path
            // from the store down.
            var m = new Mensagem(daLoja ? System.IO.Path.GetFullPath(arquivo) : null, daLoja ? new Pasta(dir, null) : null);
            m.CreationTime = File.GetCreationTime(arquivo);
            string[] linhas = File.ReadAllText(arquivo, Encoding.UTF8).Replace("\r\n", "\n").Split('\n');
            int i = 0;
            for (; i < linhas.Length && linhas[i].Length > 0; i++)
            {
                int dois = linhas[i].IndexOf(": ", StringComparison.Ordinal);
                string nome = linhas[i].Substring(0, dois), valor = Regex.Unescape(linhas[i].Substring(dois + 2));
                if (nome != "Attachment") { m.cabecalho[nome] = valor; continue; }
                string[] a = valor.Split('|');
                m.Attachments.Lista.Add(new Anexo(m.Attachments, a[1], int.Parse(a[0]), Convert.FromBase64String(a[4])) { ContentId = a[2], Oculto = a[3] == "1" });
            }
            m.HTMLBody = string.Join("\n", linhas.Skip(i + 1));
            return m;
        }

        public int Class => int.Parse(Valor("Class") ?? "43");
        public string Subject { get => Valor("Subject") ?? ""; set => cabecalho["Subject"] = value; }
        public string SenderName => Valor("SenderName") ?? "";
        public string MessageClass => Valor("MessageClass") ?? "IPM.Note";
        public int BodyFormat => int.Parse(Valor("BodyFormat") ?? "2");
        /// <summary>
        /// This stub always returns 0 (unrestricted), whereas Outlook reports the item's actual
        /// rights-management permission.
        /// </summary>
        public int Permission => 0;
        public DateTime ReceivedTime => DataDe("ReceivedTime");
        public DateTime SentOn => DataDe("SentOn");
        public DateTime CreationTime { get; private set; }
        public string EntryID => arquivo ?? "";
        public Pasta Parent => pasta;
        public string HTMLBody { get; set; } = "";
        public Anexos Attachments { get; }
        internal bool Fechada;

        string Valor(string nome) => cabecalho.TryGetValue(nome, out string v) ? v : null;

        DateTime DataDe(string nome) => Valor(nome) == null ? Nenhuma : DateTime.Parse(Valor(nome), CultureInfo.InvariantCulture);

        /// <summary>0 texto, 3 e 9 .msg (o formato deste substituto), 4 .doc e 10 MHTML, estes dois em HTML.</summary>
        public void SaveAs(string Path, int Type)
        {
            string cabecalhoHtml = "<p>De: " + SenderName + "</p><p>Enviado: " + (ReceivedTime == Nenhuma ? "" : ReceivedTime.ToString("g", CultureInfo.InvariantCulture))
                + "</p><p>Assunto: " + System.Net.WebUtility.HtmlEncode(Subject) + "</p>";
            string texto;
            switch (Type)
            {
                case 3:
                case 9:
                    var sb = new StringBuilder();
                    foreach (var c in cabecalho) sb.Append(c.Key).Append(": ").Append(Escapar(c.Value)).Append('\n');
                    foreach (Anexo a in Attachments.Lista)
                        sb.Append("Attachment: ").Append(a.Type).Append('|').Append(a.FileName).Append('|').Append(a.ContentId)
                          .Append('|').Append(a.Oculto ? "1" : "0").Append('|').Append(Convert.ToBase64String(a.Dados)).Append('\n');
                    texto = sb.Append('\n').Append(HTMLBody).ToString();
                    break;
                case 4:
                    texto = "<html><body>" + cabecalhoHtml + HTMLBody + "</body></html>";
                    break;
                case 10:
                    texto = "MIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body>" + cabecalhoHtml + HTMLBody + "</body></html>";
                    break;
                case 0:
                    texto = System.Net.WebUtility.HtmlDecode(Regex.Replace(cabecalhoHtml + HTMLBody, "<[^>]*>", "\n"));
                    break;
                default:
                    throw new COMException("Formato não suportado: " + Type);
            }
            if (Fechada) throw new COMException("O item foi fechado.");
            File.WriteAllText(Path, texto, new UTF8Encoding(false));
        }

        static string Escapar(string valor) => valor.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");

        /// <summary>
        /// This stub ignores SaveMode and only blocks later SaveAs calls, whereas Outlook saves,
        /// discards or prompts for changes as SaveMode says.
        /// </summary>
        public void Close(int SaveMode) { Fechada = true; }

        public override string ToString() =>
            Subject + " [anexos: " + string.Join(", ", Attachments.Lista.Select(a => a.FileName)) + "]";
    }

    public sealed class Anexos
    {
        internal readonly List<Anexo> Lista = new List<Anexo>();
        internal readonly Mensagem Dona;

        internal Anexos(Mensagem dona) { Dona = dona; }

        public int Count => Lista.Count;
        public Anexo Item(int Index) => Lista[Index - 1];

        /// <summary>Anexa o arquivo por valor, na posição dada ou no fim.</summary>
        public Anexo Add(string Source, int Type = 1, object Position = null, string DisplayName = null)
        {
            var a = new Anexo(this, System.IO.Path.GetFileName(Source), Type, File.ReadAllBytes(Source))
            {
                DisplayName = DisplayName ?? System.IO.Path.GetFileName(Source),
                Position = Position is int p ? p : 0,
            };
            Lista.Add(a);
            return a;
        }
    }

    public sealed class Anexo
    {
        const string Oculto_ = "0x7FFE000B", ContentId_ = "0x3712001F";
        readonly Anexos dono;
        internal readonly byte[] Dados;
        internal string ContentId = "";
        internal bool Oculto;

        internal Anexo(Anexos dono, string nome, int tipo, byte[] dados)
        {
            this.dono = dono;
            FileName = DisplayName = nome;
            Type = tipo;
            Dados = dados;
        }

        public string FileName { get; }
        public string DisplayName { get; internal set; }
        public int Type { get; }
        public int Position { get; internal set; }
        public Anexo PropertyAccessor => this;

        /// <summary>Só as duas propriedades MAPI que o suplemento lê; uma que o anexo não tem dá erro.</summary>
        public object GetProperty(string SchemaName)
        {
            if (SchemaName.EndsWith(Oculto_, StringComparison.Ordinal) && Oculto) return true;
            if (SchemaName.EndsWith(ContentId_, StringComparison.Ordinal) && ContentId.Length > 0) return ContentId;
            throw new COMException("A propriedade " + SchemaName + " não existe.");
        }

        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, Dados);

        public void Delete() => dono.Lista.Remove(this);
    }
}
