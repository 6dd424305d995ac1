/*
 * Holds the launcher's fixed settings: network base addresses, the folder and file names used on
 * the update server, and the data shapes the launcher reads from JSON or builds locally. GetUrlFor
 * joins a server folder and an optional file onto the update base address. AppPaths derives the
 * whole install layout from one root directory. The remaining classes are plain property bags.
 * Many of their string properties start as empty strings or fixed values, so a JSON payload that
 * omits them leaves them non-null.
 */
using System;
using System.Collections.Generic;

namespace Coletor_Launcher.Models
{
    public static class AppConstants
    {
        // --- Segurança ---
        public const string TokenAcesso = "<ACCESS_TOKEN>";
        public const string CryptoKey = "<CRYPTO_KEY>";
        public const string CryptoSalt = "<CRYPTO_SALT>";

        // --- Rede ---
        public const string UserAgent = "Coletor-GaldeLia-Launcher/1.0";
        public const string AmbienteAtual = "Produção";

        public const string BaseUrlApi = "https://aux.galdelia.example/endpoint_coletor/";
        public const string BaseUrlUpdate = "https://aux.galdelia.example/endpoint_coletor/updates/";
        public const string FolderColetorVersions = "ColetorVersions";
        public const string FolderLauncherVersions = "ColetorLaucherVersions";
        public const string FolderUpdaterVersions = "ColetorLauncherUpdaterVersions";
        public const string FolderConfigs = "Configs";

        public const string FileMasterColetor = "ColetorVersionMaster.json";
        public const string FileDetailColetor = "ColetorVersions.json";
        public const string FileConfigColetorProd = "config_Coletor_prod.json";
        public const string FileConfigColetorStaging = "config_Coletor_staging.json";

        /// <summary>
        /// The URL is built by Uri resolution, not by concatenating strings. The "/" appended to
        /// the folder matters: without it, resolving the file name would replace the folder segment
        /// instead of going inside it. For example, GetUrlFor("Configs",
        /// "config_Coletor_prod.json") resolves "Configs/" against BaseUrlUpdate to get
        /// BaseUrlUpdate + "Configs/", then resolves the file to get BaseUrlUpdate +
        /// "Configs/config_Coletor_prod.json".
        /// </summary>
        public static string GetUrlFor(string folder, string file = "")
        {
            Uri baseUri = new Uri(new Uri(BaseUrlUpdate), folder + "/");
            // A null or empty file name returns the folder URL itself, with its trailing slash.
            if (string.IsNullOrEmpty(file)) return baseUri.ToString();
            return new Uri(baseUri, file).ToString();
        }
    }

    public class AppPaths
    {
        public string RaizInstalacao { get; }
        public string PastaApp { get; }
        public string PastaLauncher { get; }
        public string ArquivoVersaoLocal { get; }
        public string ExecutavelColetor { get; }

        /// <summary>
        /// Only computes strings and never touches the disk. "App" and "Launcher" sit directly
        /// under the root, and both the local version file and the executable live inside "App", so
        /// changing PastaApp moves all three.
        /// </summary>
        public AppPaths(string raiz)
        {
            RaizInstalacao = raiz;
            PastaApp = System.IO.Path.Combine(raiz, "App");
            PastaLauncher = System.IO.Path.Combine(raiz, "Launcher");
            ArquivoVersaoLocal = System.IO.Path.Combine(PastaApp, "local_version.txt");
            ExecutavelColetor = System.IO.Path.Combine(PastaApp, "Coletor_Galdelia.exe");
        }
    }

    /// <summary>
    /// Lists the files expected in an install folder. Each entry pairs a name relative to that
    /// folder with its SHA-256 hex digest, and IntegrityService walks the list.
    /// </summary>
    public class ColetorFileManifest
    {
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
    }

    public class ManifestFile
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Compared without regard to case against a lowercase hex digest of the local file, so
        /// upper- or lowercase hex both match.
        /// </summary>
        public string Sha256 { get; set; } = string.Empty;
    }

    public class IntegrityCheckResult
    {
        public bool IsSuccess { get; set; }
        public string Report { get; set; } = string.Empty;
    }

    public class LauncherConfig
    {
        public string? NomeExecutavelUpdater { get; set; }
        public string? UrlUpdateLauncher { get; set; }
        public string? UrlUpdateUpdater { get; set; }
        public string? UrlUpdateColetor { get; set; }
        public string? UrlApiColetor { get; set; }
        public string? RotaPrincipal { get; set; }
        public string Ambiente { get; set; } = "Production";
        public string? VersaoConfig { get; set; }
        public string? TituloJanela { get; set; }
    }

    public class LauncherManifest
    {
        public string UrlUpdateLauncher { get; set; } = string.Empty;
        public string UrlUpdateUpdater { get; set; } = string.Empty;
        public string UrlConfigColetor { get; set; } = string.Empty;
        public string UrlApiColetor { get; set; } = string.Empty;
        public string UrlUpdateColetor { get; set; } = string.Empty;
        public string RotaPrincipal { get; set; } = string.Empty;
        public string NomeExecutavelUpdater { get; set; } = "LauncherUpdater.exe";
        /// <summary>
        /// Defaults to AmbienteAtual, while LauncherConfig.Ambiente defaults to the literal
        /// "Production".
        /// </summary>
        public string Ambiente { get; set; } = AppConstants.AmbienteAtual;
    }

    public class MasterVersionInfo
    {
        public string? CurrentFolder { get; set; }
    }

    public class VersionInfo
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Checksum { get; set; }
        public string? progress { get; set; }
        public string? ManifestUrl { get; set; }
    }

    public class ColetorRuntimeConfig
    {
        public string BaseUrl { get; set; }
        public Dictionary<string, string> Endpoints { get; set; } = new Dictionary<string, string>();
        public string VersaoConfig { get; set; }
    }
}
