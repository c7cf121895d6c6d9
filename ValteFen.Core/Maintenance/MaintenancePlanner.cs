using ValteFen.Core.Actions;
using ValteFen.Core.Cleanup;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Maintenance;

/// <summary>
/// La décision de lancer l'entretien auto, séparée du chronomètre qui le réveille
/// (MaintenanceScheduler) : les conditions s'écrivent comme une phrase et se testent
/// sans attendre de vraies minutes.
///
/// <para>
/// Trois lignes rouges, toutes basées sur « est-ce qu'un humain s'en sert » :
/// 10 minutes de disponibilité après le démarrage d'ValteFen (laisser le démarrage
/// du PC se calmer), 3 minutes sans toucher clavier/souris, et jamais sur batterie
/// avant une semaine de retard. Au-delà de deux jours de retard, on passe outre
/// l'activité ; au-delà d'une semaine, aussi la batterie : c'est périmé, autant finir.
/// </para>
/// </summary>
public static class MaintenancePlanner
{
    /// <summary>Temps de présence exigé après le démarrage d'ValteFen (pas après celui du PC).</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(10);

    /// <summary>Inactivité clavier/souris exigée dans le cas normal.</summary>
    public static readonly TimeSpan MinimumIdle = TimeSpan.FromMinutes(3);

    /// <summary>Au-delà de ce retard, on ignore l'inactivité (PC utilisé tous les jours).</summary>
    public static readonly TimeSpan OverdueWhileBusy = TimeSpan.FromDays(2);

    /// <summary>Au-delà de ce retard, on ignore l'alimentation sur batterie.</summary>
    public static readonly TimeSpan OverdueOnBattery = TimeSpan.FromDays(7);

    /// <summary>
    /// With no previous run, the due date is now, so the first maintenance is due at once and is
    /// gated only by the other conditions.
    /// </summary>
    public static DateTimeOffset NextDue(DateTimeOffset? lastRun, int intervalDays, DateTimeOffset now) =>
        lastRun?.AddDays(intervalDays) ?? now;

    public static bool ShouldRun(
        DateTimeOffset now,
        DateTimeOffset? lastRun,
        int intervalDays,
        TimeSpan appUptime,
        TimeSpan userIdle,
        bool onBattery)
    {
        // This is counted from ValteFen's start, so restarting the app also restarts the 10-minute
        // wait, even on a PC that has been running for hours.
        if (appUptime < StartupDelay)
        {
            return false;
        }

        var due = NextDue(lastRun, intervalDays, now);
        if (now < due)
        {
            return false;
        }

        // Never negative here, because now >= due is checked just above.
        var overdue = now - due;
        // On battery, a run is refused until it is 7 days overdue. Example: due on the 1st, on
        // battery: the 5th → no, the 8th → yes.
        if (onBattery && overdue < OverdueOnBattery)
        {
            return false;
        }

        // The 2-day threshold is below the 7-day battery threshold, so a battery run always also
        // ignores user activity. Example: 3 days overdue, on mains, user typing → runs.
        return userIdle >= MinimumIdle || overdue >= OverdueWhileBusy;
    }

    /// <summary>
    /// Ce que l'entretien auto veut bien supprimer sans prévenir : les catégories
    /// cochées par défaut et sans avertissement. La corbeille en est toujours exclue,
    /// même cochée par défaut : la vider sans prévenir pourrait faire perdre des
    /// fichiers supprimés récemment.
    /// </summary>
    public static IReadOnlyList<CleanupCategory> AutomaticCleanup(IReadOnlyList<CategoryScan> scans) =>
        scans
            .Where(s => s.CanClean && s.Category.DefaultSelected && s.Category.Warning is null
                && !s.Category.Targets.Any(t => t is RecycleBinTarget))
            .Select(s => s.Category)
            .ToList();

    /// <summary>
    /// Les optimisations que cet appareil a déjà reçues d'ValteFen mais qui ne sont
    /// plus en place (une mise à jour de Windows, un réglage défait à la main...).
    /// L'entretien ne rejoue que ce que l'application a elle-même posé, et seulement
    /// quand l'optimisation est prise en charge sur ce PC.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> TweaksToReapply(
        IReadOnlyList<JournalSession> history,
        IReadOnlyList<TweakDefinition> catalog,
        Func<TweakDefinition, TweakState> currentState,
        Func<TweakDefinition, bool> isSupported)
    {
        // Every past session counts, and repeated ids collapse into one entry. AlreadyDone counts
        // as applied by the app too.
        var appliedByApp = history
            .SelectMany(s => s.Entries)
            .Where(e => e.Status is EntryStatus.Applied or EntryStatus.AlreadyDone)
            .Select(e => e.TweakId)
            .ToHashSet();

        // Les réglages « au démarrage » ne sont jamais rejoués par l'entretien.
        return catalog
            .Where(t => appliedByApp.Contains(t.Id))
            .Where(t => !t.Id.StartsWith("startup.", StringComparison.Ordinal))
            .Where(t => isSupported(t) && currentState(t) != TweakState.Applied)
            .ToList();
    }

    /// <summary>
    /// Ce que Diag détecte qui n'a pas encore été signalé. Seuls les crans au-dessus
    /// d'Info sont retenus, du plus grave au moins grave ; les simples remarques
    /// attendent l'ouverture normale de Diag.
    /// </summary>
    public static IReadOnlyList<Finding> NewProblems(
        IEnumerable<Finding> problems, IReadOnlyCollection<string> alreadyReported) =>
        problems.Where(p => p.Severity > Severity.Info && !alreadyReported.Contains(p.Id))
            .OrderByDescending(p => p.Severity)
            .ToList();
}
