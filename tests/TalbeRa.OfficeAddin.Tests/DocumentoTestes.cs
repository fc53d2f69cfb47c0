/*
 * The Word, Excel and PowerPoint jobs, through Connect as the stand-in host loads it, and the
 * rules they rest on: the suggested name, the missing document, the missing PDF tool.
 */
using System.IO;
using System.Linq;
using Xunit;

public class DocumentoTestes
{
    [Fact]
    public void CriarPdfGravaOndeODialogoDizEAbreNoEditor()
    {
        string pasta = Apoio.Pasta(), pdf = Path.Combine(pasta, "saida.pdf");
        using (var h = Apoio.Abrir("word", Apoio.Docx(pasta, "Ata.docx", "Olá", "Mundo")))
        using (var d = new Dialogos(Dialogos.Arquivo(pdf)))
        {
            // Only one answer is queued, so it goes to the file dialog; d.Texto keeps that
            // dialog's title for the next check.
            h.Executar("OnCriarPdf");
            Assert.Contains("Criar PDF", d.Texto);
        }
        Assert.Equal(1, Apoio.Pdf(pdf).PageCount);
        Assert.True(Apoio.Aberto(pdf));
    }

    [Fact]
    public void CriarPdfAdoExcelPassaPelaConversaoDoTalbeRa()
    {
        string pasta = Apoio.Pasta(), pdf = Path.Combine(pasta, "planilha.pdf");
        File.WriteAllText(Path.Combine(pasta, "Vendas.csv"), "Produto;Total\nCaneta;12");
        using (var h = Apoio.Abrir("excel", Path.Combine(pasta, "Vendas.csv")))
        using (var d = new Dialogos(Dialogos.Arquivo(pdf)))
            h.Executar("OnCriarPdfA");
        // The PDF/A conversion leaves its pdfaid identification in the file's XMP metadata, which
        // is how the test tells the conversion ran.
        Assert.Contains("pdfaid", File.ReadAllText(pdf));
    }

    [Fact]
    public void CriarEAbrirAbreUmPdfTemporarioComONomeDoDocumento()
    {
        string pasta = Apoio.Pasta();
        File.WriteAllText(Path.Combine(pasta, "Aula  final..txt"), "Slide 1");
        using (var h = Apoio.Abrir("powerpoint", Path.Combine(pasta, "Aula  final..txt")))
        using (new Dialogos())
            h.Executar("OnCriarEAbrir");
        // No answers are queued, so any dialog is simply closed. The name "Aula  final..txt" must
        // become "Aula final.pdf", with the doubled space collapsed and the trailing dot dropped,
        // in the temp folder's TalbeRa PDF subfolder.
        Assert.True(Apoio.Aberto(Path.Combine(Path.GetTempPath(), "TalbeRa PDF", "Aula final.pdf")));
    }

    [Fact]
    public void CombinarJuntaODocumentoAosPdfsEscolhidos()
    {
        string pasta = Apoio.Pasta(), outro = Path.Combine(pasta, "outro.pdf"), destino = Path.Combine(pasta, "junto.pdf");
        using (var h = Apoio.Abrir("word", Apoio.Docx(pasta, "Outro.docx", "x")))
            h.Chamar("TestarCriarPdf", outro, "false");
        using (var h = Apoio.Abrir("word", Apoio.Docx(pasta, "Ata.docx", "Olá")))
        using (new Dialogos(Dialogos.Arquivo(outro), Dialogos.Arquivo(destino)))
            h.Executar("OnCombinar");
        // The open document's own page plus outro.pdf's single page gives 2.
        Assert.Equal(2, Apoio.Pdf(destino).PageCount);
        Assert.True(Apoio.Aberto(destino));
    }

    [Fact]
    public void PreferenciasGravamOQueAJanelaMudou()
    {
        string pasta = Apoio.Pasta();
        using (var h = Apoio.Abrir("word", Apoio.Docx(pasta, "Ata.docx", "Olá")))
        using (new Dialogos(Dialogos.Com(c => c.OfType<System.Windows.Forms.CheckBox>().First(x => x.Text.Contains("Abrir o PDF")).Checked = false, "OK")))
            h.Executar("OnPreferencias");
        // An empty subkey reads the add-in's key itself; unchecking the box must store 0 there.
        Assert.Equal(0, Apoio.Ler("", "AbrirAposCriar"));
    }

    [Fact]
    public void ChamadasPublicasCriamCombinamEDescrevem()
    {
        string pasta = Apoio.Pasta(), a = Path.Combine(pasta, "a.pdf"), b = Path.Combine(pasta, "b.pdf");
        using (var h = Apoio.Abrir("word", Apoio.Docx(pasta, "Ata.docx", "Olá")))
        {
            Assert.Equal(a, h.Chamar("TestarCriarPdf", a, "true"));
            Assert.Contains("pdfaid", File.ReadAllText(a));
            Assert.Equal(b, h.Chamar("TestarCombinar", a + "|" + a, b));
            // The open document's page plus a, listed twice in the pipe-separated argument, gives
            // 3 pages.
            Assert.Equal(3, Apoio.Pdf(b).PageCount);
            string temp = (string)h.Chamar("TestarCriarEAbrir", "false");
            Assert.True(File.Exists(temp));
            Assert.Equal("1.0.0.0", h.Chamar("Versao"));
            Assert.Contains("Programa: Word", (string)h.Chamar("Diagnostico"));
            Assert.Contains(Apoio.Editor, (string)h.Chamar("Diagnostico"));
        }
    }

    [Fact]
    public void SemDocumentoAbertoOBotaoPedeUmArquivo()
    {
        using (var h = Apoio.Abrir("word"))
        using (var d = new Dialogos(Dialogos.Clicar("OK")))
        {
            h.Executar("OnCriarPdf");
            // With no file open, the callback shows this message instead of a file dialog, and
            // Clicar("OK") dismisses it.
            Assert.Contains("Abra um arquivo antes de criar o PDF.", d.Texto);
        }
    }

    [Fact]
    public void SemOTalbeRaOPdfADoExcelExplicaOQueFalta()
    {
        string pasta = Apoio.Pasta();
        File.WriteAllText(Path.Combine(pasta, "Vendas.csv"), "1;2");
        using (var h = Apoio.Abrir(false, "excel", Path.Combine(pasta, "Vendas.csv")))
        {
            // Abrir(false) cleared TALBERA_PDF_EXE, so the PDF/A job must fail before writing and
            // name the missing command-line tool.
            var e = Assert.Throws<System.InvalidOperationException>(() => h.Chamar("TestarCriarPdf", Path.Combine(pasta, "v.pdf"), "true"));
            Assert.Contains("TalbeRaPDFPro-cli.exe", e.Message);
            Assert.False(File.Exists(Path.Combine(pasta, "v.pdf")));
        }
    }

    [Fact]
    public void OCombinadoNaoPodeSubstituirUmDosArquivos()
    {
        string pasta = Apoio.Pasta(), outro = Path.Combine(pasta, "outro.pdf");
        using (var h = Apoio.Abrir("word", Apoio.Docx(pasta, "Ata.docx", "Olá")))
        {
            h.Chamar("TestarCriarPdf", outro, "false");
            // The first answer picks outro.pdf to add and the second picks it again as the
            // destination. The two OK answers cover the dialogs that follow, and the refusal text
            // must appear among them.
            using (var d = new Dialogos(Dialogos.Arquivo(outro), Dialogos.Arquivo(outro), Dialogos.Clicar("OK"), Dialogos.Clicar("OK")))
            {
                h.Executar("OnCombinar");
                Assert.Contains("não pode substituir um dos arquivos", d.Texto);
            }
        }
        // outro.pdf still has its single page, so it was not overwritten.
        Assert.Equal(1, Apoio.Pdf(outro).PageCount);
    }
}
