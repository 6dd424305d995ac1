/*
 * Tests the Launcher services that talk HTTP to the update host, here UpdateServerHost from the
 * shared fixture. They cover route sync into ns_config.bin, launcher self-update download, the
 * Coletor version lookup through a master file, remote manifest integrity, and package download
 * with checksum and cancellation. Other tests in the collection rewrite the cache, so the
 * constructor points the Launcher at the fixture's port again for each test. Files are served
 * under paths matching the URLs ApontarLauncher writes, such as updates/ColetorVersions/.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Launcher;
using Xunit;

namespace Coletor_Launcher.Tests
{
    // Jobs que falam com o update host, aqui o stand-in de stubs/UpdateServer.
    [Collection("Configuração")]
    public class ServidorTests
    {
        private const string PastaColetor = "updates/ColetorVersions/";
        private readonly ServidorDeTeste _servidor;
        /// <summary>
        /// One small zip serves as every package, so its hash is the checksum used throughout.
        /// </summary>
        private readonly byte[] _pacote = Pasta.Zip(new() { ["Coletor_Galdelia.exe"] = "exe" });

        public ServidorTests(ServidorDeTeste servidor)
        {
            _servidor = servidor;
            _servidor.ApontarLauncher();
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the bytes, the same form the served version files carry.
        /// </summary>
        private static string Sha256(byte[] dados) => Convert.ToHexString(SHA256.HashData(dados)).ToLowerInvariant();

        /// <summary>
        /// Lists temp files matching a pattern; comparing a before and after list shows what a
        /// download left behind.
        /// </summary>
        private static string[] Temporarios(string padrao) => Directory.GetFiles(Path.GetTempPath(), padrao);

        // Job 4
        [Fact]
        public async Task Rotas_SaoBaixadasECifradasNoNsConfig()
        {
            // The raw text is served as is, and the decrypted cache must equal it exactly, so the
            // service stores the document without reshaping it.
            string json = "{\"BaseUrl\":\"http://127.0.0.1:1/api/\",\"Endpoints\":{\"login\":\"auth/login\"}}";
            _servidor.Servir(PastaColetor + "configs/ColetorConfig.json", json);

            Assert.True(await new ConfigSyncService().AtualizarRotasDoColetorAsync());
            Assert.Equal(json, ColetorLegacyCrypto.DecryptForLauncher(File.ReadAllBytes(ServidorDeTeste.CaminhoCache)));
        }

        [Fact]
        public async Task Rotas_SemBaseUrl_Falham()
        {
            // Endpoints exist but BaseUrl is missing, which must count as a failed sync.
            _servidor.Servir(PastaColetor + "configs/ColetorConfig.json", "{\"Endpoints\":{}}");

            Assert.False(await new ConfigSyncService().AtualizarRotasDoColetorAsync());
        }

        // Job 5: a continuação (iniciar o updater) usa tipos do WPF e não roda aqui.
        [Fact]
        public async Task AutoAtualizacao_BaixaOPacoteSoQuandoAVersaoMuda()
        {
            var servico = new UpdateService();
            await servico.InitializeAsync();
            _servidor.Servir("updates/ColetorLaucherVersions/LaucherVersionMaster.json", new MasterVersionInfo { CurrentFolder = "L2" });
            string url = _servidor.Servir("updates/ColetorLaucherVersions/L2/launcher.zip", _pacote);

            foreach (string versao in new[] { servico.CurrentLauncherVersion.ToString(), "99.0.0.0" })
            {
                _servidor.Servir("updates/ColetorLaucherVersions/L2/LaucherVersions.json", new VersionInfo { Version = versao, Url = url });
                var antes = Temporarios("launcher_pkg_*.zip");
                var progresso = new ProgressoSincrono();

                await servico.CheckForLauncherUpdate(progresso);

                var baixados = Temporarios("launcher_pkg_*.zip").Except(antes).ToList();
                if (versao == "99.0.0.0")
                {
                    Assert.Equal(_pacote, File.ReadAllBytes(baixados.Single()));
                    Assert.Equal(100, progresso.Valores.Last());
                    // Removed so later before/after listings are not affected by this download.
                    File.Delete(baixados[0]);
                }
                else
                {
                    Assert.Empty(baixados);
                    Assert.Empty(progresso.Valores);
                }
            }
        }

        /// <summary>
        /// The master file names the current folder, and that folder's version file gives the
        /// package URL, _pacote's checksum and the manifest URL; returns the package URL.
        /// </summary>
        private string ServirVersaoColetor()
        {
            string pasta = PastaColetor + "2026_1_0_0/";
            _servidor.Servir(PastaColetor + "ColetorVersionMaster.json", new MasterVersionInfo { CurrentFolder = "2026_1_0_0" });
            _servidor.Servir(pasta + "ColetorVersions.json", new VersionInfo
            {
                Version = "2026.1.0",
                Url = _servidor.BaseUrl + pasta + "Coletor.zip",
                Checksum = Sha256(_pacote),
                ManifestUrl = _servidor.BaseUrl + pasta + "manifest.json",
            });
            return _servidor.Servir(pasta + "Coletor.zip", _pacote);
        }

        // Job 9
        [Fact]
        public async Task VersaoDoColetor_VemDaPastaCorrenteDoMaster()
        {
            string url = ServirVersaoColetor();

            var info = await new ColetorUpdateService().ObterInformacoesVersaoAsync();

            Assert.Equal("2026.1.0", info.Version);
            Assert.Equal(url, info.Url);
        }

        [Fact]
        public async Task VersaoDoColetor_MasterSemPastaCorrente_Lanca()
        {
            // ThrowsAsync needs exactly Exception, not a subclass, when CurrentFolder is missing.
            _servidor.Servir(PastaColetor + "ColetorVersionMaster.json", "{}");

            await Assert.ThrowsAsync<Exception>(() => new ColetorUpdateService().ObterInformacoesVersaoAsync());
        }

        // Job 10
        private string ServirManifesto(string app)
        {
            // The local config.ini hash cannot match "outro", and erros.log is listed but never
            // created, so only the exe entry, hashed from "exe", can truly match.
            File.WriteAllText(Path.Combine(app, "config.ini"), "RPO=local");
            return _servidor.Servir(PastaColetor + "2026_1_0_0/manifest.json", new ColetorFileManifest
            {
                Files =
                {
                    new ManifestFile { Name = "Coletor_Galdelia.exe", Sha256 = ColetorUpdateService.CalcularHashString("exe") },
                    new ManifestFile { Name = "config.ini", Sha256 = "outro" },
                    new ManifestFile { Name = "erros.log", Sha256 = "ausente" },
                }
            });
        }

        [Fact]
        public async Task IntegridadeRemota_ArquivosConferem_VolateisNaoSaoChecados()
        {
            string app = Pasta.Nova();
            File.WriteAllText(Path.Combine(app, "Coletor_Galdelia.exe"), "exe");

            // Success despite the mismatched config.ini and missing erros.log shows those names
            // are skipped; Report becomes the failure message.
            var resultado = await IntegrityService.VerifyColetorIntegrity(app, ServirManifesto(app));

            Assert.True(resultado.IsSuccess, resultado.Report);
            Directory.Delete(app, true);
        }

        [Theory]
        [InlineData("alterado")]
        [InlineData(null)]
        public async Task IntegridadeRemota_ArquivoAlteradoOuAusente_Falha(string? conteudo)
        {
            string app = Pasta.Nova();
            // "alterado" changes the exe's hash and null leaves it missing; either must fail.
            if (conteudo != null) File.WriteAllText(Path.Combine(app, "Coletor_Galdelia.exe"), conteudo);

            Assert.False((await IntegrityService.VerifyColetorIntegrity(app, ServirManifesto(app))).IsSuccess);
            Directory.Delete(app, true);
        }

        // Job 11
        [Fact]
        public async Task Download_TrazOsBytesComProgressoAte100()
        {
            string url = ServirVersaoColetor();
            var progresso = new ProgressoSincrono();

            // The checksum is passed in uppercase while Sha256 yields lowercase, so the comparison
            // must ignore case.
            string zip = await new ColetorUpdateService().DownloadUpdateAsync(url, Sha256(_pacote).ToUpperInvariant(), progresso, CancellationToken.None);

            Assert.Equal(_pacote, File.ReadAllBytes(zip));
            Assert.Equal(100, progresso.Valores.Last());
            File.Delete(zip);
        }

        [Fact]
        public async Task Download_ChecksumErradoNaoDeixaArquivo_ECancelarInterrompe()
        {
            string url = ServirVersaoColetor();
            var servico = new ColetorUpdateService();
            var antes = Temporarios("Coletor_dl_*.zip");

            // A wrong checksum must throw exactly Exception and leave the temp listing unchanged.
            // A token cancelled from the start must abort with OperationCanceledException or a
            // subclass.
            await Assert.ThrowsAsync<Exception>(() => servico.DownloadUpdateAsync(url, "errado", new ProgressoSincrono(), CancellationToken.None));
            Assert.Equal(antes, Temporarios("Coletor_dl_*.zip"));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => servico.DownloadUpdateAsync(url, Sha256(_pacote), new ProgressoSincrono(), new CancellationToken(true)));
        }
    }
}
