/*
 * Exercises local maintenance on a throwaway App folder. It covers the basic sanity check,
 * automatic restore from Backups, backup creation with retention, zip installation that keeps
 * protected files and stays inside the folder, and closing a running Coletor process. Each test
 * instance gets its own temp root containing App and App/Backups, deleted in Dispose. Backup ages
 * are set through last write time, so "newest" and retention rules are driven by age rather than
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Shared;
using Xunit;

namespace Coletor_Launcher.Tests
{
    public class ManutencaoTests : IDisposable
    {
        /// <summary>
        /// Starts with the SQLite file header text, enough for the sanity check to treat the file
        /// as a database; the trailing bytes are arbitrary.
        /// </summary>
        private static readonly byte[] HeaderSqlite = Encoding.ASCII.GetBytes("SQLite format 3\0 dados");
        private readonly string _raiz = Pasta.Nova();
        private readonly string _app;
        private readonly string _backups;

        public ManutencaoTests()
        {
            _app = Path.Combine(_raiz, "App");
            _backups = Path.Combine(_app, "Backups");
            Directory.CreateDirectory(_backups);
        }

        public void Dispose() => Directory.Delete(_raiz, true);

        private string NaApp(string nome) => Path.Combine(_app, nome);

        /// <summary>
        /// diasAtras moves the last write time that many days back; 0 leaves it at about now.
        /// </summary>
        private void Backup(string nome, string conteudo, int diasAtras)
        {
            string caminho = Path.Combine(_backups, nome);
            File.WriteAllText(caminho, conteudo);
            File.SetLastWriteTime(caminho, DateTime.Now.AddDays(-diasAtras));
        }

        // Job 7: banco corrompido é acusado e restaurado do backup.
        [Fact]
        public async Task Sanidade_BancoCorrompido_EhRestauradoDoBackup()
        {
            // config.ini has RPO, so only the database fails; the backup holds a valid header, so
            // after restoring, a second check returns (true, null).
            File.WriteAllText(NaApp("config.ini"), "[Config]\nRPO=1");
            File.WriteAllText(NaApp("Coletor_database.db"), "lixo que não é sqlite");
            File.WriteAllBytes(Path.Combine(_backups, "Coletor_database_backup_2026-12-01_10-00-00.db"), HeaderSqlite);

            var (integro, corrompido) = await IntegrityService.VerificarSanidadeBasicaAsync(_app);
            Assert.False(integro);
            Assert.Equal(NaApp("Coletor_database.db"), corrompido);

            Assert.True(BackupService.TentarRestauracaoAutomatica(_app, corrompido!));
            Assert.Equal((true, (string?)null), await IntegrityService.VerificarSanidadeBasicaAsync(_app));
        }

        [Fact]
        public async Task Sanidade_ConfigSemRpo_RestauraOBackupMaisNovo_OuFalhaSemBackup()
        {
            string config = NaApp("config.ini");
            File.WriteAllText(config, "[Config]\nVersao=1");
            // Without an RPO key the check names config.ini, and with Backups still empty the
            // restore returns false.
            Assert.Equal((false, config), await IntegrityService.VerificarSanidadeBasicaAsync(_app));

            Assert.False(BackupService.TentarRestauracaoAutomatica(_app, config));

            // Config backups aged 3 and 1 days: the restore must take the 1-day one ("RPO=novo"),
            // even though the .db backup is newer, since only config backups count.
            Backup("config_backup_antigo.ini", "RPO=antigo", 3);
            Backup("config_backup_novo.ini", "RPO=novo", 1);
            Backup("Coletor_database_backup_recente.db", "db", 0);
            Assert.True(BackupService.TentarRestauracaoAutomatica(_app, config));
            Assert.Equal("RPO=novo", File.ReadAllText(config));
        }

        // Job 8
        [Fact]
        public void Backup_CopiaBancoEConfig()
        {
            File.WriteAllBytes(NaApp("Coletor_database.db"), HeaderSqlite);
            File.WriteAllText(NaApp("config.ini"), "RPO=1");

            BackupService.ExecuteBackup(_app);

            Assert.Equal(HeaderSqlite, File.ReadAllBytes(Directory.GetFiles(_backups, "Coletor_database_backup_*.db").Single()));
            Assert.Equal("RPO=1", File.ReadAllText(Directory.GetFiles(_backups, "config_backup_*.ini").Single()));
        }

        [Fact]
        public void Backup_RetencaoRemoveOsMaisAntigos()
        {
            File.WriteAllBytes(NaApp("Coletor_database.db"), HeaderSqlite);
            File.WriteAllText(NaApp("config.ini"), "RPO=1");
            // Eight database backups aged 1 to 8 days plus the one ExecuteBackup adds make nine;
            // keeping 7 removes the 7- and 8-day ones. Two config backups plus the new one make
            // three; keeping 2 drops config_backup_2, the oldest.
            for (int i = 1; i <= 8; i++) Backup($"Coletor_database_backup_{i}.db", "db", i);
            for (int i = 1; i <= 2; i++) Backup($"config_backup_{i}.ini", "ini", i);

            BackupService.ExecuteBackup(_app);

            var bancos = Directory.GetFiles(_backups, "*.db").Select(Path.GetFileName).ToList();
            var configs = Directory.GetFiles(_backups, "*.ini").Select(Path.GetFileName).ToList();
            Assert.Equal(7, bancos.Count);
            Assert.DoesNotContain("Coletor_database_backup_7.db", bancos);
            Assert.DoesNotContain("Coletor_database_backup_8.db", bancos);
            Assert.Equal(2, configs.Count);
            Assert.DoesNotContain("config_backup_2.ini", configs);
        }

        // Job 12
        [Fact]
        public async Task Instalacao_ExtraiOPacoteSobreAVersaoAnterior()
        {
            // The old exe must be overwritten, and the "Plugins/tef.dll" entry must create its
            // subfolder.
            File.WriteAllText(NaApp("Coletor_Galdelia.exe"), "velho");
            string zip = Path.Combine(_raiz, "pacote.zip");
            File.WriteAllBytes(zip, Pasta.Zip(new() { ["Coletor_Galdelia.exe"] = "novo", ["Plugins/tef.dll"] = "dll" }));

            await new ColetorUpdateService().InstalarUpdateComPreservacaoAsync(zip, _app);

            Assert.Equal("novo", File.ReadAllText(NaApp("Coletor_Galdelia.exe")));
            Assert.Equal("dll", File.ReadAllText(NaApp("Plugins/tef.dll")));

            // Um arquivo travado não pode terminar como instalação concluída.
            File.WriteAllBytes(zip, Pasta.Zip(new() { ["Coletor_Galdelia.exe"] = "outro" }));
            // FileShare.None blocks any other open of the exe, so extraction cannot replace it and
            // the install must throw an IOException; the using releases the file before Dispose
            // deletes the folder.
            using (File.Open(NaApp("Coletor_Galdelia.exe"), FileMode.Open, FileAccess.Read, FileShare.None))
                await Assert.ThrowsAnyAsync<IOException>(() => new ColetorUpdateService().InstalarUpdateComPreservacaoAsync(zip, _app));
        }

        [Fact]
        public async Task Instalacao_PreservaProtegidosExistentes_ENaoSaiDaPasta()
        {
            // Existing config.ini and erros.log keep local content, while ns_config.bin, absent
            // locally, comes from the package. Entries escaping through "..", including sibling
            // App2 whose name starts like App, must not be written.
            File.WriteAllText(NaApp("config.ini"), "RPO=local");
            File.WriteAllText(NaApp("erros.log"), "log local");
            string zip = Path.Combine(_raiz, "pacote.zip");
            File.WriteAllBytes(zip, Pasta.Zip(new()
            {
                ["config.ini"] = "RPO=pacote",
                ["erros.log"] = "log do pacote",
                ["ns_config.bin"] = "cache do pacote",
                ["../fora.txt"] = "fora",
                ["../App2/vizinho.txt"] = "vizinho",
            }));

            await new ColetorUpdateService().InstalarUpdateComPreservacaoAsync(zip, _app);

            Assert.Equal("RPO=local", File.ReadAllText(NaApp("config.ini")));
            Assert.Equal("log local", File.ReadAllText(NaApp("erros.log")));
            Assert.Equal("cache do pacote", File.ReadAllText(NaApp("ns_config.bin")));
            Assert.False(File.Exists(Path.Combine(_raiz, "fora.txt")));
            Assert.False(File.Exists(Path.Combine(_raiz, "App2", "vizinho.txt")));
        }

        // Job 13: um processo chamado Coletor_Galdelia (aqui, uma cópia do sleep) é fechado.
        [Fact]
        public void ColetorAberto_EhFechadoAntesDeAtualizar()
        {
            // A copy of /bin/sleep named after the Coletor process, so this test needs a Unix-like
            // host. It sleeps 60 seconds, so HasExited is true only if GarantirColetorFechado
            // ended it.
            string exe = Path.Combine(_raiz, "Coletor_Galdelia");
            File.Copy("/bin/sleep", exe);
            using var coletor = Process.Start(exe, "60");

            Assert.True(SystemUtils.GarantirColetorFechado());
            Assert.True(coletor.HasExited);
        }
    }
}
