/*
 * Support types for the export: an owner window for dialogs, taken from the current foreground
 * window; an Image-to-IPictureDisp converter for button icons; and the per-message record. The
 * record builds both its display title and its file name from AssuntoOuPadrao, so a blank subject
 * gets the same placeholder in both. Relatorio gathers warnings and created files during an export
 * and formats the warnings with a cap for display. Mensagens shows the message boxes, owned by
 * that window, and Nativo declares the two user32 calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using WfMessageBox = System.Windows.Forms.MessageBox;
using WfButtons = System.Windows.Forms.MessageBoxButtons;
using WfIcon = System.Windows.Forms.MessageBoxIcon;
using WfResult = System.Windows.Forms.DialogResult;

namespace TalbeRa.OfficeAddin
{
    #region Suporte

    /// <summary>Uma janela dona: a janela em primeiro plano.</summary>
    internal sealed class JanelaDona : IWin32Window
    {
        private readonly IntPtr handle;

        private JanelaDona(IntPtr handle)
        {
            this.handle = handle;
        }

        public IntPtr Handle => handle;

        internal static JanelaDona Atual()
        {
            // The handle is read once, at creation, so this owner keeps pointing at the earlier
            // window if the foreground window changes later.
            return new JanelaDona(Nativo.GetForegroundWindow());
        }
    }

    /// <summary>As caixas de mensagem do suplemento, donas da janela em primeiro plano.</summary>
    internal static class Mensagens
    {
        internal static void Erro(string titulo, string texto)
        {
            WfMessageBox.Show(JanelaDona.Atual(), texto, "TalbeRa PDF - " + titulo, WfButtons.OK, WfIcon.Error);
        }

        /// <summary>Só o Sim devolve true.</summary>
        internal static bool Perguntar(string texto)
        {
            return WfMessageBox.Show(JanelaDona.Atual(), texto, "TalbeRa PDF", WfButtons.YesNo, WfIcon.Question) == WfResult.Yes;
        }
    }

    /// <summary>Funções do Windows (user32).</summary>
    internal static class Nativo
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        /// <summary>-1 (ASFW_ANY) deixa qualquer processo trazer a sua janela para a frente.</summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool AllowSetForegroundWindow(int processo);
    }

    /// <summary>Converte Image em IPictureDisp pela AxHost.</summary>
    internal sealed class ConversorDeImagem : AxHost
    {
        /// <summary>
        /// The constructor is private and is not called in this class; the subclass exists only to
        /// reach AxHost's protected static GetIPictureDispFromPicture.
        /// </summary>
        private ConversorDeImagem() : base(string.Empty)
        {
        }

        internal static object ParaIPictureDisp(Image imagem)
        {
            return AxHost.GetIPictureDispFromPicture(imagem);
        }
    }
    #endregion

    #region Itens

    /// <summary>Um e-mail a exportar.</summary>
    internal sealed class ItemDeEmail
    {
        /// <summary>
        /// DateTime.MinValue means "no date"; Titulo and NomeDoArquivo then leave the date out
        /// entirely.
        /// </summary>
        internal DateTime Data = DateTime.MinValue;
        internal string Remetente = "";
        internal string Assunto = "";
        internal string EntryId;
        internal string StoreId;
        internal object Vivo;
        /// <summary>
        /// Null means no prefix, while an empty string still produces a "[] " prefix in Titulo.
        /// </summary>
        internal string Subpasta;

        internal string Titulo
        {
            get
            {
                // Only known parts are joined, for example sender "Suporte", subject " Oi ",
                // Subpasta "Caixa" and no date gives "[Caixa] Suporte — Oi".
                var partes = new List<string>();
                if (Data != DateTime.MinValue)
                    partes.Add(Data.ToString("dd/MM/yyyy HH:mm", PtBr));
                if (Remetente.Length > 0)
                    partes.Add(Remetente);
                partes.Add(AssuntoOuPadrao);
                var linha = string.Join(" — ", partes.ToArray());
                return Subpasta != null ? "[" + Subpasta + "] " + linha : linha;
            }
        }

        internal string AssuntoOuPadrao
        {
            // The subject is trimmed before the check, so a subject made only of whitespace also
            // gets the placeholder.
            get { return Assunto.Trim().Length > 0 ? Assunto.Trim() : "(sem assunto)"; }
        }

        internal string NomeDoArquivo(bool comData)
        {
            var tema = Exportador.NomeSeguro(AssuntoOuPadrao, 100, "(sem assunto)");
            if (comData && Data != DateTime.MinValue)
                return Data.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + " - " + tema;
            return tema;
        }

        /// <summary>
        /// Used only for the displayed title, which gives day-first dates such as "dd/MM/yyyy
        /// HH:mm".
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    }

    /// <summary>Resultado de uma exportacao, contado para o usuario.</summary>
    internal sealed class Relatorio
    {
        internal readonly List<string> Avisos = new List<string>();
        internal readonly List<string> Criados = new List<string>();
        internal int Convertidas;

        internal void Aviso(string texto)
        {
            Avisos.Add(texto);
        }

        internal string TextoDosAvisos(int maximo)
        {
            var sb = new StringBuilder();
            // For example, with 5 warnings and maximo 3, three bullet lines are written and then
            // "… e mais 2".
            for (var i = 0; i < Avisos.Count && i < maximo; i++)
                sb.Append("• ").Append(Avisos[i]).Append(Environment.NewLine);
            if (Avisos.Count > maximo)
                sb.Append("… e mais ").Append(Avisos.Count - maximo).Append(Environment.NewLine);
            return sb.ToString();
        }
    }
    #endregion

    /// <summary>
    /// Pairs the chosen destination mode with its path.
    /// </summary>
    internal sealed class Destino
    {
        internal ModoDeDestino Modo;
        internal string Caminho;

        internal Destino(ModoDeDestino modo, string caminho)
        {
            Modo = modo;
            Caminho = caminho;
        }
    }
}
