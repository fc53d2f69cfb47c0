/*
 * The dialog for the automatic archiving of Outlook folders: whether it runs, every how many days,
 * the folder on disk that receives one PDF per mail folder, and the list of mail folders. Folders
 * are added through the callback that the caller passes, which asks Outlook's folder picker, so
 * this window never talks to Outlook itself. Like the other dialogs it copies the preferences into
 * its controls and Aplicar copies them back; ArquivarAgora asks for an immediate run on OK.
 */
using System;
using System.Windows.Forms;

namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// A caixa do arquivamento automático do Outlook.
    /// </summary>
    sealed class JanelaArquivamento : Form
    {
        static readonly int[] Prazos = { 1, 7, 30 };

        readonly CheckBox ativo = JanelaPreferencias.Caixa("&Arquivar automaticamente as mensagens novas das pastas abaixo");
        readonly ComboBox prazo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        readonly ListBox pastas = new ListBox { Width = 430, Height = 110 };
        readonly TextBox destino = new TextBox { Width = 340 };
        readonly CheckBox agora = JanelaPreferencias.Caixa("Arquivar a&gora, ao clicar em OK");
        readonly Func<PastaArquivada> escolher;

        internal JanelaArquivamento(PreferenciasOutlook p, Func<PastaArquivada> escolher)
        {
            this.escolher = escolher;
            Text = "Arquivamento automático do Outlook";
            JanelaConversaoOutlook.Configurar(this);

            ativo.Checked = p.ArquivamentoAtivo;
            // A posição na lista é a de Prazos; o Ler já garante um dos três valores.
            prazo.Items.Add("Todo dia");
            prazo.Items.Add("Toda semana");
            prazo.Items.Add("Todo mês (30 dias)");
            prazo.SelectedIndex = Math.Max(0, Array.IndexOf(Prazos, p.ArquivamentoDias));
            foreach (var pasta in p.ArquivamentoPastas) pastas.Items.Add(pasta);
            destino.Text = p.ArquivamentoDestino ?? "";

            var incluir = JanelaPreferencias.Botao("&Incluir pasta…", DialogResult.None);
            incluir.Click += delegate
            {
                var pasta = this.escolher();
                if (pasta != null) pastas.Items.Add(pasta);
            };
            var tirar = JanelaPreferencias.Botao("&Remover", DialogResult.None);
            tirar.Click += delegate
            {
                if (pastas.SelectedIndex >= 0) pastas.Items.RemoveAt(pastas.SelectedIndex);
            };
            var procurar = JanelaPreferencias.Botao("&Procurar…", DialogResult.None);
            procurar.Click += delegate
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Pasta onde ficam os PDFs do arquivamento";
                    dlg.ShowNewFolderButton = true;
                    dlg.SelectedPath = destino.Text;
                    if (dlg.ShowDialog(this) == DialogResult.OK) destino.Text = dlg.SelectedPath;
                }
            };

            var col = JanelaPreferencias.Coluna();
            col.Controls.Add(JanelaPreferencias.Grupo("Quando", ativo, prazo));
            col.Controls.Add(JanelaPreferencias.Grupo("Pastas do Outlook", pastas, Linha(incluir, tirar)));
            col.Controls.Add(JanelaPreferencias.Grupo("Pasta dos PDFs", Linha(destino, procurar),
                JanelaConversaoOutlook.Nota("Cada pasta do Outlook vira um PDF, acrescentado a cada arquivamento.")));
            col.Controls.Add(agora);
            col.Controls.Add(JanelaConversaoOutlook.Botoes(this));
            Controls.Add(col);
        }

        /// <summary>Marcado quando a pessoa pediu para arquivar já.</summary>
        internal bool ArquivarAgora
        {
            get { return agora.Checked; }
        }

        internal void Aplicar(PreferenciasOutlook p)
        {
            p.ArquivamentoAtivo = ativo.Checked;
            if (prazo.SelectedIndex >= 0) p.ArquivamentoDias = Prazos[prazo.SelectedIndex];
            p.ArquivamentoDestino = destino.Text.Trim();
            p.ArquivamentoPastas.Clear();
            foreach (PastaArquivada pasta in pastas.Items) p.ArquivamentoPastas.Add(pasta);
        }

        static FlowLayoutPanel Linha(params Control[] controles)
        {
            var linha = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            linha.Controls.AddRange(controles);
            return linha;
        }
    }
}
