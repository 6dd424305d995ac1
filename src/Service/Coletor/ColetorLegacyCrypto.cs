using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Coletor_Launcher.Service.Coletor
{
    public static class ColetorLegacyCrypto
    {
        // Chaves em Hardcode (Usadas apenas para auto-login silencioso legado)
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("PLACEHOLDER_AES_KEY_32_BYTES_XXX");
        private static readonly byte[] IV  = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");

        // Usado para armazenar os dados (caso queira deixar gravado)
        public static byte[] EncryptForColetor(string plainTextJson)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(plainTextJson);
                    }
                    return ms.ToArray();
                }
            }
        }

        // Usado para TENTAR ler a senha salva e fazer o auto-login silencioso
        public static string? DecryptForLauncher(byte[] cipherText)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.IV = IV;
                    var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (var ms = new MemoryStream(cipherText))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch { return null; } // Se as chaves mudarem ou o arquivo corromper, retorna null e pede senha
        }
    }
}
