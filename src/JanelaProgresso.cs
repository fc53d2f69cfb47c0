/*
 * The small window shown while a mail conversion runs. The work runs on the UI thread, so Avancar
 * pumps pending messages after each update, which lets a click on Cancelar reach the window; the
 * work then reads Cancelado between steps and stops by itself. Closing the window by its title
 * bar counts as a cancel too, while Fechar closes it without cancelling.
 */
using System;
using System.Windows.Forms;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// O progresso de uma conversão, com o botão Cancelar.
    /// </summary>
    sealed class JanelaProgresso : Form
    {
        readonly Label texto = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0),
            Text = "Preparando…", Margin = new Padding(3, 3, 3, 6) };
        readonly ProgressBar barra = new ProgressBar { Width = 460, Style = ProgressBarStyle.Marquee };
        bool cancelado;
        bool fechando;

        internal JanelaProgresso(string titulo)
        {
            Text = titulo;
            JanelaConversaoOutlook.Configurar(this);
            var col = JanelaPreferencias.Coluna();
            col.Controls.Add(texto);
            col.Controls.Add(barra);
            var cancelar = JanelaPreferencias.Botao("Cancelar", DialogResult.None);
            cancelar.Anchor = AnchorStyles.Right;
            cancelar.Click += delegate { Cancelar(); };
            col.Controls.Add(cancelar);
            Controls.Add(col);
            // Esc também cancela.
            CancelButton = cancelar;
        }

        /// <summary>Lido pela conversão entre um passo e outro.</summary>
        internal bool Cancelado
        {
            get { return cancelado; }
        }

        internal void Mostrar()
        {
            Show(JanelaDona.Atual());
            Application.DoEvents();
        }

        /// <summary>
        /// total 0 mostra só o texto, com a barra em movimento contínuo; senão a barra vai de 0 a
        /// total.
        /// </summary>
        internal void Avancar(int atual, int total, string texto)
        {
            this.texto.Text = cancelado ? "Cancelando…" : texto;
            if (total > 0)
            {
                barra.Style = ProgressBarStyle.Continuous;
                barra.Maximum = total;
                barra.Value = Math.Max(0, Math.Min(atual, total));
            }
            else
            {
                barra.Style = ProgressBarStyle.Marquee;
            }
            Application.DoEvents();
        }

        internal void Cancelar()
        {
            cancelado = true;
            texto.Text = "Cancelando…";
        }

        internal void Fechar()
        {
            fechando = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Fechar pela barra de título pede o cancelamento e espera a conversão parar.
            if (!fechando && e.CloseReason == CloseReason.UserClosing)
            {
                Cancelar();
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }
    }
}
