/*
 * Stores the mail conversion options and the automatic archiving setup under a per-user registry
 * key, and provides the dialog for the conversion options. Ler reads everything with validation,
 * falling back to the field defaults for missing, mistyped or out-of-range values, and Gravar
 * writes it all back in one pass. Separate static methods write single values, namely the last
 * destination folder and the last archiving run. They also keep a per-folder timestamp in a
 * subkey, with each value named by entry ID, so these can change without loading or rewriting the
 * rest. Dates are stored as round-trip text, and DateTime.MinValue means never.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// Uma pasta do Outlook marcada para o arquivamento automático.
    /// </summary>
    sealed class PastaArquivada
    {
        /// <summary>
        /// The three fields are saved together as one multi-string line. An entry whose EntryId is
        /// empty is dropped on reading.
        /// </summary>
        internal string StoreId;
        internal string EntryId;
        internal string Nome;

        /// <summary>
        /// Returning the name makes list and combo controls that hold these objects display the
        /// folder name.
        /// </summary>
        public override string ToString()
        {
            return Nome;
        }
    }

    /// <summary>
    /// Preferências do complemento do Outlook, em HKCU (não precisa de administrador).
    /// </summary>
    sealed class PreferenciasOutlook
    {
        /// <summary>
        /// A subkey of the document preferences key. The per-folder archiving timestamps live one
        /// level further down.
        /// </summary>
        internal const string Chave = @"Software\TalbeRaPDFPro\OfficeAddin\Outlook";

        // A marca de cada pasta é um valor na subchave "Arquivamento", com o EntryId como nome.
        const string ChaveMarcas = Chave + @"\Arquivamento";

        // Cada pasta numa entrada: (CodigoDaCaixa, CodigoDaPasta, Nome).
        const char Separador = '\u001F';

        /// <summary>
        /// These initializers are used when a stored value is missing or invalid. Ordem starts at
        /// the enum's zero value.
        /// </summary>
        internal bool IncorporarAnexos = true;
        internal bool UmPdfPorMensagem = false;
        internal OrdemDasMensagens Ordem;
        internal bool DataNoNome = true;
        internal bool AbrirAposCriar = true;
        internal string UltimaPasta;

        // O arquivamento automático das pastas, nas mesmas chaves das opções de uso.
        internal bool ArquivamentoAtivo = false;
        internal int ArquivamentoDias = 7;   // 1, 7 ou 30
        internal string ArquivamentoDestino;
        /// <summary>
        /// Never null after construction or Ler, so callers can iterate it directly. Gravar writes
        /// it even when it is empty.
        /// </summary>
        internal List<PastaArquivada> ArquivamentoPastas = new List<PastaArquivada>();

        /// <summary>
        /// MinValue stands for never run. Gravar deletes the stored value instead of writing it.
        /// </summary>
        internal DateTime ArquivamentoUltimo = DateTime.MinValue;

        /// <summary>Lê as preferências; falhando a leitura, valem os padrões.</summary>
        internal static PreferenciasOutlook Ler()
        {
            var p = new PreferenciasOutlook();
            // Any exception is swallowed. Values read before it keep what was stored and the rest
            // keep their defaults.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Chave))
                {
                    if (k != null)
                    {
                        p.IncorporarAnexos = LerBool(k, "IncorporarAnexos", p.IncorporarAnexos);
                        p.UmPdfPorMensagem = LerBool(k, "UmPdfPorMensagem", p.UmPdfPorMensagem);
                        int ordem = LerInt(k, "Ordem", (int)p.Ordem);
                        // Values outside 0 to 3 keep the default, matching the four entries of the
                        // order list in the dialog.
                        if (ordem >= 0 && ordem <= 3)
                            p.Ordem = (OrdemDasMensagens)ordem;
                        p.DataNoNome = LerBool(k, "DataNoNome", p.DataNoNome);
                        p.AbrirAposCriar = LerBool(k, "AbrirAposCriar", p.AbrirAposCriar);
                        // A stored value of a kind other than text reads as null rather than
                        // failing.
                        p.UltimaPasta = k.GetValue("UltimaPasta") as string;
                        p.ArquivamentoAtivo = LerBool(k, "ArquivamentoAtivo", p.ArquivamentoAtivo);
                        int dias = LerInt(k, "ArquivamentoDias", p.ArquivamentoDias);
                        // Any other number, for example 14, keeps the default of 7.
                        if (dias == 1 || dias == 7 || dias == 30)
                            p.ArquivamentoDias = dias;
                        p.ArquivamentoDestino = k.GetValue("ArquivamentoDestino") as string;
                        // A multi-string value reads back as a string array. A value of any other
                        // kind gives null, so no folders are loaded.
                        var pastas = k.GetValue("ArquivamentoPastas") as string[];
                        if (pastas != null)
                            foreach (var linha in pastas)
                            {
                                var campos = linha.Split(Separador);
                                // Each line must split into exactly three fields. A name that
                                // itself contains the separator splits into more, so the whole
                                // entry is skipped; an entry with an empty EntryId is skipped too.
                                if (campos.Length == 3 && campos[1].Length > 0)
                                    p.ArquivamentoPastas.Add(new PastaArquivada
                                        { StoreId = campos[0], EntryId = campos[1], Nome = campos[2] });
                            }
                        // Missing or unreadable text gives MinValue through LerData.
                        p.ArquivamentoUltimo = LerData(k.GetValue("ArquivamentoUltimo") as string);
                    }
                }
            }
            catch (Exception)
            {
            }
            return p;
        }

        internal void Gravar()
        {
            // Creates the key if needed and writes every option, catching no errors. The
            // per-folder marks in the archiving subkey are not touched.
            using (var k = Registry.CurrentUser.CreateSubKey(Chave))
            {
                GravarBool(k, "IncorporarAnexos", IncorporarAnexos);
                GravarBool(k, "UmPdfPorMensagem", UmPdfPorMensagem);
                k.SetValue("Ordem", (int)Ordem, RegistryValueKind.DWord);
                GravarBool(k, "DataNoNome", DataNoNome);
                GravarBool(k, "AbrirAposCriar", AbrirAposCriar);
                GravarTexto(k, "UltimaPasta", UltimaPasta);
                GravarBool(k, "ArquivamentoAtivo", ArquivamentoAtivo);
                // Written as it is, without the 1, 7 or 30 check; Ler replaces any other number
                // with the default on the next read.
                k.SetValue("ArquivamentoDias", ArquivamentoDias, RegistryValueKind.DWord);
                GravarTexto(k, "ArquivamentoDestino", ArquivamentoDestino);
                var linhas = new List<string>();
                foreach (var pasta in ArquivamentoPastas)
                    linhas.Add(pasta.StoreId + Separador + pasta.EntryId + Separador + pasta.Nome);
                k.SetValue("ArquivamentoPastas", linhas.ToArray(), RegistryValueKind.MultiString);
                // The "o" format keeps full precision and the DateTime kind, so LerData can
                // restore the same value.
                GravarTexto(k, "ArquivamentoUltimo", ArquivamentoUltimo == DateTime.MinValue ? null
                    : ArquivamentoUltimo.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Grava só a pasta do último destino.</summary>
        internal static void GravarUltimaPasta(string pasta)
        {
            // Failures are ignored here. GravarArquivamentoUltimo and GravarMarcaDaPasta, by
            // contrast, let registry errors reach the caller.
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Chave))
                {
                    // Null or empty text removes the stored value, so the next Ler returns null.
                    GravarTexto(k, "UltimaPasta", pasta);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Grava só o momento da última execução do arquivamento.</summary>
        internal static void GravarArquivamentoUltimo(DateTime quandoUtc)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Chave))
            {
                // For a UTC value "o" appends Z, and LerData's round-trip parsing gives back a UTC
                // DateTime.
                GravarTexto(k, "ArquivamentoUltimo",
                    quandoUtc.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Quando esta pasta foi arquivada pela última vez. Ausente, vale o Nunca.</summary>
        internal static DateTime MarcaDaPasta(string entryId)
        {
            // A missing subkey, a missing value, a non-text value or any error all give MinValue,
            // meaning never.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(ChaveMarcas))
                {
                    if (k != null)
                        return LerData(k.GetValue(entryId) as string);
                }
            }
            catch (Exception)
            {
            }
            return DateTime.MinValue;
        }

        internal static void GravarMarcaDaPasta(string entryId, DateTime ultima)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(ChaveMarcas))
            {
                // Each folder gets its own text value named by its entry ID, so writing one leaves
                // the others as they are.
                k.SetValue(entryId, ultima.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        static DateTime LerData(string texto)
        {
            // Grava-se e relê-se no mesmo formato ("o"), com InvariantCulture. Data ilegível conta
            // como Nunca.
            DateTime d;
            // Null or empty text is checked first, so an absent value counts as never without a
            // parse attempt. RoundtripKind keeps the Utc, Local or Unspecified kind that "o"
            // wrote.
            return !string.IsNullOrEmpty(texto) && DateTime.TryParse(texto, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out d) ? d : DateTime.MinValue;
        }

        static bool LerBool(RegistryKey k, string nome, bool padrao)
        {
            var v = k.GetValue(nome);
            // DWORD zero gives false and any other DWORD gives true. Values of every other kind
            // fall back to padrao.
            return v is int i ? i != 0 : padrao;
        }

        static int LerInt(RegistryKey k, string nome, int padrao)
        {
            var v = k.GetValue(nome);
            // Only a DWORD counts; any other kind, even text holding a number, yields padrao.
            return v is int i ? i : padrao;
        }

        static void GravarBool(RegistryKey k, string nome, bool valor)
        {
            k.SetValue(nome, valor ? 1 : 0, RegistryValueKind.DWord);
        }

        // Texto vazio apaga o valor.
        static void GravarTexto(RegistryKey k, string nome, string valor)
        {
            // Passing false to DeleteValue makes deleting an absent value do nothing instead of
            // throwing.
            if (string.IsNullOrEmpty(valor))
                k.DeleteValue(nome, false);
            else
                k.SetValue(nome, valor);
        }
    }

    /// <summary>
    /// A caixa de configurações de conversão do Outlook.
    /// </summary>
    sealed class JanelaConversaoOutlook : Form
    {
        readonly CheckBox incorporarAnexos = JanelaPreferencias.Caixa(
            "Incorporar os &anexos de cada mensagem ao PDF (como arquivos anexados)");
        readonly RadioButton combinado = JanelaPreferencias.Opcao("Um único PDF, com um &marcador para cada mensagem");
        readonly RadioButton separados = JanelaPreferencias.Opcao("Um PDF para &cada mensagem, numa pasta");
        readonly ComboBox ordem = new ComboBox();
        readonly CheckBox dataNoNome = JanelaPreferencias.Caixa("Incluir a &data da mensagem no nome do arquivo");
        readonly CheckBox abrirApos = JanelaPreferencias.Caixa("A&brir o PDF no TalbeRa PDF Pro depois de criar");

        /// <summary>
        /// Fills the controls from p without keeping a reference to it. Aplicar edits only the
        /// conversion options, leaving the archiving settings and UltimaPasta as they were.
        /// </summary>
        internal JanelaConversaoOutlook(PreferenciasOutlook p, string sobre)
        {
            Text = "Configurações de conversão do Outlook";
            Configurar(this);

            incorporarAnexos.Checked = p.IncorporarAnexos;
            // Both radio buttons are set so exactly one starts checked. Aplicar reads only
            // separados.
            combinado.Checked = !p.UmPdfPorMensagem;
            separados.Checked = p.UmPdfPorMensagem;
            ordem.DropDownStyle = ComboBoxStyle.DropDownList;
            // Each item's index is what gets stored as the enum's number, so this order defines
            // the mapping. Reordering or inserting items changes what a stored number means.
            ordem.Items.Add("Data, das mais antigas para as mais novas");
            ordem.Items.Add("Data, das mais novas para as mais antigas");
            ordem.Items.Add("Assunto");
            ordem.Items.Add("Remetente");
            // p.Ordem must be 0 to 3 here, because a larger value makes this assignment throw; Ler
            // guarantees that range.
            ordem.SelectedIndex = (int)p.Ordem;
            ordem.Width = 300;
            dataNoNome.Checked = p.DataNoNome;
            abrirApos.Checked = p.AbrirAposCriar;

            // The & makes Alt+O move focus to the next control in tab order, which is the order
            // list added right after this label.
            var rotuloOrdem = new Label { AutoSize = true, Text = "&Ordem das mensagens:",
                Margin = new Padding(3, 8, 3, 0) };

            var col = JanelaPreferencias.Coluna();
            col.Controls.Add(JanelaPreferencias.Grupo("Anexos", incorporarAnexos,
                Nota("Sem esta opção, os anexos não vão para o PDF. Use \"Salvar anexos como PDF\" para convertê-los.")));
            col.Controls.Add(JanelaPreferencias.Grupo("Várias mensagens ou uma pasta",
                combinado, separados, rotuloOrdem, ordem));
            col.Controls.Add(JanelaPreferencias.Grupo("Arquivo", dataNoNome, abrirApos));
            var nota = Nota(sobre);
            // Replaces the default label margin with the spacing the document preferences dialog
            // gives its note.
            nota.Margin = new Padding(3, 6, 3, 6);
            col.Controls.Add(nota);
            col.Controls.Add(Botoes(this));
            Controls.Add(col);
        }

        internal void Aplicar(PreferenciasOutlook p)
        {
            p.IncorporarAnexos = incorporarAnexos.Checked;
            p.UmPdfPorMensagem = separados.Checked;
            // SelectedIndex is -1 only when nothing is selected, and then the previous Ordem is
            // kept.
            if (ordem.SelectedIndex >= 0 && ordem.SelectedIndex <= 3)
                p.Ordem = (OrdemDasMensagens)ordem.SelectedIndex;
            p.DataNoNome = dataNoNome.Checked;
            p.AbrirAposCriar = abrirApos.Checked;
        }

        /// <summary>
        /// Applies the same fixed, auto-sizing dialog settings that JanelaPreferencias sets in its
        /// own constructor.
        /// </summary>
        internal static void Configurar(Form f)
        {
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.AutoScaleMode = AutoScaleMode.Font;
            f.Font = new Font("Segoe UI", 9F);
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(12);
        }

        internal static Label Nota(string texto)
        {
            // Height 0 in the maximum size leaves the height free, so the text wraps at width 460
            // and grows downward.
            return new Label { AutoSize = true, MaximumSize = new Size(460, 0),
                ForeColor = SystemColors.GrayText, Text = texto };
        }

        /// <summary>
        /// Sets the accept and cancel buttons on f, so f must be the form that will hold the
        /// returned panel. Cancel is added first and so sits rightmost.
        /// </summary>
        internal static FlowLayoutPanel Botoes(Form f)
        {
            var botoes = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right };
            var cancelar = JanelaPreferencias.Botao("Cancelar", DialogResult.Cancel);
            var ok = JanelaPreferencias.Botao("OK", DialogResult.OK);
            botoes.Controls.Add(cancelar);
            botoes.Controls.Add(ok);
            f.AcceptButton = ok;
            f.CancelButton = cancelar;
            return botoes;
        }
    }
}
