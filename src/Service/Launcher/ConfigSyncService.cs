/*
 * Fetches the Coletor route JSON from the URL held in ConfigService.Current, checks it loosely,
 * transforms it with ColetorLegacyCrypto.EncryptForColetor and replaces ns_config.bin beside the
 * executable. It reports success or failure as a bool and logs errors. ConfigService is not
 * reloaded here, so Current keeps its earlier value until something reloads it.
 */
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Shared;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Coletor_Launcher.Service.Launcher
{
    public class ConfigSyncService
    {
        private readonly HttpClient _client;

        public ConfigSyncService()
        {
            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromSeconds(15);
            _client.DefaultRequestHeaders.Add("User-Agent", "Coletor-Launcher-ConfigSync");
        }
        public async Task<bool> AtualizarRotasDoColetorAsync()
        {
            try
            {
                // Reading Current may trigger the first load, which yields the hard-coded fallback
                // when no valid file exists.
                string urlConfig = ConfigService.Current.UrlConfigColetor;
                if (string.IsNullOrEmpty(urlConfig))
                {
                    LauncherLogger.Log("[ConfigSync] URL de configuração do Coletor não definida no LauncherConfig.");
                    return false;
                }

                LauncherLogger.Log($"[ConfigSync] Baixando rotas de: {urlConfig}");

                // GetStringAsync throws on a non-success status; the catch below turns that into
                // false.
                string jsonRotasLimpo = await _client.GetStringAsync(urlConfig);

                // Only a substring test: any non-blank text containing "BaseUrl" passes, even if
                // it is not valid JSON.
                if (string.IsNullOrWhiteSpace(jsonRotasLimpo) || !jsonRotasLimpo.Contains("BaseUrl"))
                {
                    throw new Exception("JSON inválido ou vazio baixado do servidor.");
                }

                byte[] bytesCriptografados = ColetorLegacyCrypto.EncryptForColetor(jsonRotasLimpo);

                string caminhoColetor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ns_config.bin");

                if (File.Exists(caminhoColetor)) File.Delete(caminhoColetor);

                await File.WriteAllBytesAsync(caminhoColetor, bytesCriptografados);

                LauncherLogger.Log($"[ConfigSync] Rotas atualizadas e criptografadas com sucesso ({bytesCriptografados.Length} bytes).");
                return true;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigSync] ERRO ao atualizar rotas: {ex.Message}");
                return false;
            }
        }
    }
}
