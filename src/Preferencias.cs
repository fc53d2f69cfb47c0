/*
 * Keeps the conversion preferences as eight on/off flags, stored as DWORD values under one
 * per-user registry key, and offers a dialog to edit them. Ler builds an object with the built-in
 * defaults and overwrites each flag it finds stored as a DWORD, while Gravar writes all eight
 * back. The dialog's constructor copies an object's flags into its controls, and Aplicar copies
 * the controls back into an object. A change is therefore kept only when the caller runs Aplicar
 * and then Gravar. The static layout helpers at the end are also used by the mail conversion
 * dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// Preferências do complemento, por usuário, em HKCU (não precisa de administrador).
    /// </summary>
    sealed class Preferencias
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER and used by both Ler and Gravar. The mail preferences key
        /// is a subkey of this one.
        /// </summary>
        internal const string Chave = @"Software\TalbeRaPDFPro\OfficeAddin";

        /// <summary>
        /// The field initializers are the defaults. Ler starts from them and keeps any default
        /// whose stored value is absent or is not a DWORD.
        /// </summary>
        internal bool AbrirAposCriar = true;
        internal bool MarcadoresDeTitulos = true;
        internal bool IncluirPropriedades = true;
        internal bool MarcasDeAcessibilidade = true;
        internal bool QualidadeMinima = false;
        internal bool WordComMarcacoes = false;
        internal bool ExcelSoPlanilhaAtiva = false;

        internal bool PowerPointSlidesOcultos = false; // incluir os slides marcados como ocultos no PDF

        /// <summary>Lê as preferências; falhando a leitura, valem os padrões.</summary>
        internal static Preferencias Ler()
        {
            var p = new Preferencias();
            // Any exception, such as a denied read, is swallowed. Flags already read by then keep
            // their stored values and the rest keep their defaults.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Chave))
                {
                    // A missing key, as on first use, leaves every default in place.
                    if (k != null)
                    {
                        p.AbrirAposCriar = LerBool(k, "AbrirAposCriar", p.AbrirAposCriar);
                        p.MarcadoresDeTitulos = LerBool(k, "MarcadoresDeTitulos", p.MarcadoresDeTitulos);
                        p.IncluirPropriedades = LerBool(k, "IncluirPropriedades", p.IncluirPropriedades);
                        p.MarcasDeAcessibilidade = LerBool(k, "MarcasDeAcessibilidade", p.MarcasDeAcessibilidade);
                        p.QualidadeMinima = LerBool(k, "QualidadeMinima", p.QualidadeMinima);
                        p.WordComMarcacoes = LerBool(k, "WordComMarcacoes", p.WordComMarcacoes);
                        p.ExcelSoPlanilhaAtiva = LerBool(k, "ExcelSoPlanilhaAtiva", p.ExcelSoPlanilhaAtiva);
                        p.PowerPointSlidesOcultos = LerBool(k, "PowerPointSlidesOcultos", p.PowerPointSlidesOcultos);
                    }
                }
            }
            catch (Exception)
            {
            }
            return p;
        }

        /// <summary>
        /// Creates the key if needed and writes every flag each time as DWORD 0 or 1. Unlike Ler it
        /// catches nothing, so a registry error reaches the caller.
        /// </summary>
        internal void Gravar()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Chave))
            {
                GravarBool(k, "AbrirAposCriar", AbrirAposCriar);
                GravarBool(k, "MarcadoresDeTitulos", MarcadoresDeTitulos);
                GravarBool(k, "IncluirPropriedades", IncluirPropriedades);
                GravarBool(k, "MarcasDeAcessibilidade", MarcasDeAcessibilidade);
                GravarBool(k, "QualidadeMinima", QualidadeMinima);
                GravarBool(k, "WordComMarcacoes", WordComMarcacoes);
                GravarBool(k, "ExcelSoPlanilhaAtiva", ExcelSoPlanilhaAtiva);
                GravarBool(k, "PowerPointSlidesOcultos", PowerPointSlidesOcultos);
            }
        }

        static bool LerBool(RegistryKey k, string nome, bool padrao)
        {
            var v = k.GetValue(nome);
            // Only a DWORD, which reads back as int, counts: 0 gives false and any other number
            // gives true, so 2 also gives true. A string or binary value with the same name yields
            // padrao.
            return v is int i ? i != 0 : padrao;
        }

        static void GravarBool(RegistryKey k, string nome, bool valor)
        {
            // Writing the explicit kind keeps the value a DWORD, which is the only kind LerBool
            // accepts.
            k.SetValue(nome, valor ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// A caixa de preferências do complemento.
    /// </summary>
    sealed class JanelaPreferencias : Form
    {
        readonly CheckBox abrirAposCriar = Caixa("&Abrir o PDF no TalbeRa PDF Pro depois de criar");
        readonly CheckBox propriedades = Caixa("Incluir as &propriedades do documento (título, autor, assunto)");
        readonly CheckBox acessibilidade = Caixa("Incluir as marcas de estrutura para &acessibilidade");
        readonly CheckBox qualidadeMinima = Caixa("Arquivo &menor (qualidade para publicação online)");
        readonly CheckBox marcadores = Caixa("Criar &marcadores a partir dos títulos");
        readonly CheckBox marcacoes = Caixa("Incluir &comentários e alterações controladas");
        /// <summary>
        /// The two Excel options exclude each other because Grupo puts them in the same panel. Only
        /// excelPlanilha is read back, so excelPasta being checked simply means false.
        /// </summary>
        readonly RadioButton excelPasta = Opcao("A pasta de trabalho &inteira");
        readonly RadioButton excelPlanilha = Opcao("Só a planilha a&tiva");
        readonly CheckBox slidesOcultos = Caixa("Incluir os slides &ocultos");

        /// <summary>
        /// Fills the controls from p without keeping a reference to it. The caller must pass an
        /// object to Aplicar to get the choices back.
        /// </summary>
        internal JanelaPreferencias(Preferencias p, string sobre)
        {
            Text = "Preferências do TalbeRa PDF";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new System.Drawing.Font("Segoe UI", 9F);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            abrirAposCriar.Checked = p.AbrirAposCriar;
            propriedades.Checked = p.IncluirPropriedades;
            acessibilidade.Checked = p.MarcasDeAcessibilidade;
            qualidadeMinima.Checked = p.QualidadeMinima;
            marcadores.Checked = p.MarcadoresDeTitulos;
            marcacoes.Checked = p.WordComMarcacoes;
            // Both radio buttons are set so that exactly one starts checked, whichever value is
            // stored.
            excelPlanilha.Checked = p.ExcelSoPlanilhaAtiva;
            excelPasta.Checked = !p.ExcelSoPlanilhaAtiva;
            slidesOcultos.Checked = p.PowerPointSlidesOcultos;

            var col = Coluna();
            col.Controls.Add(Grupo("Todos os programas", abrirAposCriar, propriedades, acessibilidade, qualidadeMinima));
            col.Controls.Add(Grupo("Word", marcadores, marcacoes));
            col.Controls.Add(Grupo("Excel: o que vai para o PDF", excelPasta, excelPlanilha));
            col.Controls.Add(Grupo("PowerPoint", slidesOcultos));
            // A width limit of 460 with height 0 makes the text wrap at the groups' minimum width
            // and grow downward as needed.
            var nota = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0),
                ForeColor = SystemColors.GrayText, Text = sobre,
                Margin = new Padding(3, 6, 3, 6) };
            col.Controls.Add(nota);

            // Right-to-left flow puts the first added button at the right edge, so Cancel ends up
            // rightmost with OK to its left.
            var botoes = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Right, Dock = DockStyle.None };
            var cancelar = Botao("Cancelar", DialogResult.Cancel);
            var ok = Botao("OK", DialogResult.OK);
            botoes.Controls.Add(cancelar);
            botoes.Controls.Add(ok);
            col.Controls.Add(botoes);
            Controls.Add(col);
            // Enter triggers OK and Esc triggers Cancel. Each button's DialogResult closes a modal
            // dialog with that result.
            AcceptButton = ok;
            CancelButton = cancelar;
        }

        /// <summary>
        /// Copies the control states into p without saving them; only Gravar persists them.
        /// </summary>
        internal void Aplicar(Preferencias p)
        {
            p.AbrirAposCriar = abrirAposCriar.Checked;
            p.IncluirPropriedades = propriedades.Checked;
            p.MarcasDeAcessibilidade = acessibilidade.Checked;
            p.QualidadeMinima = qualidadeMinima.Checked;
            p.MarcadoresDeTitulos = marcadores.Checked;
            p.WordComMarcacoes = marcacoes.Checked;
            p.ExcelSoPlanilhaAtiva = excelPlanilha.Checked;
            p.PowerPointSlidesOcultos = slidesOcultos.Checked;
        }

        internal static FlowLayoutPanel Coluna()
        {
            // WrapContents false keeps a top-down panel in a single column, so auto-size grows it
            // downward instead of starting a second column.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        }

        internal static GroupBox Grupo(string titulo, params Control[] filhos)
        {
            // The minimum width of 460 makes every group at least as wide as the wrapped notes, so
            // the stacked groups line up.
            var g = new GroupBox { Text = titulo, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(460, 0),
                Padding = new Padding(8, 4, 8, 6) };
            var f = Coluna();
            // Filling the group lets the inner column take the group's client area and stack the
            // children one under another.
            f.Dock = DockStyle.Fill;
            foreach (var c in filhos) f.Controls.Add(c);
            g.Controls.Add(f);
            return g;
        }

        internal static CheckBox Caixa(string texto)
        {
            return new CheckBox { Text = texto, AutoSize = true };
        }

        internal static RadioButton Opcao(string texto)
        {
            return new RadioButton { Text = texto, AutoSize = true };
        }

        internal static Button Botao(string texto, DialogResult resultado)
        {
            // A minimum width of 88 keeps the short captions OK and Cancel from producing narrow
            // buttons.
            return new Button { Text = texto, DialogResult = resultado, AutoSize = true,
                MinimumSize = new System.Drawing.Size(88, 0) };
        }
    }
}
