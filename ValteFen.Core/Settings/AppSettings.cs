namespace ValteFen.Core.Settings;

/// <summary>
/// Properties missing from the JSON file keep the initializer defaults shown here.
/// </summary>
public sealed record AppSettings
{
    public bool RamAutoEnabled { get; init; } = true;

    public int RamThresholdPercent { get; init; } = 15;

    public bool TrayEnabled { get; init; } = true;

    /// <summary>L'infobulle « application dans la barre » n'est donnée qu'une fois, pas à chaque fermeture.</summary>
    public bool TrayHintShown { get; init; }

    /// <summary>Affichage simplifié : une seule entrée « Recommandé » dans Entretien.</summary>
    public bool SimpleDisplay { get; init; }

    public bool MaintenanceEnabled { get; init; }

    public int MaintenanceIntervalDays { get; init; } = 7;

    public bool MaintenanceCleanup { get; init; } = true;

    public bool MaintenanceReapplyTweaks { get; init; } = true;

    public bool MaintenanceHealthCheck { get; init; } = true;

    public bool MaintenanceSoftwareCheck { get; init; } = true;

    /// <summary>Désactivé par défaut.</summary>
    public bool MaintenanceSoftwareInstall { get; init; }

    /// <summary>Fin de la dernière maintenance.</summary>
    public DateTimeOffset? LastMaintenance { get; init; }

    public string? LastMaintenanceSummary { get; init; }

    /// <summary>
    /// Problèmes déjà signalés par Entretien, séparés par des sauts de ligne — pour ne pas les
    /// répéter à chaque lancement tant qu'ils persistent.
    /// </summary>
    public string MaintenanceReportedProblems { get; init; } = "";

    /// <summary>
    /// An empty string gives an empty list because empty entries are dropped. Ids must not contain
    /// '\n', or they split into several.
    /// </summary>
    public IReadOnlyList<string> ReportedProblemIds =>
        MaintenanceReportedProblems.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    public AppSettings WithReportedProblems(IEnumerable<string> ids) =>
        this with { MaintenanceReportedProblems = string.Join('\n', ids) };

    /// <summary>Version du CLUF acceptée.</summary>
    public string? EulaAcceptedVersion { get; init; }

    public DateTimeOffset? EulaAcceptedAt { get; init; }

    /// <summary>Date de renonciation explicite au droit de rétractation.</summary>
    public DateTimeOffset? WithdrawalWaivedAt { get; init; }

    /// <summary>
    /// A threshold outside 5–40 is clamped, e.g. 50 becomes 40 and 2 becomes 5. Any interval other
    /// than 7, 14 or 30 days falls back to 7.
    /// </summary>
    public AppSettings Normalized() => this with
    {
        RamThresholdPercent = Math.Clamp(RamThresholdPercent, 5, 40),
        MaintenanceIntervalDays = MaintenanceIntervalDays is 7 or 14 or 30 ? MaintenanceIntervalDays : 7,
    };
}
