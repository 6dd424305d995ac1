/*
 * Fetches the collector's release metadata in two steps: a master file names the active folder,
 * and that folder holds the version file. It then downloads a package through a URL signed with a
 * timestamp and a SHA-256 signature, checks the download against an expected hash, and extracts it
 * over the install folder while keeping local copies of protected files. The expected order is
 * ObterInformacoesVersaoAsync, then DownloadUpdateAsync, which returns a temp zip path, then
 * InstalarUpdateComPreservacaoAsync with that path. Every request goes through one HttpClient
 * whose default headers carry the access token.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Coletor_Launcher.Models;
using Coletor_Launcher.Tests;
using Coletor_Launcher.Service.Shared;

namespace Coletor_Launcher.Service.Coletor
{
    public class ColetorUpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly string _urlBaseDireta; 
        private const string ChaveSecreta = "<ACCESS-TOKEN-PLACEHOLDER>";
        /// <summary>
        /// Entries are matched by file name only, ignoring case and the folder inside the zip. A
        /// file with one of these names anywhere in the package counts as protected.
        /// </summary>
        private readonly string[] _arquivosPreservados = { "ns_config.bin", "config.ini", "coletor_database.db", ".installed" };

        /// <summary>
        /// The base URL is read once from the current configuration, so later configuration changes
        /// do not reach this instance. File names are concatenated directly after it, so the base
        /// must end with a path separator.
        /// </summary>
        public ColetorUpdateService()
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            
            if (!_httpClient.DefaultRequestHeaders.Contains("Token-Acesso"))
            {
                _httpClient.DefaultRequestHeaders.Add("Token-Acesso", ChaveSecreta);
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "Coletor-GaldeLia-Launcher/1.0");
            }

            // Pega a URL base do manifesto atual
            _urlBaseDireta = ConfigService.Current.UrlUpdateColetor;

            LauncherLogger.Log("[ColetorUpdateService] URL Base Direta: " + _urlBaseDireta);
        }

        /// <summary>
        /// The random c query value makes each request URL unique, so cached copies of the JSON are
        /// not reused. The value is always appended with "?", so the base URL here must have no
        /// query string. HTTP failures and malformed JSON propagate as exceptions.
        /// </summary>
        public async Task<VersionInfo> ObterInformacoesVersaoAsync()
        {
            // 1. Busca o Diretório Ativo no Master
            string masterUrl = $"{_urlBaseDireta}ColetorVersionMaster.json?c={Guid.NewGuid()}";
            LauncherLogger.Log($"[Coletor] Master: {masterUrl}");
            
            string jsonMaster = await _httpClient.GetStringAsync(masterUrl);
            var master = JsonSerializer.Deserialize<MasterVersionInfo>(jsonMaster, _jsonOptions);
            
            // Rejects a missing master and an empty or blank CurrentFolder, because the folder
            // name is spliced into the next URL.
            if (string.IsNullOrWhiteSpace(master?.CurrentFolder)) throw new Exception("Master inválido");

            // 2. Busca o ColetorVersions.json dentro dessa pasta
            // Ex: https://url/root/Pasta_2026_1_0_0/ColetorVersions.json
            string versionUrl = $"{_urlBaseDireta}{master.CurrentFolder}/ColetorVersions.json?c={Guid.NewGuid()}";
            LauncherLogger.Log($"[Coletor] Detalhes: {versionUrl}");

            string jsonVersion = await _httpClient.GetStringAsync(versionUrl);
            var info = JsonSerializer.Deserialize<VersionInfo>(jsonVersion, _jsonOptions);
            
            if (info == null) throw new Exception("Detalhes da versão inválidos");
            
            return info;
        }

        /// <summary>
        /// The signature is the lowercase hex SHA-256 of the Unix seconds followed by the token,
        /// sent as ts and sig, while the token header still goes with the request. The body is
        /// streamed to a uniquely named temp zip and then hashed when a checksum is given. A
        /// mismatch deletes the file and throws; a blank checksum skips the check and returns the
        /// path as it is.
        /// </summary>
        public async Task<string> DownloadUpdateAsync(string urlDoJson, string checksumEsperado, IProgress<double> progress, CancellationToken token)
        {
            // 🟢 GERAÇÃO DE ASSINATURA (TOKEN TEMPORAL)
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            
            // Calcula a assinatura EXATAMENTE como o Brain vai esperar: Hash(Timestamp + Token)
            string sig = CalcularHashString($"{ts}{ChaveSecreta}");

            // Adiciona os parâmetros na URL original
            string separator = urlDoJson.Contains("?") ? "&" : "?";
            // A URL that already has a query gets "&ts=...&sig=..." appended, and one without a
            // query gets "?ts=...&sig=...".
            string urlAssinada = $"{urlDoJson}{separator}ts={ts}&sig={sig}";

            LauncherLogger.Log("[Download] Tentando: " + urlAssinada);
            
            LauncherLogger.Log($"[Download] Iniciando download via Gatekeeper: {urlDoJson}");

            string tempPath = Path.Combine(Path.GetTempPath(), $"Coletor_dl_{Guid.NewGuid()}.zip");

            // Usa o HttpClient ORIGINAL que tem o Header "Token-Acesso"
            // Isso garante que o Brain liberará o acesso
            using (var response = await _httpClient.GetAsync(urlAssinada, HttpCompletionOption.ResponseHeadersRead, token))
            {
                // The error body is read as text so the server's message ends up in the exception.
                // No temp file exists yet at this point, because the FileStream below creates it.
                if (!response.IsSuccessStatusCode)
                {
                    // Tenta ler o erro do Brain se houver
                    var errBody = await response.Content.ReadAsStringAsync(token);
                    throw new Exception($"Erro no Download (HTTP {response.StatusCode}): {errBody}");
                }

                // When Content-Length is absent, no progress is reported at all, but the download
                // still runs to the end.
                var totalBytes = response.Content.Headers.ContentLength;
                using (var contentStream = await response.Content.ReadAsStreamAsync(token))
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    byte[] buffer = new byte[8192];
                    long totalRead = 0;
                    int read;
                    bool isMoreToRead = true;

                    // The loop ends only on a zero-byte read. Progress is bytes read over
                    // Content-Length times 100, so 4096 of 16384 bytes reports 25.
                    do
                    {
                        read = await contentStream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (read == 0) isMoreToRead = false;
                        else
                        {
                            await fileStream.WriteAsync(buffer, 0, read, token);
                            totalRead += read;
                            if (progress != null && totalBytes.HasValue)
                                progress.Report((double)totalRead / totalBytes.Value * 100);
                        }
                    } while (isMoreToRead);
                }
            }

            // The file hash is lowercase hex, and the expected value is trimmed and compared
            // ignoring case. An uppercase checksum with trailing spaces therefore still matches.
            if (!string.IsNullOrWhiteSpace(checksumEsperado))
            {
                LauncherLogger.Log("[Download] Validando integridade (Hash)...");
                string fileHash = await CalcularHashArquivoAsync(tempPath);
                
                // Compara os hashes (ignorando maiúsculas/minúsculas)
                if (!fileHash.Equals(checksumEsperado.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(tempPath); } catch { }
                    throw new Exception($"Hash inválido! Esperado: {checksumEsperado}, Baixado: {fileHash}");
                }
            }

            return tempPath;
        }

        /// <summary>
        /// Extraction runs on a thread-pool thread and writes entries in archive order directly
        /// over existing files. A failed write is logged and rethrown, and entries written before
        /// it stay replaced.
        /// </summary>
        public async Task InstalarUpdateComPreservacaoAsync(string zipPath, string pastaDestino)
        {
            LauncherLogger.Log($"[Instalacao] Iniciando extração em: {pastaDestino}");

            await Task.Run(() =>
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // Iteração manual segura
                    using (var enumerator = archive.Entries.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var entry = enumerator.Current;
                            // GetFullPath collapses ".." segments, so the prefix test below sees
                            // the folder the entry would actually land in.
                            string destPath = Path.GetFullPath(Path.Combine(pastaDestino, entry.FullName));

                            // SEGURANÇA: Bloqueior de Path Traversal (Zip Slip)
                            // Garante que o arquivo extraído sempre esteja DENTRO da pasta de destino.
                            if (!destPath.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(pastaDestino)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            {
                                // An entry whose resolved path is not strictly below the
                                // destination (folder plus separator, ignoring case) is skipped
                                // without logging.
                                continue; 
                            }

                            // An empty Name means the entry path ends in a separator, which marks
                            // a directory entry. The directory is created and nothing is
                            // extracted.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(destPath);
                                continue;
                            }

                            // Parent folders are created for every file entry, because an archive
                            // may contain files without separate directory entries.
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                            bool deveManter = File.Exists(destPath);
                            // A protected entry (a listed name or any .log file) is written only
                            // when nothing exists at its target. A fresh install therefore gets
                            // the packaged defaults, while existing local copies are left
                            // untouched.
                            bool ehProtegido = _arquivosPreservados.Any(x => x.Equals(entry.Name, StringComparison.OrdinalIgnoreCase));

                            // BLINDAGEM DE LOGS: Aceita QUALQUER arquivo que termine com .log
                            if (!ehProtegido && entry.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                            {
                                ehProtegido = true;
                            }

                            if (ehProtegido)
                            {
                                if (deveManter)
                                {
                                    LauncherLogger.Log($"[PRESERVAR] Arquivo mantido (Local já existe): {entry.Name}");
                                    continue; 
                                }
                                else
                                {
                                    LauncherLogger.Log($"[PRESERVAR] Arquivo protegido não existia, criando novo: {entry.Name}");
                                }
                            }

                            // Só chega aqui se NÃO for protegido OU se for protegido mas não existir
                            try 
                            {
                                // Overwrite is true so that non-protected files from the previous
                                // version are replaced.
                                entry.ExtractToFile(destPath, true);
                            }
                            catch (Exception ex)
                            {
                                // Se o arquivo estiver travado, registra e interrompe: a instalação não pode ser dada como concluída
                                LauncherLogger.Log($"[ERRO EXTRAÇÃO] Falha ao extrair {entry.Name}: {ex.Message}");
                                throw;
                            }
                        }
                    }
                }
            });
        }

        [AutoTeste("46070d4bf934fb0d4b06d9e2c46e346944e322444900a435d7d9a95e6d7435f5", "teste")]
        [AutoTeste("4cbedeb3fac37f9010626d215bea4efff52085f54e28679dcf0c279af4d5069b", "galdelia")]
        public static string CalcularHashString(string texto)
        {
            byte[] bytesTexto = Encoding.UTF8.GetBytes(texto);
            byte[] hash = SHA256.HashData(bytesTexto);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Produces lowercase hex, so the result can be compared with a checksum in the same
        /// format. Reading and hashing the file happen on a thread-pool thread.
        /// </summary>
        public static async Task<string> CalcularHashArquivoAsync(string path)
        {
            return await Task.Run(() =>
            {
                using (var stream = File.OpenRead(path))
                using (var sha = SHA256.Create())
                    return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            });
        }

        /// <summary>
        /// Case-insensitive matching lets JSON keys in any casing fill the model properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }
}
