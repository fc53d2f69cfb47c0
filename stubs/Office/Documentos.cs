/*
 * Stand-in for Word, Excel and PowerPoint, which this machine lacks: the three application objects
 * that the add-in reaches by ProgId and late binding, with only the members it calls. A document is
 * the text read from its file (the XML parts of .docx/.xlsx/.pptx, or the file as text, HTML tags
 * removed); ExportAsFixedFormat writes that text as a real PDF with PDFsharp, PDF/A when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace TalbeRa.OfficeHost
{
    /// <summary>Um arquivo aberto: nome, pasta e as partes de texto (seção, planilha ou slide).</summary>
    public abstract class Arquivo
    {
        internal readonly List<List<string>> Partes;
        public string Name { get; }
        public string Path { get; }
        internal bool Fechado;

        protected Arquivo(string arquivo)
        {
            Name = System.IO.Path.GetFileName(arquivo);
            Path = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(arquivo));
            Partes = Texto.Ler(arquivo);
        }

        internal void Exportar(string pdf, IEnumerable<List<string>> partes, bool pdfa)
        {
            if (Fechado) throw new COMException("O documento foi fechado.");
            PdfDeTexto.Gravar(pdf, partes, pdfa);
        }
    }

    /// <summary>A coleção de arquivos abertos de um programa (Documents, Workbooks, Presentations).</summary>
    public abstract class Colecao<T> where T : Arquivo
    {
        internal readonly List<T> Lista = new List<T>();
        readonly Func<string, T> abrir;

        protected Colecao(Func<string, T> abrir) { this.abrir = abrir; }

        public int Count => Lista.Count(a => !a.Fechado);

        public T Item(int indice) => Lista.Where(a => !a.Fechado).ElementAt(indice - 1);

        internal T Abrir(string arquivo)
        {
            if (!File.Exists(arquivo)) throw new COMException("Arquivo não encontrado: " + arquivo);
            T a = abrir(arquivo);
            Lista.Add(a);
            return a;
        }
    }

    public sealed class Documento : Arquivo
    {
        internal Documento(string arquivo) : base(arquivo) { }

        /// <summary>
        /// Only OutputFileName and UseISO19005_1 are used in this stub; ExportFormat and every
        /// other option are ignored, and the output is always a PDF of the plain text. Word lays
        /// out the real pages and honours the format, range and structure options.
        /// </summary>
        public void ExportAsFixedFormat(string OutputFileName, int ExportFormat, bool OpenAfterExport = false,
            int OptimizeFor = 0, int Range = 0, int Item = 0, bool IncludeDocProps = true, bool KeepIRM = true,
            int CreateBookmarks = 0, bool DocStructureTags = true, bool BitmapMissingFonts = true, bool UseISO19005_1 = false)
        {
            Exportar(OutputFileName, Partes, UseISO19005_1);
        }

        /// <summary>
        /// This stub never saves, whatever SaveChanges says. It only marks the document closed, so
        /// a later export throws.
        /// </summary>
        public void Close(object SaveChanges = null) { Fechado = true; }
    }

    [ProgId("Word.Application")]
    public sealed class Word
    {
        public string Name => "Microsoft Word";
        public Documentos Documents { get; } = new Documentos();
        public Documento ActiveDocument => Documents.Lista.LastOrDefault(d => !d.Fechado) ?? throw new COMException("Nenhum documento aberto.");
        /// <summary>
        /// Quit does nothing in this stub, unlike Word, which ends the program. The same holds for
        /// the Excel and PowerPoint Quit below.
        /// </summary>
        public void Quit() { }
    }

    /// <summary>Uma planilha: exporta só a sua parte.</summary>
    public sealed class Planilha
    {
        readonly PastaDeTrabalho pasta;
        readonly List<string> linhas;

        internal Planilha(PastaDeTrabalho pasta, List<string> linhas) { this.pasta = pasta; this.linhas = linhas; }

        public void ExportAsFixedFormat(int Type, string Filename, int Quality = 0, bool IncludeDocProperties = true,
            bool IgnorePrintAreas = false, bool OpenAfterPublish = false)
        {
            // Type, Quality and the print-area options are ignored, and the output is never PDF/A.
            // Excel honours these arguments.
            pasta.Exportar(Filename, new[] { linhas }, false);
        }
    }

    public sealed class PastaDeTrabalho : Arquivo
    {
        internal PastaDeTrabalho(string arquivo) : base(arquivo) { }

        /// <summary>
        /// This stub always treats the first part as the active sheet, whereas Excel gives
        /// whichever sheet is active in the workbook.
        /// </summary>
        public Planilha ActiveSheet => new Planilha(this, Partes[0]);

        public void ExportAsFixedFormat(int Type, string Filename, int Quality = 0, bool IncludeDocProperties = true,
            bool IgnorePrintAreas = false, bool OpenAfterPublish = false)
        {
            Exportar(Filename, Partes, false);
        }

        public void Close(bool SaveChanges = false) { Fechado = true; }
    }

    [ProgId("Excel.Application")]
    public sealed class Excel
    {
        public string Name => "Microsoft Excel";
        public PastasDeTrabalho Workbooks { get; } = new PastasDeTrabalho();
        public PastaDeTrabalho ActiveWorkbook => Workbooks.Lista.LastOrDefault(d => !d.Fechado);
        public void Quit() { }
    }

    public sealed class Apresentacao : Arquivo
    {
        internal Apresentacao(string arquivo) : base(arquivo) { }

        /// <summary>A chamada completa, com os 15 argumentos na ordem do PowerPoint.</summary>
        public void ExportAsFixedFormat(string Path, int FixedFormatType, int Intent, int FrameSlides, int HandoutOrder,
            int OutputType, int PrintHiddenSlides, object PrintRange = null, int RangeType = 1, string SlideShowName = "",
            bool IncludeDocProperties = true, bool KeepIRMSettings = true, bool DocStructureTags = true, bool BitmapMissingFonts = true, bool UseISO19005_1 = false)
        {
            // Only Path and UseISO19005_1 are used. The intent, frame, handout, hidden-slide and
            // range arguments are ignored, unlike in PowerPoint, which applies them to the export.
            Exportar(Path, Partes, UseISO19005_1);
        }

        public void Close() { Fechado = true; }
    }

    [ProgId("PowerPoint.Application")]
    public sealed class PowerPoint
    {
        /// <summary>As apresentações abertas sem janela (as do conversor) nunca ficam ativas.</summary>
        internal readonly List<Apresentacao> ComJanela = new List<Apresentacao>();

        public PowerPoint() { Presentations = new Apresentacoes(this); }

        public string Name => "Microsoft PowerPoint";
        public Apresentacoes Presentations { get; }
        public Apresentacao ActivePresentation => ComJanela.LastOrDefault(d => !d.Fechado) ?? throw new COMException("Não há janela ativa.");
        public void Quit() { }
    }

    // Os Open de cada coleção, com os argumentos nomeados que o suplemento passa.
    public sealed class Documentos : Colecao<Documento>
    {
        internal Documentos() : base(a => new Documento(a)) { }

        public Documento Open(string FileName, bool ConfirmConversions = false, bool ReadOnly = false,
            bool AddToRecentFiles = true, bool Visible = true) => Abrir(FileName);
    }

    public sealed class PastasDeTrabalho : Colecao<PastaDeTrabalho>
    {
        internal PastasDeTrabalho() : base(a => new PastaDeTrabalho(a)) { }

        /// <summary>
        /// UpdateLinks and ReadOnly are accepted but ignored in this stub, while Excel applies them
        /// when it opens the workbook.
        /// </summary>
        public PastaDeTrabalho Open(string Filename, int UpdateLinks = 0, bool ReadOnly = false) => Abrir(Filename);
    }

    public sealed class Apresentacoes : Colecao<Apresentacao>
    {
        readonly PowerPoint programa;

        internal Apresentacoes(PowerPoint programa) : base(a => new Apresentacao(a)) { this.programa = programa; }

        public Apresentacao Open(string FileName, int ReadOnly = 0, int Untitled = 0, int WithWindow = -1)
        {
            Apresentacao a = Abrir(FileName);
            if (WithWindow != 0) programa.ComJanela.Add(a);
            return a;
        }
    }

    /// <summary>O texto de um arquivo do Office, em partes.</summary>
    internal static class Texto
    {
        internal static List<List<string>> Ler(string arquivo)
        {
            using (var fluxo = File.OpenRead(arquivo))
            {
                var inicio = new byte[2];
                fluxo.Read(inicio, 0, 2);
                if (inicio[0] == 'P' && inicio[1] == 'K') return DoZip(arquivo);
            }
            string texto = File.ReadAllText(arquivo);
            if (Regex.IsMatch(texto, "<(html|body|p|div)\\b", RegexOptions.IgnoreCase))
            {
                texto = Regex.Replace(texto, "<(style|script|head)\\b.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                texto = Regex.Replace(texto, "<br\\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase);
                texto = WebUtility.HtmlDecode(Regex.Replace(texto, "<[^>]*>", ""));
            }
            return new List<List<string>> { texto.Replace("\r", "").Split('\n').ToList() };
        }

        static List<List<string>> DoZip(string arquivo)
        {
            var partes = new List<List<string>>();
            using (var zip = ZipFile.OpenRead(arquivo))
            {
                var comuns = new List<string>();
                var tabela = zip.GetEntry("xl/sharedStrings.xml");
                if (tabela != null)
                    foreach (var si in Xml(tabela).Descendants().Where(e => e.Name.LocalName == "si"))
                        comuns.Add(string.Concat(si.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)));
                var entradas = zip.Entries.Where(e => Regex.IsMatch(e.FullName, "^(word/document|xl/worksheets/sheet\\d+|ppt/slides/slide\\d+)\\.xml$"))
                    .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName);
                foreach (var entrada in entradas)
                {
                    var linhas = new List<string>();
                    foreach (var bloco in Xml(entrada).Descendants().Where(e => e.Name.LocalName == "p" || e.Name.LocalName == "row"))
                    {
                        if (bloco.Name.LocalName == "row")
                            linhas.Add(string.Join("\t", bloco.Elements().Select(c => Celula(c, comuns))));
                        else
                            linhas.Add(string.Concat(bloco.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)));
                    }
                    partes.Add(linhas);
                }
            }
            if (partes.Count == 0) partes.Add(new List<string>());
            return partes;
        }

        static string Celula(XElement c, List<string> comuns)
        {
            string v = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value;
            if ((string)c.Attribute("t") == "s" && int.TryParse(v, out int i) && i < comuns.Count) return comuns[i];
            return v ?? string.Concat(c.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
        }

        static XDocument Xml(ZipArchiveEntry entrada)
        {
            using (var s = entrada.Open()) return XDocument.Load(s);
        }
    }

    /// <summary>Escreve linhas de texto num PDF A4, cada parte a partir de uma página nova.</summary>
    public static class PdfDeTexto
    {
        const double Margem = 56, Altura = 14;

        public static void Gravar(string pdf, IEnumerable<List<string>> partes, bool pdfa)
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Fontes();
            var doc = new PdfDocument();
            var fonte = new XFont("Texto", 10);
            foreach (var parte in partes)
            {
                XGraphics g = null;
                double y = 0;
                var linhas = parte.SelectMany(Quebrar).ToList();
                if (linhas.Count == 0) linhas.Add("");
                foreach (string linha in linhas)
                {
                    if (g == null || y > 842 - Margem)
                    {
                        g?.Dispose();
                        g = XGraphics.FromPdfPage(doc.AddPage());
                        y = Margem;
                    }
                    g.DrawString(linha, fonte, XBrushes.Black, Margem, y);
                    y += Altura;
                }
                g.Dispose();
            }
            // PDFsharp pede estrutura marcada a quem desenha num PDF/A; marcado depois, só ganha os metadados.
            if (pdfa) doc.SetPdfA();
            doc.Save(pdf);
        }

        static IEnumerable<string> Quebrar(string linha)
        {
            linha = linha.Replace("\t", "    ");
            for (int i = 0; i < linha.Length; i += 90) yield return linha.Substring(i, Math.Min(90, linha.Length - i));
            if (linha.Length == 0) yield return "";
        }

        /// <summary>Uma só face para todo o texto: a primeira fonte TrueType encontrada.</summary>
        sealed class Fontes : IFontResolver
        {
            static readonly string[] Candidatas =
            {
                "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
            };

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("Texto");

            public byte[] GetFont(string faceName)
            {
                foreach (string c in Candidatas)
                    if (File.Exists(c)) return File.ReadAllBytes(c);
                throw new FileNotFoundException("Nenhuma fonte TrueType encontrada (instale fonts-dejavu-core).");
            }
        }
    }
}
