/*
 * The Outlook jobs, through Connect as the stand-in host loads it, and the rules they rest on:
 * the order and titles of the messages, the attachments that are only body images, items that are
 * not messages or are encrypted, one PDF per message, and the archiving marks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TalbeRa.OfficeHost;
using Xunit;

public class OutlookTestes
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own mailbox folder and
    /// messages from the constructor. Tests that add messages to it (m4, a.msg, c.msg) do not
    /// affect other tests.
    /// </summary>
    readonly string caixa = Apoio.Pasta();
    readonly string m1, m2;

    /// <summary>Uma caixa com duas mensagens (a primeira com um .docx e uma imagem do corpo) e uma subpasta com uma terceira.</summary>
    public OutlookTestes()
    {
        Apoio.Docx(caixa, "Ata.docx", "Ata da reunião");
        File.WriteAllBytes(Path.Combine(caixa, "logo.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        // Attachment specs are pipe-separated fields. The third field of the logo.png entry,
        // logo1, matches the cid:logo1 reference in the body, which makes that attachment a body
        // image. Ata.docx has an empty third field, so it is a real attachment.
        m1 = Apoio.Mensagem(caixa, "m1.msg", "Subject: Reunião de sexta; SenderName: Ana; ReceivedTime: 2026-12-01T10:00:00",
            "<p>Segue a ata.</p><img src=\"cid:logo1\">", "1|Ata.docx||0", "1|logo.png|logo1|0");
        // m2 has the earlier received time, so date ordering puts it before m1 even when m1 is
        // passed first.
        m2 = Apoio.Mensagem(caixa, "m2.msg", "Subject: RE: Orçamento; SenderName: Bruno; ReceivedTime: 2026-11-20T09:00:00", "<p>Valores</p>");
        Directory.CreateDirectory(Path.Combine(caixa, "Sub"));
        // The subfolder message only shows up through folder commands that include subfolders, or
        // in the bookmark prefixed with the subfolder name.
        Apoio.Mensagem(Path.Combine(caixa, "Sub"), "m3.msg", "Subject: Na subpasta; SenderName: Carla; ReceivedTime: 2026-12-02T09:00:00", "<p>3</p>");
    }

    /// <summary>
    /// Output PDFs are placed under a folder from Apoio.Pasta rather than in caixa. This keeps them
    /// out of the folder the Pasta and archiving tests convert.
    /// </summary>
    static string Novo(string nome) => Path.Combine(Apoio.Pasta(), nome);

    [Fact]
    public void MensagensNovoJuntaASelecaoPorDataComMarcadoresEAnexos()
    {
        string pdf = Novo("mensagens.pdf");
        using (var h = Apoio.Abrir("outlook", m1, m2))
        using (new Dialogos(Dialogos.Arquivo(pdf)))
            h.Executar("OnOutlookMensagensNovo");
        // Bookmarks use the form "date time — sender — subject" in received order. Only one
        // embedded file is expected because logo.png is referenced from the body and is not
        // embedded, while Ata.docx is.
        Assert.Equal(new[] { "20/11/2026 09:00 — Bruno — RE: Orçamento", "01/12/2026 10:00 — Ana — Reunião de sexta" }, Apoio.Marcadores(pdf));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(pdf), "/Type\\s*/EmbeddedFile\\b"));
        Assert.True(Apoio.Aberto(pdf));
    }

    [Fact]
    public void MensagensAdicionarAcrescentaNoFimDoPdfEscolhido()
    {
        string pdf = Novo("existente.pdf");
        using (var h = Apoio.Abrir("outlook", m2))
        {
            // Builds the existing one-page PDF first, so appending m2 through the dialog has to
            // bring the count to exactly two.
            h.Chamar("TestarConverterItem", m2, pdf);
            using (new Dialogos(Dialogos.Arquivo(pdf)))
                h.Executar("OnOutlookMensagensAdicionar");
        }
        Assert.Equal(2, Apoio.Pdf(pdf).PageCount);
    }

    [Fact]
    public void PastaNovoPerguntaPelasSubpastasEMarcaCadaUma()
    {
        string pdf = Novo("pasta.pdf");
        // caixa holds m1, m2 and Sub/m3. Ata.docx and logo.png also sit there but must not become
        // pages.
        using (var h = Apoio.Abrir("outlook", caixa))
        using (var d = new Dialogos(Dialogos.Clicar("Yes"), Dialogos.Arquivo(pdf)))
        {
            // The first dialog asks about the single subfolder and is answered "Yes". The second
            // dialog receives the output path.
            h.Executar("OnOutlookPastaNovo");
            Assert.Contains("tem 1 subpasta", d.Texto);
        }
        Assert.Equal(3, Apoio.Pdf(pdf).PageCount);
        // The third bookmark belongs to the subfolder message, so its title is prefixed with
        // "[Sub]".
        Assert.Equal("[Sub] 02/12/2026 09:00 — Carla — Na subpasta", Apoio.Marcadores(pdf)[2]);
    }

    [Fact]
    public void PastaAdicionarAcrescentaSoAsMensagensDaPasta()
    {
        string pdf = Novo("pasta.pdf");
        using (var h = Apoio.Abrir("outlook", caixa))
        {
            h.Chamar("TestarConverterItem", m2, pdf);
            // Answering "No" leaves Sub out. One existing page plus m1 and m2 gives three pages.
            using (new Dialogos(Dialogos.Clicar("No"), Dialogos.Arquivo(pdf)))
                h.Executar("OnOutlookPastaAdicionar");
        }
        Assert.Equal(3, Apoio.Pdf(pdf).PageCount);
    }

    [Fact]
    public void AnexosComoPdfConverteOsAnexosDeVerdadeNaPastaEscolhida()
    {
        string pasta = Apoio.Pasta();
        using (var h = Apoio.Abrir("outlook", m1))
        {
            // The remembered folder is set before the command runs, and the test expects output
            // there. The two clicks answer the command's dialogs in turn.
            Apoio.Definir(@"\Outlook", "UltimaPasta", pasta);
            using (var d = new Dialogos(Dialogos.Clicar("OK"), Dialogos.Clicar("No")))
            {
                h.Executar("OnOutlookAnexosComoPdf");
                Assert.Contains("1 PDF salvo em " + pasta, d.Texto);
            }
        }
        // Only Ata.docx is converted; logo.png is skipped as a body image. The test expects the
        // folder to hold nothing else.
        Assert.Equal(new[] { "Ata.pdf" }, Directory.GetFiles(pasta).Select(Path.GetFileName));

        // Uma mensagem anexada vira PDF sem tocar no .mht de mesmo nome que já estava na pasta.
        File.WriteAllText(Path.Combine(caixa, "Nota.msg"), "Subject: Nota\n\n<p>nota</p>");
        string m4 = Apoio.Mensagem(caixa, "m4.msg", "Subject: Com nota", "<p>x</p>", "1|Nota.msg||0");
        File.WriteAllText(Path.Combine(pasta, "Nota.mht"), "minhas notas");
        using (var h = Apoio.Abrir("outlook", m4))
            h.Chamar("TestarAnexosComoPdf", m4, pasta);
        // The earlier Nota.mht with the same base name must be left untouched, while Nota.pdf is
        // still produced next to it.
        Assert.Equal("minhas notas", File.ReadAllText(Path.Combine(pasta, "Nota.mht")));
        Assert.True(File.Exists(Path.Combine(pasta, "Nota.pdf")));
    }

    [Fact]
    public void ConverterAnexosDaMensagemTrocaOAnexoPeloPdf()
    {
        using (var h = Apoio.Abrir("outlook", m1))
        using (var d = new Dialogos(Dialogos.Clicar("Yes")))
        {
            // Executar returns the changed item. The confirmation text lists the attachment to
            // convert, and "Yes" accepts it.
            var item = (Mensagem)h.Executar("OnOutlookConverterAnexosDaMensagem");
            Assert.Contains("• Ata.docx", d.Texto);
            // The body image keeps its place, and the converted Ata.pdf is listed after it.
            Assert.Equal("Reunião de sexta [anexos: logo.png, Ata.pdf]", item.ToString());
        }
    }

    [Fact]
    public void AnexarComoPdfAnexaAConversaoEAvisaDoQueNaoConverte()
    {
        File.WriteAllText(Path.Combine(caixa, "dados.zip"), "x");
        // No item is selected. The file dialog returns two files, one convertible and one not, and
        // "OK" closes the warning.
        using (var h = Apoio.Abrir("outlook"))
        using (var d = new Dialogos(Dialogos.Arquivo(Path.Combine(caixa, "Ata.docx"), Path.Combine(caixa, "dados.zip")), Dialogos.Clicar("OK")))
        {
            var item = (Mensagem)h.Executar("OnOutlookAnexarComoPdf");
            // The new item has an empty subject, so its text starts with a space before the
            // attachment list.
            Assert.Equal(" [anexos: Ata.pdf]", item.ToString());
            Assert.Contains("dados.zip: formato que não pode ser convertido em PDF", d.Texto);
        }
    }

    [Fact]
    public void ConfiguracoesGravamOModoEscolhido()
    {
        using (var h = Apoio.Abrir("outlook", m1))
        using (new Dialogos(Dialogos.Com(c => c.OfType<RadioButton>().First(r => r.Text.Contains("&cada mensagem")).Checked = true, "OK")))
            h.Executar("OnOutlookConfiguracoes");
        Assert.Equal(1, Apoio.Ler(@"\Outlook", "UmPdfPorMensagem"));
    }

    [Fact]
    public void ArquivamentoGuardaAPastaEscolhidaEArquivaAgora()
    {
        string destino = Apoio.Pasta();
        using (var h = Apoio.Abrir("outlook", caixa))
        using (var d = new Dialogos(Dialogos.Com(c =>
            {
                // "&Incluir" is clicked first, which is why the last TextBox is then given the
                // destination path. The checkbox is found by the substring "gora".
                c.OfType<Button>().First(b => b.Text.StartsWith("&Incluir")).PerformClick();
                c.OfType<TextBox>().Last().Text = destino;
                c.OfType<CheckBox>().First(x => x.Text.Contains("gora")).Checked = true;
            }, "OK"), Dialogos.Clicar("OK"), Dialogos.Clicar("OK")))
        {
            h.Executar("OnOutlookArquivamento");
            // Only m1 and m2 count; the Sub folder is not part of the archive run.
            Assert.Contains("2 mensagens arquivadas.", d.Texto);
        }
        // The archive PDF is named after the last segment of caixa's path. That name is also the
        // third field of the folder entry written in Arquivar.
        Assert.Equal(2, Apoio.Pdf(Path.Combine(destino, Path.GetFileName(caixa) + ".pdf")).PageCount);
        Assert.Contains("2 de 2 mensagens arquivadas", File.ReadAllText(Path.Combine(destino, "Arquivamento.log")));
    }

    [Fact]
    public void ArquivamentoNoRelogioAcrescentaSoAsMensagensNovas()
    {
        string destino = Apoio.Pasta(), pdf = Path.Combine(destino, Path.GetFileName(caixa) + ".pdf");
        Arquivar(destino, true);
        Assert.Equal(2, Apoio.Pdf(pdf).PageCount);
        Apoio.Mensagem(caixa, "m4.msg", "Subject: Nova; ReceivedTime: 2026-12-20T09:00:00", "<p>4</p>");
        // The second run must archive only m4, as both the three-page total and the "1 de 1" log
        // line show.
        Arquivar(destino, false);
        Assert.Equal(3, Apoio.Pdf(pdf).PageCount);
        Assert.Contains("1 de 1 mensagens arquivadas", File.ReadAllText(Path.Combine(destino, "Arquivamento.log")));
    }

    /// <summary>
    /// Abre o Outlook com o arquivamento ligado e deixa o relógio do suplemento correr, encurtado;
    /// da segunda vez, com as marcas da primeira e o último arquivamento já vencido.
    /// </summary>
    void Arquivar(string destino, bool primeira)
    {
        // A last-archive time far in the past makes archiving due on the next timer tick.
        if (!primeira) Apoio.Definir(@"\Outlook", "ArquivamentoUltimo", "2000-01-01T00:00:00Z");
        using (var h = primeira ? Apoio.Abrir("outlook") : new Hospedeiro("outlook", new string[0]))
        {
            Apoio.Definir(@"\Outlook", "ArquivamentoAtivo", 1);
            Apoio.Definir(@"\Outlook", "ArquivamentoDestino", destino);
            // Each folder entry holds three fields separated by U+001F. For caixa ending in "X",
            // the entry is "Substituto␟<caixa>␟X", and the test expects X.pdf in the destination.
            Apoio.Definir(@"\Outlook", "ArquivamentoPastas", new[] { "Substituto\u001F" + caixa + "\u001F" + Path.GetFileName(caixa) });
            // The timer is reached through private fields, Connect.outlook and then its relogio
            // field. Shortening its interval lets it fire during the wait below.
            object outlook = typeof(TalbeRa.OfficeAddin.Connect).GetField("outlook", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Suplemento);
            var relogio = (Timer)outlook.GetType().GetField("relogio", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(outlook);
            relogio.Interval = 100;
            Hospedeiro.Esperar(3);
        }
    }

    [Fact]
    public void ChamadasPublicasConvertemCombinamEAcrescentamItens()
    {
        string pasta = Apoio.Pasta(), um = Path.Combine(pasta, "um.pdf"), dois = Path.Combine(pasta, "dois.pdf");
        using (var h = Apoio.Abrir("outlook"))
        {
            var c = h.Suplemento;
            var novo = c.CriarMensagemDeTeste("Teste", "<p>oi</p>", Path.Combine(caixa, "Ata.docx"), true);
            var salvo = Assert.IsType<Mensagem>(novo);
            // The result strings count converted items and files written. Converting one saved
            // item into um.pdf gives "1 … 1".
            Assert.Equal("1 convertido(s); 1 arquivo(s) criado(s)", c.TestarConverterItem(salvo, um));
            // Combining two items counts both as converted but writes only the one file dois.pdf.
            Assert.Equal("2 convertido(s); 1 arquivo(s) criado(s)", c.TestarCombinarItens(salvo, c.CriarMensagemDeTeste("B", "b", null, false), dois));
            // Only the subject part after the last em dash is compared, leaving out the date and
            // sender parts of each bookmark.
            Assert.Equal(new[] { "Teste", "B" }, Apoio.Marcadores(dois).Select(t => t.Split('—').Last().Trim()));
            Assert.Equal("1 convertido(s); 1 arquivo(s) criado(s)", c.TestarAdicionarItem(salvo, um));
            Assert.Equal(2, Apoio.Pdf(um).PageCount);
            Assert.Equal("1 convertido(s); 1 arquivo(s) criado(s)", c.TestarAnexosComoPdf(salvo, pasta));
            Assert.True(File.Exists(Path.Combine(pasta, "Ata.pdf")));
            // Converting attachments inside the message changes the item, not the disk, so no file
            // is counted as created.
            Assert.Equal("1 convertido(s); 0 arquivo(s) criado(s)", c.TestarConverterAnexosDaMensagem(salvo));
            Assert.Equal("Teste [anexos: Ata.pdf]", salvo.ToString());
            c.DescartarItem(salvo);
            // After DescartarItem, the test expects any further use of the item to throw a
            // COMException.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => salvo.SaveAs(Path.Combine(pasta, "x.msg"), 9));
        }
    }

    [Fact]
    public void SemSelecaoOBotaoPedeMensagens()
    {
        using (var h = Apoio.Abrir("outlook", caixa))
        using (var d = new Dialogos(Dialogos.Clicar("OK")))
        {
            h.Executar("OnOutlookMensagensNovo");
            // The host was opened with a folder instead of messages, so the button shows a prompt
            // instead of converting.
            Assert.Contains("Selecione uma ou mais mensagens.", d.Texto);
        }
    }

    [Fact]
    public void ItensQueNaoSaoMensagensOuEstaoCifradosFicamDeFora()
    {
        // The Class header gives this item a class other than a message, so it is expected to be
        // skipped by name.
        string compromisso = Apoio.Mensagem(caixa, "c.msg", "Class: 26; Subject: Almoço", "");
        // IPM.Note.SMIME is the S/MIME message class. The item counts as encrypted and is not
        // converted.
        string cifrada = Apoio.Mensagem(caixa, "s.msg", "Subject: Segredo; MessageClass: IPM.Note.SMIME", "");
        using (var h = Apoio.Abrir("outlook"))
        {
            string r = (string)h.Chamar("TestarCombinarItens", m2, compromisso, Novo("a.pdf"));
            // m2 still converts. The result starts with its count and adds one line per skipped
            // item.
            Assert.StartsWith("1 convertido(s)", r);
            Assert.Contains("\"Almoço\" foi ignorado: não é uma mensagem", r);
            // With no item converted, the call is expected to raise an InvalidOperationException
            // whose message carries the per-item reasons.
            var e = Assert.Throws<InvalidOperationException>(() => h.Chamar("TestarConverterItem", cifrada, Novo("b.pdf")));
            Assert.StartsWith("Nada foi convertido.", e.Message);
            Assert.Contains("Segredo: mensagem criptografada (S/MIME)", e.Message);
        }
    }

    [Fact]
    public void OrdemPorAssuntoIgnoraOsPrefixosDeResposta()
    {
        string a = Apoio.Mensagem(caixa, "a.msg", "Subject: FW: Zebra; ReceivedTime: 2026-10-01T09:00:00", "z");
        string b = Apoio.Mensagem(caixa, "b.msg", "Subject: Abacate; ReceivedTime: 2026-10-02T09:00:00", "a");
        string pdf = Novo("ordem.pdf");
        using (var h = Apoio.Abrir("outlook", a, m2, b))
        {
            Apoio.Definir(@"\Outlook", "Ordem", 2);
            using (new Dialogos(Dialogos.Arquivo(pdf)))
                h.Executar("OnOutlookMensagensNovo");
        }
        // The expected order sorts by subject with the RE: and FW: prefixes stripped (Abacate,
        // Orçamento, Zebra), while the titles keep their prefixes.
        Assert.Equal(new[] { "Abacate", "RE: Orçamento", "FW: Zebra" }, Apoio.Marcadores(pdf).Select(t => t.Split('—').Last().Trim()));
    }

    [Fact]
    public void UmPdfPorMensagemNaoSobrescreveNomesIguais()
    {
        string a = Apoio.Mensagem(caixa, "a.msg", "Subject: Oi", "1");
        string b = Apoio.Mensagem(caixa, "b.msg", "Subject: Oi", "2");
        string pasta = Apoio.Pasta();
        using (var h = Apoio.Abrir("outlook", a, b))
        {
            Apoio.Definir(@"\Outlook", "UmPdfPorMensagem", 1);
            // With the date left out of file names, both messages map to Oi.pdf, so the second one
            // must get " (2)" instead of overwriting.
            Apoio.Definir(@"\Outlook", "DataNoNome", 0);
            Apoio.Definir(@"\Outlook", "UltimaPasta", pasta);
            using (new Dialogos(Dialogos.Clicar("OK")))
                h.Executar("OnOutlookMensagensNovo");
        }
        // The names are sorted because Directory.GetFiles does not guarantee an order.
        Assert.Equal(new[] { "Oi (2).pdf", "Oi.pdf" }, Directory.GetFiles(pasta).Select(Path.GetFileName).OrderBy(n => n));
    }
}
