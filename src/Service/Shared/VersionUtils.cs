using System;

namespace Coletor_Launcher.Service.Shared
{
    public static class VersionUtils
    {
        /// <summary>
        /// Verifica se a versão remota é estritamente diferente da local (Upgrade ou Downgrade).
        /// </summary>
        public static bool AreVersionsDifferent(string versionA, string versionB)
        {
            if (string.IsNullOrWhiteSpace(versionA)) versionA = "0.0.0";
            if (string.IsNullOrWhiteSpace(versionB)) versionB = "0.0.0";

            return !string.Equals(versionA.Trim(), versionB.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Verifica se a versão remota é uma regressão (mais antiga) que a local.
        /// </summary>
        public static bool IsDowngrade(string localVersion, string remoteVersion)
        {
            if (string.IsNullOrWhiteSpace(localVersion)) return false;
            if (string.IsNullOrWhiteSpace(remoteVersion)) return true;

            if (Version.TryParse(remoteVersion.Trim(), out Version? remota) && Version.TryParse(localVersion.Trim(), out Version? local))
            {
                return remota < local;
            }

            return string.Compare(remoteVersion.Trim(), localVersion.Trim(), StringComparison.OrdinalIgnoreCase) < 0;
        }
    }
}
