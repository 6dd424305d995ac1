/*
 * Copies the collector's database and config.ini into a Backups subfolder, stamping each copy with
 * the same second-resolution timestamp, and then prunes each kind so only the newest few remain.
 * Restoration picks the newest backup of the damaged file's kind and copies it over that file.
 * Errors in backup and in cleanup are logged and swallowed, so ExecuteBackup never throws to its
 * caller. TentarRestauracaoAutomatica reports its outcome as a bool.
 */
using System;
using System.IO;
using System.Linq;
using Coletor_Launcher.Service.Shared;

namespace Coletor_Launcher.Service.Coletor
{
    public static class BackupService
    {
        // Retenção: quantidade de backups mais recentes mantidos
        private const int MaxDbBackupsToKeep = 7; 
        /// <summary>
        /// Both counts are applied separately by CleanupOldBackups. For example, with 9 database
        /// backups on disk the newest 7 stay and the 2 oldest are deleted, while config copies stop
        /// at 2.
        /// </summary>
        private const int MaxConfigBackupsToKeep = 2; // Config muda pouco, mantemos menos

        public static void ExecuteBackup(string coletorDirectory)
        {
            string dbPath = Path.Combine(coletorDirectory, "Coletor_database.db");
            string configPath = Path.Combine(coletorDirectory, "config.ini");
            string backupFolderPath = Path.Combine(coletorDirectory, "Backups");

            try
            {
                // Cria pasta se não existir
                Directory.CreateDirectory(backupFolderPath);
                
                // Both copies in one run share this suffix, so they can be matched up. Two runs in
                // the same second produce identical names, and the overwrite flag then replaces
                // the earlier copies instead of throwing.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

                // 1. Backup do Banco de Dados
                if (File.Exists(dbPath))
                {
                    string backupFileName = $"Coletor_database_backup_{timestamp}.db";
                    string destDb = Path.Combine(backupFolderPath, backupFileName);
                    File.Copy(dbPath, destDb, true);
                }

                // 2. Backup do config.ini
                if (File.Exists(configPath))
                {
                    string backupConfigFileName = $"config_backup_{timestamp}.ini";
                    string destConfig = Path.Combine(backupFolderPath, backupConfigFileName);
                    File.Copy(configPath, destConfig, true);
                }

                // Cleanup sits inside the same try, so if either copy throws, pruning is skipped
                // for that run.
                CleanupOldBackups(backupFolderPath);
            }
            catch (Exception ex) 
            {
                // Falha em backup não deve impedir o programa, apenas logar
                LauncherLogger.Log("AVISO: Falha ao criar backup: " + ex.Message);
            }
        }

        /// <summary>
        /// The backup kind is chosen only by a case-sensitive ".db" suffix on the target path, so
        /// any other path is restored from the newest config backup. Returns false when the Backups
        /// folder or a matching backup is missing, or when the copy fails.
        /// </summary>
        public static bool TentarRestauracaoAutomatica(string pastaApp, string arquivoCorrompido)
        {
            // No Launcher, a restauração é mais segura apenas copiando o arquivo correto do backup
            string backupFolderPath = Path.Combine(pastaApp, "Backups");
            if (!Directory.Exists(backupFolderPath)) return false;

            string filtro = arquivoCorrompido.EndsWith(".db") ? "Coletor_database_backup_*.db" : "config_backup_*.ini";
            
            // Pega o mais recente
            var lastBackup = new DirectoryInfo(backupFolderPath).GetFiles(filtro)
                                .OrderByDescending(f => f.LastWriteTime)
                                .FirstOrDefault();

            if (lastBackup != null)
            {
                try 
                {
                    // The backup overwrites the target in place. If the target is held open, Copy
                    // throws, and that is logged and turned into false.
                    File.Copy(lastBackup.FullName, arquivoCorrompido, true);
                    LauncherLogger.Log("Backup restaurado: " + lastBackup.Name);
                    return true;
                }
                catch (Exception ex)
                {
                    LauncherLogger.Log("Erro ao restaurar backup: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        private static void CleanupOldBackups(string backupFolderPath)
        {
            try
            {
                // Limpeza do DB
                var dbFiles = new DirectoryInfo(backupFolderPath).GetFiles("Coletor_database_backup_*.db")
                                .OrderByDescending(f => f.LastWriteTime).ToList();
                
                // Files are sorted newest first, so Skip passes over the newest entries and
                // deletes the rest. For example, 9 files leave the 8th and 9th, the two oldest,
                // for deletion.
                if (dbFiles.Count > MaxDbBackupsToKeep)
                    foreach (var f in dbFiles.Skip(MaxDbBackupsToKeep)) f.Delete();

                // Limpeza do Config
                var iniFiles = new DirectoryInfo(backupFolderPath).GetFiles("config_backup_*.ini")
                                .OrderByDescending(f => f.LastWriteTime).ToList();
                // Both loops share one try, so a deletion that throws stops all remaining
                // deletions, including the config pass.
                if (iniFiles.Count > MaxConfigBackupsToKeep)
                    foreach (var f in iniFiles.Skip(MaxConfigBackupsToKeep)) f.Delete();
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("AVISO: Falha ao limpar backups antigos: " + ex.Message);
            }
        }
    }
}
