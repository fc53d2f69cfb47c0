/*
 * Stand-in for the PDF tool's command line TalbeRaPDFPro-cli.exe, which this machine lacks. It does
 * the real work with PDFsharp for the verbs the add-in runs:
 *   combine a.pdf b.pdf ... --out c.pdf
 *   info a.pdf                      prints {"pages": N}
 *   run --script steps.json         a JSON array of {"tool": ..., "args": {...}} steps on numbered
 *                                   documents (1 is the first opened or created): doc_open,
 *                                   doc_create (from images), doc_combine, bookmark_add,
 *                                   bookmark_rename, attachment_add, page_insert_file,
 *                                   pdfa_convert, doc_save.
 * It exits with 0 on success, or writes the error and exits with 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

/// <summary>
/// Runs one verb from its arguments. The combine and info verbs act on files directly. The run verb
/// deserializes the JSON script and feeds each step to Passo, which keeps every opened or built
/// document in the shared Docs list so later steps can name it by its 1-based number. Any exception
/// becomes a message on standard error and exit code 1.
/// </summary>
static class Cli
{
    /// <summary>Os documentos do roteiro, cada um com o arquivo de onde veio.</summary>
    static readonly List<KeyValuePair<PdfDocument, string>> Docs = new List<KeyValuePair<PdfDocument, string>>();

    static int Main(string[] args)
    {
        try
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "combine":
                    int fim = Array.IndexOf(args, "--out");
                    if (fim < 2 || fim != args.Length - 2) throw new ArgumentException("uso: combine a.pdf b.pdf ... --out saida.pdf");
                    Combinar(args.Skip(1).Take(fim - 1), false).Save(args[fim + 1]);
                    break;
                case "info":
                    Console.WriteLine("{\"pages\": " + PdfReader.Open(args[1], PdfDocumentOpenMode.Import).PageCount + "}");
                    break;
                case "run":
                    if (args.Length != 3 || args[1] != "--script") throw new ArgumentException("uso: run --script roteiro.json");
                    foreach (Dictionary<string, object> passo in (IEnumerable)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[2])))
                        Passo((string)passo["tool"], (Dictionary<string, object>)passo["args"]);
                    break;
                default:
                    throw new ArgumentException("verbo desconhecido: " + string.Join(" ", args));
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    static void Passo(string ferramenta, Dictionary<string, object> a)
    {
        PdfDocument doc = a.ContainsKey("doc") ? Docs[(int)a["doc"] - 1].Key : null;
        switch (ferramenta)
        {
            case "doc_open":
                Docs.Add(new KeyValuePair<PdfDocument, string>(PdfReader.Open((string)a["path"], PdfDocumentOpenMode.Modify), (string)a["path"]));
                break;
            case "doc_create":
                if ((string)a["from"] != "images") throw new ArgumentException("doc_create só cria a partir de imagens");
                var novo = new PdfDocument();
                foreach (string imagem in Caminhos(a))
                    using (XImage x = XImage.FromFile(imagem))
                    {
                        PdfPage pagina = novo.AddPage();
                        pagina.Width = XUnit.FromPoint(x.PointWidth);
                        pagina.Height = XUnit.FromPoint(x.PointHeight);
                        using (XGraphics g = XGraphics.FromPdfPage(pagina)) g.DrawImage(x, 0, 0, x.PointWidth, x.PointHeight);
                    }
                Docs.Add(new KeyValuePair<PdfDocument, string>(novo, null));
                break;
            case "doc_combine":
                Docs.Add(new KeyValuePair<PdfDocument, string>(Combinar(Caminhos(a), true), null));
                break;
            case "bookmark_add":
                doc.Outlines.Add((string)a["title"], doc.Pages[(int)a["page"] - 1]);
                break;
            case "bookmark_rename":
                PdfOutlineCollection nivel = doc.Outlines;
                PdfOutline marcador = null;
                foreach (object i in (IEnumerable)a["path"]) { marcador = nivel[(int)i - 1]; nivel = marcador.Outlines; }
                marcador.Title = (string)a["title"];
                break;
            case "attachment_add":
                doc.AddEmbeddedFile((string)a["name"], (string)a["path"]);
                break;
            case "page_insert_file":
                doc.Pages.InsertRange((int)a["at"] - 1, PdfReader.Open((string)a["path"], PdfDocumentOpenMode.Import));
                break;
            case "pdfa_convert":
                doc.SetPdfA();
                break;
            case "doc_save":
                string destino = a.ContainsKey("path") ? (string)a["path"] : Docs[(int)a["doc"] - 1].Value;
                doc.Save(destino ?? throw new ArgumentException("doc_save sem path num documento que não veio de um arquivo"));
                break;
            default:
                throw new ArgumentException("passo desconhecido: " + ferramenta);
        }
    }

    static IEnumerable<string> Caminhos(Dictionary<string, object> a) => ((IEnumerable)a["paths"]).Cast<string>();

    /// <summary>Junta as páginas dos arquivos na ordem; com marcadores, um marcador por arquivo, no começo dele.</summary>
    static PdfDocument Combinar(IEnumerable<string> arquivos, bool marcadores)
    {
        var saida = new PdfDocument();
        foreach (string arquivo in arquivos)
        {
            PdfDocument entrada = PdfReader.Open(arquivo, PdfDocumentOpenMode.Import);
            PdfPage primeira = null;
            foreach (PdfPage pagina in entrada.Pages)
            {
                PdfPage copia = saida.AddPage(pagina);
                if (primeira == null) primeira = copia;
            }
            if (marcadores && primeira != null) saida.Outlines.Add(Path.GetFileNameWithoutExtension(arquivo), primeira);
        }
        return saida;
    }
}
