using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Coletor_Launcher.Service.Shared
{
    public static class SystemUtils
    {
        private const string RegistryKeyPath = @"SOFTWARE\GaldeLia\Coletor";
        private const string NomeProcessoColetor = "Coletor_Galdelia";

        /// <summary>
        /// Lê o caminho de instalação configurado no registro do usuário.
        /// </summary>
        public static string LerCaminhoInstalacao()
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    return key?.GetValue("InstallPath")?.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Grava o caminho de instalação (pasta raiz do Coletor) no registro seguindo boas práticas.
        /// </summary>
        public static void SalvarCaminhoInstalacao(string caminho)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    key?.SetValue("InstallPath", caminho);
                }
            }
            catch
            {
                // Ignora falhas de escrita de crie de registro (ex: restricao GPO)
            }
        }

        /// <summary>
        /// Finaliza o Coletor_Galdelia.exe caso esteja aberto, garantindo a liberação dos arquivos.
        /// </summary>
        public static bool GarantirColetorFechado()
        {
            try
            {
                Process[] processos = Process.GetProcessesByName(NomeProcessoColetor);
                if (processos.Length == 0) return true;

                foreach (Process proc in processos)
                {
                    proc.Kill();
                    proc.WaitForExit(1000); // Aguarda até 1 seg para liberar os arquivos no SO.
                }

                return Process.GetProcessesByName(NomeProcessoColetor).Length == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remove residuais antigos do updater para manter a instalação limpa.
        /// </summary>
        public static void LimparUpdaterResidual()
        {
            Task.Run(() =>
            {
                try
                {
                    string pastaLauncher = Path.GetDirectoryName(Environment.ProcessPath);
                    string updaterResidual = Path.Combine(pastaLauncher!, "LauncherUpdater.tmp");
                    if (File.Exists(updaterResidual))
                    {
                        File.Delete(updaterResidual);
                    }
                }
                catch { }
            });
        }
    }
}
