/*
 * Builds the list of cleanup categories for the running machine, each pairing a French title and
 * description with flags and the targets to measure and clean. Paths are resolved from the Windows
 * folder, the session user's folders and the common application data folder at call time, so every
 * call creates fresh target objects. CleanupService calls this through its catalog factory on each
 * scan and keeps the order given here in its results.
 */
using ValteFen.Core.Apps;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Cleanup;

public static class CleanupCatalog
{
    /// <summary>
    /// Passed as minAge to the temp and log targets; the descriptions promise the matching
    /// thresholds, 24 h and 7 days, so changing one of these means changing that text too.
    /// </summary>
    private static readonly TimeSpan OneDay = TimeSpan.FromDays(1);
    private static readonly TimeSpan OneWeek = TimeSpan.FromDays(7);

    public static IReadOnlyList<CleanupCategory> ForCurrentMachine()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // User folders come from SessionUser.Current, while the Windows and common data folders
        // come from Environment; each is read once and shared by all the targets below.
        var user = SessionUser.Current;
        var localAppData = user.LocalAppData;
        var roamingAppData = user.RoamingAppData;
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Root of the Windows folder's volume, e.g. C:\Windows gives C:\, so the GPU installer
        // folders and Windows.old resolve to C:\NVIDIA, C:\AMD and C:\Windows.old; C:\ is used
        // when GetPathRoot returns null.
        var drive = Path.GetPathRoot(windows) ?? "C:\\";

        // Fixed system categories, in the order kept in scan results: each entry gives id, title,
        // description, DefaultSelected, RequiresAdmin, blocking process names (empty here) and
        // targets. RequiresAdmin is set where a target lies under the Windows or common data
        // folders, and CleanupService then reports the category as NeedsAdmin when not elevated.
        var categories = new List<CleanupCategory>
        {
            new("temp.user", "Fichiers temporaires de l'utilisateur",
                "Fichiers laissés par les installations et les applications (plus de 24 h).",
                DefaultSelected: true, RequiresAdmin: false, [],
                [new FolderContentsTarget(user.Temp, minAge: OneDay)]),

            new("temp.windows", "Fichiers temporaires de Windows",
                "Dossier temporaire du système (plus de 24 h).",
                DefaultSelected: true, RequiresAdmin: true, [],
                [new FolderContentsTarget(Path.Combine(windows, "Temp"), minAge: OneDay)]),

            new("recycle-bin", "Corbeille", "Éléments déjà supprimés : ils ne pourront plus être récupérés.",
                DefaultSelected: true, RequiresAdmin: false, [],
                [new RecycleBinTarget()]),

            new("thumbnails", "Miniatures des images",
                "Aperçus des images et vidéos dans l'Explorateur : Windows les recrée automatiquement.",
                DefaultSelected: true, RequiresAdmin: false, [],
                [new FolderContentsTarget(Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db", null, false)]),

            new("error-reports", "Rapports d'erreurs et fichiers de plantage",
                "Rapports envoyés à Microsoft et copies mémoire après un plantage.",
                DefaultSelected: true, RequiresAdmin: true, [],
                [
                    new FolderContentsTarget(Path.Combine(commonAppData, "Microsoft", "Windows", "WER", "ReportArchive")),
                    new FolderContentsTarget(Path.Combine(commonAppData, "Microsoft", "Windows", "WER", "ReportQueue")),
                    new FolderContentsTarget(Path.Combine(localAppData, "Microsoft", "Windows", "WER")),
                    new FolderContentsTarget(Path.Combine(localAppData, "CrashDumps")),
                    new FolderContentsTarget(Path.Combine(windows, "Minidump")),
                    new FolderContentsTarget(Path.Combine(windows, "LiveKernelReports"), pattern: "*.dmp"),
                    new SingleFileTarget(Path.Combine(windows, "MEMORY.DMP")),
                ]),

            new("logs", "Journaux de Windows",
                "Anciens journaux d'installation et de maintenance (plus de 7 jours).",
                DefaultSelected: true, RequiresAdmin: true, [],
                [
                    new FolderContentsTarget(Path.Combine(windows, "Logs", "CBS"), minAge: OneWeek),
                    new FolderContentsTarget(Path.Combine(windows, "Logs", "DISM"), minAge: OneWeek),
                ]),

            new("windows-update", "Téléchargements de Windows Update",
                "Fichiers de mises à jour déjà installées. Windows les retélécharge si besoin.",
                DefaultSelected: true, RequiresAdmin: true, [],
                [new ServiceStoppedTarget(["wuauserv", "bits"],
                    new FolderContentsTarget(Path.Combine(windows, "SoftwareDistribution", "Download")))]),

            new("delivery-optimization", "Cache d'optimisation de la distribution",
                "Mises à jour conservées pour les partager avec d'autres PC.",
                DefaultSelected: true, RequiresAdmin: true, [],
                [new ServiceStoppedTarget(["DoSvc"],
                    new FolderContentsTarget(Path.Combine(windows, "ServiceProfiles", "NetworkService",
                        "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")))]),
        };

        // Browser categories sit between the system categories and the application caches, and the
        // local app data folder is the only input they get.
        categories.AddRange(BrowserCleanup.Categories(localAppData));

        // Its BlockingProcesses make CleanupService mark the whole category BlockedByProcess while
        // any Discord, Spotify or Teams process runs, so none of its targets is cleaned then, and
        // the first running name in this list is the one shown to the user. Discord and Teams
        // share the same three cache subfolders, Spotify has a single Data folder.
        categories.Add(new("apps-cache", "Cache des applications", "Discord, Spotify, Teams (version classique).",
            DefaultSelected: true, RequiresAdmin: false, BlockingProcesses: ["Discord", "Spotify", "Teams"],
            [.. ChromiumCacheDirs(Path.Combine(roamingAppData, "discord")),
             new FolderContentsTarget(Path.Combine(localAppData, "Spotify", "Data")),
             .. ChromiumCacheDirs(Path.Combine(roamingAppData, "Microsoft", "Teams"))]));

        // Installer extraction folders at the drive root computed above, plus one under the common
        // data folder.
        categories.Add(new("gpu-installers", "Restes d'installation des pilotes graphiques",
            "Fichiers extraits lors de l'installation des pilotes NVIDIA et AMD.",
            DefaultSelected: true, RequiresAdmin: true, [],
            [new FolderContentsTarget(Path.Combine(drive, "NVIDIA")),
             new FolderContentsTarget(Path.Combine(drive, "AMD")),
             new FolderContentsTarget(Path.Combine(commonAppData, "NVIDIA Corporation", "Downloader"))]));

        // Not recommended: games rebuild these caches on first launch, as Warning tells the
        // user.
        categories.Add(new("shader-cache", "Cache des shaders (jeux)",
            "Se reconstruit automatiquement.",
            DefaultSelected: false, RequiresAdmin: false, [],
            [new FolderContentsTarget(Path.Combine(localAppData, "D3DSCache")),
             new FolderContentsTarget(Path.Combine(localAppData, "NVIDIA", "DXCache")),
             new FolderContentsTarget(Path.Combine(localAppData, "NVIDIA", "GLCache")),
             new FolderContentsTarget(Path.Combine(localAppData, "AMD", "DxCache"))],
            Warning: "Les premiers lancements de jeux peuvent saccader le temps de reconstruire le cache."));

        // DefaultSelected is false for this and the two entries after it, as for shader-cache, so
        // they run only when the user opts in, and each carries a Warning about what is lost.
        categories.Add(new("component-store", "Nettoyage des composants de Windows",
            "Supprime les anciennes versions des composants remplacés par les mises à jour (outil officiel DISM).",
            DefaultSelected: false, RequiresAdmin: true, [],
            [new ComponentStoreTarget()],
            Warning: "Opération longue (5 à 15 minutes). Les mises à jour déjà installées ne pourront plus être désinstallées."));

        // Windows.old is looked for only at the root of the Windows volume.
        categories.Add(new("windows-old", "Ancienne installation de Windows (Windows.old)",
            "Copie de la version précédente de Windows, gardée après une mise à jour majeure pour pouvoir revenir en arrière. "
            + "Windows la supprime de lui-même au bout de 10 jours, mais elle reste parfois. Supprimée par le nettoyage de disque de Windows.",
            DefaultSelected: false, RequiresAdmin: true, [],
            [new PreviousWindowsTarget(Path.Combine(drive, "Windows.old"))],
            Warning: "Il ne sera plus possible de revenir à la version précédente de Windows "
                + "(Paramètres > Système > Récupération). À faire seulement si Windows fonctionne bien depuis la mise à jour."));

        // The driver target gets a new WindowsDriverStore and PowerShell runner on every catalog
        // call, like every other target here.
        categories.Add(new("old-drivers", "Anciens pilotes en double (avancé)",
            "Anciennes versions d'un même pilote gardées par Windows après chaque mise à jour (surtout la carte graphique). "
            + "La version la plus récente et celles utilisées par un appareil sont toujours gardées.",
            DefaultSelected: false, RequiresAdmin: true, [],
            [new DuplicateDriversTarget(new WindowsDriverStore(new WindowsPowerShellRunner()))],
            Warning: "Il ne sera plus possible de revenir à une ancienne version de ces pilotes depuis le Gestionnaire de périphériques."));

        // Each call hands back a new list, so callers never share category or target instances
        // between calls.
        return categories;
    }

    /// <summary>
    /// Three cache folders under one profile folder, e.g. profile Roaming\discord gives
    /// Roaming\discord\Cache\Cache_Data, Roaming\discord\Code Cache and Roaming\discord\GPUCache;
    /// the result is spread into the apps-cache targets.
    /// </summary>
    private static IEnumerable<ICleanupTarget> ChromiumCacheDirs(string profile) =>
    [
        new FolderContentsTarget(Path.Combine(profile, "Cache", "Cache_Data")),
        new FolderContentsTarget(Path.Combine(profile, "Code Cache")),
        new FolderContentsTarget(Path.Combine(profile, "GPUCache")),
    ];
}
