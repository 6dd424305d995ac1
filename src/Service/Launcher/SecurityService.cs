/*
 * Reads an encrypted config file and returns its text. The AES key and IV are derived from a fixed
 * passphrase and salt with PBKDF2 (SHA-256, 1000 iterations). Returns null when the file is
 * missing or decryption fails; in the failure case the error and stack trace are first shown in a
 * message box.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Coletor_Launcher.Service.Launcher
{
    public static class SecurityService
    {
        // ✅ LEITURA: Descriptografa o config.ini (com Try/Catch para ver o erro na tela)
        public static string? DecryptConfig(string filePath)
        {
            if (!File.Exists(filePath)) return null;

            try
            {
                byte[] encryptedBytes = File.ReadAllBytes(filePath);
                
                using (var deriver = new Rfc2898DeriveBytes(KeyString, Salt, 1000, HashAlgorithmName.SHA256))
                {
                    using (Aes aesAlg = Aes.Create())
                    {
                        // Key and IV come, in this order, from one derivation stream: the first 32
                        // bytes become the key and the next 16 the IV. Swapping these two calls
                        // changes both values, and existing files would no longer decrypt.
                        aesAlg.Key = deriver.GetBytes(32);
                        aesAlg.IV = deriver.GetBytes(16);
                        using (var ms = new MemoryStream(encryptedBytes))
                        {
                            using (var cs = new CryptoStream(ms, aesAlg.CreateDecryptor(), CryptoStreamMode.Read))
                            using (var sr = new StreamReader(cs))
                            {
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 🚨 DEBUG: Mostra o erro exato na cara
                System.Windows.MessageBox.Show($"[ERRO CRIPTOGRAFIA]\n\n{ex.Message}\n\nDetalhes:\n{ex.StackTrace}", "Debug Criptografia");
                return null;
            }
        }

        private static readonly string KeyString = "<CONFIG-KEY-PLACEHOLDER>";
        private static readonly byte[] Salt = System.Text.Encoding.UTF8.GetBytes("<CONFIG-SALT-PLACEHOLDER>");
    }
}
