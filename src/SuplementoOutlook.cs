/*
 * Drives Outlook through late-bound COM calls to turn selected messages, whole mail folders or
 * attachments into PDF files. Each button entry point checks the shared busy flag and gathers
 * items into ItemDeEmail records, which keep either the live COM object or the EntryID/StoreID
 * pair used to fetch it again. It then asks for a destination and runs the work under a
 * cancellable progress window, kept in progressoAtual so Encerrar can cancel it. Converter has
 * Outlook save each message into a temporary working folder and Word turn that file into PDF. The
 * results are then copied as they are, or merged, bookmarked and given embedded attachments by a
 * step script run by the external command-line tool. A timer starts the archiving path, which
 * reads only messages newer than a per-folder mark, adds them to one PDF per folder and appends a
 * log next to those PDFs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace TalbeRa.OfficeAddin
{
    // O suplemento do Outlook. Fala com o Outlook por late binding (COM tardio).
    internal sealed class SuplementoOutlook
    {
        // Constantes do Outlook (olTXT, olDoc, olMHTML, olByValue…) http://msdn.microsoft.com/en-us/library/office/ff860669.aspx
        private const int OlTxt = 0;
        private const int OlDoc = 4;
        private const int OlMhtml = 10;
        private const int OlByValue = 1;
        private const int OlByReference = 4;
        private const int OlEmbeddedItem = 5;
        private const int OlOle = 6;
        /// <summary>
        /// Passed to Close so the item is closed and its unsaved changes are dropped.
        /// </summary>
        private const int OlDiscard = 1;
        /// <summary>
        /// OlFolder, OlExplorer, OlInspector and OlSelection are compared with a COM object's Class
        /// property in Selecao, Pasta and ItemDoInspetor to decide what the button context is.
        /// </summary>
        private const int OlFolder = 2;
        private const int OlExplorer = 34;
        private const int OlInspector = 35;
        private const int OlSelection = 74;
        /// <summary>
        /// Used both as the item type for CreateItem and as the DefaultItemType value that marks a
        /// folder as a mail folder.
        /// </summary>
        private const int OlMailItemPadrao = 0;
        /// <summary>
        /// Compared with the item's BodyFormat; the attachment Position is passed on only for
        /// rich-text bodies.
        /// </summary>
        private const int OlFormatRichText = 3;

        // Propriedades MAPI olhadas nos anexos:
        //   0x7FFE000B é PR_ATTACH_HIDDEN (anexo oculto); 0x3712001F é
        //   PR_ATTACH_CONTENT_ID (por onde o HTML cita "cid:")
        // http://msdn.microsoft.com/en-us/library/office/ff863971.aspx
        private const string PropOculto = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";
        private const string PropContentId = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";

        /// <summary>
        /// The Outlook Application object handed in by the host; this class reads Session and
        /// creates items through it but never releases it.
        /// </summary>
        private readonly object aplicativo;
        /// <summary>
        /// Filled lazily by the Sessao property and released and set back to null in Encerrar.
        /// </summary>
        private object sessao;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the thread that owns the message loop, the same
        /// thread as the Outlook UI calls.
        /// </summary>
        private Timer relogio;
        // A janela de progresso da conversão em curso, para cancelar ao fechar o Outlook
        private JanelaProgresso progressoAtual;
        /// <summary>
        /// Set once by Encerrar; VerificarArquivamento returns early when it is set, so no
        /// archiving starts during shutdown.
        /// </summary>
        private bool encerrando;
        // Uma conversão de cada vez
        private static bool ocupado;

        /// <summary>
        /// Only stores the application object; nothing runs until Iniciar is called.
        /// </summary>
        internal SuplementoOutlook(object aplicativo)
        {
            this.aplicativo = aplicativo;
        }

        /// <summary>
        /// The first read fetches Session from the application, and later reads reuse the cached
        /// object until Encerrar clears it.
        /// </summary>
        private object Sessao
        {
            get
            {
                if (this.sessao == null)
                {
                    this.sessao = Com.Ler(this.aplicativo, "Session");
                }
                return this.sessao;
            }
        }

        /// <summary>
        /// Creates the timer with a three-minute first interval; the Tick handler then lengthens
        /// it.
        /// </summary>
        internal void Iniciar()
        {
            this.relogio = new Timer();
            this.relogio.Interval = 3 * 60 * 1000;
            this.relogio.Tick += delegate
            {
                // Setting the interval inside the handler turns the first three-minute wait into
                // hourly ticks from then on; repeating the assignment on later ticks changes
                // nothing.
                this.relogio.Interval = 60 * 60 * 1000;
                // Passing false keeps the active, folder, destination and elapsed-days checks; any
                // exception is swallowed so the timer keeps ticking.
                try { this.VerificarArquivamento(false); } catch (Exception) { }
            };
            // Verifica no início (3 minutos depois de abrir) e depois de hora em hora
            this.relogio.Start();
        }

        /// <summary>
        /// Sets the flag first so a tick arriving during shutdown returns at once, then stops the
        /// timer, asks any running conversion to cancel and releases the session.
        /// </summary>
        internal void Encerrar()
        {
            this.encerrando = true;
            if (this.relogio != null)
            {
                this.relogio.Stop();
                this.relogio.Dispose();
                this.relogio = null;
            }
            if (this.progressoAtual != null)
            {
                // The running loop notices the cancel at its next Verificar, throws
                // OperationCanceledException and closes its window in its own finally block.
                this.progressoAtual.Cancelar();
            }
            Com.Liberar(this.sessao);
            this.sessao = null;
        }

        // --- Botões ------------------------------------------------------------

        internal void ConverterSelecao(object contexto, bool adicionar)
        {
            // Livre shows an error and returns false while another conversion holds the static
            // busy flag.
            if (!this.Livre())
            {
                return;
            }
            Relatorio r = new Relatorio();
            // Warnings from unreadable or non-mail items go into r, which Detalhes appends to the
            // error text when nothing usable was selected.
            List<ItemDeEmail> itens = this.Selecao(contexto, r);
            if (itens.Count == 0)
            {
                Mensagens.Erro(
                    "Converter mensagens",
                    "Selecione uma ou mais mensagens." + Detalhes(r));
                return;
            }
            // A single message suggests its own file name (with the date when DataNoNome is on);
            // several messages suggest "Mensagens " plus today's date as year-month-day in
            // invariant culture.
            string nome = itens.Count == 1
                ? itens[0].NomeDoArquivo(PreferenciasOutlook.Ler().DataNoNome)
                : "Mensagens " + DateTime.Now.ToString(
                    "yyyy-MM-dd", CultureInfo.InvariantCulture);
            this.Executar(itens, adicionar, nome, r);
        }

        internal void ConverterPasta(object contexto, bool adicionar)
        {
            if (!this.Livre())
            {
                return;
            }
            // Pasta returns the context itself when it is a folder, the explorer's current folder
            // when it is an explorer, and null otherwise.
            object pasta = Pasta(contexto);
            if (pasta == null)
            {
                Mensagens.Erro("Converter pasta", "Selecione uma pasta de e-mail.");
                return;
            }
            string nome = Texto(pasta, "Name");
            // An unreadable DefaultItemType falls back to the mail value, so such a folder is
            // treated as a mail folder.
            if (Inteiro(pasta, "DefaultItemType", OlMailItemPadrao) != OlMailItemPadrao)
            {
                Mensagens.Erro(
                    "Converter pasta",
                    "\"" + nome + "\" não é uma pasta de e-mail.");
                return;
            }
            bool subpastas = false;
            // Contar gives 0 for a null or unreadable collection, which skips the subfolder
            // question.
            int tem = Contar(Com.Ler(pasta, "Folders"));
            if (tem > 0)
            {
                // Cancel aborts, Yes reads subfolders recursively, No reads only this folder's
                // items.
                DialogResult r = MessageBox.Show(
                    JanelaDona.Atual(),
                    "A pasta \"" + nome + "\" tem " + tem + (tem == 1 ? " subpasta" : " subpastas")
                        + ". Incluir as mensagens das subpastas também?",
                    "TalbeRa PDF - Converter pasta",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                if (r == DialogResult.Cancel)
                {
                    return;
                }
                subpastas = r == DialogResult.Yes;
            }
            Relatorio rel = new Relatorio();
            // The reading phase sets the busy flag and shows its own progress window; both are
            // cleared in the finally before Executar, which takes them again for the conversion
            // phase.
            ocupado = true;
            List<ItemDeEmail> itens;
            JanelaProgresso p = new JanelaProgresso("TalbeRa PDF - Lendo a pasta");
            this.progressoAtual = p;
            try
            {
                p.Mostrar();
                itens = new List<ItemDeEmail>();
                // DateTime.MinValue means no date cutoff, so LerPasta reads every item in the
                // collection's own order without sorting.
                this.LerPasta(pasta, subpastas, null, itens, rel, p, DateTime.MinValue);
            }
            catch (OperationCanceledException)
            {
                // A cancel while reading returns silently; the finally still closes the window and
                // clears the busy flag.
                return;
            }
            finally
            {
                p.Fechar();
                p.Dispose();
                this.progressoAtual = null;
                ocupado = false;
            }
            if (itens.Count == 0)
            {
                Mensagens.Erro(
                    "Converter pasta",
                    "A pasta \"" + nome + "\" não tem mensagens para converter." + Detalhes(rel));
                return;
            }
            // The folder name, passed through Exportador.NomeSeguro, becomes the suggested file
            // name, and the reading warnings in rel carry on into the conversion report.
            this.Executar(itens, adicionar, Exportador.NomeSeguro(nome, 100, "Pasta"), rel);
        }

        internal void SalvarAnexosComoPdf(object contexto)
        {
            if (!this.Livre())
            {
                return;
            }
            Relatorio r = new Relatorio();
            List<ItemDeEmail> itens = this.Selecao(contexto, r);
            if (itens.Count == 0)
            {
                Mensagens.Erro(
                    "Salvar anexos como PDF",
                    "Selecione uma ou mais mensagens com anexos." + Detalhes(r));
                return;
            }
            PreferenciasOutlook p = PreferenciasOutlook.Ler();
            string pasta;
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Pasta onde os anexos convertidos em PDF serão salvos";
                dlg.ShowNewFolderButton = true;
                // PastaInicial uses the last remembered folder if it still exists, otherwise the
                // user's Documents folder.
                dlg.SelectedPath = PastaInicial(p);
                if (dlg.ShowDialog(JanelaDona.Atual()) != DialogResult.OK)
                {
                    return;
                }
                pasta = dlg.SelectedPath;
            }
            // The chosen folder is remembered before any conversion runs, so it is kept even when
            // the user later cancels.
            PreferenciasOutlook.GravarUltimaPasta(pasta);
            bool cancelado = false;
            ocupado = true;
            JanelaProgresso prog = new JanelaProgresso("TalbeRa PDF - Salvando anexos como PDF");
            this.progressoAtual = prog;
            try
            {
                prog.Mostrar();
                // AnexosParaPasta saves each selected message's real attachments and converts each
                // into its own PDF inside the chosen folder, counting them in r.Criados.
                this.AnexosParaPasta(itens, pasta, prog, r);
            }
            catch (OperationCanceledException)
            {
                cancelado = true;
            }
            finally
            {
                prog.Fechar();
                prog.Dispose();
                this.progressoAtual = null;
                ocupado = false;
            }
            // Files already written stay on disk after a cancel, so the count of created PDFs is
            // reported in both cases.
            string msg = (cancelado ? "Cancelado. " : "")
                + r.Criados.Count + (r.Criados.Count == 1 ? " PDF salvo em " : " PDFs salvos em ")
                + pasta + ".";
            if (r.Avisos.Count > 0)
            {
                msg += Environment.NewLine + Environment.NewLine
                    + "Não convertidos:" + Environment.NewLine + r.TextoDosAvisos(15);
            }
            // The offer to open the folder appears only when at least one PDF exists; otherwise
            // the same text is shown as an error.
            if (r.Criados.Count > 0)
            {
                if (Mensagens.Perguntar(msg + Environment.NewLine + Environment.NewLine + "Abrir a pasta?"))
                {
                    AbrirPasta(pasta);
                }
            }
            else
            {
                Mensagens.Erro("Salvar anexos como PDF", msg);
            }
        }

        internal void ConverterAnexosDaMensagem(object contexto)
        {
            if (!this.Livre())
            {
                return;
            }
            // ItemDoInspetor throws InvalidOperationException when the context is not an
            // inspector, and that exception is not caught here.
            object vivo = ItemDoInspetor(contexto);
            // The list holds live attachment objects; TrocarAnexosPorPdf releases each one in its
            // own finally block.
            List<object> anexos = AnexosConvertiveis(vivo);
            if (anexos.Count == 0)
            {
                Mensagens.Erro(
                    "Converter anexos em PDF",
                    "Esta mensagem não tem anexos do Office, imagens ou mensagens para converter."
                    + " PDFs e outros arquivos ficam como estão.");
                return;
            }
            StringBuilder nomes = new StringBuilder();
            foreach (object a in anexos)
            {
                nomes.Append("• ").Append(Texto(a, "FileName")).Append(Environment.NewLine);
            }
            // The confirmation lists every file name that will be replaced, one bullet per line.
            if (!Mensagens.Perguntar(
                    "Substituir " + (anexos.Count == 1 ? "este anexo pela versão" : "estes anexos pelas versões")
                    + " em PDF?" + Environment.NewLine + Environment.NewLine + nomes.ToString()))
            {
                return;
            }
            Relatorio r = new Relatorio();
            ocupado = true;
            JanelaProgresso p = new JanelaProgresso("TalbeRa PDF - Convertendo anexos");
            this.progressoAtual = p;
            try
            {
                p.Mostrar();
                this.TrocarAnexosPorPdf(vivo, anexos, p, r);
            }
            catch (OperationCanceledException) { }
            finally
            {
                p.Fechar();
                p.Dispose();
                this.progressoAtual = null;
                ocupado = false;
            }
            // Nothing is shown on full success; the report appears only when some attachment could
            // not be converted.
            if (r.Avisos.Count > 0)
            {
                Mensagens.Erro(
                    "Converter anexos em PDF",
                    r.Convertidas + " convertido(s). Ficaram como estavam:" + Environment.NewLine
                    + Environment.NewLine + r.TextoDosAvisos(15));
            }
        }

        internal void AnexarComoPdf(object contexto)
        {
            if (!this.Livre())
            {
                return;
            }
            object vivo = ItemDoInspetor(contexto);
            string[] arquivos;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Escolha os arquivos para anexar como PDF";
                // Filtro builds the first filter entry from the converter extension lists plus
                // *.pdf; the second entry accepts any file.
                dlg.Filter = "Documentos do Office, imagens e PDFs|" + Filtro()
                    + "|Todos os arquivos (*.*)|*.*";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(JanelaDona.Atual()) != DialogResult.OK || dlg.FileNames.Length == 0)
                {
                    return;
                }
                arquivos = dlg.FileNames;
            }
            Relatorio r = new Relatorio();
            // The working folder is created before the try block, and its finally deletes it after
            // the PDFs have been attached.
            string pasta = PastaDeTrabalho();
            ocupado = true;
            JanelaProgresso p = new JanelaProgresso("TalbeRa PDF - Anexando como PDF");
            this.progressoAtual = p;
            try
            {
                p.Mostrar();
                object coleção = Com.Ler(vivo, "Attachments");
                using (Conversores conv = new Conversores(Preferencias.Ler()))
                {
                    for (int i = 0; i < arquivos.Length; i++)
                    {
                        // A cancel here breaks out instead of throwing, so the attachments added
                        // so far stay on the message and the warning report is still shown.
                        if (p.Cancelado) { break; }
                        string arq = arquivos[i];
                        string nome = Path.GetFileName(arq);
                        p.Avancar(i, arquivos.Length, "Convertendo " + nome);
                        string pdf;
                        // A file that is already a PDF is attached directly from its original
                        // location.
                        if (Conversores.EhPdf(arq))
                        {
                            pdf = arq;
                        }
                        else if (Conversores.Convertivel(arq))
                        {
                            // Converted copies are named after the source file inside the working
                            // folder; CaminhoLivre keeps sources with the same base name apart,
                            // for example a.docx and a.xlsx become a.pdf and "a (2).pdf".
                            pdf = Path.Combine(pasta, Exportador.NomeSeguro(
                                Path.GetFileNameWithoutExtension(arq), 120, "anexo") + ".pdf");
                            pdf = CaminhoLivre(
                                Path.GetDirectoryName(pdf),
                                Path.GetFileNameWithoutExtension(pdf),
                                ".pdf");
                            // ParaPdf returns null on success or a failure text, which becomes a
                            // warning before moving to the next file.
                            string falha = conv.ParaPdf(arq, pdf);
                            if (falha != null)
                            {
                                r.Aviso(nome + ": " + falha);
                                continue;
                            }
                        }
                        else
                        {
                            r.Aviso(nome + ": formato que não pode ser convertido em PDF");
                            continue;
                        }
                        // Adds the PDF by value with no position and its file name as the display
                        // name; deleting the working folder later relies on the by-value
                        // attachment holding its own copy of the file.
                        Com.Invocar(coleção, "Add", pdf, OlByValue, Missing.Value, Path.GetFileName(pdf));
                        r.Convertidas++;
                    }
                }
                Com.Liberar(coleção);
            }
            finally
            {
                p.Fechar();
                p.Dispose();
                this.progressoAtual = null;
                ocupado = false;
                // Exceptions other than the ones handled inside the loop propagate to the caller
                // after this cleanup has run.
                ApagarPasta(pasta);
            }
            if (r.Avisos.Count > 0)
            {
                Mensagens.Erro(
                    "Anexar como PDF",
                    "Não anexados:"
                    + Environment.NewLine + Environment.NewLine + r.TextoDosAvisos(15));
            }
        }

        /// <summary>
        /// Edits are applied to the loaded preferences and saved only when the dialog returns OK;
        /// any other result leaves the stored settings unchanged.
        /// </summary>
        internal void Configuracoes(string sobre)
        {
            PreferenciasOutlook p = PreferenciasOutlook.Ler();
            using (JanelaConversaoOutlook janela = new JanelaConversaoOutlook(p, sobre))
            {
                if (janela.ShowDialog(JanelaDona.Atual()) == DialogResult.OK)
                {
                    janela.Aplicar(p);
                    p.Gravar();
                }
            }
        }

        internal void ConfigurarArquivamento()
        {
            PreferenciasOutlook p = PreferenciasOutlook.Ler();
            bool agora;
            // EscolherPasta is passed as a callback so the dialog can ask Outlook's folder picker
            // for folders to archive.
            using (JanelaArquivamento janela = new JanelaArquivamento(p, this.EscolherPasta))
            {
                if (janela.ShowDialog(JanelaDona.Atual()) != DialogResult.OK)
                {
                    return;
                }
                janela.Aplicar(p);
                p.Gravar();
                // ArquivarAgora is read before the dialog is disposed.
                agora = janela.ArquivarAgora;
            }
            // Settings are saved even when a conversion is running; only the immediate run is
            // skipped, and Livre reports why.
            if (!agora || !this.Livre()) { return; }
            // Calls Arquivar directly, so the active flag and the elapsed-days check in
            // VerificarArquivamento do not apply to an immediate run.
            Relatorio r = this.Arquivar(p);
            string msg = r.Convertidas + (r.Convertidas == 1 ? " mensagem arquivada." : " mensagens arquivadas.");
            if (r.Avisos.Count > 0)
            {
                msg += Environment.NewLine + Environment.NewLine + r.TextoDosAvisos(15);
            }
            MessageBox.Show(
                JanelaDona.Atual(),
                msg,
                "TalbeRa PDF - Arquivamento automático",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private PastaArquivada EscolherPasta()
        {
            // PickFolder returns null when the user cancels the picker, which this method passes
            // on as null.
            object pasta = Com.Invocar(this.Sessao, "PickFolder");
            if (pasta == null) { return null; }
            try
            {
                if (Inteiro(pasta, "DefaultItemType", OlMailItemPadrao) != OlMailItemPadrao)
                {
                    Mensagens.Erro("Arquivamento automático", "\"" + Texto(pasta, "Name") + "\" não é uma pasta de e-mail.");
                    return null;
                }
                PastaArquivada p = new PastaArquivada();
                // StoreID and EntryID are what Arquivar later hands to GetFolderFromID to find the
                // folder again.
                p.StoreId = Texto(pasta, "StoreID");
                p.EntryId = Texto(pasta, "EntryID");
                // Leading backslashes of FolderPath are trimmed, for example "\\Mailbox\Inbox"
                // becomes "Mailbox\Inbox"; an empty path falls back to the folder's Name.
                p.Nome = Texto(pasta, "FolderPath").TrimStart('\\');
                if (p.Nome.Length == 0) { p.Nome = Texto(pasta, "Name"); }
                return p;
            }
            finally { Com.Liberar(pasta); }
        }

        // Converte itens já abertos pelo chamador, sem diálogos
        internal Relatorio ConverterSemDialogos(IList<object> itensVivos, Destino destino, bool incorporarAnexos)
        {
            // Items are read with manterVivo true, so Converter uses the caller's objects directly
            // and never releases them; ownership stays with the caller.
            Relatorio r = new Relatorio();
            List<ItemDeEmail> itens = new List<ItemDeEmail>();
            foreach (object item in itensVivos)
            {
                ItemDeEmail e = Ler(item, r, null, true);
                if (e != null) { itens.Add(e); }
            }
            PreferenciasOutlook p = PreferenciasOutlook.Ler();
            // Only these two options are overridden, on a freshly read copy that is never saved,
            // so stored preferences are not affected.
            p.IncorporarAnexos = incorporarAnexos;
            // One PDF per message is chosen exactly when the destination is a folder.
            p.UmPdfPorMensagem = destino.Modo == ModoDeDestino.Pasta;
            // Converter returns false when no message produced a PDF; that case is raised as an
            // exception carrying the collected warnings, and Converter can also throw its own
            // exceptions here.
            if (!this.Converter(itens, destino, p, null, r))
            {
                throw new InvalidOperationException("Nada foi convertido. " + r.TextoDosAvisos(OlMhtml));
            }
            return r;
        }

        // Salva os anexos de uma mensagem como PDF numa pasta, sem diálogos
        internal Relatorio AnexosParaPastaSemDialogos(object item, string pasta)
        {
            Relatorio r = new Relatorio();
            List<ItemDeEmail> itens = new List<ItemDeEmail>();
            // manterVivo true keeps the caller's item as the live object, so AnexosParaPasta
            // neither fetches nor releases it.
            ItemDeEmail e = Ler(item, r, null, true);
            if (e != null) { itens.Add(e); }
            // A null progress window makes Verificar and Avancar do nothing, so this run cannot be
            // cancelled and shows no window.
            this.AnexosParaPasta(itens, pasta, null, r);
            return r;
        }

        internal Relatorio TrocarAnexosSemDialogos(object item)
        {
            Relatorio r = new Relatorio();
            // The attachment list is built with the same filter as the button, and each live
            // attachment is released inside TrocarAnexosPorPdf.
            this.TrocarAnexosPorPdf(item, AnexosConvertiveis(item), null, r);
            return r;
        }

        // Cria uma mensagem de teste com o assunto, o HTML e os anexos dados
        // comoMsg devolve o item já salvo num .msg e aberto de novo
        internal object CriarMensagemDeTeste(string assunto, string html, string anexos, bool comoMsg)
        {
            // The item type argument is the mail item value, so a new unsent mail item is created.
            object m = Com.Invocar(this.aplicativo, "CreateItem", OlMailItemPadrao);
            Com.Definir(m, "Subject", assunto);
            Com.Definir(m, "HTMLBody", html);
            if (!string.IsNullOrEmpty(anexos))
            {
                object coleção = Com.Ler(m, "Attachments");
                // Attachment paths are separated by '|'; empty entries are skipped, and each file
                // is attached by value under its file name.
                string[] partes = anexos.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string caminho in partes)
                {
                    Com.Invocar(coleção, "Add", caminho, OlByValue, Missing.Value, Path.GetFileName(caminho));
                }
                Com.Liberar(coleção);
            }
            // Without comoMsg the unsaved in-memory item is returned and the caller must close or
            // release it.
            if (!comoMsg) { return m; }
            // The .msg file gets a unique name from the first 12 hex characters of a new GUID
            // inside the temporary folder; it is not deleted here.
            string msgTmp = Path.Combine(Exportador.PastaTemporaria(), "teste-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".msg");
            // 9 é olMSGUnicode
            Com.Invocar(m, "SaveAs", msgTmp, 9);
            // OpenSharedItem reloads the saved file, so the returned object is loaded from the
            // .msg while the created item is closed without saving.
            object lido = Com.Invocar(this.Sessao, "OpenSharedItem", msgTmp);
            DescartarItem(m);
            return lido;
        }

        // Fecha a mensagem descartando as alterações
        internal static void DescartarItem(object item)
        {
            // Errors are ignored, so closing an item that is already closed or released does not
            // interrupt the caller.
            try { Com.Invocar(item, "Close", OlDiscard); }
            catch (Exception) { }
        }

        // --- Conversão ---------------------------------------------------------

        private bool Livre()
        {
            // The flag is static, so it is shared by every instance of this class in the process.
            if (ocupado)
            {
                Mensagens.Erro(
                    "Conversão em andamento",
                    "Já há uma conversão do TalbeRa PDF em andamento. Espere terminar ou cancele-a.");
                return false;
            }
            return true;
        }

        private void Executar(List<ItemDeEmail> itens, bool adicionar, string nomeSugerido, Relatorio r)
        {
            PreferenciasOutlook p = PreferenciasOutlook.Ler();
            // A null destination means the user cancelled a dialog or the command-line tool was
            // missing for appending; both were already handled.
            Destino destino = this.EscolherDestino(itens.Count, adicionar, nomeSugerido, p);
            if (destino == null)
            {
                return;
            }
            // Above 300 messages the user must confirm before the long conversion starts.
            if (itens.Count > 300
                && !Mensagens.Perguntar(
                    "São " + itens.Count + " mensagens. A conversão pode levar vários minutos (o Outlook continua respondendo, e dá para cancelar). Continuar?"))
            {
                return;
            }
            bool feitas = false;
            bool cancelado = false;
            ocupado = true;
            JanelaProgresso prog = new JanelaProgresso("TalbeRa PDF - Convertendo mensagens");
            this.progressoAtual = prog;
            try
            {
                prog.Mostrar();
                feitas = this.Converter(itens, destino, p, prog, r);
            }
            catch (OperationCanceledException)
            {
                cancelado = true;
            }
            finally
            {
                prog.Fechar();
                prog.Dispose();
                this.progressoAtual = null;
                ocupado = false;
            }
            // Only folder mode copies files into place one by one as it goes; new and append modes
            // build in the working folder and copy at the end, so a cancel in those modes leaves
            // the target untouched.
            if (cancelado)
            {
                Mensagens.Erro(
                    "Converter mensagens",
                    destino.Modo == ModoDeDestino.Pasta && r.Criados.Count > 0
                        ? "Conversão cancelada. " + r.Criados.Count + " PDF(s) já tinham sido salvos em " + destino.Caminho + "."
                        : "Conversão cancelada. Nenhum arquivo foi criado ou alterado.");
                return;
            }
            // Warnings are shown even on success; the count prefix appears only when at least one
            // message was converted.
            if (r.Avisos.Count > 0)
            {
                Mensagens.Erro(
                    "Converter mensagens",
                    (feitas ? r.Convertidas + " de " + itens.Count + " mensagens convertidas. " : "")
                        + "Avisos:" + Environment.NewLine + Environment.NewLine
                        + r.TextoDosAvisos(15));
            }
            // A run that created nothing opens nothing.
            if (!feitas || r.Criados.Count == 0)
            {
                return;
            }
            if (p.AbrirAposCriar)
            {
                // In folder mode with more than 10 files the folder is opened instead of launching
                // each PDF.
                if (destino.Modo == ModoDeDestino.Pasta && r.Criados.Count > 10)
                {
                    AbrirPasta(destino.Caminho);
                }
                else
                {
                    TalbeRaPdf.Abrir(r.Criados);
                }
            }
        }

        private Destino EscolherDestino(int quantas, bool adicionar, string nomeSugerido, PreferenciasOutlook p)
        {
            // AcharCli returns null when the command-line tool is missing; appending and merging
            // several messages both depend on it.
            string cli = TalbeRaPdf.AcharCli();
            if (adicionar)
            {
                if (cli == null)
                {
                    Mensagens.Erro(
                        "Adicionar a um PDF existente",
                        "Para acrescentar mensagens a um PDF é preciso o TalbeRa PDF Pro instalado (TalbeRaPDFPro-cli.exe), que não foi encontrado.");
                    return null;
                }
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "Escolha o PDF ao qual as mensagens serão acrescentadas";
                    dlg.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                    dlg.InitialDirectory = PastaInicial(p);
                    if (dlg.ShowDialog(JanelaDona.Atual()) != DialogResult.OK)
                    {
                        return null;
                    }
                    // The folder of the chosen PDF is remembered as the next starting folder.
                    PreferenciasOutlook.GravarUltimaPasta(Path.GetDirectoryName(dlg.FileName));
                    return new Destino(ModoDeDestino.Adicionar, dlg.FileName);
                }
            }
            // One PDF per message applies only to more than one message; a single message always
            // goes through the save dialog.
            bool umPorMensagem = p.UmPdfPorMensagem && quantas > 1;
            // Without the tool, several messages cannot be merged, so the user is told and the
            // folder mode is used instead.
            if (!umPorMensagem && quantas > 1 && cli == null)
            {
                Mensagens.Erro(
                    "Converter mensagens",
                    "Para juntar várias mensagens num só PDF é preciso o TalbeRa PDF Pro instalado (TalbeRaPDFPro-cli.exe), que não foi encontrado. Será criado um PDF para cada mensagem, na pasta que você escolher.");
                umPorMensagem = true;
            }
            if (umPorMensagem)
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Pasta onde será salvo um PDF para cada mensagem";
                    dlg.ShowNewFolderButton = true;
                    dlg.SelectedPath = PastaInicial(p);
                    if (dlg.ShowDialog(JanelaDona.Atual()) != DialogResult.OK)
                    {
                        return null;
                    }
                    PreferenciasOutlook.GravarUltimaPasta(dlg.SelectedPath);
                    return new Destino(ModoDeDestino.Pasta, dlg.SelectedPath);
                }
            }
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = quantas == 1 ? "Salvar a mensagem como PDF" : "Salvar as mensagens como PDF";
                dlg.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                dlg.DefaultExt = "pdf";
                dlg.AddExtension = true;
                // The overwrite prompt is the only guard here; the file is replaced later by
                // Substituir with overwrite enabled.
                dlg.OverwritePrompt = true;
                dlg.InitialDirectory = PastaInicial(p);
                dlg.FileName = nomeSugerido + ".pdf";
                if (dlg.ShowDialog(JanelaDona.Atual()) != DialogResult.OK)
                {
                    return null;
                }
                PreferenciasOutlook.GravarUltimaPasta(Path.GetDirectoryName(dlg.FileName));
                return new Destino(ModoDeDestino.Novo, dlg.FileName);
            }
        }

        // Converte as mensagens no destino escolhido (PDF novo, acrescentado, ou um por mensagem, numa pasta)
        internal bool Converter(List<ItemDeEmail> itens, Destino destino, PreferenciasOutlook p, JanelaProgresso progresso, Relatorio r)
        {
            // Sorting rearranges the caller's list in place, so the caller sees the new order
            // afterwards.
            Ordenar(itens, p.Ordem);
            string cli = TalbeRaPdf.AcharCli();
            // Folder mode and a single new PDF can be finished by copying files; appending, or
            // merging several into one file, needs the tool, so the run fails before any work.
            if (cli == null && (destino.Modo == ModoDeDestino.Adicionar
                 || (destino.Modo == ModoDeDestino.Novo && itens.Count > 1)))
            {
                throw new InvalidOperationException("O TalbeRa PDF Pro (TalbeRaPDFPro-cli.exe) não foi encontrado; sem ele não dá para juntar PDFs.");
            }
            // Every intermediate file lives in this working folder, which the outer finally
            // deletes whatever the outcome.
            string temp = PastaDeTrabalho();
            try
            {
                List<Convertida> feitas = new List<Convertida>();
                using (Conversores conv = new Conversores(Preferencias.Ler()))
                {
                    for (int i = 0; i < itens.Count; i++)
                    {
                        // Verificar sits outside the per-message try, so a cancel escapes the loop
                        // and the method, skipping the assembly step.
                        Verificar(progresso);
                        ItemDeEmail e = itens[i];
                        Avancar(progresso, i, itens.Count, "Convertendo " + (i + 1) + " de " + itens.Count + ": " + e.AssuntoOuPadrao);
                        object item = null;
                        try
                        {
                            // A stored live item is used as is; otherwise the item is fetched
                            // again by EntryID and released in the finally at the end of this
                            // iteration.
                            item = e.Vivo != null ? e.Vivo : this.Obter(e);
                            // Bloqueio returns a reason only for encrypted S/MIME mail; such
                            // messages are skipped with that reason as a warning.
                            string bloqueio = Bloqueio(item);
                            if (bloqueio != null)
                            {
                                r.Aviso(e.Titulo + ": " + bloqueio);
                                continue;
                            }
                            // Temporary PDFs are numbered by position after sorting, for example
                            // the third message becomes 0003.pdf, which keeps names unique and in
                            // order.
                            string pdf = Path.Combine(temp, (i + 1).ToString("D4", CultureInfo.InvariantCulture) + ".pdf");
                            try
                            {
                                MensagemParaPdf(item, conv, pdf);
                            }
                            catch (Exception erro)
                            {
                                string relatorio = Com.Mensagem(erro);
                                // When the item carries rights management, the error text is
                                // wrapped with an explanation that copies are not allowed.
                                if (ComIrm(item))
                                {
                                    relatorio = "mensagem com restrição de direitos (IRM), que não permite salvar uma cópia ("
                                        + relatorio + ")";
                                }
                                r.Aviso(e.Titulo + ": " + relatorio);
                                continue;
                            }
                            Convertida f = new Convertida();
                            f.Item = e;
                            f.Pdf = pdf;
                            if (p.IncorporarAnexos)
                            {
                                // Attachments of the third message, for example, are saved under
                                // "anexos-0003", so files with the same name from different
                                // messages never clash.
                                f.Anexos = SalvarAnexos(item, Path.Combine(temp, "anexos-" + (i + 1).ToString("D4", CultureInfo.InvariantCulture)), r, e.Titulo);
                            }
                            feitas.Add(f);
                            r.Convertidas++;
                        }
                        catch (Exception erro)
                        {
                            // Any other failure for this message, such as GetItemFromID failing,
                            // becomes a warning and the loop moves on.
                            r.Aviso(e.Titulo + ": " + Com.Mensagem(erro));
                        }
                        finally { if (e.Vivo == null) { Com.Liberar(item); } }
                    }
                }
                // No PDF at all means nothing is assembled; callers treat false as nothing
                // converted.
                if (feitas.Count == 0) { return false; }
                Verificar(progresso);
                Avancar(progresso, itens.Count, itens.Count, "Montando o PDF…");
                // The cancel check for the tool runs exists only when a progress window was given.
                Func<bool> cancelado = null;
                if (progresso != null)
                {
                    cancelado = delegate { return progresso.Cancelado; };
                }
                switch (destino.Modo)
                {
                    case ModoDeDestino.Pasta:
                        // Folder mode records each copied file in r.Criados itself and turns
                        // per-file failures into warnings.
                        MontarUmPorMensagem(feitas, destino.Caminho, p, cli, progresso, r);
                        break;
                    case ModoDeDestino.Novo:
                        MontarNovo(feitas, destino.Caminho, temp, cli, cancelado);
                        // The destination is recorded only after MontarNovo returns without an
                        // exception.
                        r.Criados.Add(destino.Caminho);
                        break;
                    case ModoDeDestino.Adicionar:
                        MontarAdicionar(feitas, destino.Caminho, temp, cli, cancelado);
                        r.Criados.Add(destino.Caminho);
                        break;
                }
                return true;
            }
            finally
            {
                ApagarPasta(temp);
            }
        }

        // Mensagem → PDF: o Outlook salva a mensagem num arquivo e o conversor do Word passa-o para PDF
        private static void MensagemParaPdf(object item, Conversores conv, string pdf)
        {
            // The base name is the PDF path without its extension, for example work\0003.pdf gives
            // work\0003, to which .mht, .doc or .txt is added.
            string nome = Path.Combine(Path.GetDirectoryName(pdf), Path.GetFileNameWithoutExtension(pdf));
            // Tenta MHTML (guarda as imagens), depois .doc, depois texto
            int[] formas = new int[] { OlMhtml, OlDoc, OlTxt };
            string[] ext = new string[] { ".mht", ".doc", ".txt" };
            List<string> falhas = new List<string>();
            for (int i = 0; i < formas.Length; i++)
            {
                string msg = nome + ext[i];
                try
                {
                    Com.Invocar(item, "SaveAs", msg, formas[i]);
                    // A missing or empty saved file counts as a failed attempt, and the next
                    // format is tried.
                    if (!File.Exists(msg) || new FileInfo(msg).Length == 0)
                    {
                        falhas.Add("o Outlook não salvou a mensagem (" + ext[i] + ")");
                        continue;
                    }
                    conv.WordParaPdf(msg, pdf);
                    // Success is judged by the PDF existing after WordParaPdf returns, not only by
                    // the absence of an exception.
                    if (File.Exists(pdf))
                    {
                        return;
                    }
                    falhas.Add("o Word não criou o PDF (" + ext[i] + ")");
                }
                catch (Exception erro)
                {
                    falhas.Add(Com.Mensagem(erro));
                }
                finally { Exportador.ApagarSemErro(msg); }
            }
            // Reached only when all three formats failed; the message joins each attempt's failure
            // with "; ".
            throw new InvalidOperationException(string.Join("; ", falhas.ToArray()));
        }

        private static void MontarNovo(List<Convertida> feitas, string destino, string temp, string cli, Func<bool> cancelado)
        {
            string saida = Path.Combine(temp, "resultado.pdf");
            bool temAnexos = false;
            // temAnexos becomes true when any converted message has at least one saved attachment.
            foreach (Convertida f in feitas) { temAnexos |= f.Anexos.Count > 0; }
            // A single message with no attachments, or any single message when the tool is
            // missing, is copied straight across; attachments then go into a folder next to the
            // PDF instead of being embedded.
            if (feitas.Count == 1 && (!temAnexos || cli == null))
            {
                File.Copy(feitas[0].Pdf, saida, true);
                if (temAnexos)
                {
                    CopiarAnexosAoLado(feitas[0].Anexos, destino);
                }
                Substituir(saida, destino);
                return;
            }
            Roteiro r = new Roteiro();
            // One PDF is simply opened; several go through Combinar, which also titles their
            // bookmarks.
            if (feitas.Count == 1)
            {
                r.Passo("doc_open", "\"path\":" + TalbeRaPdf.Json(feitas[0].Pdf));
            }
            else
            {
                Combinar(r, feitas);
            }
            IncorporarAnexos(r, feitas);
            // The tool saves into the working folder first, and only a finished result is copied
            // over the chosen destination.
            r.Passo("doc_save", "\"doc\":1,\"path\":" + TalbeRaPdf.Json(saida) + ",\"full\":true");
            TalbeRaPdf.ExecutarRoteiro(cli, r, "montar o PDF das mensagens", cancelado);
            Substituir(saida, destino);
        }

        private static void MontarAdicionar(List<Convertida> feitas, string destino, string temp, string cli, Func<bool> cancelado)
        {
            // The chosen PDF may have been moved or deleted since the dialog; the run fails before
            // any tool call.
            if (!File.Exists(destino))
            {
                throw new FileNotFoundException("O PDF " + destino + " não existe mais.");
            }
            // Os itens juntam-se num PDF só, que depois entra no final do PDF escolhido
            string novas = Path.Combine(temp,
                "Mensagens adicionadas em " + DateTime.Now.ToString("dd-MM-yyyy HH'h'mm", CultureInfo.InvariantCulture) + ".pdf");
            Roteiro r = new Roteiro();
            if (feitas.Count == 1)
            {
                r.Passo("doc_open", "\"path\":" + TalbeRaPdf.Json(feitas[0].Pdf));
                // A single message gets one bookmark on its first page titled with the message;
                // several get theirs through Combinar.
                r.Passo("bookmark_add", "\"doc\":1,\"page\":1,\"title\":" + TalbeRaPdf.Json(feitas[0].Item.Titulo));
            }
            else
            {
                Combinar(r, feitas);
            }
            r.Passo("doc_save", "\"doc\":1,\"path\":" + TalbeRaPdf.Json(novas) + ",\"full\":true");
            TalbeRaPdf.ExecutarRoteiro(cli, r, "montar o PDF das mensagens", cancelado);
            // The existing PDF is edited as a copy in the working folder, so the original is not
            // touched until the final Substituir.
            string existente = Path.Combine(temp, "existente.pdf");
            File.Copy(destino, existente, true);
            // The copy's page count sets the insertion point one past the last page, for example
            // 12 pages give "at":13, so the new pages go to the end.
            int totalAntes = TalbeRaPdf.ContarPaginas(cli, existente);
            Roteiro juntar = new Roteiro();
            juntar.Passo("doc_open", "\"path\":" + TalbeRaPdf.Json(existente));
            // Entra no final do PDF escolhido
            juntar.Passo("page_insert_file", "\"doc\":1,\"path\":" + TalbeRaPdf.Json(novas)
                + ",\"at\":" + (totalAntes + 1).ToString(CultureInfo.InvariantCulture));
            // Attachments are embedded into the copy of the existing PDF, not into the
            // intermediate file.
            IncorporarAnexos(juntar, feitas);
            // No path is given for this save; Substituir then copies existente.pdf over the chosen
            // file.
            juntar.Passo("doc_save", "\"doc\":1,\"full\":false");
            TalbeRaPdf.ExecutarRoteiro(cli, juntar, "acrescentar as mensagens ao PDF", cancelado);
            Substituir(existente, destino);
        }

        // Um PDF por mensagem, salvo direto na pasta (com outro nome se já houver um igual lá)
        private static void MontarUmPorMensagem(List<Convertida> feitas, string pasta, PreferenciasOutlook p, string cli, JanelaProgresso progresso, Relatorio rel)
        {
            Directory.CreateDirectory(pasta);
            for (int n = 0; n < feitas.Count; n++)
            {
                // A cancel here leaves the PDFs already copied into the folder in place, which
                // Executar reports.
                Verificar(progresso);
                Convertida f = feitas[n];
                Avancar(progresso, n, feitas.Count, "Salvando " + (n + 1) + " de " + feitas.Count + ": " + f.Item.AssuntoOuPadrao);
                // CaminhoLivre picks a free name in the destination folder, so existing files
                // there are never overwritten.
                string destino = CaminhoLivre(pasta, f.Item.NomeDoArquivo(p.DataNoNome), ".pdf");
                try
                {
                    if (f.Anexos.Count > 0 && cli != null)
                    {
                        // With the tool, attachments are embedded into a "-com-anexos" copy in the
                        // working folder, and that copy is what reaches the destination.
                        string junto = Path.Combine(Path.GetDirectoryName(f.Pdf), Path.GetFileNameWithoutExtension(f.Pdf) + "-com-anexos.pdf");
                        Roteiro r = new Roteiro();
                        r.Passo("doc_open", "\"path\":" + TalbeRaPdf.Json(f.Pdf));
                        IncorporarAnexos(r, new List<Convertida>(new Convertida[] { f }));
                        r.Passo("doc_save", "\"doc\":1,\"path\":" + TalbeRaPdf.Json(junto) + ",\"full\":true");
                        TalbeRaPdf.ExecutarRoteiro(cli, r, "incorporar os anexos", null);
                        // Copies without overwriting; if the chosen name became taken in the
                        // meantime, the copy fails and becomes a warning for this message.
                        File.Copy(junto, destino);
                    }
                    else
                    {
                        File.Copy(f.Pdf, destino);
                        // Without the tool, the attachments are copied into a folder named after
                        // the PDF.
                        if (f.Anexos.Count > 0) { CopiarAnexosAoLado(f.Anexos, destino); }
                    }
                    rel.Criados.Add(destino);
                }
                catch (Exception erro) { rel.Aviso(f.Item.Titulo + ": " + Com.Mensagem(erro)); }
            }
        }

        private static void Combinar(Roteiro r, List<Convertida> feitas)
        {
            // Builds a JSON array of the temporary PDF paths in list order, which is the order
            // after Ordenar.
            StringBuilder paths = new StringBuilder();
            foreach (Convertida f in feitas)
            {
                if (paths.Length > 0) { paths.Append(','); }
                paths.Append(TalbeRaPdf.Json(f.Pdf));
            }
            r.Passo("doc_combine", "\"paths\":[" + paths.ToString() + "]");
            // Renames the top-level bookmark at 1-based index i+1 to that message's title, for
            // example the second message uses path [2].
            for (int i = 0; i < feitas.Count; i++)
            {
                r.Passo("bookmark_rename", "\"doc\":1,\"path\":[" + (i + 1).ToString(CultureInfo.InvariantCulture)
                    + "],\"title\":" + TalbeRaPdf.Json(feitas[i].Item.Titulo));
            }
        }

        private static void IncorporarAnexos(Roteiro r, List<Convertida> feitas)
        {
            // Each saved attachment file becomes one attachment_add step on document 1, described
            // with the title of its message.
            foreach (Convertida f in feitas)
            {
                foreach (string arq in f.Anexos)
                {
                    r.Passo("attachment_add", "\"doc\":1,\"path\":" + TalbeRaPdf.Json(arq)
                        + ",\"name\":" + TalbeRaPdf.Json(Path.GetFileName(arq))
                        + ",\"description\":" + TalbeRaPdf.Json("Anexo da mensagem: " + f.Item.Titulo));
                }
            }
        }

        private static void CopiarAnexosAoLado(List<string> anexos, string pdf)
        {
            // The folder name follows the PDF name, for example "Relatório.pdf" gets "Relatório -
            // anexos" beside it.
            string pastaAnexos = Path.Combine(
                Path.GetDirectoryName(pdf), Path.GetFileNameWithoutExtension(pdf) + " - anexos");
            Directory.CreateDirectory(pastaAnexos);
            foreach (string a in anexos)
            {
                // CaminhoLivre plus a copy without overwrite keeps two attachments with the same
                // name as separate files.
                File.Copy(a, CaminhoLivre(pastaAnexos,
                    Path.GetFileNameWithoutExtension(a), Path.GetExtension(a)), false);
            }
        }

        // Salva cada anexo como está; devolve os que viraram arquivo
        private static List<string> SalvarAnexos(object item, string pasta, Relatorio r, string titulo)
        {
            List<string> gravados = new List<string>();
            object anexos = null;
            try
            {
                // Any failure reading the collection is caught below and reported as a single
                // warning for the whole message.
                anexos = Com.Ler(item, "Attachments");
                int tot = Contar(anexos);
                if (tot == 0)
                {
                    return gravados;
                }
                // Filled lazily by AnexoDeVerdade and shared by ref, so the HTML body is read at
                // most once per message.
                string html = null;
                // Outlook COM collections are indexed from 1 to Count.
                for (int i = 1; i <= tot; i++)
                {
                    object a = null;
                    try
                    {
                        a = Com.Invocar(anexos, "Item", i);
                        if (!AnexoDeVerdade(item, a, ref html))
                        {
                            continue;
                        }
                        // The folder is created only once an attachment passes the filter, so
                        // messages with only inline images leave no empty folder.
                        Directory.CreateDirectory(pasta);
                        string nome = Texto(a, "FileName");
                        // An empty FileName falls back to DisplayName.
                        if (nome.Length == 0)
                        {
                            nome = Texto(a, "DisplayName");
                        }
                        string ext = Conversores.Extensao(nome);
                        // An embedded item without a .msg name gets the suffix added, for example
                        // "Reunião" becomes "Reunião.msg", so it is later treated as a message.
                        if (Inteiro(a, "Type", OlByValue) == OlEmbeddedItem && ext != ".msg")
                        {
                            nome += ".msg";
                            ext = ".msg";
                        }
                        // The extension is cut off the name before cleaning it and added back by
                        // CaminhoLivre, which also avoids clashing with earlier files in the
                        // folder.
                        string basico = Exportador.NomeSeguro(nome.Substring(0, nome.Length - ext.Length), 120, "anexo");
                        string destino = CaminhoLivre(pasta, basico, ext);
                        Com.Invocar(a, "SaveAsFile", destino);
                        // Only files that actually appear on disk are returned.
                        if (File.Exists(destino))
                        {
                            gravados.Add(destino);
                        }
                    }
                    catch (Exception erro)
                    {
                        // A failure on one attachment reports its 1-based index and does not stop
                        // the others.
                        r.Aviso(titulo + ": anexo " + i + " não foi salvo (" + Com.Mensagem(erro) + ")");
                    }
                    finally { Com.Liberar(a); }
                }
            }
            catch (Exception erro)
            {
                r.Aviso(titulo + ": os anexos não foram lidos (" + Com.Mensagem(erro) + ")");
            }
            finally { Com.Liberar(anexos); }
            return gravados;
        }

        // Deixa de fora o que é só imagem do corpo (citada por "cid:" no HTML) ou oculto
        private static bool AnexoDeVerdade(object item, object anexo, ref string html)
        {
            // Só olByValue e olEmbeddedItem http://msdn.microsoft.com/en-us/library/office/ff863331.aspx
            int tipo = Inteiro(anexo, "Type", OlByValue);
            if (tipo != OlByValue && tipo != OlEmbeddedItem)
            {
                return false;
            }
            object acessor = null;
            try
            {
                acessor = Com.Ler(anexo, "PropertyAccessor");
                object oculto = TentarPropriedade(acessor, PropOculto);
                // Hidden attachments are left out.
                if (oculto is bool && (bool)oculto)
                {
                    return false;
                }
                string cid = TentarPropriedade(acessor, PropContentId) as string;
                if (!string.IsNullOrEmpty(cid))
                {
                    if (html == null)
                    {
                        html = Texto(item, "HTMLBody");
                    }
                    // An attachment whose Content-ID is cited as "cid:<id>" in the HTML body,
                    // compared without case, is an inline image and is left out.
                    if (html.IndexOf("cid:" + cid, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception) { }
            finally { Com.Liberar(acessor); }
            return true;
        }

        // Propriedade MAPI inexistente a gente pula
        private static object TentarPropriedade(object acessor, string nome)
        {
            // Any error, including a property the item does not have, returns null so the caller
            // treats the property as absent.
            try { return Com.Invocar(acessor, "GetProperty", nome); }
            catch (Exception) { return null; }
        }

        // Anexos → PDF, um PDF por anexo, na pasta escolhida
        private void AnexosParaPasta(List<ItemDeEmail> itens, string pasta, JanelaProgresso progresso, Relatorio r)
        {
            string temp = PastaDeTrabalho();
            try
            {
                // The destination folder is created before the loop, so even a run that converts
                // nothing leaves it in place.
                Directory.CreateDirectory(pasta);
                using (Conversores conv = new Conversores(Preferencias.Ler()))
                {
                    for (int i = 0; i < itens.Count; i++)
                    {
                        Verificar(progresso);
                        ItemDeEmail e = itens[i];
                        Avancar(progresso, i, itens.Count,
                            "Mensagem " + (i + 1) + " de " + itens.Count + ": " + e.AssuntoOuPadrao);
                        object item = null;
                        List<string> gravados;
                        try
                        {
                            item = e.Vivo != null ? e.Vivo : this.Obter(e);
                            string bloqueio = Bloqueio(item);
                            if (bloqueio != null)
                            {
                                r.Aviso(e.Titulo + ": " + bloqueio);
                                continue;
                            }
                            // Each message saves its attachments into its own numbered subfolder
                            // of the working folder, for example 0001 for the first.
                            gravados = SalvarAnexos(item, Path.Combine(temp, (i + 1).ToString("D4", CultureInfo.InvariantCulture)), r, e.Titulo);
                        }
                        catch (Exception erro)
                        {
                            r.Aviso(e.Titulo + ": " + Com.Mensagem(erro));
                            continue;
                        }
                        finally { if (e.Vivo == null) { Com.Liberar(item); } }
                        // Conversion runs after the message object is released, since it works
                        // only on the files already saved to disk.
                        foreach (string arq in gravados)
                        {
                            Verificar(progresso);
                            string nome = Path.GetFileName(arq);
                            Avancar(progresso, i, itens.Count, "Convertendo " + nome);
                            // The PDF is named after the saved attachment inside the chosen
                            // folder, with a number added when that name is taken.
                            string pdf = CaminhoLivre(pasta, Path.GetFileNameWithoutExtension(arq), ".pdf");
                            string relatorio = UmAnexoParaPdf(arq, pdf, conv);
                            if (relatorio == null)
                            {
                                r.Criados.Add(pdf);
                                r.Convertidas++;
                            }
                            else
                            {
                                r.Aviso(nome + ": " + relatorio);
                            }
                        }
                    }
                }
            }
            finally { ApagarPasta(temp); }
        }

        // Anexo → PDF: PDF é copiado; .msg vira PDF da própria mensagem; Office e imagens pelo conversor; o resto fica de fora
        private string UmAnexoParaPdf(string anexo, string pdf, Conversores conv)
        {
            try
            {
                if (Conversores.EhPdf(anexo))
                {
                    // An attachment that is already a PDF is copied without overwriting.
                    File.Copy(anexo, pdf, false);
                    return null;
                }
                if (Conversores.Extensao(anexo) == ".msg")
                {
                    // A .msg attachment is opened as a shared item and converted like a message;
                    // the finally closes it discarding changes and releases it, even after a
                    // failure. It is converted under a new name beside the saved attachment, in
                    // the working folder, so the .mht, .doc or .txt saved on the way never meets a
                    // file of the user's, and the PDF is then moved to its place.
                    object msg = Com.Invocar(this.Sessao, "OpenSharedItem", anexo);
                    try
                    {
                        string bloqueio = Bloqueio(msg);
                        if (bloqueio != null)
                        {
                            return bloqueio;
                        }
                        string feito = Path.Combine(Path.GetDirectoryName(anexo), Guid.NewGuid().ToString("N") + ".pdf");
                        MensagemParaPdf(msg, conv, feito);
                        File.Move(feito, pdf);
                    }
                    finally
                    {
                        try { Com.Invocar(msg, "Close", OlDiscard); } catch (Exception) { }
                        Com.Liberar(msg);
                    }
                    // A missing PDF after MensagemParaPdf returns is still reported as a failure.
                    return File.Exists(pdf) ? null : "o PDF não foi criado";
                }
                // Files the converters cannot handle are refused with a reason, not converted.
                if (!Conversores.Convertivel(anexo))
                {
                    return "formato que não pode ser convertido em PDF";
                }
                return conv.ParaPdf(anexo, pdf);
            }
            catch (Exception erro) { return Com.Mensagem(erro); }
        }

        // Anexos que o botão consegue converter: Office, imagens e mensagens (as imagens do corpo ficam de fora)
        private static List<object> AnexosConvertiveis(object item)
        {
            List<object> lista = new List<object>();
            object anexos = Com.Ler(item, "Attachments");
            int tot = Contar(anexos);
            string html = null;
            for (int i = 1; i <= tot; i++)
            {
                object a = Com.Invocar(anexos, "Item", i);
                string nome = Texto(a, "FileName");
                // Embedded items and files named .msg both count as messages, even if Convertivel
                // does not accept their name.
                bool msg = Inteiro(a, "Type", OlByValue) == OlEmbeddedItem
                    || Conversores.Extensao(nome) == ".msg";
                // Kept attachments stay alive in the list for the caller; the others are released
                // right away.
                if (AnexoDeVerdade(item, a, ref html)
                    && (msg || Conversores.Convertivel(nome)))
                {
                    lista.Add(a);
                }
                else
                {
                    Com.Liberar(a);
                }
            }
            Com.Liberar(anexos);
            return lista;
        }

        // Troca cada anexo por um anexo .pdf no lugar dele
        private void TrocarAnexosPorPdf(object item, List<object> anexos, JanelaProgresso progresso, Relatorio r)
        {
            string temp = PastaDeTrabalho();
            // Read before the try, so the finally releases it along with deleting the working
            // folder.
            object coleção = Com.Ler(item, "Attachments");
            try
            {
                using (Conversores conv = new Conversores(Preferencias.Ler()))
                {
                    for (int i = 0; i < anexos.Count; i++)
                    {
                        object a = anexos[i];
                        string nome = Texto(a, "FileName");
                        try
                        {
                            // Verificar is inside the try, but the OperationCanceledException
                            // catch below rethrows it so the cancel still reaches the caller.
                            Verificar(progresso);
                            Avancar(progresso, i, anexos.Count, "Convertendo " + nome);
                            string ext = Conversores.Extensao(nome);
                            // Embedded items are saved with a .msg extension so UmAnexoParaPdf
                            // converts them as messages.
                            if (Inteiro(a, "Type", OlByValue) == OlEmbeddedItem && ext != ".msg")
                            {
                                ext = ".msg";
                            }
                            string basico = Exportador.NomeSeguro(Path.GetFileNameWithoutExtension(nome), 120, "anexo");
                            // Cada anexo numa pasta própria (podem ter o mesmo nome)
                            string pasta = Path.Combine(temp, (i + 1).ToString("D3", CultureInfo.InvariantCulture));
                            Directory.CreateDirectory(pasta);
                            string original = Path.Combine(pasta, basico + ext);
                            Com.Invocar(a, "SaveAsFile", original);
                            string pdf = Path.Combine(pasta, basico + ".pdf");
                            string falha = UmAnexoParaPdf(original, pdf, conv);
                            if (falha != null)
                            {
                                r.Aviso(nome + ": " + falha);
                                continue;
                            }
                            // Posição do anexo no corpo RTF (o PDF entra no lugar)
                            object posição = Missing.Value;
                            // Only rich-text bodies place attachments by Position; a missing or
                            // zero position leaves the argument missing and Outlook chooses the
                            // place.
                            if (Inteiro(item, "BodyFormat", 0) == OlFormatRichText)
                            {
                                int pos = Inteiro(a, "Position", 0);
                                if (pos > 0)
                                {
                                    posição = pos;
                                }
                            }
                            // The PDF is added under the original base name with .pdf, for example
                            // contrato.docx becomes contrato.pdf.
                            Com.Invocar(coleção, "Add", pdf, OlByValue, posição, basico + ".pdf");
                            // The original is deleted only after the PDF was added, so a failure
                            // before this point leaves the message unchanged.
                            Com.Invocar(a, "Delete");
                            r.Convertidas++;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception erro) { r.Aviso(nome + ": " + Com.Mensagem(erro)); }
                        finally { Com.Liberar(a); }
                    }
                }
            }
            finally
            {
                Com.Liberar(coleção);
                ApagarPasta(temp);
            }
        }

        // --- Arquivamento automático ---------------------------------------------

        // Arquiva se o prazo desde o último arquivamento já passou
        private void VerificarArquivamento(bool agora)
        {
            // While busy or shutting down, the check is skipped until the next tick.
            if (ocupado || this.encerrando) { return; }
            PreferenciasOutlook p = PreferenciasOutlook.Ler();
            if (!agora)
            {
                // Without the active flag, selected folders or a destination there is nothing to
                // do.
                if (!p.ArquivamentoAtivo || p.ArquivamentoPastas.Count == 0
                    || string.IsNullOrEmpty(p.ArquivamentoDestino))
                {
                    return;
                }
                // The last run is compared in UTC; for example with ArquivamentoDias 7 and a last
                // run six days ago the check returns without archiving.
                if (DateTime.UtcNow - p.ArquivamentoUltimo < TimeSpan.FromDays(p.ArquivamentoDias))
                {
                    return;
                }
            }
            this.Arquivar(p);
        }

        // Converte mensagens novas de cada pasta escolhida (pastas são guardadas por StoreID+EntryID)
        private Relatorio Arquivar(PreferenciasOutlook p)
        {
            Relatorio geral = new Relatorio();
            StringBuilder log = new StringBuilder();
            // Each log entry starts with the local time as year-month-day hour:minute:second.
            log.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append(" Arquivamento iniciado").Append(Environment.NewLine);
            bool cancelado = false;
            ocupado = true;
            JanelaProgresso prog = new JanelaProgresso("TalbeRa PDF - Arquivamento automático");
            this.progressoAtual = prog;
            try
            {
                prog.Mostrar();
                Directory.CreateDirectory(p.ArquivamentoDestino);
                // A separate copy of the settings forces one PDF per folder in ascending date
                // order; it is never saved.
                PreferenciasOutlook local = PreferenciasOutlook.Ler();
                local.UmPdfPorMensagem = false;
                local.Ordem = OrdemDasMensagens.DataCrescente;
                foreach (PastaArquivada pasta in p.ArquivamentoPastas)
                {
                    Verificar(prog);
                    Relatorio r = new Relatorio();
                    object dona = null;
                    List<ItemDeEmail> itens = new List<ItemDeEmail>();
                    // The mark is the newest message date already archived from this folder;
                    // LerPasta stops at messages on or before it.
                    DateTime marca = PreferenciasOutlook.MarcaDaPasta(pasta.EntryId);
                    try
                    {
                        dona = Com.Invocar(this.Sessao, "GetFolderFromID", pasta.EntryId, pasta.StoreId);
                        // Subfolders are not included for archived folders.
                        this.LerPasta(dona, false, null, itens, r, prog, marca);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception erro)
                    {
                        log.Append("  ").Append(pasta.Nome).Append(": pasta não encontrada ou inacessível (")
                           .Append(Com.Mensagem(erro)).Append(')').Append(Environment.NewLine);
                        geral.Aviso(pasta.Nome + ": pasta não encontrada ou inacessível");
                        continue;
                    }
                    finally { Com.Liberar(dona); }
                    if (itens.Count == 0)
                    {
                        log.Append("  ").Append(pasta.Nome).Append(": nenhuma mensagem nova")
                           .Append(Environment.NewLine);
                        continue;
                    }
                    // The PDF is named after the folder path with backslashes turned into hyphens,
                    // for example "Caixa\Clientes" becomes "Caixa-Clientes.pdf".
                    string destino = Path.Combine(p.ArquivamentoDestino,
                        Exportador.NomeSeguro(pasta.Nome.Replace('\\', '-'), 120, "Pasta") + ".pdf");
                    // An existing archive file is appended to; otherwise a new one is created.
                    Destino onde = new Destino(File.Exists(destino) ? ModoDeDestino.Adicionar : ModoDeDestino.Novo, destino);
                    DateTime novaMarca = marca;
                    // The new mark is the latest date among the messages just read, or the old
                    // mark if none is later.
                    foreach (ItemDeEmail e in itens)
                    {
                        if (e.Data > novaMarca) { novaMarca = e.Data; }
                    }
                    bool gravado;
                    try
                    {
                        // Errors thrown by Converter, such as the command-line tool being missing,
                        // become warnings for this folder instead of stopping the other folders.
                        gravado = Converter(itens, onde, local, prog, r);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception erro)
                    {
                        r.Aviso(Com.Mensagem(erro));
                        gravado = false;
                    }
                    // The mark moves only when a PDF was written; it then covers every message
                    // read, including ones that only produced warnings, so those are not read
                    // again.
                    if (gravado)
                    {
                        PreferenciasOutlook.GravarMarcaDaPasta(pasta.EntryId, novaMarca);
                    }
                    geral.Convertidas += r.Convertidas;
                    log.Append("  ").Append(pasta.Nome).Append(": ").Append(r.Convertidas).Append(" de ")
                       .Append(itens.Count).Append(" mensagens arquivadas em ").Append(destino)
                       .Append(Environment.NewLine);
                    foreach (string aviso in r.Avisos)
                    {
                        log.Append("    ").Append(aviso).Append(Environment.NewLine);
                        geral.Aviso(pasta.Nome + ": " + aviso);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // After a cancel the last-run time is not saved, so the next hourly tick tries
                // again; folders finished before the cancel keep their new marks.
                cancelado = true;
                log.Append("  Cancelado pelo usuário (roda de novo na próxima verificação).").Append(Environment.NewLine);
                geral.Aviso("Arquivamento cancelado.");
            }
            catch (Exception erro)
            {
                log.Append("  Erro: ").Append(Com.Mensagem(erro)).Append(Environment.NewLine);
                geral.Aviso(Com.Mensagem(erro));
            }
            finally
            {
                prog.Fechar();
                prog.Dispose();
                this.progressoAtual = null;
                ocupado = false;
            }
            // The last-run time is saved after any run that was not cancelled, even one where
            // folders failed.
            if (!cancelado)
            {
                try
                {
                    PreferenciasOutlook.GravarArquivamentoUltimo(DateTime.UtcNow);
                }
                catch (Exception) { }
            }
            try
            {
                // The log is appended in the archive folder, using a UTF-8 encoding with a byte
                // order mark, and failures writing it are ignored.
                File.AppendAllText(
                    Path.Combine(p.ArquivamentoDestino, "Arquivamento.log"),
                    log.ToString(), new UTF8Encoding(true));
            }
            catch (Exception) { }
            return geral;
        }

        // --- Lendo o Outlook ---------------------------------------------------

        // Os itens selecionados: o item aberto num inspetor, ou a seleção de
        // um explorador, ou uma seleção passada direto
        private List<ItemDeEmail> Selecao(object contexto, Relatorio r)
        {
            List<ItemDeEmail> itens = new List<ItemDeEmail>();
            // An unreadable Class gives -1, which matches no case and returns an empty list.
            int classe = Inteiro(contexto, "Class", -1);
            object colecao = null;
            try
            {
                if (classe == OlInspector)
                {
                    // An inspector yields only its current item, released unless Ler keeps it
                    // alive.
                    object atual = Com.Ler(contexto, "CurrentItem");
                    try
                    {
                        ItemDeEmail unico = Ler(atual, r, null, false);
                        if (unico != null) { itens.Add(unico); }
                    }
                    finally { Soltar(atual, itens); }
                    return itens;
                }
                if (classe == OlExplorer)
                {
                    // If Selection cannot be read, an empty list is returned.
                    try { colecao = Com.Ler(contexto, "Selection"); }
                    catch (Exception) { return itens; }
                }
                else if (classe == OlSelection)
                {
                    // A selection passed in directly belongs to the caller, so the finally below
                    // does not release it.
                    colecao = contexto;
                }
                else
                {
                    return itens;
                }
                int n = Contar(colecao);
                for (int i = 1; i <= n; i++)
                {
                    object item = null;
                    try
                    {
                        item = Com.Invocar(colecao, "Item", i);
                        ItemDeEmail e = Ler(item, r, null, false);
                        if (e != null) { itens.Add(e); }
                    }
                    catch (Exception erro)
                    {
                        r.Aviso("Item " + i + " da seleção: " + Com.Mensagem(erro));
                    }
                    finally { Soltar(item, itens); }
                }
            }
            finally
            {
                // Only a collection this method read itself is released.
                if (colecao != null && !ReferenceEquals(colecao, contexto))
                {
                    Com.Liberar(colecao);
                }
            }
            return itens;
        }

        private static object Pasta(object contexto)
        {
            int classe = Inteiro(contexto, "Class", -1);
            if (classe == OlFolder)
            {
                return contexto;
            }
            if (classe == OlExplorer)
            {
                return Com.Ler(contexto, "CurrentFolder");
            }
            return null;
        }

        private static object ItemDoInspetor(object contexto)
        {
            if (Inteiro(contexto, "Class", -1) != OlInspector)
            {
                throw new InvalidOperationException("Abra a mensagem numa janela própria para usar este botão.");
            }
            return Com.Ler(contexto, "CurrentItem");
        }

        // Itens da pasta (e, se pedido, das subpastas de e-mail, em qualquer profundidade)
        private void LerPasta(object pasta, bool subpastas, string prefixo, List<ItemDeEmail> itens, Relatorio r, JanelaProgresso progresso, DateTime depoisDe)
        {
            string nome = Texto(pasta, "Name");
            string storeId = Texto(pasta, "StoreID");
            // Com depoisDe, lê da mais nova para a mais antiga e para na primeira já arquivada
            object coleção = Com.Ler(pasta, "Items");
            try
            {
                // With a mark, items are read newest first so reading can stop at the first one
                // already archived.
                bool apartir = depoisDe != DateTime.MinValue;

                // Sort takes the property name and true for descending order.
                if (apartir) { Com.Invocar(coleção, "Sort", "[ReceivedTime]", true); }
                int lidos = 0;
                object item = Com.Invocar(coleção, "GetFirst");
                while (item != null)
                {
                    lidos++;
                    // Every 20 items the progress text is refreshed and a cancel is checked; total
                    // 0 gives no percentage.
                    if (lidos % 20 == 0)
                    {
                        Avancar(progresso, 0, 0, "Lendo \"" + nome + "\": " + lidos + " itens…");
                        Verificar(progresso);
                    }
                    try
                    {
                        if (apartir)
                        {
                            DateTime data = Data(item, "ReceivedTime");
                            // Items without a valid received time are skipped, not treated as old.
                            if (data == DateTime.MinValue) { continue; }
                            // Because of the descending sort, everything after the first item at
                            // or before the mark is older too.
                            if (data <= depoisDe) { break; }
                        }
                        ItemDeEmail e = Ler(item, r, storeId, false);
                        if (e != null)
                        {
                            e.Subpasta = prefixo;
                            itens.Add(e);
                        }
                    }
                    finally
                    {
                        // The finally runs on continue and break as well, so the current item is
                        // released and the next one fetched in every case; after a break that
                        // fetched item is released below.
                        Soltar(item, itens);
                        item = Com.Invocar(coleção, "GetNext");
                    }
                }
                Com.Liberar(item);
            }
            finally { Com.Liberar(coleção); }
            if (!subpastas)
            {
                return;
            }
            object filhas = Com.Ler(pasta, "Folders");
            try
            {
                int tot = Contar(filhas);
                for (int i = 1; i <= tot; i++)
                {
                    object sub = Com.Invocar(filhas, "Item", i);
                    try
                    {
                        string nomeSub = Texto(sub, "Name");
                        // Subfolders that do not hold mail are skipped along with their own
                        // subfolders.
                        if (Inteiro(sub, "DefaultItemType", OlMailItemPadrao) != OlMailItemPadrao)
                        {
                            continue;
                        }
                        // Subfolder names build a slash-separated path stored on each item, for
                        // example "Clientes/2023".
                        this.LerPasta(sub, true, prefixo == null ? nomeSub : prefixo + "/" + nomeSub,
                            itens, r, progresso, depoisDe);
                    }
                    finally { Com.Liberar(sub); }
                }
            }
            finally { Com.Liberar(filhas); }
        }

        // Libera o item, a não ser que ele tenha ficado guardado vivo na lista
        private static void Soltar(object item, List<ItemDeEmail> itens)
        {
            if (item == null)
            {
                return;
            }
            // Ler adds at most one entry per call, so checking the last entry is enough to know
            // whether this item is kept alive.
            if (itens.Count > 0 && ReferenceEquals(itens[itens.Count - 1].Vivo, item))
            {
                return;
            }
            Com.Liberar(item);
        }

        // storeId: o StoreID da pasta, já lido uma vez (evita ler o Parent de cada mensagem)
        // manterVivo: guarda o próprio item em vez de anotar o EntryID
        private static ItemDeEmail Ler(object item, Relatorio r, string storeId, bool manterVivo)
        {
            if (item == null)
            {
                return null;
            }
            int classe = Inteiro(item, "Class", -1);
            // Items whose class is not in ClasseDeMensagem are skipped with a warning using their
            // subject when there is one.
            if (!ClasseDeMensagem(classe))
            {
                string assunto = Texto(item, "Subject");
                r.Aviso((assunto.Length > 0 ? "\"" + assunto + "\"" : "Um item")
                    + " foi ignorado: não é uma mensagem (compromisso, contato, tarefa ou anotação).");
                return null;
            }
            ItemDeEmail e = new ItemDeEmail();
            // Line breaks and tabs in the subject become spaces so it fits in titles and file
            // names.
            e.Assunto = Texto(item, "Subject")
                .Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            e.Remetente = Texto(item, "SenderName");
            // The date falls back from received to sent to creation time, and stays
            // DateTime.MinValue if all three are missing.
            e.Data = Data(item, "ReceivedTime");
            if (e.Data == DateTime.MinValue) { e.Data = Data(item, "SentOn"); }
            if (e.Data == DateTime.MinValue) { e.Data = Data(item, "CreationTime"); }
            e.EntryId = Texto(item, "EntryID");
            // An item without an EntryID, such as one that was never saved, cannot be fetched
            // again, so the object itself is kept.
            if (manterVivo || e.EntryId.Length == 0)
            {
                e.Vivo = item;
            }
            else if (storeId != null)
            {
                e.StoreId = storeId;
            }
            else
            {
                // Pode estar dentro de um .msg, e aí não há pasta/loja para guardar
                object pai = null;
                // If Parent or its StoreID cannot be read, the store ID stays empty and Obter
                // looks the item up by EntryID alone.
                try { pai = Com.Ler(item, "Parent"); e.StoreId = Texto(pai, "StoreID"); }
                catch (Exception) { e.StoreId = ""; }
                finally { Com.Liberar(pai); }
            }
            return e;
        }

        private object Obter(ItemDeEmail e)
        {
            // An empty store ID uses the one-argument form of GetItemFromID.
            return string.IsNullOrEmpty(e.StoreId)
                ? Com.Invocar(this.Sessao, "GetItemFromID", e.EntryId)
                : Com.Invocar(this.Sessao, "GetItemFromID", e.EntryId, e.StoreId);
        }

        // Classes de item do Outlook tratadas como mensagem
        private static bool ClasseDeMensagem(int classe)
        {
            // Any class value not listed here makes Ler skip the item with a warning.
            switch (classe)
            {
                case 43:
                case 45:
                case 46:
                case 49:
                case 50:
                case 51:
                case 52:
                case 53:
                case 54:
                case 55:
                case 56:
                case 57:
                case 181:
                    return true;
            }
            return false;
        }

        private static string Bloqueio(object item)
        {
            string classeDeMsg = Texto(item, "MessageClass");
            // Classes starting with IPM.Note.SMIME are blocked unless they contain
            // MultipartSigned, so signed-only mail still converts.
            if (classeDeMsg.StartsWith("IPM.Note.SMIME", StringComparison.OrdinalIgnoreCase)
                && classeDeMsg.IndexOf("MultipartSigned", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "mensagem criptografada (S/MIME); abra-a no Outlook e imprima na impressora \"TalbeRa PDF\"";
            }
            return null;
        }

        // Mensagem protegida por IRM
        private static bool ComIrm(object item)
        {
            // Used only to reword a failed conversion, not to block the message in advance.
            if (Texto(item, "MessageClass").IndexOf("rpmsg", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return Inteiro(item, "Permission", 0) != 0;
        }

        // Ordenação estável: nos empates fica a ordem original
        private static void Ordenar(List<ItemDeEmail> itens, OrdemDasMensagens ordem)
        {
            // Each item is paired with its original index because List.Sort is not stable; the
            // index breaks ties.
            List<KeyValuePair<int, ItemDeEmail>> par = new List<KeyValuePair<int, ItemDeEmail>>();
            for (int i = 0; i < itens.Count; i++)
            {
                par.Add(new KeyValuePair<int, ItemDeEmail>(i, itens[i]));
            }
            par.Sort(delegate(KeyValuePair<int, ItemDeEmail> a, KeyValuePair<int, ItemDeEmail> b)
            {
                int c;
                switch (ordem)
                {
                    case OrdemDasMensagens.DataDecrescente:
                        // Comparing b with a reverses the order, newest first.
                        c = b.Value.Data.CompareTo(a.Value.Data);
                        break;
                    case OrdemDasMensagens.Assunto:
                        // Subjects are compared after SemPrefixo and ignoring case, then by date,
                        // so a reply and its original sit together.
                        c = string.Compare(SemPrefixo(a.Value.Assunto), SemPrefixo(b.Value.Assunto),
                            StringComparison.CurrentCultureIgnoreCase);
                        if (c == 0) { c = a.Value.Data.CompareTo(b.Value.Data); }
                        break;
                    case OrdemDasMensagens.Remetente:
                        c = string.Compare(a.Value.Remetente, b.Value.Remetente,
                            StringComparison.CurrentCultureIgnoreCase);
                        if (c == 0) { c = a.Value.Data.CompareTo(b.Value.Data); }
                        break;
                    // Ascending date is used for DataCrescente and any other value.
                    default:
                        c = a.Value.Data.CompareTo(b.Value.Data);
                        break;
                }
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            // The sorted items are written back into the same list object the caller passed.
            itens.Clear();
            foreach (KeyValuePair<int, ItemDeEmail> entrada in par)
            {
                itens.Add(entrada.Value);
            }
        }

        private static string SemPrefixo(string assunto)
        {
            string a = assunto.Trim();
            string[] prefixos = new string[] { "RE:", "RES:", "ENC:", "FW:", "FWD:", "TR:", "RV:" };
            bool mudou = true;
            // Loops until no prefix is removed, so stacked prefixes go, for example "RE: FW:
            // Orçamento" becomes "Orçamento".
            while (mudou)
            {
                mudou = false;
                foreach (string p in prefixos)
                {
                    if (a.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    {
                        a = a.Substring(p.Length).TrimStart();
                        mudou = true;
                    }
                }
            }
            return a;
        }

        private static string Texto(object o, string propriedade)
        {
            try
            {
                object v = Com.Ler(o, propriedade);
                // A non-string value or any error returns an empty string, never null.
                return v as string ?? "";
            }
            catch (Exception) { return ""; }
        }

        private static int Inteiro(object o, string propriedade, int padrao)
        {
            try
            {
                object v = Com.Ler(o, propriedade);
                // Only a boxed int is accepted; anything else or an error returns the given
                // default.
                return v is int ? (int)v : padrao;
            }
            catch (Exception) { return padrao; }
        }

        // Data de uma propriedade (DateTime.MinValue quando não há ou dá erro)
        private static DateTime Data(object o, string propriedade)
        {
            try
            {
                object v = Com.Ler(o, propriedade);
                // Only years strictly between 1601 and 4500 are accepted; any other value counts
                // as no date.
                if (v is DateTime && ((DateTime)v).Year < 4500 && ((DateTime)v).Year > 1601)
                {
                    return (DateTime)v;
                }
            }
            catch (Exception) { }
            return DateTime.MinValue;
        }

        private static int Contar(object colecao)
        {
            if (colecao == null)
            {
                return 0;
            }
            try
            {
                object v = Com.Ler(colecao, "Count");
                // Null, a non-int Count or an error all count as 0, so the loops that use this run
                // no times.
                return v is int ? (int)v : 0;
            }
            catch (Exception) { return 0; }
        }

        private static void Verificar(JanelaProgresso progresso)
        {
            // Throws only when a window exists and its Cancelado is set; callers catch
            // OperationCanceledException to stop.
            if (progresso != null && progresso.Cancelado)
            {
                throw new OperationCanceledException();
            }
        }

        private static void Avancar(JanelaProgresso progresso, int atual, int total, string texto)
        {
            // Callers without a progress window pass null, and the update is skipped.
            if (progresso != null)
            {
                progresso.Avancar(atual, total, texto);
            }
        }

        private static string Detalhes(Relatorio r)
        {
            // Adds the warning text after a blank line, or nothing when there are no warnings.
            return r.Avisos.Count > 0
                ? Environment.NewLine + Environment.NewLine + r.TextoDosAvisos(OlMhtml)
                : "";
        }

        private static string PastaInicial(PreferenciasOutlook p)
        {
            try
            {
                if (!string.IsNullOrEmpty(p.UltimaPasta) && Directory.Exists(p.UltimaPasta))
                {
                    return p.UltimaPasta;
                }
            }
            catch (Exception) { }
            // Personal is the user's Documents folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        private static string PastaDeTrabalho()
        {
            // Each run gets its own "outlook-" folder named with 12 hex characters of a new GUID,
            // so concurrent or leftover folders do not collide.
            string pasta = Path.Combine(Exportador.PastaTemporaria(), "outlook-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        private static void ApagarPasta(string pasta)
        {
            try
            {
                if (Directory.Exists(pasta))
                {
                    // Deletes recursively and ignores errors such as a file still in use.
                    Directory.Delete(pasta, true);
                }
            }
            catch (Exception) { }
        }

        // Outro arquivo com o mesmo nome na mesma pasta não é sobrescrito: o novo ganha um número
        internal static string CaminhoLivre(string pasta, string nome, string extensao)
        {
            string destino = Path.Combine(pasta, nome + extensao);
            // Tries " (2)", " (3)" and so on, for example "Relatório.pdf" then "Relatório
            // (2).pdf"; at 10000 the loop stops and returns the " (9999)" name even if it exists.
            for (int n = 2; File.Exists(destino) && n < 10000; n++)
            {
                destino = Path.Combine(pasta, nome + " (" + n + ")" + extensao);
            }
            return destino;
        }

        private static void Substituir(string origem, string destino)
        {
            string pasta = Path.GetDirectoryName(destino);
            if (!string.IsNullOrEmpty(pasta))
            {
                Directory.CreateDirectory(pasta);
            }
            try
            {
                // Overwrites the destination; I/O and permission errors are replaced with messages
                // the user can act on.
                File.Copy(origem, destino, true);
            }
            catch (IOException)
            {
                throw new IOException(
                    "Não foi possível gravar " + destino + ". Ele pode estar aberto em outro programa (no TalbeRa PDF Pro, por exemplo); feche-o e tente de novo.");
            }
            catch (UnauthorizedAccessException)
            {
                throw new IOException("Sem permissão para gravar " + destino + ". Escolha outra pasta.");
            }
        }

        private static void AbrirPasta(string pasta)
        {
            try
            {
                // The path is quoted so Explorer receives it as a single argument even with
                // spaces; errors are ignored.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pasta + "\"") { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private static string Filtro()
        {
            List<string> ext = new List<string>();
            foreach (string[] grupo in new string[][] { Conversores.ExtensoesWord, Conversores.ExtensoesExcel,
                                                        Conversores.ExtensoesPowerPoint, Conversores.ExtensoesImagem })
            {
                // Each extension ".x" becomes "*.x", and all are joined with ";" with "*.pdf"
                // last.
                foreach (string e in grupo) { ext.Add("*" + e); }
            }
            ext.Add("*.pdf");
            return string.Join(";", ext.ToArray());
        }

        // Arquivo temporário de uma mensagem e os anexos que ela já deixou
        private sealed class Convertida
        {
            /// <summary>
            /// The message this PDF came from; its title names the bookmark and describes embedded
            /// attachments.
            /// </summary>
            internal ItemDeEmail Item;
            /// <summary>
            /// Path of the message's PDF inside the working folder, deleted with that folder.
            /// </summary>
            internal string Pdf;
            /// <summary>
            /// Starts empty so Count works when attachments were not incorporated.
            /// </summary>
            internal List<string> Anexos = new List<string>();
        }
    }
}
