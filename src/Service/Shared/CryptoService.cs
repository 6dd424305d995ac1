/*
 * Decrypts a byte array with AES, using the SHA-256 hash of a constant string as the key and a
 * fixed IV, and returns the plaintext read as text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Coletor_Launcher.Service.Shared
{
    public static class CryptoService
    {
        private const string Chave = "YOUR_SECRET_KEY";

        public static string Decrypt(byte[] encryptedBytes)
        {
            using (Aes aes = Aes.Create())
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    // SHA-256 gives 32 bytes, so this is AES-256 with the default CBC mode and
                    // PKCS7 padding.
                    aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(Chave));
                }
                aes.IV = new byte[16];

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var ms = new MemoryStream(encryptedBytes))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs)) // <--- StreamReader com UTF8 padrão
                {
                    // Wrong key or corrupted input surfaces as a CryptographicException, which is
                    // not caught here.
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
