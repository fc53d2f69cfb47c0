/*
 * Holds the data passed between the add-in and the exporter. ModoDeDestino and OrdemDasMensagens
 * say where and in which order the mail conversion writes. Documento carries the program, its COM
 * object and the suggested PDF name and folder, which Exportador.Ativo fills in.
 */
namespace TalbeRa.OfficeAddin
{
    /// <summary>Onde vão as mensagens convertidas: um PDF novo, o final de um PDF existente ou uma pasta.</summary>
    internal enum ModoDeDestino { Novo, Adicionar, Pasta }

    /// <summary>
    /// A ordem das mensagens no PDF. O número de cada valor é o índice gravado nas preferências e
    /// o da lista da janela de configurações.
    /// </summary>
    internal enum OrdemDasMensagens { DataCrescente, DataDecrescente, Assunto, Remetente }

    /// <summary>Um programa do Office que pode exportar o arquivo aberto em PDF.</summary>
    internal enum Programa { Desconhecido, Word, Excel, PowerPoint, Outlook }

    /// <summary>O documento que será exportado.</summary>
    internal class Documento
    {
        public Programa Programa;
        public dynamic Objeto;       // o objeto COM do documento (Document, Workbook ou Presentation)
        /// <summary>
        /// Ativo fills this through NomeSeguro, so it has at most 150 characters and becomes
        /// "Documento" when the file's name is empty or cannot be read.
        /// </summary>
        public string NomeBase = ""; // sem extensão, já limpo de caracteres inválidos
        public string Pasta = "";    // pasta do arquivo; a de documentos do usuário se não houver uma local
    }
}
