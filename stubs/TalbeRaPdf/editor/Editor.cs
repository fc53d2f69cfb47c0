/*
 * Stand-in for the PDF editor TalbeRaPDFPro.exe, which this machine lacks: it opens nothing and
 * reports the files it was given, one line each, on its output and in TalbeRaPDFPro.log beside it.
 */
using System;
using System.IO;

static class Editor
{
    static int Main(string[] arquivos)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalbeRaPDFPro.log");
        foreach (string a in arquivos)
        {
            string linha = "aberto: " + Path.GetFullPath(a) + (File.Exists(a) ? "" : " (não existe)");
            Console.WriteLine(linha);
            File.AppendAllText(log, linha + Environment.NewLine);
        }
        return 0;
    }
}
