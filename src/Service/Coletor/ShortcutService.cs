/*
 * Handles per-user Windows integration. It creates .lnk shortcuts on the desktop and in the Start
 * Menu programs folder through a PowerShell script using the WScript.Shell COM object. It writes
 * an uninstall entry under HKCU and adds or removes a Run value for automatic start. Failures are
 * logged through LauncherLogger rather than thrown. The shortcut and uninstall methods both build
 * link paths as the given name plus ".lnk", so the uninstall command removes the shortcuts only
 * when both methods receive the same name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Coletor_Launcher.Service.Shared;
using Microsoft.Win32; // Necessário para mexer no Registro

namespace Coletor_Launcher.Service.Coletor
{
    public static class ShortcutService
    {
        // Criação de atalhos na Área de Trabalho e Menu Iniciar
        public static void CreateShortcutIfNeeded(string shortcutName, string targetPath, string workingDirectory)
        {
            // Existing shortcut files are left untouched, even if they point elsewhere. An
            // exception on the desktop step skips the Start Menu step, because both share this one
            // try block.
            try
            {
                // 1. Desktop
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLink = Path.Combine(desktopPath, shortcutName + ".lnk");

                if (!File.Exists(desktopLink))
                {
                    // Blocks until the PowerShell process exits, so the shortcut exists, or has
                    // failed, before the next step runs.
                    CriarAtalhoViaPowershell(desktopLink, targetPath, workingDirectory, "Inicia o Coletor GaldeLia");
                    LauncherLogger.Log("[Shortcut] Atalho criado na Área de Trabalho.");
                }

                // 2. Menu Iniciar (Appdata/Microsoft/Windows/Start Menu/Programs)
                string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string startMenuLink = Path.Combine(startMenuPath, shortcutName + ".lnk");

                if (!File.Exists(startMenuLink))
                {
                    CriarAtalhoViaPowershell(startMenuLink, targetPath, workingDirectory, "Inicia o Coletor GaldeLia");
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("AVISO: Falha ao criar atalhos: " + ex.Message);
            }
        }

        public static void RegistrarDesinstaladorNoWindows(string nomeApp, string caminhoRaizApp, string caminhoExeLauncher, string versao)
        {
            try
            {
                // Only spaces are removed for the registry key name; for example "My App" becomes
                // key "MyApp", while DisplayName keeps "My App". CreateSubKey opens an existing
                // key, so running again overwrites the values, such as the version.
                string safeName = nomeApp.Replace(" ", "");
                string keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{safeName}";

                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", nomeApp);
                        key.SetValue("DisplayVersion", versao);
                        key.SetValue("Publisher", "Galdelia Soluções em Sistemas");
                        key.SetValue("DisplayIcon", caminhoExeLauncher);

                        // CÁLCULO DOS LINKS DO DESKTOP E MENU INICIAR (COMPATÍVEIS COM COMANDOS CMD)
                        string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), nomeApp + ".lnk");
                        // Uses nomeApp unchanged, with spaces kept, matching the paths
                        // CreateShortcutIfNeeded produces for the same name.
                        string startMenuLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), nomeApp + ".lnk");

                        // COMANDO DE DESINSTALAÇÃO ESTENDIDO:
                        // 1. Apaga a pasta do programa (rmdir)
                        // 2. Apaga a chave do registro (reg delete)
                        // 3. Apaga o atalho da Área de Trabalho (del)
                        // 4. Apaga o atalho do Menu Iniciar / Programas do Usuário (del)
                        string cmdArgs = $"/c timeout /t 2 /nobreak > NUL & rmdir /s /q \"{caminhoRaizApp}\" & reg delete \"HKCU\\{keyPath}\" /f & del /q /f \"{desktopLink}\" & del /q /f \"{startMenuLink}\"";

                        // LIGAÇÃO COM A TELA DO WINDOWS (NATIVA VIA POWERSHELL):
                        string uninstallCmd = $"powershell.exe -NoProfile -WindowStyle Hidden -Command \"Start-Process cmd.exe -ArgumentList '{cmdArgs.Replace("'", "''").Replace("\"", "\\\"")}' -Verb RunAs -WindowStyle Hidden\"";

                        // The stored command starts a hidden PowerShell, which launches cmd
                        // elevated through RunAs. Single quotes are doubled for the PowerShell
                        // literal, and double quotes are backslash-escaped for the outer -Command
                        // string. cmd waits 2 seconds, then removes the root folder, this registry
                        // key and both shortcuts. The "&" separators run each step even if an
                        // earlier one fails.
                        key.SetValue("UninstallString", uninstallCmd);
                        // DWORD 1 for NoModify and NoRepair hides the modify and repair options
                        // for this entry in the Windows app list.
                        key.SetValue("NoModify", 1);
                        key.SetValue("NoRepair", 1);

                        LauncherLogger.Log($"[Registry] Desinstalador registrado (v{versao}) pela Galdelia Soluções em Sistemas.");
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Registry] Erro ao registrar desinstalador: {ex.Message}");
            }
        }

        // Método auxiliar para AutoStart
        public static void ConfigurarInicializacaoAutomatica(string nomeApp, string caminhoExecutavel, bool ativar)
        {
            // Works under the per-user Run key. If that key cannot be opened, nothing happens and
            // nothing is logged. Enabling again with the same name overwrites the previous path.
            try
            {
                string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, true))
                {
                    if (key != null)
                    {
                        if (ativar)
                        {
                            // The path is quoted so Windows reads a path containing spaces as one
                            // executable path.
                            string val = $"\"{caminhoExecutavel}\"";
                            key.SetValue(nomeApp, val);
                            LauncherLogger.Log("[Startup] Inicialização automática ATIVADA.");
                        }
                        else
                        {
                            // Checked first because DeleteValue throws when the value is missing;
                            // disabling an entry that was never set stays silent.
                            if (key.GetValue(nomeApp) != null)
                            {
                                key.DeleteValue(nomeApp);
                                LauncherLogger.Log("[Startup] Inicialização automática REMOVIDA.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Startup] Erro ao configurar registro: {ex.Message}");
            }
        }

        /// <summary>
        /// Fire-and-forget: the caller returns at once and cannot observe the result. The shortcut
        /// targets the running executable, and its folder becomes the working directory.
        /// </summary>
        public static void GarantirAtalhoEmBackground(string nomeApp)
        {
            Task.Run(() =>
            {
                try
                {
                    // The "!" only silences the nullable warning; a null path would raise inside
                    // the try and be swallowed.
                    string exePath = Environment.ProcessPath!;
                    CreateShortcutIfNeeded(nomeApp, exePath, Path.GetDirectoryName(exePath)!);
                }
                catch { }
            });
        }

        private static void CriarAtalhoViaPowershell(string shortcutPath, string targetPath, string workDir, string desc)
        {
            // Doubles single quotes so each value stays inside its '...' PowerShell literal. For
            // example, C:\it's becomes 'C:\it''s'. A null value becomes an empty string.
            static string Esc(string s) => (s ?? string.Empty).Replace("'", "''");

            // Comando Powershell limpo para criar atalho
            string cmd = $@"
                $ws = New-Object -ComObject WScript.Shell;
                $s = $ws.CreateShortcut('{Esc(shortcutPath)}');
                $s.TargetPath = '{Esc(targetPath)}';
                $s.WorkingDirectory = '{Esc(workDir)}';
                $s.IconLocation = '{Esc(targetPath)},0';
                $s.Description = '{Esc(desc)}';
                $s.Save();
            ";

            // No profile and a bypassed execution policy, so user settings cannot change or block
            // the script. The window stays hidden.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{cmd}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // If Process.Start returns null, there is nothing to wait for and the method returns
            // immediately.
            Process.Start(psi)?.WaitForExit();
        }
    }
}
