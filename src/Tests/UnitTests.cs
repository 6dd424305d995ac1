/*
 * Defines a method attribute that holds an expected result and optional arguments, and a class of
 * test methods tagged with it that exercise the IntegrityService checks for the configuration
 * file, the SQLite header and the SHA256 manifest. Each test builds its own input under the system
 * temp folder, calls one validation method and returns its boolean outcome for comparison with the
 * attribute's ResultadoEsperado. Each test removes what it created in a finally block, so an
 * exception still cleans up. The async tests return Task<bool>, so the result is known only after
 * the task is awaited.
 */
using Coletor_Launcher.Models;
using Coletor_Launcher.Service.Coletor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Coletor_Launcher.Tests
{
    // Esta "Tag" avisa que o método deve rodar automático
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class AutoTesteAttribute : Attribute
    {
        public object ResultadoEsperado { get; }
        public object[] Parametros { get; }
        /// <summary>
        /// AllowMultiple lets one method carry several of these attributes, each pairing an
        /// expected value with its own argument list. Because of params, Parametros is an empty
        /// array when no arguments are given, which is the case for every use in this class.
        /// </summary>
        public AutoTesteAttribute(object resultadoEsperado, params object[] parametros)
        {
            ResultadoEsperado = resultadoEsperado;
            Parametros = parametros;
        }
    }

    public class IntegrityTests
    {
        // --------------------------------------------------------
        // TESTES DE CONFIGURAÇÃO (config.ini)
        // --------------------------------------------------------

        [AutoTeste(true)]
        public bool TestarConfig_Valido()
        {
            // GetTempFileName creates an empty file with a unique name, so the test overwrites it
            // and deletes it in finally whatever the result.
            string tempFile = Path.GetTempFileName();
            try
            {
                // The content has a [Sistema] section with an RPO key and is expected to pass. The
                // next test keeps the section but drops RPO and is expected to fail.
                File.WriteAllText(tempFile, "[Sistema]\nRPO=123\nOutro=0");
                return IntegrityService.ValidarConfigIni(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(false)]
        public bool TestarConfig_Invalido()
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(tempFile, "[Sistema]\nVersao=1.0");
                return IntegrityService.ValidarConfigIni(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(true)]
        public bool TestarConfig_Ausente()
        {
            // A fresh GUID under the temp path names a file that does not exist, and the attribute
            // expects ValidarConfigIni to return true for such a path.
            string fakePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            return IntegrityService.ValidarConfigIni(fakePath);
        }

        // --------------------------------------------------------
        // TESTES DE BANCO DE DADOS (SQLite) ASYNC
        // --------------------------------------------------------

        [AutoTeste(true)]
        public async Task<bool> TestarSQLite_Valido()
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                // These 16 bytes are the standard SQLite header text plus its trailing null
                // character, written as the whole file, so the check should pass on a file that
                // holds only the header.
                byte[] header = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");
                await File.WriteAllBytesAsync(tempFile, header);
                return await IntegrityService.ValidarHeaderSqlite(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(false)]
        public async Task<bool> TestarSQLite_Corrompido()
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                // Sixteen zero bytes have the header's length but not its text, which gives the
                // false case.
                byte[] header = new byte[16]; // Lixo
                await File.WriteAllBytesAsync(tempFile, header);
                return await IntegrityService.ValidarHeaderSqlite(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        // --------------------------------------------------------
        // TESTES DE MANIFESTO (SHA256) E SUCESSO REAL
        // --------------------------------------------------------

        [AutoTeste(true)]
        public async Task<bool> TestarManifesto_Sucesso()
        {
            // The GUID suffix gives each run its own directory, and finally deletes it recursively
            // along with the file inside.
            string tempDir = Path.Combine(Path.GetTempPath(), "Test_Manifest_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            try
            {
                string fileName = "Coletor.exe";
                string fakeAppContent = "galdelia";

                string filePath = Path.Combine(tempDir, fileName);
                await File.WriteAllTextAsync(filePath, fakeAppContent);

                // The manifest has one entry whose Name is relative to tempDir and whose Sha256 is
                // fixed lowercase hex text. The test passes only if the service reports IsSuccess
                // for the content written above.
                var manifest = new ColetorFileManifest
                {
                    Files = new List<ManifestFile>
            {
                new ManifestFile { Name = fileName, Sha256 = "4cbedeb3fac37f9010626d215bea4efff52085f54e28679dcf0c279af4d5069b" }
            }
                };

                var result = await IntegrityService.ValidarArquivosPeloManifestoAsync(tempDir, manifest);
                return result.IsSuccess == true;
            }
            finally
            {
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }

        [AutoTeste(false)]
        public async Task<bool> TestarManifesto_HashIncorreto()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "Test_Manifest_Fail_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            try
            {
                string fileName = "Coletor.exe";
                string filePath = Path.Combine(tempDir, fileName);

                await File.WriteAllTextAsync(filePath, "A"); // Conteúdo ruim propositalmente

                var manifest = new ColetorFileManifest
                {
                    Files = new List<ManifestFile>
            {
                new ManifestFile { Name = fileName, Sha256 = "hash_completamente_errado_123" }
            }
                };

                var result = await IntegrityService.ValidarArquivosPeloManifestoAsync(tempDir, manifest);
                return result.IsSuccess == true;
            }
            finally
            {
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }
    } // FIM DA CLASSE IntegrityTests

} // FIM DO NAMESPACE
