/*
 * Locates a desktop PDF editor executable by walking an ordered, lazily built list of candidate
 * paths and keeping the first that exists, then drives the command-line tool that must sit in the
 * same folder. Candidates come from a per-user registry value, an environment variable, the
 * folders around the loaded assembly, App Paths entries and program-folder roots. Every CLI
 * command goes through one private runner that starts the tool hidden, drains both output streams
 * concurrently, enforces a timeout, optionally polls a cancel callback and turns a nonzero exit
 * code into an exception carrying the tool's output. Multi-step jobs are written as a JSON script
 * to a temporary file, run with the run verb and then deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalbeRa.OfficeAddin {
    /// <summary>
    /// Encontra o TalbeRa PDF Pro instalado e executa nele aberturas,
    /// combinações e roteiros pela linha de comando
    /// (<c>TalbeRaPDFPro-cli.exe</c>).
    /// </summary>
    internal static class TalbeRaPdf {
        internal const string NomeExe = "TalbeRaPDFPro.exe";
        internal const string NomeCli = "TalbeRaPDFPro-cli.exe";

        // ---------------------------------------------- localizar o software
        /// <summary>
        /// Devolve o primeiro candidato que existe, na ordem de
        /// <see cref="Candidatos"/>, ou null se nenhum existir.
        /// </summary>
        internal static string AcharExe() {
            // Candidatos yields lazily, so once a candidate exists the remaining registry and
            // environment lookups are never performed.
            foreach (var candidato in Candidatos()) {
                // Path.GetFullPath and File.Exists can throw on malformed text read from the
                // registry or environment, so a bad value skips only that candidate.
                try {
                    // Null and empty candidates are skipped here, because LerValor and
                    // GetEnvironmentVariable return null when nothing is set.
                    if (!string.IsNullOrEmpty(candidato) && File.Exists(candidato)) {
                        // GetFullPath resolves a relative value, for example from the environment
                        // variable, against the current directory, so callers always receive an
                        // absolute path.
                        return Path.GetFullPath(candidato);
                    }
                } catch {
                    // Segue: registry pode conter valores estranhos sem ser pecado capital.
                }
            }
            return null;
        }

        internal static string AcharCli() {
            string exe = AcharExe();
            if (exe == null) {
                return null;
            }
            // The CLI is only looked for next to the located editor; if the editor is found but
            // the CLI is missing, the result is null, the same as when nothing is installed.
            string cli = Path.Combine(Path.GetDirectoryName(exe), NomeCli);
            return File.Exists(cli) ? cli : null;
        }

        /// <summary>
        /// Passing null as the value name reads the key's default value, which is how the App Paths
        /// lookups in Candidatos get the executable path.
        /// </summary>
        private static string LerValor(RegistryHive hive, RegistryView vista, string chave, string nome) {
            try {
                using (RegistryKey b = RegistryKey.OpenBaseKey(hive, vista))
                using (RegistryKey k = b.OpenSubKey(chave)) {
                    if (k == null) {
                        return null;
                    }
                    // A value stored as a non-string type, such as a DWORD, yields null through
                    // the as-cast rather than an exception. Example: `  "C:\P\x.exe"  ` becomes
                    // `C:\P\x.exe` after trimming whitespace and then quotes.
                    string v = k.GetValue(nome) as string;
                    // Caminho com espaço pode vir entre aspas no registro.
                    return v == null ? null : v.Trim().Trim('"');
                }
            } catch {
                // Any registry failure, such as denied access or a missing hive view, counts as no
                // value, so the candidate walk continues.
                return null;
            }
        }

        // ---------------------------------------------- executar
        internal static void Abrir(IList<string> arquivos) {
            string exe = AcharExe();
            if (exe == null) {
                // Fallback when no editor is found: the user is shown every path and, on a yes,
                // each file is opened through the shell's default association.
                string caminhos = string.Join(Environment.NewLine, arquivos);
                if (Mensagens.Perguntar("O TalbeRa PDF Pro não foi encontrado neste computador. O PDF foi criado em:" + Environment.NewLine + Environment.NewLine + caminhos + Environment.NewLine + Environment.NewLine + "Deseja abri-lo com o aplicativo padrão de PDF?")) {
                    foreach (string a in arquivos) {
                        Process.Start(new ProcessStartInfo(a) { UseShellExecute = true });
                    }
                }
                return;
            }
            // Builds a space-separated list of quoted paths; for two files this gives `"a.pdf"
            // "b.pdf"`. An empty list launches the editor with no arguments.
            StringBuilder args = new StringBuilder();
            foreach (string a in arquivos) {
                if (args.Length > 0) {
                    args.Append(' ');
                }
                args.Append(Aspas(a));
            }
            ProcessStartInfo info = new ProcessStartInfo(exe, args.ToString()) {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            // Como o Word/Excel/PowerPoint tem o foco, o TalbeRa PDF Pro recém-aberto ficaria
            // atrás dele. Liberamos a troca de foco para que ele possa vir
            // para a frente.
            Nativo.AllowSetForegroundWindow(-1);
            // Dispose only releases the process handle and does not end the editor, so the using
            // block returns immediately while the editor keeps running.
            using (Process p = Process.Start(info)) {
                // Não esperamos: ele segue aberto de forma independente.
            }
        }

        /// <summary>
        /// Junta PDFs no TalbeRa PDF Pro, na ordem dada, gravando o
        /// resultado em <paramref name="saida"/>.
        /// </summary>
        internal static void Combinar(string cli, IList<string> entradas, string saida) {
            // For inputs a.pdf and b.pdf and output c.pdf, the command line becomes `combine
            // "a.pdf" "b.pdf" --out "c.pdf"`.
            StringBuilder args = new StringBuilder("combine");
            foreach (string a in entradas) {
                args.Append(' ').Append(Aspas(a));
            }
            args.Append(" --out ").Append(Aspas(saida));
            Executar(cli, args.ToString(), "combinar os PDFs");
            // A zero exit code alone does not prove the output was written, so its existence is
            // checked before reporting success.
            if (!File.Exists(saida)) {
                throw new InvalidOperationException("O TalbeRa PDF Pro terminou sem criar " + saida + ".");
            }
        }

        /// <summary>
        /// Converte o arquivo para PDF/A com o próprio TalbeRa PDF Pro:
        /// abre, converte e salva o documento em <paramref name="saida"/>.
        /// </summary>
        internal static void ConverterParaPdfA(string cli, string entrada, string saida) {
            string pasta = Exportador.PastaTemporaria();
            // The "N" format gives 32 hex digits without hyphens, so concurrent conversions get
            // distinct script files in the temporary folder.
            string json = Path.Combine(pasta, "pdfa-" + Guid.NewGuid().ToString("N") + ".json");
            // Three steps run in order: open the input, convert it at level 2b, then save the
            // whole document to the output path. Both later steps refer to doc 1.
            string roteiro =
                "[{\"tool\":\"doc_open\",\"args\":{\"path\":" + Json(entrada) + "}},"
                + "{\"tool\":\"pdfa_convert\",\"args\":{\"doc\":1,\"level\":\"2b\"}},"
                + "{\"tool\":\"doc_save\",\"args\":{\"doc\":1,\"path\":" + Json(saida) + ",\"full\":true}}]";
            // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with the
            // `[` of the JSON array.
            File.WriteAllText(json, roteiro, new UTF8Encoding(false));
            try {
                // No cancel callback is passed, so this conversion waits up to the 10-minute limit
                // in Executar.
                Executar(cli, "run --script " + Aspas(json), "converter para PDF/A");
            } finally {
                // The finally block removes the script even when Executar throws on a timeout or a
                // failed exit.
                try {
                    File.Delete(json);
                } catch {
                    // Lixo em %TEMP% não é defeito do PDF gerado.
                }
            }
            if (!File.Exists(saida)) {
                throw new InvalidOperationException("O TalbeRa PDF Pro terminou sem criar " + saida + ".");
            }
        }

        /// <summary>
        /// Executa um roteiro de passos pelo verbo <c>run</c>.
        /// <paramref name="cancelado"/> é consultado várias vezes por
        /// segundo; quando é null, não há a quem perguntar e o processo
        /// roda até o fim.
        /// </summary>
        internal static void ExecutarRoteiro(string cli, Roteiro roteiro, string oQue, System.Func<bool> cancelado) {
            // Same temporary-script pattern as ConverterParaPdfA, but the JSON comes from the
            // Roteiro builder. An empty Roteiro writes `[]`.
            string json = Path.Combine(Exportador.PastaTemporaria(), "roteiro-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(json, roteiro.Json(), new UTF8Encoding(false));
            try {
                Executar(cli, "run --script " + Aspas(json), oQue, cancelado);
            } finally {
                try {
                    File.Delete(json);
                } catch {
                    // Idem.
                }
            }
        }

        /// <summary>
        /// Conta as páginas do PDF.
        /// </summary>
        internal static int ContarPaginas(string cli, string pdf) {
            string saida = Executar(cli, "info " + Aspas(pdf), "ler " + Path.GetFileName(pdf));
            // Takes the first `"pages": N` match in the tool's standard output; for `{"pages":
            // 12}` this returns 12. A digit run too long for an int fails TryParse and raises the
            // same error as no match.
            Match m = Regex.Match(saida, "\"pages\"\\s*:\\s*(\\d+)");
            int n;
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out n)) {
                throw new InvalidOperationException("Não foi possível ler o número de páginas de " + pdf + ".");
            }
            return n;
        }

        /// <summary>
        /// Envelopa uma imagem num PDF com o próprio TalbeRa PDF Pro,
        /// e não com o "Microsoft Print to PDF" do Windows.
        /// </summary>
        internal static void ImagemParaPdf(string cli, string imagem, string saida) {
            Roteiro roteiro = new Roteiro();
            // The step arguments are raw JSON members, so the image path must go through Json to
            // escape quotes and backslashes.
            roteiro.Passo("doc_create", "\"from\":\"images\",\"paths\":[" + Json(imagem) + "]");
            roteiro.Passo("doc_save", "\"doc\":1,\"path\":" + Json(saida) + ",\"full\":true");
            // Passing null for cancelado means the 10-minute fixed wait is used instead of the
            // polling loop.
            ExecutarRoteiro(cli, roteiro, "converter a imagem " + Path.GetFileName(imagem) + " em PDF", null);
            if (!File.Exists(saida)) {
                throw new InvalidOperationException("O TalbeRa PDF Pro terminou sem criar " + saida + ".");
            }
        }

        private static string Executar(string cli, string argumentos, string oQue) {
            return Executar(cli, argumentos, oQue, null);
        }

        /// <summary>
        /// The runner returns standard output on exit code 0. Otherwise it throws TimeoutException,
        /// OperationCanceledException or InvalidOperationException, and it kills the process in the
        /// first two cases.
        /// </summary>
        private static string Executar(string cli, string argumentos, string oQue, Func<bool> cancelado) {
            ProcessStartInfo info = new ProcessStartInfo(cli, argumentos) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(cli)
            };
            using (Process p = Process.Start(info)) {
                // Ler as duas saídas em paralelo para o sub-processo não
                // travar com um buffer cheio.
                var saida = p.StandardOutput.ReadToEndAsync();
                // Both streams are read asynchronously before any waiting starts, so a full pipe
                // buffer cannot block the tool while the runner waits for it to exit.
                var erro = p.StandardError.ReadToEndAsync();
                // Teto duro contra um sub-processo travado quando há como
                // cancelar.
                DateTime limite = DateTime.UtcNow.AddMinutes(30);
                bool fim;
                if (cancelado == null) {
                    // 600000 ms is 10 minutes. This path never pumps UI messages, so the caller's
                    // interface is blocked for the whole wait.
                    fim = p.WaitForExit(600000);
                } else {
                    // Com o usuário na frente, processamos a fila de mensagens
                    // entre uma espera curta e a próxima para a interface
                    // continuar respondendo e o Cancelar realmente passar.
                    fim = false;
                    // Each pass waits 150 ms, so cancelado is checked about six times per second.
                    // The loop gives up once the 30-minute ceiling set just before it passes,
                    // leaving fim false.
                    while (DateTime.UtcNow < limite) {
                        if (p.WaitForExit(150)) {
                            fim = true;
                            break;
                        }
                        // DoEvents runs pending UI messages so that a Cancel click can be
                        // processed and seen by the cancelado callback on the next line.
                        System.Windows.Forms.Application.DoEvents();
                        if (cancelado()) {
                            Matar(p);
                            throw new OperationCanceledException();
                        }
                    }
                }
                // Reached on either limit, 10 minutes without a callback or 30 minutes with one.
                // The process is killed so it does not outlive the failed call.
                if (!fim) {
                    Matar(p);
                    throw new TimeoutException("O TalbeRa PDF Pro demorou demais para " + oQue + ".");
                }
                // Espera sem prazo para que as saídas redirecionadas
                // terminem de ser lidas.
                p.WaitForExit();
                if (p.ExitCode != 0) {
                    // Stderr comes before stdout, and the whole is trimmed. If both are empty, the
                    // message carries only the task and the exit code.
                    string detalhe = (erro.Result + Environment.NewLine + saida.Result).Trim();
                    // Example: 5000 characters of combined output are cut to the first 2000 plus
                    // an ellipsis, keeping the exception message bounded.
                    if (detalhe.Length > 2000) {
                        detalhe = detalhe.Substring(0, 2000) + "…";
                    }
                    throw new InvalidOperationException("Não foi possível " + oQue + " (código " + p.ExitCode + ")." + (detalhe.Length > 0 ? Environment.NewLine + Environment.NewLine + detalhe : ""));
                }
                return saida.Result;
            }
        }

        private static void Matar(Process p) {
            try {
                // Kill throws if the process has already exited between the wait and this call,
                // and that case is swallowed.
                p.Kill();
            } catch {
                // Já saiu.
            }
        }

        private static string Aspas(string s) {
            // Caminho do usuário pode ter espaço; aspas não existem em
            // nomes de arquivo do Windows.
            return "\"" + s + "\"";
        }

        internal static string Json(string s) {
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s) {
                switch (c) {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    default:
                        if (c < 0x20) {
                            b.Append("\\u").Append(((int)c).ToString("x4"));
                        } else {
                            b.Append(c);
                        }
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Ordem de procura: o registro do complemento (CurrentUser) → a
        /// variável de ambiente → a pasta acima e a própria pasta do
        /// complemento → App Paths (CurrentUser, LocalMachine 64 e 32 bits)
        /// → caminhos padrão de Arquivos de Programas.
        /// </summary>
        private static IEnumerable<string> Candidatos() {
            // The first candidate is a per-user setting, so a path set there takes precedence over
            // every automatic location below.
            yield return LerValor(RegistryHive.CurrentUser, RegistryView.Default, @"Software\TalbeRaPDFPro\OfficeAddin", "CaminhoTalbeRa");
            yield return Environment.GetEnvironmentVariable("TALBERA_PDF_EXE");

            // O executável pode estar junto do complemento ou na pasta acima.
            string pasta = null;
            try {
                // Assembly.Location can be empty or throw for assemblies loaded without a file,
                // and then both folder candidates are skipped.
                pasta = Path.GetDirectoryName(typeof(TalbeRaPdf).Assembly.Location);
            } catch {
                // Sem Assembly.Location utilizável: segue.
            }
            if (!string.IsNullOrEmpty(pasta)) {
                DirectoryInfo pai = Directory.GetParent(pasta);
                if (pai != null) {
                    // The parent folder is tried before the assembly's own folder.
                    yield return Path.Combine(pai.FullName, NomeExe);
                }
                yield return Path.Combine(pasta, NomeExe);
            }

            yield return LerValor(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Windows\CurrentVersion\App Paths\TalbeRaPDFPro.exe", null);
            // The 64-bit and 32-bit registry views are read separately so that an installation
            // registered in either view is found regardless of the add-in's bitness.
            yield return LerValor(RegistryHive.LocalMachine, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\App Paths\TalbeRaPDFPro.exe", null);
            yield return LerValor(RegistryHive.LocalMachine, RegistryView.Registry32, @"Software\Microsoft\Windows\CurrentVersion\App Paths\TalbeRaPDFPro.exe", null);

            // Caminhos padrão de instalação (64 e 32 bits).
            foreach (string var in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" }) {
                // ProgramW6432 and ProgramFiles can name the same folder, in which case the same
                // path is simply checked twice.
                string raiz = Environment.GetEnvironmentVariable(var);
                if (!string.IsNullOrEmpty(raiz)) {
                    yield return Path.Combine(raiz, "TalbeRa PDF Pro", NomeExe);
                }
            }
        }
    }

    /// <summary>
    /// Um roteiro de passos no formato do verbo <c>run</c>, montado a mão
    /// para não depender de nenhum serializador no projeto: os argumentos
    /// entram prontos de <see cref="TalbeRaPdf.Json"/> ou já escritos.
    /// </summary>
    internal sealed class Roteiro {
        /// <summary>
        /// Holds the steps written so far, separated by commas, without the enclosing brackets that
        /// Json() adds.
        /// </summary>
        private readonly StringBuilder passos = new StringBuilder();
        private int quantos;

        internal void Passo(string ferramenta, string argumentos) {
            if (quantos > 0) {
                passos.Append(",\n");
            }
            // The tool name is escaped, but the arguments are inserted verbatim, so the caller
            // must pass a valid comma-separated list of JSON members. Two calls give
            // `[{"tool":"doc_create","args":{…}},\n{"tool":"doc_save","args":{…}}]`.
            passos.Append("{\"tool\":").Append(TalbeRaPdf.Json(ferramenta)).Append(",\"args\":{").Append(argumentos).Append("}}");
            quantos++;
        }

        /// <summary>
        /// Counts the calls to Passo. Passo uses the same counter to decide whether a separator
        /// comes before the next step.
        /// </summary>
        internal int Quantos {
            get {
                return quantos;
            }
        }

        internal string Json() {
            return "[" + passos.ToString() + "]";
        }
    }
}
