/*
 * Downloads the launcher manifest from a fixed bootstrap URL. When the manifest names a Coletor
 * config URL, it downloads that JSON too, passes it through ColetorLegacyCrypto.EncryptForColetor,
 * writes the bytes to ns_config.bin beside the executable and makes ConfigService reload. Both
 * downloads go through BaixarComRetry on one HttpClient. Any failure along the way is logged and
 * ConfigService.Current is returned, so callers get a manifest rather than an exception.
 */
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Shared;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Coletor_Launcher.Service.Launcher
{
    public class ConfigManagerService
    {
        private const string UrlBootstrap = "https://updates-host.example/endpoint_coletor/download_gate.php?env=prod&file=ColetorLaucherVersions/configs/ColetorLauncherConfig.json";

        /// <summary>
        /// One client per instance; its 15-second timeout and default headers apply to every
        /// request BaixarComRetry makes.
        /// </summary>
        private readonly HttpClient _http;
        private const string ConfigFileName = "ns_config.bin";
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public ConfigManagerService()
        {
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _http.DefaultRequestHeaders.Add("Token-Acesso", "YOUR_ACCESS_TOKEN");
            _http.DefaultRequestHeaders.Add("User-Agent", "Coletor-Launcher-ConfigManager");
        }

        public async Task<LauncherManifest> SincronizarConfiguracoesAsync()
        {
            try
            {
                string jsonManifesto = await BaixarComRetry(UrlBootstrap);
                var manifesto = JsonSerializer.Deserialize<LauncherManifest>(jsonManifesto, _jsonOptions);

                // Deserialize returns null for a literal JSON null; throwing sends that case to
                // the catch and the local config.
                if (manifesto == null) throw new Exception("Configuração vazia.");

                if (!string.IsNullOrEmpty(manifesto.UrlConfigColetor))
                {
                    string jsonColetor = await BaixarComRetry(manifesto.UrlConfigColetor);

                    string caminhoFinal = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);

                    byte[] bytesCriptografados = ColetorLegacyCrypto.EncryptForColetor(jsonColetor);
                    File.WriteAllBytes(caminhoFinal, bytesCriptografados);

                    // Reload refreshes ConfigService.Current from the file just written; the
                    // method still returns the downloaded manifest, not the reloaded one.
                    ConfigService.Reload();
                }

                return manifesto;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigManager] Erro ao falar com o Porteiro: {ex.Message}");
                return ConfigService.Current;
            }
        }

        private async Task<string> BaixarComRetry(string url)
        {
            // A fresh GUID makes each request URL unique: "a.json" becomes "a.json?t=<guid>",
            // while a URL already holding a query, like the bootstrap one, gets "&t=<guid>".
            string separator = url.Contains("?") ? "&" : "?";
            string urlFresca = $"{url}{separator}t={Guid.NewGuid()}";

            using HttpResponseMessage response = await _http.GetAsync(urlFresca);

            // A non-success status becomes an exception, which the caller's catch turns into the
            // local fallback.
            if (!response.IsSuccessStatusCode)
            {
                await response.Content.ReadAsStringAsync();
                throw new Exception($"Erro HTTP {response.StatusCode}");
            }

            return await response.Content.ReadAsStringAsync();
        }
    }
}
