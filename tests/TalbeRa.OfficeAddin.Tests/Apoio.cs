/*
 * Test helpers: the repository's folders, test files in the stand-ins' formats, the add-in's
 * settings, and Dialogos, which answers the modal dialogs that a ribbon callback opens, in order,
 * from a Windows Forms timer that ticks inside their modal loops, and keeps the text of each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TalbeRa.OfficeHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Apoio
{
    internal static readonly string Editor = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "..", "..", "..", "..", "..", "stubs", "TalbeRaPdf", "bin", "TalbeRaPDFPro.exe"));
    internal const string Chave = @"Software\TalbeRaPDFPro\OfficeAddin";

    /// <summary>O programa com os arquivos abertos; com ou sem o TalbeRa PDF Pro instalado.</summary>
    internal static Hospedeiro Abrir(string programa, params string[] arquivos) => Abrir(true, programa, arquivos);

    internal static Hospedeiro Abrir(bool comTalbeRa, string programa, params string[] arquivos)
    {
        Environment.SetEnvironmentVariable("TALBERA_PDF_EXE", comTalbeRa ? Editor : null);
        Registry.CurrentUser.DeleteSubKeyTree(Chave, false);
        return new Hospedeiro(programa, arquivos);
    }

    internal static string Pasta()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "talbera-testes", Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>Um .docx com um parágrafo por texto.</summary>
    internal static string Docx(string pasta, string nome, params string[] paragrafos)
    {
        string arquivo = Path.Combine(pasta, nome);
        using (var zip = ZipFile.Open(arquivo, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"w\"><w:body>" + string.Concat(paragrafos.Select(p => "<w:p><w:r><w:t>" + p + "</w:t></w:r></w:p>")) + "</w:body></w:document>");
        return arquivo;
    }

    /// <summary>Uma mensagem no formato do Outlook substituto; anexos são "tipo|nome|content-id|oculto" de um arquivo.</summary>
    internal static string Mensagem(string pasta, string nome, string cabecalho, string html, params string[] anexos)
    {
        var sb = new StringBuilder(cabecalho.Replace("; ", "\n")).Append('\n');
        foreach (string a in anexos)
        {
            string[] c = a.Split('|');
            sb.Append("Attachment: ").Append(a).Append('|').Append(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(pasta, c[1])))).Append('\n');
        }
        string arquivo = Path.Combine(pasta, nome);
        File.WriteAllText(arquivo, sb.Append('\n').Append(html).ToString());
        return arquivo;
    }

    internal static PdfDocument Pdf(string arquivo) => PdfReader.Open(arquivo, PdfDocumentOpenMode.Import);

    internal static string[] Marcadores(string arquivo) => Pdf(arquivo).Outlines.Select(o => o.Title).ToArray();

    /// <summary>Se o editor substituto já registrou o arquivo (ele roda em outro processo: espera até 15 s).</summary>
    internal static bool Aberto(string caminho)
    {
        string log = Path.ChangeExtension(Editor, "log");
        for (int i = 0; i < 150; i++, System.Threading.Thread.Sleep(100))
            if (File.Exists(log) && File.ReadAllLines(log).Contains("aberto: " + caminho)) return true;
        return false;
    }

    internal static void Definir(string subchave, string nome, object valor)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Chave + subchave)) k.SetValue(nome, valor);
    }

    internal static object Ler(string subchave, string nome)
    {
        using (var k = Registry.CurrentUser.OpenSubKey(Chave + subchave)) return k?.GetValue(nome);
    }

    /// <summary>O método público de Connect, com a exceção que ele lançou.</summary>
    internal static object Chamar(this Hospedeiro h, string metodo, params string[] argumentos)
    {
        try { return h.Executar(metodo, argumentos); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}

/// <summary>Responde às janelas modais, uma resposta por janela, na ordem; as que sobram são fechadas.</summary>
sealed class Dialogos : IDisposable
{
    readonly Queue<Action<Form>> respostas;
    readonly Timer relogio = new Timer { Interval = 200 };
    readonly HashSet<Form> respondidas = new HashSet<Form>();
    internal readonly List<string> Vistos = new List<string>();

    internal Dialogos(params Action<Form>[] respostas)
    {
        this.respostas = new Queue<Action<Form>>(respostas);
        // A resposta roda depois do Tick, pela fila de mensagens, para que o relógio também veja
        // a janela que ela abrir (a confirmação de substituir, por exemplo).
        relogio.Tick += delegate
        {
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !respondidas.Contains(x));
            if (f == null) return;
            respondidas.Add(f);
            Vistos.Add(Descrever(f));
            Action<Form> resposta = this.respostas.Count > 0 ? this.respostas.Dequeue() : x => x.Close();
            f.BeginInvoke((Action)delegate
            {
                try { resposta(f); }
                catch (Exception e)
                {
                    Vistos.Add("resposta falhou: " + e.Message);
                    f.Close();
                }
            });
        };
        relogio.Start();
    }

    internal string Texto => string.Join("\n", Vistos);

    /// <summary>O título, os rótulos e o texto de uma caixa de mensagem (guardado num campo da MessageBox do Mono).</summary>
    static string Descrever(Form f) => string.Join(" | ", new[] { f.Text }
        .Concat(f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(c => c.FieldType == typeof(string)).Select(c => (string)c.GetValue(f)))
        .Concat(Todos(f).OfType<Label>().Select(l => l.Text)).Where(t => !string.IsNullOrEmpty(t)));

    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(f => new[] { f }.Concat(Todos(f)));

    internal static Action<Form> Clicar(string botao) => f => Todos(f).OfType<Button>().First(b => b.Text.Replace("&", "") == botao).PerformClick();

    /// <summary>Escreve o nome no diálogo de arquivo (vários entre aspas) e confirma.</summary>
    internal static Action<Form> Arquivo(params string[] caminhos) => f =>
    {
        Todos(f).Last(c => c.GetType() == typeof(ComboBox)).Text =
            caminhos.Length == 1 ? caminhos[0] : string.Join(" ", caminhos.Select(c => "\"" + c + "\""));
        Todos(f).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
    };

    /// <summary>Ajusta os controles da janela e clica no botão.</summary>
    internal static Action<Form> Com(Action<List<Control>> ajuste, string botao) => f => { ajuste(Todos(f).ToList()); Clicar(botao)(f); };

    public void Dispose() => relogio.Dispose();
}
