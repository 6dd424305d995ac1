/*
 * Appends timestamped lines to laucher_log.txt beside the executable, reads the whole file back
 * and deletes it. Logging swallows every error, reading returns any error as message text, and
 * clearing shows a WPF warning box on failure.
 */
using System;
using System.IO;
using System.Windows;

namespace Coletor_Launcher.Service.Shared
{
    public static class LauncherLogger
    {
        private static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "laucher_log.txt");

        public static void Log(string message)
        {
            try
            {
                // The timestamp is local time, day/month/year with a 24-hour clock, followed by "
                // - " and the message.
                string line = $"[{DateTime.Now:dd/MM/yyyy HH:mm:ss}] - {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, line);
            }
            catch (Exception)
            {
                // Se o log falhar, infelizmente ignoramos.
            }
        }

        public static string ReadLogContent()
        {
            try
            {
                // A missing file yields placeholder text rather than an empty string.
                return File.Exists(LogFilePath) ? File.ReadAllText(LogFilePath) : "Log não encontrado.";
            }
            catch (Exception ex)
            {
                return "Erro ao ler log: " + ex.Message;
            }
        }

        public static void ClearLog()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    File.Delete(LogFilePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao limpar log: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
