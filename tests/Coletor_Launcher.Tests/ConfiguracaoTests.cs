/*
 * Checks how ConfigService chooses the Launcher configuration from ns_config.bin. A valid
 * encrypted cache wins, while a plain-text file or one without UrlConfigColetor falls back to the
 * built-in production settings. UpdateService takes ConfigService.Current when its bootstrap
 * fails. The class joins the shared collection because it rewrites the process-wide cache file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Launcher;
using Coletor_Launcher.Service.Shared;
using Xunit;

namespace Coletor_Launcher.Tests
{
    [Collection("Configuração")]
    public class ConfiguracaoTests
    {
        // Job 2
        [Fact]
        public void CacheValido_EhAConfiguracaoDoLauncher()
        {
            // Port 1 keeps the URL unreachable; only Ambiente is checked, proving the cache was
            // read.
            ServidorDeTeste.GravarCache(JsonSerializer.Serialize(new LauncherManifest
            {
                Ambiente = "Cache",
                UrlConfigColetor = "http://127.0.0.1:1/updates/ColetorVersions/configs/ColetorConfig.json",
            }));

            Assert.Equal("Cache", ConfigService.Current.Ambiente);
        }

        [Theory]
        [InlineData(false, "{\"Ambiente\":\"Cache\",\"UrlConfigColetor\":\"x/ColetorConfig.json\"}")]
        [InlineData(true, "{\"Ambiente\":\"Cache\"}")]
        public void CacheQueNaoDecifraOuSemUrlConfigColetor_CaiNoFallback(bool cifrado, string json)
        {
            // The false case writes unencrypted UTF-8 that decryption cannot read; the true case
            // encrypts correctly but omits UrlConfigColetor; both must end in the fallback.
            if (cifrado) ServidorDeTeste.GravarCache(json);
            else
            {
                File.WriteAllBytes(ServidorDeTeste.CaminhoCache, Encoding.UTF8.GetBytes(json));
                ConfigService.Reload();
            }

            Assert.Equal("Produção", ConfigService.Current.Ambiente);
            Assert.EndsWith("/updates/ColetorVersions/configs/ColetorConfig.json", ConfigService.Current.UrlConfigColetor);
        }

        // Job 3: o host do bootstrap não responde aqui; vale a configuração do ConfigService.
        [Fact]
        public async Task Bootstrap_SemHost_UsaConfigServiceCurrent()
        {
            // With no cache file the reload yields the fallback configuration; Assert.Same then
            // requires the service to hold that very instance.
            File.Delete(ServidorDeTeste.CaminhoCache);
            ConfigService.Reload();

            var servico = new UpdateService();
            await servico.InitializeAsync();

            Assert.Same(ConfigService.Current, servico.CurrentManifest);
        }
    }
}
