/*
 * Turns a file into PDF with the program that owns its format: Word, Excel or PowerPoint, each
 * started on first need through its ProgId and late binding, opened read-only on the file and
 * exported by the same Exportador routines as the active document; images go through the PDF
 * tool instead. One instance serves a whole batch, so every program starts at most once, and
 * Dispose quits the programs that this instance started.
 */
using System;
using System.IO;
using Microsoft.VisualBasic;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// Converte arquivos do Office e imagens em PDF.
    /// </summary>
    internal sealed class Conversores : IDisposable
    {
        internal static readonly string[] ExtensoesWord = { ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf", ".odt" };
        internal static readonly string[] ExtensoesExcel = { ".xls", ".xlsx", ".xlsm", ".xlsb", ".ods", ".csv" };
        internal static readonly string[] ExtensoesPowerPoint = { ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".odp" };
        internal static readonly string[] ExtensoesImagem = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        // Constantes do Office para o late binding.
        const int WdDoNotSaveChanges = 0;
        const int MsoTrue = -1, MsoFalse = 0;

        readonly Preferencias preferencias;
        // Cada programa só é aberto quando um arquivo dele aparece.
        dynamic word, excel, powerPoint;

        internal Conversores(Preferencias preferencias)
        {
            this.preferencias = preferencias;
        }

        /// <summary>A extensão em minúsculas, com o ponto; "" se não houver.</summary>
        internal static string Extensao(string arquivo)
        {
            try { return (Path.GetExtension(arquivo) ?? "").ToLowerInvariant(); }
            catch (ArgumentException) { return ""; }
        }

        internal static bool EhPdf(string arquivo)
        {
            return Extensao(arquivo) == ".pdf";
        }

        internal static bool Convertivel(string arquivo)
        {
            string ext = Extensao(arquivo);
            return Array.IndexOf(ExtensoesWord, ext) >= 0 || Array.IndexOf(ExtensoesExcel, ext) >= 0
                || Array.IndexOf(ExtensoesPowerPoint, ext) >= 0 || Array.IndexOf(ExtensoesImagem, ext) >= 0;
        }

        /// <summary>
        /// Cria <paramref name="pdf"/> a partir do arquivo. Devolve null quando deu certo, ou o
        /// motivo da falha.
        /// </summary>
        internal string ParaPdf(string arquivo, string pdf)
        {
            string ext = Extensao(arquivo);
            try
            {
                if (Array.IndexOf(ExtensoesWord, ext) >= 0)
                {
                    WordParaPdf(arquivo, pdf);
                }
                else if (Array.IndexOf(ExtensoesExcel, ext) >= 0)
                {
                    if (excel == null) excel = Interaction.CreateObject("Excel.Application");
                    dynamic pasta = excel.Workbooks.Open(Filename: arquivo, UpdateLinks: 0, ReadOnly: true);
                    try { Exportador.ExportarExcel(pasta, pdf, false, preferencias); }
                    finally { pasta.Close(SaveChanges: false); Com.Liberar(pasta); }
                }
                else if (Array.IndexOf(ExtensoesPowerPoint, ext) >= 0)
                {
                    if (powerPoint == null) powerPoint = Interaction.CreateObject("PowerPoint.Application");
                    dynamic apresentacao = powerPoint.Presentations.Open(FileName: arquivo, ReadOnly: MsoTrue, Untitled: MsoFalse, WithWindow: MsoFalse);
                    // A cópia aberta é só de leitura, então o SaveAs também pode ser tentado.
                    try { Exportador.ExportarPowerPoint((object)apresentacao, pdf, false, preferencias, true); }
                    finally { apresentacao.Close(); Com.Liberar(apresentacao); }
                }
                else if (Array.IndexOf(ExtensoesImagem, ext) >= 0)
                {
                    string cli = TalbeRaPdf.AcharCli();
                    if (cli == null) return "para converter imagens é preciso o TalbeRa PDF Pro instalado (TalbeRaPDFPro-cli.exe), que não foi encontrado";
                    TalbeRaPdf.ImagemParaPdf(cli, arquivo, pdf);
                }
                else
                {
                    return "formato que não pode ser convertido em PDF";
                }
            }
            catch (Exception e)
            {
                return Com.Mensagem(e);
            }
            return File.Exists(pdf) ? null : "o PDF não foi criado";
        }

        /// <summary>Abre o arquivo no Word e o exporta em PDF; lança a exceção se falhar.</summary>
        internal void WordParaPdf(string arquivo, string pdf)
        {
            if (word == null) word = Interaction.CreateObject("Word.Application");
            dynamic doc = word.Documents.Open(FileName: arquivo, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false);
            try { Exportador.ExportarWord(doc, pdf, false, preferencias); }
            finally { doc.Close(SaveChanges: WdDoNotSaveChanges); Com.Liberar(doc); }
        }

        /// <summary>Fecha os programas que esta instância abriu.</summary>
        public void Dispose()
        {
            foreach (object programa in new object[] { word, excel, powerPoint })
            {
                if (programa == null) continue;
                try { Com.Invocar(programa, "Quit"); }
                catch (Exception) { }
                Com.Liberar(programa);
            }
            word = excel = powerPoint = null;
        }
    }
}
