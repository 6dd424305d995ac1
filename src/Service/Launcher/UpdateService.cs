/*
 * Keeps the launcher itself current. InitializeAsync loads a manifest holding the launcher and
 * updater URLs. CheckForLauncherUpdate resolves the remote version through a master file and a
 * version file, buffers the package and writes it to a temp zip. ExecutarAtualizacaoAvancada then
 * fetches a separate updater into a fresh temp folder, starts it with this process's id and paths,
 * and shuts the application down. Downloads are signed the same way as collector packages, by
 * reusing ColetorUpdateService.CalcularHashString.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Coletor; // ColetorUpdateService
using Coletor_Launcher.Service.Shared;

namespace Coletor_Launcher.Service.Launcher
{
    public class UpdateService
    {
        /// <summary>
        /// These fields stay empty until InitializeAsync succeeds. An empty launcher URL makes
        /// CheckForLauncherUpdate return at once, and an empty updater URL makes
        /// PrepareUpdaterSandbox try initializing again.
        /// </summary>
        private string _urlLauncher = ""; // Inicia vazio, será preenchido no Init
        private string _urlUpdater = "";
        private string _exeUpdaterName = "";

        private readonly HttpClient _httpClient = new HttpClient();
        private const string TokenSeguranca = "<ACCESS-TOKEN-PLACEHOLDER>";
        private const string UpdaterExeNameDefault = "LauncherUpdater.exe"; 
        public Version CurrentLauncherVersion { get; }
        public LauncherManifest? CurrentManifest { get; private set; }

        public UpdateService()
        {
            if (!_httpClient.DefaultRequestHeaders.Contains("Token-Acesso"))
            {
                _httpClient.DefaultRequestHeaders.Add("Token-Acesso", TokenSeguranca);
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "Coletor-GaldeLia-Launcher/1.0");
            }
            
            // Falls back to a fixed version when the assembly carries none.
            CurrentLauncherVersion = Assembly.GetExecutingAssembly().GetName().Version 
                                     ?? new Version("35.35.34.34");
        }

        /// <summary>
        /// A failure in the sync, or a null manifest, is only logged. The URL fields keep their
        /// previous values, and callers detect this by testing for empty strings.
        /// </summary>
        public async Task InitializeAsync()
        {
            LauncherLogger.Log("[UpdateService] Inicializando...");
            try 
            {
                CurrentManifest = await new ConfigManagerService().SincronizarConfiguracoesAsync();
                
                // Preenche as URLs
                _urlLauncher = CurrentManifest.UrlUpdateLauncher;
                _urlUpdater = CurrentManifest.UrlUpdateUpdater;
                _exeUpdaterName = CurrentManifest.NomeExecutavelUpdater;
                
                // Fallback de nome
                if (string.IsNullOrEmpty(_exeUpdaterName)) 
                    _exeUpdaterName = UpdaterExeNameDefault;
            }
            catch(Exception ex)
            {
                LauncherLogger.Log($"[UpdateService] Erro na inicialização: {ex.Message}");
            }
        }

        public async Task CheckForLauncherUpdate(IProgress<double>? progress = null)
        {
            if (string.IsNullOrEmpty(_urlLauncher)) return;

            LauncherLogger.Log($"[CheckUpdate] Versão local: {CurrentLauncherVersion}");

            try
            {
                // The random c value keeps the JSON from being served from a cache. "&" is used
                // when the base already contains a query string.
                string charSep = _urlLauncher.Contains("?") ? "&" : "?";
                
                // 1. Baixa Master
                string urlMaster = $"{_urlLauncher}LaucherVersionMaster.json{charSep}c={Guid.NewGuid()}";
                string jsonMaster = await _httpClient.GetStringAsync(urlMaster);
                var master = JsonSerializer.Deserialize<MasterVersionInfo>(jsonMaster, jsonOptions);
                
                if (string.IsNullOrWhiteSpace(master?.CurrentFolder)) return;

                // 2. Baixa VersionInfo
                string urlInfo = $"{_urlLauncher}{master.CurrentFolder}/LaucherVersions.json{charSep}c={Guid.NewGuid()}";
                string jsonInfo = await _httpClient.GetStringAsync(urlInfo);
                var remoteInfo = JsonSerializer.Deserialize<VersionInfo>(jsonInfo, jsonOptions);

                // Missing metadata ends the check quietly, with no update.
                if (remoteInfo == null || remoteInfo.Version == null || remoteInfo.Url == null) return;

                // 3. Verifica Versão
                string remoteVerString = remoteInfo.Version.Trim();
                string localVerString = CurrentLauncherVersion.ToString().Trim();

                if (localVerString == remoteVerString) return;

                // Nova versão detectada?
                if (VersionUtils.AreVersionsDifferent(localVerString, remoteVerString))
                {
                    LauncherLogger.Log($"[CheckUpdate] Nova versão encontrada: {remoteVerString}");

                    // 4. Download
                    string tempZipPath = Path.Combine(Path.GetTempPath(), $"launcher_pkg_{Guid.NewGuid()}.zip");
                    // The whole package is held in memory before it is written to the temp zip.
                    byte[] updateBytes = await BaixarArquivoComRetryAsync(remoteInfo.Url, progress);
                    await File.WriteAllBytesAsync(tempZipPath, updateBytes);

                    // ===============================================================
                    // 5. EXECUÇÃO DIRETA (SEM ASK) - O Launcher já pediu antes
                    // ===============================================================
                    
                    // Define caminhos do alvo atual
                    string currentDir = Path.GetDirectoryName(Environment.ProcessPath)!;
                    // ProcessPath points at the running executable, so the updater is told which
                    // folder and file name are the target.
                    string currentExe = Path.GetFileName(Environment.ProcessPath)!;

                    // Inicia Updater e fecha Launcher
                    await ExecutarAtualizacaoAvancada(tempZipPath, remoteVerString, currentDir, currentExe);
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("[CheckUpdate] Erro: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns normally only after requesting shutdown. Any failure while preparing or starting
        /// the updater shows an error box and leaves the launcher running.
        /// </summary>
        public async Task ExecutarAtualizacaoAvancada(string caminhoZipBaixado, string novaVersaoTexto, string targetDir, string targetExeName)
        {
            try
            {
                // Prepara o Updater isolado
                var (sandboxUpdaterExe, sandboxWorkingDir) = await PrepareUpdaterSandbox();
                
                int currentPid = Environment.ProcessId;

                // Pipe-separated names for the updater to keep. They are the same four names the
                // collector installer protects, here with different casing and without the .log
                // rule.
                string arquivosProtegidos = "config.ini|Coletor_database.db|ns_config.bin|.installed";

                // Each path is wrapped in quotes so folders containing spaces stay single
                // arguments.
                string args = $"--pid={currentPid} " +
                              $"--zip-path=\"{caminhoZipBaixado}\" " +
                              $"--target-dir=\"{targetDir}\" " +
                              $"--exe-name=\"{targetExeName}\" " + 
                              $"--mutex=\"{App.LauncherMutexName}\" " +
                              $"--preserve=\"{arquivosProtegidos}\"";

                LauncherLogger.Log("[UpdateService] Iniciando Updater...");
                
                Process.Start(new ProcessStartInfo
                {
                    FileName = sandboxUpdaterExe,
                    Arguments = args,
                    UseShellExecute = true, 
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden, 
                    WorkingDirectory = sandboxWorkingDir
                });

                // Shutdown follows right after the updater starts, so this process stops using the
                // launcher's files.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erro crítico ao atualizar:\n" + ex.Message, "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// URLs already containing both ts= and sig= are used unchanged, and all others are signed
        /// with the current Unix seconds. The signature is computed once, so every retry reuses the
        /// same ts. There are at most 3 attempts: the first failure waits 1 s, the second waits 2
        /// s, and the third rethrows.
        /// </summary>
        private async Task<byte[]> BaixarArquivoComRetryAsync(string url, IProgress<double>? progress = null)
        {
            string urlFinal = url;
            
            // 🟢 SE a URL já vier assinada (tem ts e sig), usa ela. Senão, assina.
            if (!url.Contains("ts=") || !url.Contains("sig="))
            {
                long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string sig = ColetorUpdateService.CalcularHashString($"{ts}{TokenSeguranca}");
                string separator = url.Contains("?") ? "&" : "?";
                urlFinal = $"{url}{separator}ts={ts}&sig={sig}";
            }

            int tentativas = 0;
            while (true)
            {
                try
                {
                    tentativas++;
                    using (var response = await _httpClient.GetAsync(urlFinal, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status throws into the catch below, so HTTP errors are
                        // retried just like network errors.
                        response.EnsureSuccessStatusCode();
                        long? totalBytes = response.Content.Headers.ContentLength;

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var memoryStream = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            long totalRead = 0;
                            int read;
                            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await memoryStream.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                // Progress is reported only when Content-Length is known. For
                                // example, 2048 of 8192 bytes reports 25.
                                if (progress != null && totalBytes != null)
                                    progress.Report((double)totalRead / totalBytes.Value * 100);
                            }
                            return memoryStream.ToArray();
                        }
                    }
                }
                catch (Exception) 
                { 
                    if (tentativas >= 3) throw; 
                    await Task.Delay(1000 * tentativas);
                }
            }
        }

        /// <summary>
        /// Downloads the updater package into a new temp folder named with the first five
        /// characters of a GUID, extracts it there and returns the first executable found. On any
        /// failure the folder is deleted and the exception is rethrown.
        /// </summary>
        private async Task<(string sandboxUpdaterExe, string sandboxWorkingDir)> PrepareUpdaterSandbox()
        {
            // Se não carregou o manifesto ainda, garante a inicialização
            if (string.IsNullOrEmpty(_urlUpdater)) 
                await InitializeAsync();

            if (string.IsNullOrEmpty(_urlUpdater)) 
                throw new Exception("URL Updater não config.");

            string sandboxFolder = Path.Combine(Path.GetTempPath(), "Coletor_Upd_Sand_" + Guid.NewGuid().ToString().Substring(0, 5));
            Directory.CreateDirectory(sandboxFolder);

            string charSep = _urlUpdater.Contains("?") ? "&" : "?";
            string updMasterUrl = $"{_urlUpdater}LauncherUpdaterVersionMaster.json{charSep}c={Guid.NewGuid()}";

            try
            {
                var updMaster = JsonSerializer.Deserialize<MasterVersionInfo>(await _httpClient.GetStringAsync(updMasterUrl), jsonOptions);
                if (string.IsNullOrWhiteSpace(updMaster?.CurrentFolder)) 
                    throw new Exception("Master Updater inválido.");

                string updVerUrl = $"{_urlUpdater}{updMaster.CurrentFolder}/LauncherUpdaterVersion.json{charSep}c={Guid.NewGuid()}";
                var updInfo = JsonSerializer.Deserialize<VersionInfo>(await _httpClient.GetStringAsync(updVerUrl), jsonOptions);
                
                byte[] updZip = await BaixarArquivoComRetryAsync(updInfo?.Url!);

                string tempZipPath = Path.Combine(sandboxFolder, "UpdaterPkg.zip");
                await File.WriteAllBytesAsync(tempZipPath, updZip);
                // The zip is deleted after extraction, so only the updater's own files remain in
                // the folder.
                ZipFile.ExtractToDirectory(tempZipPath, sandboxFolder, true);
                File.Delete(tempZipPath);

                string exeNameBusca = string.IsNullOrEmpty(_exeUpdaterName) ? UpdaterExeNameDefault : _exeUpdaterName;
                // The search includes subfolders. If the configured name is not found, any .exe is
                // accepted, and with several matches the first one the file system returns is
                // used.
                var files = Directory.GetFiles(sandboxFolder, exeNameBusca, SearchOption.AllDirectories);
                
                if (files.Length == 0) 
                    files = Directory.GetFiles(sandboxFolder, "*.exe", SearchOption.AllDirectories);
                
                if (files.Length == 0) 
                    throw new FileNotFoundException("Updater não encontrado.");

                // The working directory is the executable's own folder, which may be a subfolder
                // of the temp folder.
                return (files[0], Path.GetDirectoryName(files[0])!);
            }
            catch
            {
                try { Directory.Delete(sandboxFolder, true); } catch { }
                throw;
            }
        }

        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }
}
