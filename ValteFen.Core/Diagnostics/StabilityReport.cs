/*
 * Defines the data shapes for a system stability report and turns Windows stop codes into readable
 * descriptions. Each AppCrashSummary holds one application's crash and hang counts plus its latest
 * event time, and Total adds the two counts. StabilityReport gathers blue screens, unexpected
 * shutdown times and per-application summaries over a number of days, with optional boot durations
 * that default to null when not measured. IsStable looks only at blue screens and unexpected
 * shutdowns, so a report full of application crashes or hangs still counts as stable. BugChecks is
 * a static lookup: Describe returns a stored entry for a known stop code and builds a generic one
 * otherwise.
 */
namespace ValteFen.Core.Diagnostics;

/// <summary>Plantages et blocages d'une application, regroupés par application.</summary>
public sealed record AppCrashSummary(string App, int Crashes, int Hangs, DateTime Last)
{
    /// <summary>Total d'événements pour l'application.</summary>
    public int Total => Crashes + Hangs;
}

/// <summary>Stabilité du système : écrans bleus, arrêts inattendus et durée de démarrage.</summary>
public sealed record StabilityReport(
    int Days,
    IReadOnlyList<BlueScreen> BlueScreens,
    IReadOnlyList<DateTime> UnexpectedShutdowns,
    IReadOnlyList<AppCrashSummary> AppCrashes,
    TimeSpan? TypicalBootDuration = null,
    TimeSpan? LastBootDuration = null)
{
    /// <summary>True si aucun écran bleu ni arrêt inattendu n'a été trouvé.</summary>
    public bool IsStable => BlueScreens.Count == 0 && UnexpectedShutdowns.Count == 0;
}

/// <summary>Description d'un code d'arrêt Windows (écran bleu).</summary>
public static class BugChecks
{
    /// <summary>
    /// Maps each stop code to its name, a French explanation, a French suggested remedy and a cause
    /// category. The grouping by cause is only for reading, since lookup goes by key alone. The
    /// table is filled once when BugChecks is first used, and Describe only reads it. Because the
    /// entries use indexer syntax, a repeated key would silently replace the earlier entry instead
    /// of throwing. A code not in the table gets a fallback entry with cause Unknown, whose name
    /// shows the code as eight uppercase hex digits: Describe(0x1234) gives "Code 0x00001234",
    /// while Describe(0x116) returns the stored Graphics entry.
    /// </summary>
    private static readonly Dictionary<uint, BugCheckInfo> Known = new()
    {
        [0x0A] = new("IRQL_NOT_LESS_OR_EQUAL", "Un pilote a accédé à la mémoire de façon interdite.", "Mettre à jour les pilotes, surtout réseau et carte graphique.", CrashCause.Driver),
        [0xD1] = new("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "Un pilote (souvent réseau ou USB) a accédé à la mémoire de façon interdite.", "Mettre à jour les pilotes réseau, Wi-Fi et USB.", CrashCause.Driver),
        [0x1E] = new("KMODE_EXCEPTION_NOT_HANDLED", "Un pilote a provoqué une erreur que Windows n'a pas pu rattraper.", "Mettre à jour les pilotes récemment installés.", CrashCause.Driver),
        [0x3B] = new("SYSTEM_SERVICE_EXCEPTION", "Erreur dans un pilote ou un composant de Windows.", "Mettre à jour les pilotes puis réparer les fichiers de Windows.", CrashCause.Driver),
        [0x7E] = new("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "Un pilote a planté pendant son fonctionnement.", "Mettre à jour les pilotes, en particulier la carte graphique.", CrashCause.Driver),
        [0x9F] = new("DRIVER_POWER_STATE_FAILURE", "Un pilote n'a pas répondu lors de la mise en veille ou de la sortie de veille.", "Mettre à jour les pilotes (réseau, carte graphique, USB).", CrashCause.Driver),
        [0xC2] = new("BAD_POOL_CALLER", "Un pilote a mal utilisé la mémoire du système.", "Mettre à jour les pilotes récemment installés.", CrashCause.Driver),
        [0xC5] = new("DRIVER_CORRUPTED_EXPOOL", "Un pilote a abîmé la mémoire du système.", "Mettre à jour ou retirer le pilote récemment installé.", CrashCause.Driver),
        [0xBE] = new("ATTEMPTED_WRITE_TO_READONLY_MEMORY", "Un pilote a tenté d'écrire dans une zone protégée.", "Mettre à jour les pilotes récemment installés.", CrashCause.Driver),
        [0x133] = new("DPC_WATCHDOG_VIOLATION", "Un pilote ou le SSD a bloqué le système trop longtemps.", "Mettre à jour les pilotes de stockage et le micrologiciel du SSD.", CrashCause.Driver),
        [0x139] = new("KERNEL_SECURITY_CHECK_FAILURE", "Windows a détecté des données incohérentes (pilote ou mémoire).", "Mettre à jour les pilotes, puis tester la mémoire vive.", CrashCause.Driver),
        [0x144] = new("BUGCODE_USB3_DRIVER", "Erreur du pilote USB 3.", "Mettre à jour le pilote du chipset et débrancher les périphériques USB défectueux.", CrashCause.Driver),

        [0x116] = new("VIDEO_TDR_FAILURE", "La carte graphique a cessé de répondre et n'a pas pu redémarrer.", "Installer le dernier pilote graphique ; vérifier la température et l'alimentation de la carte.", CrashCause.Graphics),
        [0x119] = new("VIDEO_SCHEDULER_INTERNAL_ERROR", "Erreur de la carte graphique ou de son pilote.", "Installer le dernier pilote graphique.", CrashCause.Graphics),
        [0xEA] = new("THREAD_STUCK_IN_DEVICE_DRIVER", "Le pilote graphique est resté bloqué.", "Installer le dernier pilote graphique.", CrashCause.Graphics),

        [0x1A] = new("MEMORY_MANAGEMENT", "Erreur de gestion de la mémoire, souvent une barrette de RAM défectueuse.", "Tester la mémoire vive ; désactiver le profil XMP/EXPO s'il est activé.", CrashCause.Memory),
        [0x50] = new("PAGE_FAULT_IN_NONPAGED_AREA", "Donnée introuvable en mémoire : RAM, pilote ou disque.", "Tester la mémoire vive, puis vérifier le disque.", CrashCause.Memory),
        [0x19] = new("BAD_POOL_HEADER", "Mémoire du système abîmée (pilote ou RAM).", "Tester la mémoire vive et mettre à jour les pilotes.", CrashCause.Memory),
        [0x12B] = new("FAULTY_HARDWARE_CORRUPTED_PAGE", "Erreur matérielle de la mémoire vive.", "Tester la mémoire vive et remplacer la barrette défectueuse.", CrashCause.Memory),

        [0x7A] = new("KERNEL_DATA_INPAGE_ERROR", "Windows n'a pas pu relire des données du disque.", "Vérifier le disque et sa santé ; sauvegarder les fichiers.", CrashCause.Disk),
        [0x24] = new("NTFS_FILE_SYSTEM", "Erreur du système de fichiers du disque.", "Vérifier et réparer le disque.", CrashCause.Disk),
        [0xF4] = new("CRITICAL_OBJECT_TERMINATION", "Un processus vital s'est arrêté, souvent à cause du disque.", "Vérifier la santé du disque et le câble SATA.", CrashCause.Disk),
        [0x154] = new("UNEXPECTED_STORE_EXCEPTION", "Erreur de lecture sur le disque ou le SSD.", "Vérifier la santé du disque et mettre à jour le micrologiciel du SSD.", CrashCause.Disk),

        [0xEF] = new("CRITICAL_PROCESS_DIED", "Un processus indispensable de Windows s'est arrêté.", "Réparer les fichiers de Windows et vérifier le disque.", CrashCause.SystemFiles),

        [0x124] = new("WHEA_UNCORRECTABLE_ERROR", "Erreur matérielle grave (processeur, surchauffe, surcadençage ou alimentation).", "Retirer tout surcadençage, vérifier températures et alimentation : à confier à un technicien.", CrashCause.Hardware),
        [0x101] = new("CLOCK_WATCHDOG_TIMEOUT", "Un cœur du processeur a cessé de répondre.", "Retirer tout surcadençage et vérifier le refroidissement du processeur.", CrashCause.Hardware),
        [0x9C] = new("MACHINE_CHECK_EXCEPTION", "Erreur matérielle signalée par le processeur.", "Vérifier températures, alimentation et surcadençage : à confier à un technicien.", CrashCause.Hardware),
        [0x7F] = new("UNEXPECTED_KERNEL_MODE_TRAP", "Erreur matérielle ou de la mémoire vive.", "Tester la mémoire vive et vérifier le refroidissement.", CrashCause.Hardware),
    };

    /// <summary>Décrit un code connu, ou un code inconnu à partir de son numéro.</summary>
    public static BugCheckInfo Describe(uint code) =>
        Known.TryGetValue(code, out var info)
            ? info
            : new BugCheckInfo($"Code 0x{code:X8}", "Arrêt critique de Windows.", "Mettre à jour les pilotes et réparer les fichiers de Windows ; si cela se répète, faire diagnostiquer le PC.", CrashCause.Unknown);
}
