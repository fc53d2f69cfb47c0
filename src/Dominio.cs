/*
 * Holds the data passed between the add-in and the exporter. Preferencias carries the export
 * options that each per-program export routine reads. Documento carries the program, its COM
 * object and the suggested PDF name and folder, which Exportador.Ativo fills in.
 */
namespace TalbeRa.OfficeAddin
{
    /// <summary>
    /// Preferências usadas em cada exportação.
    /// </summary>
    internal class Preferencias
    {
        public bool QualidadeMinima;     // qualidade mais econômica do exportador (tela em vez de impressão)
        public bool IncluirPropriedades = true; // incluir título, autor e palavras-chave no PDF

        // Específicos de cada programa.
        public bool WordComMarcacoes;       // exportar o documento com as marcações de revisão
        public bool MarcadoresDeTitulos = true; // criar marcadores do PDF a partir dos títulos
        public bool MarcasDeAcessibilidade; // marcas de estrutura do documento para acessibilidade
        public bool ExcelSoPlanilhaAtiva = true; // false exporta a pasta inteira
        public bool PowerPointSlidesOcultos; // exporta também os slides ocultos
    }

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
