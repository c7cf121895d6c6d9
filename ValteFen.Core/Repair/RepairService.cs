/*
 * Runs the repair tool chosen from a fixed catalogue and turns what happened into a RepairResult
 * holding an outcome, a user message and a restart flag, which is the third constructor argument.
 * RunAsync dispatches a RepairToolId to one private routine. Each routine drives Windows
 * command-line tools through ICommandRunner, reading their exit codes and output. It reaches
 * services, the registry, folders and process launches through IRepairSystem. Long commands report
 * progress by parsing percentages from each output line. The class holds no mutable state of its
 * own beyond the two injected dependencies.
 */
using System.IO;
using System.Text.Json;
using System.Xml;
using ValteFen.Core.Actions;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Repair;

/// <summary>
/// RepairService — l'ensemble des réparations du cockpit. Chaque méthode traduit la procédure que le support
/// dicte sur PC : même outil, même ordre, mêmes fichiers. Les opérations longues (SFC/DISM) envoient leur progression,
/// et chaque réparation rend un verdict [Fait]/[Attention]/[Échec].
/// </summary>
public sealed class RepairService
{
    /// <summary>
    /// Runs an executable with arguments, an optional per-line output callback and a cancellation
    /// token, and returns its ExitCode and captured Output.
    /// </summary>
    private readonly ICommandRunner _commands;
    /// <summary>
    /// Abstraction used for every non-command action: service start types and start/stop, registry
    /// reads and deletes, directory moves, file deletion, process launches and the Windows
    /// directory.
    /// </summary>
    private readonly IRepairSystem _system;

    /// <summary>
    /// Exit code that RunAsync results are compared against to detect missing administrator rights;
    /// every match is turned into the same AdminRequired result.
    /// </summary>
    private const int ElevationRequired = 740;
    /// <summary>
    /// unchecked is required because the hex literal exceeds int.MaxValue; the cast reinterprets it
    /// as the negative int that a process exit code carries, so it can be compared directly with
    /// ExitCode.
    /// </summary>
    private static readonly int DismSourceMissing = unchecked((int)0x800F081F); // fichiers source introuvables : DISM n'a pas pu les télécharger

    /// <summary>Catalogue des réparations dans l'ordre d'affichage.</summary>
    public static IReadOnlyList<RepairTool> Tools { get; } =
    [
        new(RepairToolId.SystemFiles, "Réparer les fichiers de Windows",
            "Vérifie l'image de Windows (DISM, avec des fichiers de remplacement téléchargés depuis Windows Update), puis contrôle et répare les fichiers système (SFC). En cas de plantages, d'écrans bleus ou de fonctions de Windows qui ne s'ouvrent plus.",
            "15 à 30 min", RequiresAdmin: true),
        new(RepairToolId.WindowsUpdate, "Réparer Windows Update",
            "Réactive les services de mise à jour, retire les blocages posés par d'autres logiciels et repart d'un cache de téléchargement propre. Quand les mises à jour échouent ou restent bloquées.",
            "2 à 5 min", RequiresAdmin: true, CreatesRestorePoint: true,
            Caution: "L'historique affiché dans Windows Update repart de zéro ; les mises à jour déjà installées restent en place."),
        new(RepairToolId.DiskScan, "Vérifier le disque système",
            "Contrôle le système de fichiers du disque de Windows sans redémarrer ; les petites erreurs sont corrigées pendant que Windows tourne.",
            "1 à 10 min", RequiresAdmin: true),
        new(RepairToolId.DiskRepairAtBoot, "Réparer le disque au prochain redémarrage",
            "Programme une réparation complète du disque de Windows au redémarrage, quand la vérification a trouvé des erreurs qu'elle ne peut pas corriger pendant que Windows tourne.",
            "Quelques minutes à plus d'une heure, au redémarrage", RequiresAdmin: true,
            Caution: "Ne pas éteindre le PC pendant la réparation. Si le disque est en mauvaise santé, sauvegardez d'abord vos fichiers."),
        new(RepairToolId.DiskOptimize, "Optimiser les disques",
            "Réactive le TRIM des SSD et l'entretien automatique des disques s'ils ont été coupés, puis lance l'optimisation de Windows : TRIM sur les SSD, défragmentation sur les disques durs.",
            "1 à 5 min avec un SSD, jusqu'à une heure avec un disque dur", RequiresAdmin: true,
            Caution: "Sur un disque dur, l'optimisation peut être longue : le PC reste utilisable pendant ce temps."),
        new(RepairToolId.DnsCache, "Vider le cache DNS",
            "Oublie les adresses de sites mémorisées par Windows : quand un site ne s'ouvre plus sur ce PC alors qu'il fonctionne ailleurs.",
            "Quelques secondes", RequiresAdmin: true),
        new(RepairToolId.NetworkReset, "Réinitialiser le réseau",
            "Remet à zéro la configuration réseau de Windows (Winsock et TCP/IP) : quand Internet ne fonctionne plus après un VPN, un antivirus ou un logiciel malveillant.",
            "1 min, puis redémarrage", RequiresAdmin: true, CreatesRestorePoint: true,
            Caution: "Les adresses IP réglées à la main sont effacées ; certains VPN devront être réinstallés."),
        new(RepairToolId.TimeSync, "Remettre l'horloge à l'heure",
            "Resynchronise l'heure avec le serveur de temps de Windows : une horloge décalée provoque des erreurs de certificat sur les sites et bloque les mises à jour.",
            "Quelques secondes", RequiresAdmin: true),
        new(RepairToolId.PrintQueue, "Débloquer les impressions",
            "Vide la file d'attente d'impression quand un document reste bloqué et empêche les suivants de sortir.",
            "Quelques secondes", RequiresAdmin: true, Caution: "Les documents en attente d'impression sont annulés."),
        new(RepairToolId.Explorer, "Redémarrer l'Explorateur Windows",
            "Relance la barre des tâches, le menu Démarrer et le Bureau quand ils sont figés, et rafraîchit les icônes mal affichées.",
            "Quelques secondes", RequiresAdmin: false,
            Caution: "Les fenêtres de l'Explorateur ouvertes sont fermées."),
        new(RepairToolId.Store, "Réparer le Microsoft Store",
            "Vide le cache du Microsoft Store quand il ne s'ouvre plus ou que les téléchargements restent bloqués. Le Store se rouvre tout seul à la fin.",
            "1 min", RequiresAdmin: false),
        new(RepairToolId.MemoryTest, "Tester la mémoire vive",
            "Ouvre l'outil de diagnostic de la mémoire de Windows : le test a lieu au redémarrage (10 à 20 minutes) et le résultat s'affiche à la reconnexion. En cas d'écrans bleus répétés.",
            "Au redémarrage", RequiresAdmin: true),
    ];

    /// <summary>
    /// Dependencies are stored as given, with no null check; every repair routine goes through one
    /// of them.
    /// </summary>
    public RepairService(ICommandRunner commands, IRepairSystem system)
    {
        _commands = commands;
        _system = system;
    }

    /// <summary>
    /// Single throws if the id has no entry in Tools or has more than one, so each RepairToolId
    /// must appear exactly once in the catalogue.
    /// </summary>
    public static RepairTool Tool(RepairToolId id) => Tools.Single(t => t.Id == id);

    /// <summary>Lance la réparation choisie.</summary>
    public Task<RepairResult> RunAsync(RepairToolId id, IProgress<RepairProgress>? progress = null, CancellationToken ct = default) => id switch
    {
        RepairToolId.SystemFiles => SystemFilesAsync(progress, ct),
        RepairToolId.WindowsUpdate => WindowsUpdateAsync(progress, ct),
        RepairToolId.DiskScan => DiskScanAsync(progress, ct),
        RepairToolId.DiskRepairAtBoot => DiskRepairAtBootAsync(ct),
        RepairToolId.DiskOptimize => DiskOptimizeAsync(progress, ct),
        RepairToolId.DnsCache => DnsCacheAsync(ct),
        RepairToolId.NetworkReset => NetworkResetAsync(progress, ct),
        RepairToolId.TimeSync => TimeSyncAsync(progress, ct),
        RepairToolId.PrintQueue => PrintQueueAsync(progress, ct),
        RepairToolId.Explorer => ExplorerAsync(progress, ct),
        RepairToolId.Store => Task.FromResult(Store()),
        RepairToolId.MemoryTest => Task.FromResult(MemoryTest()),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Recomputed from WindowsDirectory on each access, for example C:\Windows gives
    /// C:\Windows\System32; used for catroot2, the spool folder and the launched tools.
    /// </summary>
    private string System32 => Path.Combine(_system.WindowsDirectory, "System32");

    // ---- Fichiers système
    private async Task<RepairResult> SystemFilesAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        // The overall bar is split in two halves: DISM fills 0 to 50, SFC fills 50 to 100.
        progress?.Report(new RepairProgress("Étape 1 sur 2 : vérification de l'image de Windows (DISM)…", 0));
        // Track rescales each percentage DISM prints into the 0–50 band, so DISM at 40 % shows as
        // 20 % overall.
        var dism = await _commands.RunAsync("dism.exe", "/Online /Cleanup-Image /RestoreHealth", Track(progress, "Étape 1 sur 2 : vérification de l'image de Windows (DISM)…", 0, 50), ct).ConfigureAwait(false);
        // Only a rights failure stops here; any other DISM exit code still lets SFC run and is
        // reported afterwards through dismNote.
        if (dism.ExitCode == ElevationRequired)
            return AdminRequired();

        progress?.Report(new RepairProgress("Étape 2 sur 2 : vérification des fichiers système (SFC)…", 50));
        // Same rescaling into the upper band: SFC at 40 % shows as 50 + 50 × 40 / 100 = 70 %
        // overall.
        var sfc = await _commands.RunAsync("sfc.exe", "/scannow", Track(progress, "Étape 2 sur 2 : vérification des fichiers système (SFC)…", 50, 100), ct).ConfigureAwait(false);

        // The note is empty only when DISM exited 0, and it starts with a space so it can be
        // appended to any sentence. X8 prints the signed code as eight hex digits, so a negative
        // value shows its two's-complement form.
        string dismNote = dism.ExitCode == 0 ? ""
            : dism.ExitCode == DismSourceMissing
                ? " DISM n'a pas pu télécharger de fichiers de remplacement (vérifiez la connexion Internet)."
                : $" DISM a signalé l'erreur 0x{dism.ExitCode:X8}.";
        // The SFC output parser decides the verdict. A clean SFC with a clean DISM is the only
        // plain success. Repaired is the only case that asks for a restart. An unrecognised
        // verdict points the user to CBS.log under the Windows directory.
        return RepairParsers.Sfc(sfc.Output) switch
        {
            SfcVerdict.NoViolation when dismNote.Length == 0 => new(RepairOutcome.Success, "Aucun fichier système endommagé : Windows est intègre.", false),
            SfcVerdict.NoViolation => new(RepairOutcome.Warning, "Aucun fichier système endommagé." + dismNote, false),
            SfcVerdict.Repaired => new(RepairOutcome.Success, "Des fichiers système endommagés ont été réparés. Redémarrez le PC pour terminer." + dismNote, true),
            SfcVerdict.NotRepaired => new(RepairOutcome.Warning,
                "Certains fichiers système endommagés n'ont pas pu être réparés." + dismNote
                + " Solution suivante : Paramètres > Système > Récupération > « Résoudre les problèmes à l'aide de Windows Update » (fichiers et applications conservés).", false),
            SfcVerdict.CouldNotRun => new(RepairOutcome.Failed, "La vérification des fichiers système n'a pas pu aller au bout. Redémarrez le PC puis relancez la réparation." + dismNote, false),
            _ => new(RepairOutcome.Warning, "Vérification terminée. Le détail est dans " + Path.Combine(_system.WindowsDirectory, @"Logs\CBS\CBS.log") + "." + dismNote, false),
        };
    }

    // ---- Windows Update

    /// <summary>Services d'Update et leur démarrage normal (wuauserv et bits sont en « manuel », UsoSvc et
    /// WaaSMedic aussi : une valeur fausse remettrait « automatique » et relancerait les téléchargements).</summary>
    private static readonly (string Service, ServiceStartType Start)[] UpdateServices =
    [
        ("wuauserv", ServiceStartType.Manual),
        ("bits", ServiceStartType.Manual),
        ("cryptsvc", ServiceStartType.Automatic),
        ("UsoSvc", ServiceStartType.Manual),
        ("WaaSMedicSvc", ServiceStartType.Manual),
    ];

    /// <summary>Blocages posés par d'autres logiciels. On les retire tous, mais pas le serveur WSUS : une entreprise
    /// le pose pour de bon et le retirer casserait les mises à jour du poste.</summary>
    private static readonly RegistryLocation[] UpdateBlockers =
    [
        new(RegistryHive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate"),    // mises à jour désactivées
        new(RegistryHive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DisableWindowsUpdateAccess"), // accès bloqué
        new(RegistryHive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DoNotConnectToWindowsUpdateInternetLocations"),
        new(RegistryHive.HKCU, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\WindowsUpdate", "DisableWindowsUpdateAccess"),
    ];

    /// <summary>
    /// The three WSUS values stay out of UpdateBlockers because they are removed only when the
    /// configured server is judged fake.
    /// </summary>
    private static readonly RegistryLocation WsusServer = new(RegistryHive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "WUServer");
    private static readonly RegistryLocation WsusStatusServer = new(RegistryHive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "WUStatusServer");
    private static readonly RegistryLocation UseWsus = new(RegistryHive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "UseWUServer");

    /// <summary>True si l'adresse WSUS est vide ou pointe sur le PC lui-même : un faux serveur posé pour bloquer
    /// les mises à jour, et non celui d'une entreprise.</summary>
    internal static bool IsFakeUpdateServer(string? url)
    {
        // A blank or missing address counts as fake, which covers UseWUServer being set with no
        // usable server behind it.
        if (string.IsNullOrWhiteSpace(url))
            return true;
        string host = Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ? uri.Host : url.Trim();
        // Uri.Host returns IPv6 loopback with brackets, hence both ::1 forms. Any address starting
        // with 127. is matched by an ordinal prefix test.
        return host is "localhost" or "0.0.0.0" or "::1" or "[::1]"
            || host.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Steps run in a fixed order: re-enable disabled services, remove blockers, stop services,
    /// rename the caches, restart services, then build the message. The first two steps stay
    /// applied even if a later step returns early.
    /// </summary>
    private async Task<RepairResult> WindowsUpdateAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new RepairProgress("Réactivation des services de mise à jour…"));
        // Names collected here are listed in the final message only for services that were
        // actually changed.
        var reenabled = new List<string>();
        foreach (var (service, start) in UpdateServices)
        {
            // Only services set to Disabled are touched. Each gets the normal start type from
            // UpdateServices, and any other start type is left as it is.
            if (_system.GetStartType(service) == ServiceStartType.Disabled)
            {
                _system.SetStartType(service, start);
                reenabled.Add(service);
            }
        }

        progress?.Report(new RepairProgress("Retrait des blocages de Windows Update…"));
        // Counts each blocker value deleted, plus one for the WSUS trio, which is removed as a
        // single blocker.
        int removed = 0;
        // Each location is read first, and only values that exist are deleted and counted.
        foreach (var blocker in UpdateBlockers.Where(b => _system.ReadRegistry(b).Exists))
        {
            _system.DeleteRegistryValue(blocker);
            removed++;
        }
        var wsus = _system.ReadRegistry(WsusServer);
        // Requires UseWUServer to exist and the server to look fake. A missing WUServer passes
        // null, which counts as fake, so the redirection is removed.
        if (_system.ReadRegistry(UseWsus).Exists && IsFakeUpdateServer(wsus.Exists ? wsus.Data?.GetString() : null))
        {
            // UseWUServer, WUServer and WUStatusServer are deleted together so no partial WSUS
            // setup is left behind.
            foreach (var value in new[] { UseWsus, WsusServer, WsusStatusServer })
                _system.DeleteRegistryValue(value);
            removed++;
        }

        progress?.Report(new RepairProgress("Arrêt des services de mise à jour…"));
        // wuauserv is the one service that must stop. If it doesn't, the method fails before
        // touching the cache folders.
        if (!await _system.StopServiceAsync("wuauserv", ct).ConfigureAwait(false))
        {
            return new(RepairOutcome.Failed, "Windows Update est occupé (installation en cours ?) et ne s'arrête pas. Redémarrez le PC puis relancez la réparation.", false);
        }
        // These stop results are ignored; if one of them keeps a file open, it surfaces later as a
        // cache folder that could not be renamed.
        foreach (string blockingService in new[] { "bits", "cryptsvc", "UsoSvc" })
            await _system.StopServiceAsync(blockingService, ct).ConfigureAwait(false);

        // Les dossiers ne se suppriment pas tant qu'un service en tient un fichier ouvert : on les RENOMME.
        progress?.Report(new RepairProgress("Remise à zéro du cache de téléchargement…"));
        // Holds the short folder names that could not be renewed, for the Warning message.
        var cacheErrors = new List<string>();
        // SoftwareDistribution sits under the Windows directory and catroot2 under System32.
        foreach (string folder in new[]
                 {
                     Path.Combine(_system.WindowsDirectory, "SoftwareDistribution"),
                     Path.Combine(System32, "catroot2"),
                 })
        {
            try
            {
                // A leftover .bak from an earlier run is deleted first so the move has a free
                // target, for example SoftwareDistribution.bak.
                string previous = folder + ".bak";
                if (_system.DirectoryExists(previous))
                    _system.DeleteDirectory(previous);
                // A missing cache folder is skipped without error. Windows Update recreates the
                // cache, since the renamed copy no longer sits at the expected path.
                if (_system.DirectoryExists(folder))
                    _system.MoveDirectory(folder, previous);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught, and they are recorded per folder so the
                // other folder is still processed; any other exception propagates out of the
                // repair.
                cacheErrors.Add(Path.GetFileName(folder));
            }
        }

        progress?.Report(new RepairProgress("Redémarrage des services…"));
        // Restarted in the order cryptsvc, bits, wuauserv, and the results are not checked.
        foreach (string service in new[] { "cryptsvc", "bits", "wuauserv" })
            await _system.StartServiceAsync(service, ct).ConfigureAwait(false);

        var notes = new List<string>();
        if (reenabled.Count > 0)
            notes.Add("services réactivés : " + string.Join(", ", reenabled));
        if (removed > 0)
            notes.Add(removed == 1 ? "1 blocage retiré" : $"{removed} blocages retirés");
        // For example, bits re-enabled and two blockers removed give " (services réactivés : bits
        // ; 2 blocages retirés)"; with nothing to report, the text is empty.
        string notesText = notes.Count > 0 ? " (" + string.Join(" ; ", notes) + ")" : "";

        // Any folder that could not be renamed downgrades the result to Warning; the services and
        // registry changes are still reported.
        if (cacheErrors.Count > 0)
        {
            return new(RepairOutcome.Warning,
                $"Windows Update est remis en état{notesText}, mais le cache {string.Join(" et ", cacheErrors)} était utilisé et n'a pas pu être renouvelé. Redémarrez puis relancez si les mises à jour échouent encore.", false);
        }
        return new(RepairOutcome.Success, $"Windows Update est remis en état{notesText}. Ouvrez Windows Update et lancez une recherche de mises à jour.", false);
    }

    // ---- Disque
    private async Task<RepairResult> DiskScanAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        // The root of C:\Windows is C:\, which is trimmed to C:. C: is also the fallback when
        // GetPathRoot returns null.
        string drive = Path.GetPathRoot(_system.WindowsDirectory)?.TrimEnd('\\') ?? "C:";
        string step = $"Vérification du disque {drive}…";
        progress?.Report(new RepairProgress(step, 0));
        // /scan checks the volume online, and the whole 0–100 range belongs to this single step.
        var result = await _commands.RunAsync("chkdsk.exe", $"{drive} /scan", Track(progress, step, 0, 100), ct).ConfigureAwait(false);
        // Exit codes 0 and 2 both mean no errors, and 1 means errors were fixed. 3 means errors
        // can only be fixed at boot, which leads to the DiskRepairAtBoot tool. Any other code is a
        // failure quoting the last output line.
        return result.ExitCode switch
        {
            0 or 2 => new RepairResult(RepairOutcome.Success, $"Aucune erreur sur le disque {drive}.", false),
            1 => new RepairResult(RepairOutcome.Success, $"Des erreurs ont été trouvées et corrigées sur le disque {drive}.", false),
            // chkdsk sort en 3 « sans rien réparer » : pour la partition système, les corrections passent au redémarrage
            // (bouton « Réparer le disque au prochain redémarrage »).
            3 => new RepairResult(RepairOutcome.Warning, $"Le disque {drive} a des erreurs qui ne peuvent être corrigées qu'au redémarrage : sauvegardez vos fichiers, puis lancez « Réparer le disque au prochain redémarrage ».", false),
            ElevationRequired => AdminRequired(),
            _ => new RepairResult(RepairOutcome.Failed, $"La vérification n'a pas pu se faire (code {result.ExitCode}). {LastLine(result.Output)}", false),
        };
    }

    private async Task<RepairResult> DiskRepairAtBootAsync(CancellationToken ct)
    {
        // fsutil dirty set marque le volume système : Windows le répare au prochain démarrage
        string drive = Path.GetPathRoot(_system.WindowsDirectory)?.TrimEnd('\\') ?? "C:";
        // No progress callback: marking the volume is instant and prints no percentage.
        var result = await _commands.RunAsync("fsutil.exe", $"dirty set {drive}", null, ct).ConfigureAwait(false);
        // Both 5 and the elevation code lead to AdminRequired. Only success sets the restart flag,
        // because the repair runs at the next boot.
        return result.ExitCode switch
        {
            0 => new(RepairOutcome.Success, $"Réparation du disque {drive} programmée. Utilisez « Redémarrer » (et non « Arrêter ») : la vérification s'affiche avant Windows, laissez-la aller au bout.", true),
            5 or ElevationRequired => AdminRequired(),
            _ => new(RepairOutcome.Failed, $"La réparation n'a pas pu être programmée (code {result.ExitCode}). {LastLine(result.Output)}", false),
        };
    }

    // ---- Disques et maintenance
    private async Task<RepairResult> DiskOptimizeAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        // Collects the maintenance settings that were actually restored, for the final message.
        var fixes = new List<string>();

        // 1) TRIM des SSD réactivé s'il a été coupé, entretien automatique relancé s'il est désactivé
        progress?.Report(new RepairProgress("Vérification de l'entretien automatique des disques…"));
        // Only a value whose canonical form is the string "1" starts the TRIM fix. A null read, a
        // missing value or null data leaves TRIM untouched.
        var trim = _system.ReadRegistry(DiskMaintenanceReader.TrimSetting);
        if (trim is not null && trim.Exists && trim.Data is { } trimData && RegistryData.Canonical(trimData) == "1")
        {
            var set = await _commands.RunAsync("fsutil.exe", "behavior set DisableDeleteNotify 0", null, ct).ConfigureAwait(false);
            // A rights failure aborts the whole method before optimization. Any other non-zero
            // code skips the note and carries on.
            if (set.ExitCode == ElevationRequired || set.ExitCode == 5) return AdminRequired();
            if (set.ExitCode == 0) fixes.Add("TRIM des SSD réactivé");
        }
        // The task definition is fetched as XML so its enabled state can be parsed.
        var query = await _commands.RunAsync("schtasks.exe",
            @"/Query /TN ""\Microsoft\Windows\Defrag\ScheduledDefrag"" /XML", null, ct).ConfigureAwait(false);
        // The task is re-enabled only if the query succeeded and the XML reads as disabled.
        // Unreadable XML counts as not disabled, so nothing changes.
        if (query.ExitCode == 0 && IsTaskDisabled(query.Output))
        {
            var enable = await _commands.RunAsync("schtasks.exe",
                @"/Change /TN ""\Microsoft\Windows\Defrag\ScheduledDefrag"" /ENABLE", null, ct).ConfigureAwait(false);
            // A failed /ENABLE is not reported; it only leaves its note out.
            if (enable.ExitCode == 0) fixes.Add("entretien hebdomadaire réactivé");
        }

        // 2) defrag /O choisit l'opération adaptée à chaque disque : TRIM sur SSD, défragmentation sur disque dur.
        string fixedText = fixes.Count > 0 ? " (" + string.Join(" ; ", fixes) + ")" : "";
        // The same list is joined with ", " for the progress text and with spaces for defrag's
        // arguments, for example C:, D: and C: D:.
        var volumes = _system.FixedDrives();
        // With no fixed drives, the method still reports any maintenance fixes made above, but as
        // a Warning.
        if (volumes.Count == 0)
            return new(RepairOutcome.Warning, "Aucun disque interne à optimiser n'a été trouvé." + fixedText, false);

        string step = $"Optimisation de {string.Join(", ", volumes)} (TRIM des SSD, défragmentation des disques durs)…";
        progress?.Report(new RepairProgress(step));
        // /O lets defrag choose the right operation per drive. Percentages go straight to the bar
        // with no rescaling, because this is the only long step.
        var result = await _commands.RunAsync("defrag.exe", $"{string.Join(' ', volumes)} /O /H /U",
            line =>
            {
                // Lines without a parsable percentage are ignored.
                if (RepairParsers.Percent(line) is { } percent)
                    progress?.Report(new RepairProgress(step, percent));
            }, ct).ConfigureAwait(false);

        // Only 0 is success and the elevation code is the rights failure; every other code is a
        // Warning, because the optimization did run.
        return result.ExitCode switch
        {
            0 => new(RepairOutcome.Success, $"Disques optimisés{fixedText}. Windows continuera tout seul chaque semaine.", false),
            ElevationRequired => AdminRequired(),
            _ => new(RepairOutcome.Warning, $"Optimisation terminée avec des erreurs (code {result.ExitCode}){fixedText}. {LastLine(result.Output)}", false),
        };
    }

    /// <summary>True si la tâche programmée est désactivée.</summary>
    private static bool IsTaskDisabled(string xml)
    {
        try
        {
            // Any text before the first '<' is skipped so the XML parser starts at the markup.
            // With no '<' at all, the method returns false.
            int first = xml.IndexOf('<');
            return first >= 0 && !WindowsScheduledTasks.ParseEnabled(xml[first..]);
        }
        catch (XmlException)
        {
            // Malformed XML is treated as enabled, which makes the caller leave the task alone.
            return false;
        }
    }

    // ---- Réseau
    private async Task<RepairResult> DnsCacheAsync(CancellationToken ct)
    {
        // Single command with no progress; only exit code 0 counts as success.
        var result = await _commands.RunAsync("ipconfig.exe", "/flushdns", null, ct).ConfigureAwait(false);
        return result.ExitCode == 0
            ? new(RepairOutcome.Success, "Cache DNS vidé. Rouvrez le navigateur et réessayez le site.", false)
            : new(RepairOutcome.Failed, "Le cache DNS n'a pas pu être vidé. " + LastLine(result.Output), false);
    }

    private async Task<RepairResult> NetworkResetAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        // The three steps report fixed percentages (10, 40, 70) because the commands print none.
        progress?.Report(new RepairProgress("Vidage du cache DNS…", 10));
        // The flush result is ignored; a failure here does not stop the reset.
        await _commands.RunAsync("ipconfig.exe", "/flushdns", null, ct).ConfigureAwait(false);

        progress?.Report(new RepairProgress("Réinitialisation de Winsock…", 40));
        var winsock = await _commands.RunAsync("netsh.exe", "winsock reset", null, ct).ConfigureAwait(false);
        // A Winsock failure stops before the TCP/IP reset, so no restart is requested.
        if (winsock.ExitCode != 0)
            return new(RepairOutcome.Failed, "La réinitialisation de Winsock a échoué. " + LastLine(winsock.Output), false);

        progress?.Report(new RepairProgress("Réinitialisation de TCP/IP…", 70));
        var ip = await _commands.RunAsync("netsh.exe", "int ip reset", null, ct).ConfigureAwait(false);
        // Once Winsock has been reset, a restart is requested even if the TCP/IP reset partly
        // fails, which gives a Warning instead of a failure.
        return ip.ExitCode == 0
            ? new(RepairOutcome.Success, "Configuration réseau remise à zéro. Redémarrez le PC pour terminer.", true)
            : new(RepairOutcome.Warning, "Configuration réseau remise à zéro, sauf quelques réglages protégés (souvent par un antivirus). Redémarrez le PC pour terminer.", true);
    }

    private async Task<RepairResult> TimeSyncAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new RepairProgress("Synchronisation de l'horloge…"));
        // Null means the service doesn't exist on this PC, which is a failure with nothing
        // changed.
        var start = _system.GetStartType("W32Time");
        if (start is null)
            return new(RepairOutcome.Failed, "Le service de temps Windows est absent de ce PC.", false);
        // A disabled W32Time is switched to Manual so it can start; this change is not reverted
        // afterwards.
        if (start == ServiceStartType.Disabled)
            _system.SetStartType("W32Time", ServiceStartType.Manual);

        if (!await _system.StartServiceAsync("W32Time", ct).ConfigureAwait(false))
            return new(RepairOutcome.Failed, "Le service de temps Windows ne démarre pas.", false);

        // /force asks for a resync even if one ran recently.
        var result = await _commands.RunAsync("w32tm.exe", "/resync /force", null, ct).ConfigureAwait(false);
        return result.ExitCode == 0
            ? new(RepairOutcome.Success, $"Horloge synchronisée : il est {DateTime.Now:HH:mm} le {DateTime.Now:dd/MM/yyyy}.", false)
            : new(RepairOutcome.Warning, "Le serveur de temps n'a pas répondu (connexion Internet ?). " + LastLine(result.Output), false);
    }

    // ---- Impression
    private async Task<RepairResult> PrintQueueAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        // Null start type means the Spooler service is absent.
        var start = _system.GetStartType("Spooler");
        if (start is null)
            return new(RepairOutcome.Failed, "Le service d'impression est absent de ce PC.", false);
        // Unlike TimeSync, a disabled Spooler is not re-enabled; the user is pointed to the
        // setting that turned it off.
        if (start == ServiceStartType.Disabled)
            return new(RepairOutcome.Warning, "Le service d'impression est désactivé (réglage Expert « Service d'impression » ?). Rétablissez-le dans Optimisations pour pouvoir imprimer.", false);

        progress?.Report(new RepairProgress("Arrêt du service d'impression…"));
        // The spooler must be stopped first, because while it runs it keeps the queued job files
        // open.
        if (!await _system.StopServiceAsync("Spooler", ct).ConfigureAwait(false))
            return new(RepairOutcome.Failed, "Le service d'impression ne s'arrête pas. Redémarrez le PC.", false);

        progress?.Report(new RepairProgress("Vidage de la file d'attente…"));
        // Returns how many files were deleted, which is used only for the message.
        int removed = _system.DeleteFilesIn(Path.Combine(System32, @"spool\PRINTERS"));

        progress?.Report(new RepairProgress("Redémarrage du service d'impression…"));
        // The queue is already empty at this point, so this failure message says so.
        if (!await _system.StartServiceAsync("Spooler", ct).ConfigureAwait(false))
            return new(RepairOutcome.Failed, "La file d'attente est vidée mais le service d'impression ne redémarre pas. Redémarrez le PC.", false);

        // Plural follows the count: 1 gives "1 fichier", 3 gives "3 fichiers"; zero gives the
        // empty-queue sentence.
        string message = removed != 0
            ? $"File d'attente vidée ({removed} fichier{(removed > 1 ? "s" : "")}) et service d'impression redémarré. Relancez l'impression."
            : "La file d'attente était vide ; le service d'impression a été redémarré.";
        return new(RepairOutcome.Success, message, false);
    }

    // ---- Explorateur et applications
    private async Task<RepairResult> ExplorerAsync(IProgress<RepairProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new RepairProgress("Redémarrage de l'Explorateur…"));
        // The icon refresh runs only when running as the session user; its exit code is ignored.
        if (_system.RunsAsSessionUser)
            await _commands.RunAsync("ie4uinit.exe", "-show", null, ct).ConfigureAwait(false); // rafraîchit les icônes

        // The verdict depends only on whether the Explorer restart reports success, and the
        // failure message gives the manual way to relaunch it.
        return await _system.RestartExplorerAsync(ct).ConfigureAwait(false)
            ? new(RepairOutcome.Success, "L'Explorateur Windows a redémarré.", false)
            : new(RepairOutcome.Failed, "L'Explorateur ne s'est pas relancé : appuyez sur Ctrl+Maj+Échap, puis « Exécuter une nouvelle tâche » et tapez explorer.", false);
    }

    private RepairResult Store()
    {
        // Launched as the session user and not awaited, so Success only means the tool was
        // started.
        _system.LaunchAsUser(Path.Combine(System32, "WSReset.exe"));
        return new(RepairOutcome.Success, "Nettoyage du cache lancé : une fenêtre vide s'ouvre quelques secondes, puis le Microsoft Store s'ouvre tout seul.", false);
    }

    private RepairResult MemoryTest()
    {
        // Launched without waiting; the test itself happens at the next reboot, chosen in the
        // tool's own window.
        _system.Launch(Path.Combine(System32, "MdSched.exe"));
        return new(RepairOutcome.Success, "Dans la fenêtre de Windows, choisissez « Redémarrer maintenant et rechercher les problèmes ». Le résultat s'affiche après la reconnexion.", false);
    }

    // ---- Mécanique
    private static Action<string> Track(IProgress<RepairProgress>? progress, string text, double from, double to)
        => line => { if (RepairParsers.Percent(line) is { } p) progress?.Report(new RepairProgress(text, from + (to - from) * p / 100)); };

    /// <summary>
    /// Shared result for every rights failure: always Failed, with no restart.
    /// </summary>
    private static RepairResult AdminRequired()
        => new(RepairOutcome.Failed, "Cette réparation demande les droits administrateur : relancez ValteFen en administrateur.", false);

    /// <summary>
    /// Splits on CR and LF, trims each line and drops empty ones, then returns the last line, or ""
    /// when the output has no text. For example, "Erreur\r\n\r\n" gives "Erreur".
    /// </summary>
    private static string LastLine(string output)
        => output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
}
