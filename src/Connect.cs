/*
 * Provides the COM add-in object that Office hosts load, together with its ribbon callbacks and
 * its test entry points. OnConnection stores the host application and which program it is, and
 * creates the Outlook helper only when the host is Outlook. GetCustomUI and CarregarImagem serve
 * ribbon XML and icons from embedded resources. Each ribbon callback runs its work through
 * Proteger, so exceptions become error messages instead of reaching the host. The creation paths
 * take the active document from Exportador, export it to PDF, and then open or combine the result
 * through TalbeRaPdf, while the test methods call the same steps without dialogs and return a path
 * or a summary.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// O suplemento COM, carregado por Word, Excel, PowerPoint e Outlook.
    /// </summary>
    [Guid(Clsid)]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId(ProgIdDoSuplemento)]
    public sealed class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// The COM class id applied through the Guid attribute; the host's COM registration has to
        /// use this same value, or the class can't be found.
        /// </summary>
        public const string Clsid = "3A1FE1F0-3A05-42F0-8C4D-2BFFE90DA229";

        /// <summary>ProgId do suplemento.</summary>
        public const string ProgIdDoSuplemento = "TalbeRaPDFPro.OfficeAddin";

        /// <summary>
        /// The host application object, called late-bound through dynamic; it is set in
        /// OnConnection and cleared in OnDisconnection.
        /// </summary>
        private dynamic aplicativo;
        /// <summary>
        /// Which Office program is hosting the add-in, as detected by Exportador; every export call
        /// passes it along with aplicativo.
        /// </summary>
        private Programa programa;

        /// <summary>
        /// Não é null só no Outlook.
        /// </summary>
        private SuplementoOutlook outlook;

        /// <summary>
        /// COM creates the add-in through this public parameterless constructor, so it must stay.
        /// </summary>
        public Connect()
        {
        }

        // ------------------------------------------------------------------
        // IDTExtensibility2
        // ------------------------------------------------------------------

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            aplicativo = application;
            programa = Exportador.Identificar(application);
            if (programa == Programa.Outlook) outlook = new SuplementoOutlook(application);
            // Assigning the COM add-in's Object property lets external automation reach this
            // instance's public methods, including the test entry points; a failure is ignored so
            // that loading carries on.
            try { ((dynamic)addInInst).Object = this; }
            catch (Exception) { }
        }

        /// <summary>
        /// The Outlook helper is shut down before the references are dropped, and the forced
        /// collection plus finalizer wait releases the COM wrappers now instead of at some later
        /// collection.
        /// </summary>
        public void OnDisconnection(int removeMode, ref Array custom)
        {
            if (outlook != null) { outlook.Encerrar(); outlook = null; }
            aplicativo = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// A failure in Iniciar is swallowed, so the add-in stays loaded even without its Outlook
        /// startup work.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            // Aqui o Outlook já abriu, ao contrário do OnConnection, que roda enquanto ele ainda inicia.
            if (outlook != null) { try { outlook.Iniciar(); } catch (Exception) { } }
        }

        /// <summary>
        /// outlook is not set to null here, so OnDisconnection calls Encerrar on it a second time.
        /// </summary>
        public void OnBeginShutdown(ref Array custom)
        {
            if (outlook != null) outlook.Encerrar();
        }

        // ------------------------------------------------------------------
        // IRibbonExtensibility
        // ------------------------------------------------------------------

        public string GetCustomUI(string ribbonId)
        {
            // Word, Excel and PowerPoint share one ribbon, and each Outlook window type gets its
            // own; any other ribbon id gets null, so this add-in supplies no XML for that window.
            switch (ribbonId)
            {
                case "Microsoft.Word.Document":
                case "Microsoft.Excel.Workbook":
                case "Microsoft.PowerPoint.Presentation":
                    return Recurso("Ribbon.xml");
                case "Microsoft.Outlook.Explorer": return Recurso("RibbonOutlook.xml");
                case "Microsoft.Outlook.Mail.Compose": return Recurso("RibbonOutlookNovaMensagem.xml");
                case "Microsoft.Outlook.Mail.Read": return Recurso("RibbonOutlookLeitura.xml");
                default: return null;
            }
        }

        /// <summary>
        /// The resource name is built from the image id and the size, e.g. imageId "pdf" on a 144
        /// DPI screen gives "TalbeRa.OfficeAddin.icons.pdf-64.png"; a missing resource or any error
        /// gives null.
        /// </summary>
        public object CarregarImagem(string imageId)
        {
            try
            {
                // 64 px em monitor com DPI alto (144+), 32 px no resto
                int tamanho = 32;
                // A Graphics object for the null window handle reports the screen's DPI.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    if (g.DpiX >= 144f) tamanho = 64;
                using (Stream stream = RecursoBinario("icons." + imageId + "-" + tamanho + ".png"))
                {
                    if (stream == null) return null;
                    // The image is copied into a new Bitmap before conversion, so the result does
                    // not depend on the image and stream that are disposed right after.
                    using (Image imagem = Image.FromStream(stream))
                        return ConversorDeImagem.ParaIPictureDisp(new Bitmap(imagem));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Callbacks do ribbon.
        // ------------------------------------------------------------------

        public void OnCriarPdf(object control)
        {
            // The title passed to Proteger is the caption of the error message if the action
            // fails.
            Proteger("Criar PDF", delegate { CriarComDialogo(false); });
        }

        public void OnCriarPdfA(object control)
        {
            Proteger("Criar PDF/A", delegate { CriarComDialogo(true); });
        }

        public void OnCriarEAbrir(object control)
        {
            // The ribbon button always opens the result; only the test entry point can create the
            // PDF without opening it.
            Proteger("Criar e abrir no TalbeRa", delegate { CriarEAbrir(true); });
        }

        public void OnCombinar(object control)
        {
            Proteger("Combinar com outros PDFs", Combinar);
        }

        public void OnPreferencias(object control)
        {
            Proteger("Preferências", delegate
            {
                // The preferences are read fresh each time, copied from the window by Aplicar and
                // written only when the user confirms with OK.
                Preferencias p = Preferencias.Ler();
                using (JanelaPreferencias janela = new JanelaPreferencias(p, Sobre()))
                    if (janela.ShowDialog(JanelaDona.Atual()) == DialogResult.OK)
                    {
                        janela.Aplicar(p);
                        p.Gravar();
                    }
            });
        }

        // ------------------------------------------------------------------
        // Outlook. O contexto (Selection/Item da mensagem aberta) é passado via control.Context.
        // ------------------------------------------------------------------

        public void OnOutlookMensagensNovo(object control) { NoOutlook("Converter mensagens", control, delegate(object c) { outlook.ConverterSelecao(c, false); }); }
        /// <summary>
        /// True means adding to an existing PDF and false means creating a new one, which is the
        /// only difference from the button above.
        /// </summary>
        public void OnOutlookMensagensAdicionar(object control) { NoOutlook("Adicionar a um PDF existente", control, delegate(object c) { outlook.ConverterSelecao(c, true); }); }
        public void OnOutlookPastaNovo(object control) { NoOutlook("Converter pasta", control, delegate(object c) { outlook.ConverterPasta(c, false); }); }
        public void OnOutlookPastaAdicionar(object control) { NoOutlook("Converter pasta", control, delegate(object c) { outlook.ConverterPasta(c, true); }); }
        public void OnOutlookAnexosComoPdf(object control) { NoOutlook("Salvar anexos como PDF", control, delegate(object c) { outlook.SalvarAnexosComoPdf(c); }); }
        public void OnOutlookConverterAnexosDaMensagem(object control) { NoOutlook("Converter anexos em PDF", control, delegate(object c) { outlook.ConverterAnexosDaMensagem(c); }); }
        public void OnOutlookAnexarComoPdf(object control) { NoOutlook("Anexar como PDF", control, delegate(object c) { outlook.AnexarComoPdf(c); }); }
        /// <summary>
        /// The ribbon context is not used here; the settings window only gets the version and path
        /// text from Sobre.
        /// </summary>
        public void OnOutlookConfiguracoes(object control) { NoOutlook("Configurações de conversão", control, delegate(object c) { outlook.Configuracoes(Sobre()); }); }
        public void OnOutlookArquivamento(object control) { NoOutlook("Arquivamento automático", control, delegate(object c) { outlook.ConfigurarArquivamento(); }); }

        /// <summary>No Outlook todo comando tem de dizer em cima de que a pessoa trabalha.</summary>
        private void NoOutlook(string titulo, object control, AcaoNoOutlook acao)
        {
            // The Outlook check runs inside Proteger, so pressing the button in another host shows
            // a message instead of throwing; the context object comes from the ribbon control's
            // Context property.
            Proteger(titulo, delegate
            {
                if (outlook == null) throw new InvalidOperationException("Este botão só funciona no Outlook.");
                acao(Com.Ler(control, "Context"));
            });
        }

        private delegate void AcaoNoOutlook(object contexto);

        // ------------------------------------------------------------------
        // Pontos de entrada dos testes automatizados.
        // ------------------------------------------------------------------

        public string TestarCriarEAbrir(bool abrirNoTalbeRa)
        {
            return CriarEAbrir(abrirNoTalbeRa);
        }

        public string TestarCriarPdf(string destino, bool pdfa)
        {
            // Unlike the ribbon path, there is no dialog, no wait cursor and no opening, and
            // exceptions go straight back to the test caller.
            Exportador.Exportar(Exportador.Ativo(aplicativo, programa), destino, pdfa, Preferencias.Ler());
            return destino;
        }

        public string TestarCombinar(string outros, string destino)
        {
            string cli = TalbeRaPdf.AcharCli();
            if (cli == null) throw new InvalidOperationException("TalbeRaPDFPro-cli.exe não encontrado.");
            Documento doc = Exportador.Ativo(aplicativo, programa);
            string primeiro = Exportador.ArquivoTemporario(doc.NomeBase);
            Exportador.Exportar(doc, primeiro, false, Preferencias.Ler());
            List<string> lista = new List<string>();
            lista.Add(primeiro);
            // outros holds paths separated by '|', with empty entries dropped, e.g. "a.pdf||b.pdf"
            // gives the list [temporary export, a.pdf, b.pdf].
            foreach (string outro in outros.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) lista.Add(outro);
            try { TalbeRaPdf.Combinar(cli, lista, destino); }
            finally { Exportador.ApagarSemErro(primeiro); }
            return destino;
        }

        // ------------------------------------------------------------------
        // Pontos de entrada dos testes do Outlook.
        // ------------------------------------------------------------------

        public object CriarMensagemDeTeste(string assunto, string html, string anexos, bool comoMsg)
        {
            // Outlook() throws when the host isn't Outlook, so every Outlook test method fails
            // fast in other hosts.
            return Outlook().CriarMensagemDeTeste(assunto, html, anexos, comoMsg);
        }

        public void DescartarItem(object item)
        {
            SuplementoOutlook.DescartarItem(item);
        }

        public string TestarConverterItem(object item, string destino)
        {
            return Resumo(Outlook().ConverterSemDialogos(new[] { item }, new Destino(ModoDeDestino.Novo, destino), true));
        }

        public string TestarCombinarItens(object primeiro, object segundo, string destino)
        {
            return Resumo(Outlook().ConverterSemDialogos(new[] { primeiro, segundo }, new Destino(ModoDeDestino.Novo, destino), true));
        }

        public string TestarAdicionarItem(object item, string pdfExistente)
        {
            return Resumo(Outlook().ConverterSemDialogos(new[] { item }, new Destino(ModoDeDestino.Adicionar, pdfExistente), false));
        }

        public string TestarAnexosComoPdf(object item, string pasta)
        {
            return Resumo(Outlook().AnexosParaPastaSemDialogos(item, pasta));
        }

        public string TestarConverterAnexosDaMensagem(object item)
        {
            return Resumo(Outlook().TrocarAnexosSemDialogos(item));
        }

        private SuplementoOutlook Outlook()
        {
            if (outlook == null) throw new InvalidOperationException("Este método só funciona no Outlook.");
            return outlook;
        }

        /// <summary>
        /// e.g. 2 converted, 1 file created and warnings "x" and "y" give "2 convertido(s); 1
        /// arquivo(s) criado(s); avisos: x | y"; when there are no warnings the suffix is left off.
        /// </summary>
        private static string Resumo(Relatorio r)
        {
            return r.Convertidas + " convertido(s); " + r.Criados.Count + " arquivo(s) criado(s)" + (r.Avisos.Count > 0 ? "; avisos: " + string.Join(" | ", r.Avisos.ToArray()) : "");
        }

        public string Versao
        {
            get { return typeof(Connect).Assembly.GetName().Version.ToString(); }
        }

        public string Diagnostico()
        {
            return "Programa: " + Exportador.NomeDoPrograma(programa) + Environment.NewLine
                 + Sobre();
        }

        // ------------------------------------------------------------------
        // Criação
        // ------------------------------------------------------------------

        private void CriarComDialogo(bool pdfa)
        {
            // The save dialog opens in the document's folder and suggests its base name plus
            // ".pdf"; cancelling returns before anything is exported.
            Documento doc = Exportador.Ativo(aplicativo, programa);
            Preferencias prefs = Preferencias.Ler();
            string saida;
            using (SaveFileDialog dialogo = new SaveFileDialog())
            {
                dialogo.Title = pdfa ? "Criar PDF/A" : "Criar PDF";
                dialogo.Filter = pdfa ? "PDF/A (*.pdf)|*.pdf" : "Arquivos PDF (*.pdf)|*.pdf";
                dialogo.DefaultExt = "pdf";
                dialogo.AddExtension = true;
                dialogo.OverwritePrompt = true;
                dialogo.InitialDirectory = doc.Pasta;
                dialogo.FileName = doc.NomeBase + ".pdf";
                if (dialogo.ShowDialog(JanelaDona.Atual()) != DialogResult.OK) return;
                saida = dialogo.FileName;
            }
            // The wait cursor covers only the export and is restored even when the export throws.
            using (new Ocupado())
            {
                Exportador.Exportar(doc, saida, pdfa, prefs);
            }
            if (prefs.AbrirAposCriar) TalbeRaPdf.Abrir(new[] { saida });
        }

        /// <summary>
        /// Cria um PDF temporário e, se pedido, abre; o nome do arquivo fica igual ao do
        /// documento. Devolve o caminho do PDF criado.
        /// </summary>
        private string CriarEAbrir(bool abrir)
        {
            // The PDF goes to a temporary file named after the document, so the document's own
            // folder is left untouched.
            Documento doc = Exportador.Ativo(aplicativo, programa);
            string saida = Exportador.ArquivoTemporario(doc.NomeBase);
            using (new Ocupado())
            {
                Exportador.Exportar(doc, saida, false, Preferencias.Ler());
            }
            if (abrir) TalbeRaPdf.Abrir(new[] { saida });
            return saida;
        }

        /// <summary>
        /// Exports the active document to a temporary PDF, puts it first, followed by the chosen
        /// PDFs in sorted order, and merges them with the command-line tool.
        /// </summary>
        private void Combinar()
        {
            Documento doc = Exportador.Ativo(aplicativo, programa);
            string[] extras;
            using (OpenFileDialog dialogo = new OpenFileDialog())
            {
                dialogo.Title = "Escolha os PDFs para combinar com \"" + doc.NomeBase + "\"";
                dialogo.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                dialogo.Multiselect = true;
                dialogo.InitialDirectory = doc.Pasta;
                if (dialogo.ShowDialog(JanelaDona.Atual()) != DialogResult.OK || dialogo.FileNames.Length == 0)
                    return;
                extras = dialogo.FileNames;
            }
            // na ordem alfabética, sem presumir que o seletor de arquivos entrega nisso
            Array.Sort(extras, StringComparer.CurrentCultureIgnoreCase);

            // The export runs only after the files have been chosen, so cancelling the first
            // dialog costs nothing.
            Preferencias prefs = Preferencias.Ler();
            string primeiro = Exportador.ArquivoTemporario(doc.NomeBase);
            using (new Ocupado()) Exportador.Exportar(doc, primeiro, false, prefs);

            List<string> todos = new List<string>();
            todos.Add(primeiro);
            todos.AddRange(extras);

            string cli = TalbeRaPdf.AcharCli();
            // Without the command-line tool there is no merge: all the files, the temporary export
            // first, are handed to TalbeRa to open instead.
            if (cli == null) { TalbeRaPdf.Abrir(todos); return; }

            string destino;
            using (SaveFileDialog dialogo = new SaveFileDialog())
            {
                dialogo.Title = "Salvar o PDF combinado";
                dialogo.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                dialogo.DefaultExt = "pdf";
                dialogo.AddExtension = true;
                dialogo.OverwritePrompt = true;
                dialogo.InitialDirectory = doc.Pasta;
                dialogo.FileName = doc.NomeBase + " - combinado.pdf";
                // Cancelling here deletes the temporary export that has already been written.
                if (dialogo.ShowDialog(JanelaDona.Atual()) != DialogResult.OK) { Exportador.ApagarSemErro(primeiro); return; }
                destino = dialogo.FileName;
            }
            // The finally deletes the temporary file even when the destination clashes or the
            // merge throws, and Proteger shows the error; the result opens only after a
            // successful merge.
            try
            {
                // o destino tem que ficar fora da lista; compara os caminhos já expandidos
                foreach (string arquivo in todos)
                    if (string.Equals(Path.GetFullPath(arquivo), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("O PDF combinado não pode substituir um dos arquivos que estão sendo combinados. Escolha outro nome.");

                using (new Ocupado()) TalbeRaPdf.Combinar(cli, todos, destino);
            }
            finally { Exportador.ApagarSemErro(primeiro); }
            TalbeRaPdf.Abrir(new[] { destino });
        }

        // ------------------------------------------------------------------
        // Comum
        // ------------------------------------------------------------------

        private delegate void Acao();

        /// <summary>
        /// Wrapped exceptions are unwrapped down to the innermost one, e.g. a
        /// TargetInvocationException around an IOException shows the IOException's message.
        /// </summary>
        private static void Proteger(string titulo, Acao acao)
        {
            try { acao(); }
            catch (Exception ex)
            {
                // exception transportada por InvokeMember: a mensagem útil está na interna
                Exception real = ex;
                while (real is TargetInvocationException && real.InnerException != null) real = real.InnerException;
                Mensagens.Erro(titulo, real.Message);
            }
        }

        /// <summary>
        /// Shows the wait cursor while it is alive and restores the previous cursor on Dispose, so
        /// a using block resets it even when an exception is thrown.
        /// </summary>
        private sealed class Ocupado : IDisposable
        {
            private readonly Cursor anterior;

            internal Ocupado()
            {
                anterior = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
            }

            public void Dispose()
            {
                Cursor.Current = anterior;
            }
        }

        /// <summary>
        /// Builds the text shown in the preferences window, the Outlook settings and Diagnostico:
        /// the add-in version, the process bitness and where the PDF program and its command-line
        /// tool were found.
        /// </summary>
        private static string Sobre()
        {
            // a versão e a arquitetura daqui são as do suplemento, não as do sistema operacional
            string exe = TalbeRaPdf.AcharExe();
            StringBuilder sb = new StringBuilder();
            sb.Append("Suplemento TalbeRa PDF ").Append(typeof(Connect).Assembly.GetName().Version.ToString(3));
            sb.Append(Environment.Is64BitProcess ? " (64 bits)" : " (32 bits)").Append(Environment.NewLine);
            sb.Append("TalbeRa PDF Pro: ").Append(exe == null ? "não encontrado" : exe).Append(Environment.NewLine);
            string cli = TalbeRaPdf.AcharCli();
            sb.Append("Linha de comando: ").Append(cli == null ? "não encontrada" : cli);
            return sb.ToString();
        }

        /// <summary>
        /// Returns the resource as UTF-8 text, or null when it is missing, and that null flows back
        /// from GetCustomUI.
        /// </summary>
        private static string Recurso(string nome)
        {
            using (Stream stream = RecursoBinario(nome))
            {
                if (stream == null) return null;
                using (StreamReader leitor = new StreamReader(stream, Encoding.UTF8)) return leitor.ReadToEnd();
            }
        }

        private static Stream RecursoBinario(string nome)
        {
            // Resource names carry the namespace prefix, e.g. "Ribbon.xml" is looked up as
            // "TalbeRa.OfficeAddin.Ribbon.xml"; an unknown name gives null.
            return typeof(Connect).Assembly.GetManifestResourceStream("TalbeRa.OfficeAddin." + nome);
        }
    }
}
