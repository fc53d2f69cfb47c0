/*
 * Turns the open Office document into a PDF through late-bound COM calls. Identificar maps the
 * application object to a Programa. Ativo finds the open document and builds a Documento with a
 * cleaned base name and a local folder. Exportar clears the target path, dispatches to the Word,
 * Excel or PowerPoint routine and then checks that the file exists. COM failures are rewrapped as
 * InvalidOperationException with user-facing messages. For PDF/A, Excel and the PowerPoint
 * fallbacks write a temporary PDF under the user's temp folder, pass it to
 * TalbeRaPdf.ConverterParaPdfA and delete it afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// Exporta um documento aberto para PDF usando a exportação nativa de cada programa do Office,
    /// acessada por late binding.
    /// </summary>
    internal static class Exportador
    {
        // Constantes das bibliotecas de objetos do Office, usadas pelo late binding.
        const int WdExportFormatPDF = 17;
        const int WdExportOptimizeForPrint = 0, WdExportOptimizeForOnScreen = 1;
        const int WdExportAllDocument = 0, WdExportDocumentContent = 0, WdExportDocumentWithMarkup = 7;
        const int WdExportCreateNoBookmarks = 0, WdExportCreateHeadingBookmarks = 1;

        const int XlTypePDF = 0;
        const int XlQualityStandard = 0, XlQualityMinimum = 1;

        const int PpFixedFormatTypePDF = 2;
        const int PpFixedFormatIntentScreen = 1, PpFixedFormatIntentPrint = 2;
        const int PpPrintHandoutVerticalFirst = 1, PpPrintOutputSlides = 1, PpPrintAll = 1;
        const int PpSaveAsPDF = 32;

        const int MsoFalse = 0, MsoTrue = -1;

        /// <summary>
        /// Descobre o programa do Office pelo nome do objeto de aplicativo recebido
        /// ("Microsoft Word", "Microsoft Excel", "Microsoft PowerPoint", "Microsoft Outlook").
        /// </summary>
        internal static Programa Identificar(object aplicativo)
        {
            string nome = "";
            // Any failure reading Name leaves the string empty, which falls through every check
            // below to Desconhecido.
            try { nome = (string)((dynamic)aplicativo).Name; }
            catch (Exception) { }

            // The substring tests run in this order, so a name containing several program words
            // resolves to the first match. Outlook is recognized here even though both Ativo and
            // Exportar reject it in their default branches.
            if (nome.IndexOf("Word", StringComparison.OrdinalIgnoreCase) >= 0) return Programa.Word;
            if (nome.IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0) return Programa.Excel;
            if (nome.IndexOf("PowerPoint", StringComparison.OrdinalIgnoreCase) >= 0) return Programa.PowerPoint;
            if (nome.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0) return Programa.Outlook;
            return Programa.Desconhecido;
        }

        /// <summary>Localiza o documento ativo e o nome/pasta sugeridos para o PDF.</summary>
        internal static Documento Ativo(object aplicativo, Programa programa)
        {
            dynamic app = aplicativo;
            dynamic doc = null;

            try
            {
                switch (programa)
                {
                    case Programa.Word:
                        // ActiveDocument is read only when at least one document is open. With
                        // none, doc stays null and the method ends with the "open a file" error.
                        if ((int)app.Documents.Count > 0)
                            doc = app.ActiveDocument;
                        break;

                    case Programa.Excel:
                        doc = app.ActiveWorkbook;

                        // Sem pasta ativa, usa a única pasta de trabalho aberta.
                        if (doc == null && (int)app.Workbooks.Count == 1)
                            doc = app.Workbooks.Item(1);
                        break;

                    case Programa.PowerPoint:
                        doc = ApresentacaoAtiva(app);
                        break;

                    default:
                        // This is not a COMException, so it passes the catch below unchanged.
                        throw new InvalidOperationException("Este programa do Office não é suportado pelo TalbeRa PDF.");
                }
            }
            catch (COMException)
            {
                // Only COM errors from locating the document land here. These include
                // ApresentacaoAtiva rethrowing when several presentations are open and none is
                // active.
                throw new InvalidOperationException(
                    "Não foi possível acessar o arquivo aberto. Se ele estiver no Modo de Exibição Protegido, " +
                    "clique em \"Habilitar Edição\" e tente de novo.");
            }

            if (doc == null)
                throw new InvalidOperationException("Abra um arquivo antes de criar o PDF.");

            Documento d = new Documento();
            d.Programa = programa;
            d.Objeto = doc;

            string nome = "", pasta = "";
            // If Name fails, Path is never read and both stay empty. The base name then falls back
            // to "Documento" and the folder to the Documents folder.
            try
            {
                nome = (string)doc.Name;
                pasta = (string)doc.Path;
            }
            catch (Exception) { }

            // Example: a Name of "Ata: final.docx" gives "Ata: final" here, and NomeSeguro then
            // turns it into "Ata_ final".
            d.NomeBase = NomeSeguro(SemExtensao(nome));
            d.Pasta = PastaLocal(pasta);
            return d;
        }

        /// <summary>
        /// PowerPoint: `ActivePresentation` falha quando não há janela ativa; com uma só apresentação
        /// aberta, usa essa.
        /// </summary>
        static object ApresentacaoAtiva(object aplicativo)
        {
            dynamic app = aplicativo;
            // This read sits outside the try below, so a COM error here propagates to the catch in
            // Ativo.
            int apresentacoes = (int)app.Presentations.Count;
            if (apresentacoes == 0) return null;

            try { return app.ActivePresentation; }
            catch (COMException)
            {
                // With exactly one presentation open, that one is used. With two or more, the
                // COMException is rethrown because there is no way to choose between them.
                if (apresentacoes == 1) return app.Presentations.Item(1);
                throw;
            }
        }

        /// <summary>
        /// Cria o PDF no caminho indicado. <paramref name="pdfa"/> pede PDF/A.
        /// </summary>
        internal static void Exportar(Documento d, string destino, bool pdfa, Preferencias p)
        {
            // The folder is created and any old file removed first, so the existence check at the
            // end can only pass for a file this export wrote.
            string pasta = Path.GetDirectoryName(destino);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            if (File.Exists(destino))
            {
                // Only IOException gets the "file is open" hint. Other deletion errors, such as
                // UnauthorizedAccessException, propagate unchanged.
                try { File.Delete(destino); }
                catch (IOException) { throw new IOException("Não foi possível substituir " + destino + ". Ele pode estar aberto em outro programa; feche-o ou escolha outro nome."); }
            }

            try
            {
                switch (d.Programa)
                {
                    case Programa.Word:
                        ExportarWord(d.Objeto, destino, pdfa, p);
                        break;
                    case Programa.Excel:
                        ExportarExcel(d.Objeto, destino, pdfa, p);
                        break;
                    case Programa.PowerPoint:
                        // Casting to object keeps this call statically bound. Passing false leaves
                        // SaveAs out of the PowerPoint fallbacks.
                        ExportarPowerPoint((object)d.Objeto, destino, pdfa, p, false);
                        break;
                    default:
                        throw new InvalidOperationException("Este programa do Office não é suportado pelo TalbeRa PDF.");
                }
            }
            catch (COMException e)
            {
                // Only COM errors are rewrapped with the program name. InvalidOperationException
                // and IOException from the routines pass through as raised.
                throw new InvalidOperationException("O " + NomeDoPrograma(d.Programa) + " não conseguiu criar o PDF: " + e.Message, e);
            }

            // This catches exporters that return without error but write nothing.
            if (!File.Exists(destino))
                throw new InvalidOperationException("O " + NomeDoPrograma(d.Programa) + " terminou sem criar " + destino + ".");
        }

        internal static void ExportarWord(object doc, string destino, bool pdfa, Preferencias p)
        {
            dynamic d = doc;
            // Named arguments on the dynamic receiver let the runtime binder match each option to
            // Word's parameter by name. UseISO19005_1 carries the PDF/A request to Word itself, so
            // no conversion step follows.
            d.ExportAsFixedFormat(
                OutputFileName: destino, ExportFormat: WdExportFormatPDF, OpenAfterExport: false,
                OptimizeFor: p.QualidadeMinima ? WdExportOptimizeForOnScreen : WdExportOptimizeForPrint,
                Range: WdExportAllDocument,
                Item: p.WordComMarcacoes ? WdExportDocumentWithMarkup : WdExportDocumentContent,
                IncludeDocProps: p.IncluirPropriedades,
                KeepIRM: true,
                CreateBookmarks: p.MarcadoresDeTitulos ? WdExportCreateHeadingBookmarks : WdExportCreateNoBookmarks,
                DocStructureTags: p.MarcasDeAcessibilidade,
                BitmapMissingFonts: true,
                UseISO19005_1: pdfa);
        }

        internal static void ExportarExcel(object pasta, string destino, bool pdfa, Preferencias p)
        {
            // The converter is looked up before exporting, so a missing converter fails without
            // leaving a temporary file behind.
            string cli = null;
            // PDF/A: o Excel exporta para um temporário e o TalbeRaPDFPro-cli.exe converte para o arquivo indicado.
            if (pdfa)
            {
                cli = TalbeRaPdf.AcharCli();
                if (cli == null)
                    throw new InvalidOperationException("Para criar PDF/A a partir do Excel é preciso o TalbeRa PDF Pro instalado (TalbeRaPDFPro-cli.exe), que não foi encontrado.");
            }

            // Example: C:\Docs\Vendas.pdf gives %TEMP%\TalbeRa PDF\Vendas (antes do PDF-A).pdf, or
            // a numbered variant if that name is locked. Without PDF/A, Excel writes straight to
            // destino.
            string origem = pdfa ? ArquivoTemporario(Path.GetFileNameWithoutExtension(destino) + " (antes do PDF-A)") : destino;
            // Exporting from ActiveSheet limits the PDF to that sheet. Calling the workbook's own
            // method exports every sheet.
            object alvo = p.ExcelSoPlanilhaAtiva ? ((dynamic)pasta).ActiveSheet : pasta;
            ((dynamic)alvo).ExportAsFixedFormat(
                Type: XlTypePDF, Filename: origem, Quality: p.QualidadeMinima ? XlQualityMinimum : XlQualityStandard,
                IncludeDocProperties: p.IncluirPropriedades, IgnorePrintAreas: false, OpenAfterPublish: false);

            // The finally deletes the temporary PDF whether or not the conversion throws.
            if (pdfa)
                try { TalbeRaPdf.ConverterParaPdfA(cli, origem, destino); }
                finally { ApagarSemErro(origem); }
        }

        internal static void ExportarPowerPoint(object apresentacao, string destino, bool pdfa, Preferencias p, bool permitirSaveAs)
        {
            int intencao = p.QualidadeMinima ? PpFixedFormatIntentScreen : PpFixedFormatIntentPrint;
            // Slides ocultos: MsoTrue os inclui no PDF, MsoFalse os deixa de fora.
            int mostrarOcultos = p.PowerPointSlidesOcultos ? MsoTrue : MsoFalse;
            // Gathers one message per failed attempt. The final error joins them with " | ".
            var tentativas = new System.Collections.Generic.List<string>();

            // O intervalo de impressão vai primeiro omitido e depois como nulo.
            object[] combinacoes = new object[] { System.Reflection.Missing.Value, new DispatchWrapper(null) };

            // Both passes call the full positional ExportAsFixedFormat and differ only in the
            // print-range argument. It is first sent as Missing.Value, which COM treats as
            // omitted, and then as a DispatchWrapper around null, which marshals as a null
            // IDispatch.
            foreach (object combinacao in combinacoes)
            {
                // Deleting before each call means the File.Exists test afterward reflects only
                // that call.
                ApagarSemErro(destino);
                try
                {
                    Com.Invocar(apresentacao, "ExportAsFixedFormat",
                        destino,                     // caminho do arquivo PDF a ser criado
                        PpFixedFormatTypePDF,        // formato do arquivo (aqui: PDF)
                        intencao,                    // uso a que se destina: tela/leitura ou impressão
                        MsoFalse,                    // sem moldura nos slides
                        PpPrintHandoutVerticalFirst, // ordem dos folhetos (não se aplica aos slides)
                        PpPrintOutputSlides,         // o que imprimir (aqui: os slides em si)
                        mostrarOcultos,              // slides ocultos: inclui ou pula
                        combinacao,                  // intervalo de impressão
                        PpPrintAll,                  // todos os slides da apresentação
                        "",                          // nenhuma apresentação personalizada
                        p.IncluirPropriedades,       // incluir os dados do arquivo (título, autor)
                        true,                        // manter as permissões (IRM)
                        p.MarcasDeAcessibilidade,    // inclui informações de acessibilidade que forem possíveis
                        true,                        // fontes que faltam viram imagem
                        pdfa);                       // pede PDF/A ao próprio PowerPoint
                    // Success returns immediately and skips the fallbacks and any conversion,
                    // because this call already passes the PDF/A flag.
                    if (File.Exists(destino)) return;
                    tentativas.Add("ExportAsFixedFormat terminou sem criar o arquivo");
                }
                catch (Exception e)
                {
                    tentativas.Add(Com.Mensagem(e));
                }
            }

            // Alternativas: para PDF/A, gravam num temporário e o CLI converte; se nenhuma criar o
            // arquivo, nada é aproveitado.
            string cli = null;
            // Reaching here means both passes failed, and each added a message, so tentativas[0]
            // always exists for the message below.
            if (pdfa)
            {
                cli = TalbeRaPdf.AcharCli();
                if (cli == null)
                    throw new InvalidOperationException(
                        "O PowerPoint não conseguiu criar o PDF/A (" + tentativas[0] + ") e o TalbeRaPDFPro-cli.exe, que faria a conversão, não foi encontrado.");
            }
            // The fallback calls pass no PDF/A flag. With PDF/A they therefore write a temporary
            // PDF for conversion; without it they target destino directly.
            string origem = pdfa ? ArquivoTemporario(Path.GetFileNameWithoutExtension(destino) + " (antes do PDF-A)") : destino;

            // Each entry holds a method name followed by its arguments. When Exportar passes
            // false, two methods are tried in order: a short ExportAsFixedFormat with only path,
            // type and intent, then SaveCopyAs.
            var metodos = new System.Collections.Generic.List<object[]>();
            metodos.Add(new object[] { "ExportAsFixedFormat", origem, PpFixedFormatTypePDF, intencao });
            metodos.Add(new object[] { "SaveCopyAs", origem, PpSaveAsPDF });
            // SaveAs só entra quando o chamador permite.
            if (permitirSaveAs) metodos.Add(new object[] { "SaveAs", origem, PpSaveAsPDF });

            bool convertido = false;
            foreach (object[] metodo in metodos)
            {
                ApagarSemErro(origem);
                // Example: {"SaveCopyAs", origem, PpSaveAsPDF} yields the two-element argument
                // array {origem, PpSaveAsPDF}.
                object[] argumentos = new object[metodo.Length - 1];
                Array.Copy(metodo, 1, argumentos, 0, argumentos.Length);
                try
                {
                    Com.Invocar(apresentacao, (string)metodo[0], argumentos);
                    // The first method whose file appears wins, and the remaining methods are not
                    // tried.
                    if (File.Exists(origem)) { convertido = true; break; }
                    tentativas.Add(metodo[0] + " terminou sem criar o arquivo");
                }
                catch (Exception e)
                {
                    tentativas.Add(Com.Mensagem(e));
                }
            }

            // Example: two failed fixed-format passes plus two failed fallbacks give four messages
            // in this text.
            if (!convertido)
                throw new InvalidOperationException("O PowerPoint não conseguiu criar o PDF. Tentativas: " + string.Join(" | ", tentativas.ToArray()));

            if (pdfa)
                try { TalbeRaPdf.ConverterParaPdfA(cli, origem, destino); }
                finally { ApagarSemErro(origem); }
        }

        /// <summary>Nome do programa do Office rodando a exportação ("Word", "Excel", "PowerPoint"), para mensagens.</summary>
        internal static string NomeDoPrograma(Programa programa)
        {
            switch (programa)
            {
                case Programa.Word: return "Word";
                case Programa.Excel: return "Excel";
                case Programa.PowerPoint: return "PowerPoint";
                case Programa.Outlook: return "Outlook";
                default: return "Office";
            }
        }

        /// <summary>Pasta "TalbeRa PDF" dentro da pasta temporária do usuário.</summary>
        internal static string PastaTemporaria()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "TalbeRa PDF");
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        /// <summary>Caminho na pasta temporária para <paramref name="nomeBase"/>.pdf, apagando antes os arquivos com mais de uma semana.</summary>
        internal static string ArquivoTemporario(string nomeBase)
        {
            string pasta = PastaTemporaria();
            // Old files are purged whenever a temporary name is requested, so abandoned
            // intermediates do not pile up.
            LimparAntigos(pasta);
            // Candidates run from nomeBase.pdf, through nomeBase (2).pdf, up to nomeBase
            // (999).pdf. A name is taken if it is absent or its leftover file can be deleted, so a
            // PDF still locked elsewhere is skipped.
            for (int i = 1; i < 1000; i++)
            {
                string caminho = Path.Combine(pasta, i == 1 ? nomeBase + ".pdf" : nomeBase + " (" + i + ").pdf");
                if (!File.Exists(caminho)) return caminho;
                try { File.Delete(caminho); return caminho; }
                catch (Exception) { }
            }
            // Reached only when all 999 candidates are locked. The 32-digit GUID in "N" form then
            // makes the name unique.
            return Path.Combine(pasta, nomeBase + " " + Guid.NewGuid().ToString("N") + ".pdf");
        }

        static void LimparAntigos(string pasta)
        {
            try
            {
                // Files last written more than seven days ago, compared in UTC, are deleted.
                // Errors are ignored per file so one locked file does not stop the rest, and the
                // outer catch covers a folder that cannot be listed.
                DateTime limite = DateTime.UtcNow.AddDays(-7);
                foreach (string caminho in Directory.GetFiles(pasta))
                    try { if (File.GetLastWriteTimeUtc(caminho) < limite) File.Delete(caminho); }
                    catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>Apaga sem lançar se não der (arquivo em uso, por exemplo).</summary>
        internal static void ApagarSemErro(string caminho)
        {
            try { if (File.Exists(caminho)) File.Delete(caminho); }
            catch (Exception) { }
        }

        static string SemExtensao(string nome)
        {
            // Path methods throw ArgumentException for characters that are invalid in paths. The
            // name is then kept with its extension, and NomeSeguro replaces those characters
            // afterward.
            try { return Path.GetFileNameWithoutExtension(nome); }
            catch (ArgumentException) { return nome; }
        }

        /// <summary>
        /// Nome de arquivo seguro com até 150 caracteres; "Documento" se ficar vazio.
        /// </summary>
        internal static string NomeSeguro(string nome)
        {
            return NomeSeguro(nome, 150, "Documento");
        }

        /// <summary>Nome seguro com limite e padrão próprios.</summary>
        internal static string NomeSeguro(string nome, int maximo, string padrao)
        {
            if (nome == null) nome = "";
            // Example: "Ata:  final." becomes "Ata_  final." here, then "Ata_ final." after
            // repeated spaces collapse, and finally "Ata_ final" once the trailing dot is trimmed.
            foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            // Também espaços em branco no lugar de quebras de linha/abas, e espaços repetidos.
            nome = nome.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            while (nome.IndexOf("  ", StringComparison.Ordinal) >= 0) nome = nome.Replace("  ", " ");
            // Trailing dots are removed because Windows strips them from file names.
            nome = nome.Trim().TrimEnd('.');
            if (nome.Length > maximo)
            {
                nome = nome.Substring(0, maximo);
                // Não corta um par de surrogates pela metade.
                if (nome.Length > 0 && char.IsHighSurrogate(nome[nome.Length - 1])) nome = nome.Substring(0, nome.Length - 1);
                // The cut can leave spaces or dots at the end, so they are trimmed again, which
                // may make the result shorter than maximo.
                nome = nome.Trim().TrimEnd('.');
            }
            // Null input, or a name made only of spaces and dots, returns padrao.
            return nome.Length == 0 ? padrao : nome;
        }

        static string PastaLocal(string pasta)
        {
            // URLs ("https://...", "ftp://...") nunca viram caminho; usa a pasta de documentos.
            try
            {
                // A folder is kept only when it is non-empty, contains no "://" and exists. Any
                // other value, or any exception during the check, falls back to the user's
                // Documents folder.
                if (!string.IsNullOrEmpty(pasta)
                    && pasta.IndexOf("://", StringComparison.Ordinal) < 0
                    && Directory.Exists(pasta))
                    return pasta;
            }
            catch (Exception) { }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }
    }
}
