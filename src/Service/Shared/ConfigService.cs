/*
 * Keeps the launcher manifest in static state and loads it lazily on the first read of Current.
 * Loading reads ns_config.bin, passes its bytes through ColetorLegacyCrypto.DecryptForLauncher and
 * deserializes the JSON, keeping it only if UrlConfigColetor contains "ColetorConfig.json". A
 * missing, unreadable or rejected file leads to a manifest built from hard-coded URLs, which is
 * not written back to disk. Reload discards the cached value and loads again; ConfigManagerService
 * calls it after writing a new file.
 */
using Coletor_Launcher.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Coletor_Launcher.Service.Shared
{
    public static class ConfigService
    {
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ns_config.bin");
        /// <summary>
        /// Null means not loaded; every path through LoadConfiguration ends by assigning it, which
        /// is why Current can use the null-forgiving operator.
        /// </summary>
        private static LauncherManifest? _currentConfig;

        public static LauncherManifest Current
        {
            get
            {
                if (_currentConfig == null)
                {
                    LoadConfiguration();
                }
                return _currentConfig!;
            }
        }

        public static void LoadConfiguration()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    byte[] encryptedBytes = File.ReadAllBytes(ConfigPath);
                    string json = Coletor.ColetorLegacyCrypto.DecryptForLauncher(encryptedBytes);

                    if (!string.IsNullOrEmpty(json))
                    {
                        // Default options here, so property names are matched case-sensitively,
                        // unlike the case-insensitive options ConfigManagerService uses.
                        var loaded = JsonSerializer.Deserialize<LauncherManifest>(json);

                        // A file whose UrlConfigColetor is empty or lacks that name is treated as
                        // stale and replaced by the fallback below.
                        if (loaded != null &&
                            !string.IsNullOrEmpty(loaded.UrlConfigColetor) &&
                            loaded.UrlConfigColetor.Contains("ColetorConfig.json"))
                        {
                            _currentConfig = loaded;
                            LauncherLogger.Log($"[ConfigService] Cache VÁLIDO carregado: {_currentConfig.Ambiente}");
                            return;
                        }

                        LauncherLogger.Log("[ConfigService] Cache antigo/inválido detectado. Recriando Fallback...");
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigService] Erro cache local: {ex.Message}. Ignorando.");
            }

            // Always true, so pastaRaiz is "updates/" and every URL built below points under that
            // folder.
            bool isProd = true;

            string pastaRaiz = isProd ? "updates/" : "updates_staging/";

            string urlBase = "https://updates-host.example/endpoint_coletor/";
            if (!urlBase.EndsWith("/")) urlBase += "/";

            string configColetor = $"{urlBase}{pastaRaiz}ColetorVersions/configs/ColetorConfig.json";
            string updateColetor = $"{urlBase}{pastaRaiz}ColetorVersions/";

            string updateLauncher = $"{urlBase}{pastaRaiz}ColetorLaucherVersions/";
            string updateUpdater = $"{urlBase}{pastaRaiz}ColetorLauncherUpdaterVersions/";

            // RotaPrincipal is given the same value as UrlUpdateColetor.
            _currentConfig = new LauncherManifest
            {
                Ambiente = "Produção",
                NomeExecutavelUpdater = "LauncherUpdater.exe",
                UrlApiColetor = urlBase,

                UrlUpdateLauncher = updateLauncher,
                UrlUpdateUpdater = updateUpdater,
                UrlConfigColetor = configColetor,
                UrlUpdateColetor = updateColetor,
                RotaPrincipal = updateColetor
            };

            LauncherLogger.Log($"[ConfigService] Fallback Gerado Corretamente. Alvo: {_currentConfig.UrlConfigColetor}");
        }

        public static void Reload()
        {
            _currentConfig = null;
            LoadConfiguration();
        }
    }
}
