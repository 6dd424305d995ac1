/*
 * Covers standalone helpers. Through reflection it runs every [AutoTeste] case on IntegrityTests
 * and ColetorUpdateService. It also checks the token hash, the log line format, the version
 * comparison rules and CryptoService decryption with its private key.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Coletor_Launcher.Service.Coletor;
using Coletor_Launcher.Service.Shared;
using Xunit;

namespace Coletor_Launcher.Tests
{
    public class UtilitariosTests
    {
        // Job 1: os casos [AutoTeste] que a bateria --test-mode executa.
        [Fact]
        public async Task BateriaDeAutoTestes_CadaCasoDaOEsperado()
        {
            int casos = 0;
            // GetMethods sees only public methods; each AutoTeste attribute is one case, and
            // instance methods get a new object from the parameterless constructor.
            foreach (var tipo in new[] { typeof(IntegrityTests), typeof(ColetorUpdateService) })
            foreach (var metodo in tipo.GetMethods())
            foreach (AutoTesteAttribute caso in metodo.GetCustomAttributes(typeof(AutoTesteAttribute), false))
            {
                object? resultado = metodo.Invoke(metodo.IsStatic ? null : Activator.CreateInstance(tipo), caso.Parametros);
                if (resultado is Task tarefa)
                {
                    await tarefa;
                    // The task's result type is not known here, so Result is read through
                    // reflection.
                    resultado = tarefa.GetType().GetProperty("Result")!.GetValue(tarefa);
                }
                Assert.Equal(caso.ResultadoEsperado, resultado);
                casos++;
            }
            // A fixed count of 9 fails if a case is added or lost, not only if one gives a wrong
            // result.
            Assert.Equal(9, casos);
        }

        // Job 14: o token "timestamp;hash" leva o SHA-256 do texto em UTF-8, em hexadecimal minúsculo.
        [Fact]
        public void TokenDoColetor_HashSha256DoTextoUtf8()
        {
            // printf '1766000000chave-ç' | sha256sum
            Assert.Equal("e4ff246a63503d7539ced39a0e419eb843febce9efc0795b65b36eab9aee1536",
                ColetorUpdateService.CalcularHashString("1766000000chave-ç"));
        }

        // Job 18
        [Fact]
        public void Log_GravaLinhaDatadaQueReadLogContentDevolve()
        {
            string marca = Guid.NewGuid().ToString();
            LauncherLogger.Log(marca);
            // Expects a bracketed date and time, then " - " and the message; the Guid keeps the
            // line distinct from anything already in the log.
            Assert.Matches(@"\[\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\] - " + marca, LauncherLogger.ReadLogContent());
        }

        // Job 19
        [Fact]
        public void AreVersionsDifferent_IgnoraEspacosECaixaEVazioValeZero()
        {
            // Spaces and letter case are ignored, and an empty version counts as "0.0.0".
            Assert.False(VersionUtils.AreVersionsDifferent(" 1.2.0-Beta", "1.2.0-beta "));
            Assert.False(VersionUtils.AreVersionsDifferent("", "0.0.0"));
            Assert.True(VersionUtils.AreVersionsDifferent("1.2.0", "1.2.1"));
        }

        [Fact]
        public void IsDowngrade_ComparaNumeros_SenaoTexto()
        {
            // Numeric parts compare as numbers, so 1.10 to 1.9 is a downgrade; non-numeric text
            // compares as text, beta to alpha. An empty current is not a downgrade, but a blank
            // target from 1.0.0 is.
            Assert.True(VersionUtils.IsDowngrade("1.10.0", "1.9.0"));
            Assert.False(VersionUtils.IsDowngrade("1.9.0", "1.10.0"));
            Assert.True(VersionUtils.IsDowngrade("beta", "alpha"));
            Assert.False(VersionUtils.IsDowngrade("alpha", "beta"));
            Assert.False(VersionUtils.IsDowngrade("", "1.0.0"));
            Assert.True(VersionUtils.IsDowngrade("1.0.0", " "));
        }

        [Fact]
        public void CryptoServiceDecrypt_LeOQueFoiCifradoComSuaChave()
        {
            // Reads the private constant key. The AES key is the SHA-256 of its UTF-8 bytes, with
            // CBC, a 16-byte zero IV and default PKCS7 padding, so Decrypt must derive its key the
            // same way.
            string chave = (string)typeof(CryptoService).GetField("Chave", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(chave));
            byte[] cifrado = aes.EncryptCbc(Encoding.UTF8.GetBytes("[Config]\nRPO=ç1"), new byte[16]);

            Assert.Equal("[Config]\nRPO=ç1", CryptoService.Decrypt(cifrado));
        }
    }
}
