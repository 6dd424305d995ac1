/*
 * Checks an installed app folder against a server-side list of SHA-256 hashes, and separately runs
 * cheap sanity checks on two local files. VerifyColetorIntegrity downloads the list through
 * BaixarManifestoAsync, hands it to ValidarArquivosPeloManifestoAsync, and appends that method's
 * per-file report to its own step log. Any exception along that path turns into a failed result
 * instead of propagating. VerificarSanidadeBasicaAsync is independent of the manifest. It checks
 * config.ini for a required key and the database file for the SQLite header, and reports the first
 * offending path. All downloads share one static HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Shared;

namespace Coletor_Launcher.Service.Coletor
{
    public class IntegrityService
    {
        /// <summary>
        /// A single client is reused across all calls instead of being created per download.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        // Arquivos que DEVEM ser ignorados
        private static readonly string[] _arquivosIgnoradosIntegridade = { "CliSiTef.ini", "ns_config.bin", "config.ini", "Coletor_database.db" };

        /// <summary>
        /// The outcome is never thrown. Network errors, bad JSON and unreadable files all come back
        /// as IsSuccess = false, with the report text saying what happened.
        /// </summary>
        public static async Task<IntegrityCheckResult> VerifyColetorIntegrity(string coletorDirectory, string manifestUrl)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("--- INICIANDO VERIFICAÇÃO ---");
            
            try
            {

                // 1. Baixar Manifesto
                sb.AppendLine("1. Baixando manifesto...");
                var manifest = await BaixarManifestoAsync(manifestUrl);
                sb.AppendLine("Manifesto baixado.");

                // 2. Validar Arquivos
                sb.AppendLine("2. Verificando arquivos...");
                var validation = await ValidarArquivosPeloManifestoAsync(coletorDirectory, manifest);

                // Pegamos o relatório detalhado da validação e juntamos com o log geral
                sb.Append(validation.Report);

                return new IntegrityCheckResult { IsSuccess = validation.IsSuccess, Report = sb.ToString() };
            }
            catch (Exception ex)
            {
                // On an exception the step log collected so far is discarded, and the report holds
                // only the exception message.
                return new IntegrityCheckResult { IsSuccess = false, Report = "ERRO FATAL: " + ex.Message };
            }
        }
        public static async Task<ColetorFileManifest> BaixarManifestoAsync(string url)
        {
            string json = await _httpClient.GetStringAsync(url);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Case-insensitive matching lets JSON keys such as "files" or "sha256" fill the
            // properties. A JSON literal null deserializes to null and is turned into an exception
            // here, which the caller catches.
            return JsonSerializer.Deserialize<ColetorFileManifest>(json, options) ?? throw new Exception("JSON do manifesto veio vazio ou inválido.");
        }

        /// <summary>
        /// Does not stop at the first problem: it keeps checking so the report lists every missing
        /// or mismatched file. Local files that the manifest does not mention are never examined.
        /// </summary>
        public static async Task<IntegrityCheckResult> ValidarArquivosPeloManifestoAsync(string diretorio, ColetorFileManifest manifest)
        {
            StringBuilder sb = new StringBuilder();

            // A null manifest, a null list or an empty list all count as failure, so an empty
            // manifest cannot pass as "nothing to check".
            if (manifest?.Files == null || manifest.Files.Count == 0)
            {
                // Se o manifesto falhar, retornamos False sem travar o app
                return new IntegrityCheckResult { IsSuccess = false, Report = "Manifesto vazio/inválido." };
            }

            bool sucessoGeral = true;

            foreach (var serverFile in manifest.Files)
            {
                // 1. Verifica se está na Blacklist (Ignore)
                bool ignorar = _arquivosIgnoradosIntegridade.Any(x => x.Equals(serverFile.Name, StringComparison.OrdinalIgnoreCase));

                // Verifica padrões como *.log
                if (!ignorar && serverFile.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                {
                    // The fixed ignore list compares the whole manifest name, but the ".log" test
                    // only looks at the ending. So "logs/a.log" is skipped while "sub/config.ini"
                    // is still hashed.
                    ignorar = true;
                }

                if (ignorar)
                {
                    sb.AppendLine($"Ignorando checagem (Volátil): {serverFile.Name}");
                    continue;
                }

                // 2. Checagem de Hash
                string pathLocal = Path.Combine(diretorio, serverFile.Name);
                sb.AppendLine($"Checando: {serverFile.Name}");

                // A file listed in the manifest but absent on disk fails the overall result, and
                // the loop moves on to the next entry.
                if (!File.Exists(pathLocal))
                {
                    sb.AppendLine($" -> [X] Arquivo não existe localmente.");
                    sucessoGeral = false;
                    continue;
                }

                string localHash = await CalcularHashArquivoAsync(pathLocal);
                // Lowercasing here only affects the report text; the comparison below already
                // ignores case.
                string serverHash = serverFile.Sha256.ToLowerInvariant();

                if (localHash.Equals(serverHash, StringComparison.OrdinalIgnoreCase))
                {
                    sb.AppendLine($" -> [OK] Hash confere.");
                }
                else
                {
                    sb.AppendLine($" -> [X] Hash DIFERENTE. (Local: {localHash} | Server: {serverHash})");
                    sucessoGeral = false;
                }
            }

            return new IntegrityCheckResult { IsSuccess = sucessoGeral, Report = sb.ToString() };
        }

        /// <summary>
        /// Checks run in a fixed order, config first and database second, and stop at the first
        /// failure. The returned path is null only when both pass. Missing files pass both checks.
        /// </summary>
        public static async Task<(bool isValid, string? badFilePath)> VerificarSanidadeBasicaAsync(string pastaApp)
        {
            // 1. Validar Configurações
            var configPath = Path.Combine(pastaApp, "config.ini");

            if (!ValidarConfigIni(configPath))
            {
                return (false, configPath); // Acusa o config.ini
            }

            // 2. Validar Banco de Dados
            var dbPath = Path.Combine(pastaApp, "Coletor_database.db");
            if (!await ValidarHeaderSqlite(dbPath))
            {
                return (false, dbPath); // Acusa o database.db
            }

            return (true, null);
        }
        /// <summary>
        /// Valid when the text contains "RPO=" anywhere, in any case. For example, "rpo=1" on any
        /// line passes, and a file without that key fails.
        /// </summary>
        public static bool ValidarConfigIni(string path)
        {
            if (!File.Exists(path)) return true; // Se não existe, é considerado válido

            // Ler tudo
            var content = File.ReadAllText(path);

            // Regra: o arquivo só é válido se contiver a chave RPO=
            if (content.Contains("RPO=", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public static async Task<bool> ValidarHeaderSqlite(string path)
        {
            // An absent database is treated as valid; only an existing file with a wrong header
            // fails.
            if (!File.Exists(path)) return true;

            // Header padrão SQLite é "SQLite format 3\000"
            byte[] headerMagic = { 0x53, 0x51, 0x4c, 0x69, 0x74, 0x65, 0x20, 0x66, 0x6f, 0x72, 0x6d, 0x61, 0x74, 0x20, 0x33, 0x00 };

            using (var fs = File.OpenRead(path))
            {
                // A file shorter than the 16-byte header cannot carry it, so it is rejected before
                // reading.
                if (fs.Length < 16) return false; // Muito pequeno

                byte[] buffer = new byte[16];
                await fs.ReadAsync(buffer, 0, 16);

                // Byte-by-byte comparison of the first 16 bytes against the expected header. Any
                // difference rejects the file.
                for (int i = 0; i < 16; i++)
                {
                    if (buffer[i] != headerMagic[i]) return false;
                }
            }
            return true;
        }

        // --- Utilitário de Hash ---
        public static Task<string> CalcularHashArquivoAsync(string filePath)
        {
            // Hashing is synchronous, so it runs on a thread-pool thread to keep the awaiting
            // caller free.
            return Task.Run(() =>
            {
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    var hash = sha256.ComputeHash(stream);
                    // BitConverter gives uppercase pairs separated by dashes, such as "AB-01".
                    // Stripping the dashes and lowercasing yields "ab01", 64 characters for a full
                    // digest, which matches the manifest format.
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            });
        }
    }
}
