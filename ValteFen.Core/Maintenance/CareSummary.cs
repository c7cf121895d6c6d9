/*
 * Builds the ready-to-show text for the automatic maintenance screen from the settings and the
 * activity history. The total of freed bytes becomes an optional line dated from the earliest
 * entry that freed something. Maintenance that is turned off yields a prompt to turn it on.
 * Otherwise it yields the last run's date and summary, followed by the next date computed by
 * MaintenancePlanner.NextDue.
 */
using System.Globalization;
using ValteFen.Core.Reports;
using ValteFen.Core.Settings;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Maintenance;

/// <summary>
/// Ce qu'ValteFen promet de faire - et ce qu'il a déjà fait - écrit dans un
/// français simple, prêt à afficher tel quel sur l'écran « Entretien auto ».
/// </summary>
public sealed record CareSummary(bool Enabled, string Title, string Text, string? FreedText)
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public static CareSummary Build(AppSettings settings, IReadOnlyList<ActivityEntry> activity, DateTimeOffset now)
    {
        var freed = activity.Sum(e => e.BytesFreed);
        // When the total is above zero, at least one entry freed bytes, so the filtered Min never
        // runs on an empty sequence.
        var freedText = freed > 0
            ? $"{InventoryReport.Size((ulong)freed)} libérés par ValteFen sur ce PC depuis le {activity.Where(e => e.BytesFreed > 0).Min(e => e.Date):dd/MM/yyyy}."
            : null;

        // Une phrase courte : la toute première ligne que l'onglet montre tel quel.
        if (!settings.MaintenanceEnabled)
        {
            return new CareSummary(
                false,
                "Entretien automatique désactivé",
                "Activez-le : ValteFen nettoie ce PC, remet en place ses optimisations et surveille sa santé tout seul, quand vous ne l'utilisez pas.",
                freedText);
        }

        // Example: last run on 01/03 with a 7-day interval gives "Prochaine vers le 08/03". If
        // that date is not after now, the text says the run will happen once the PC is idle.
        var text = settings.LastMaintenance is { } last
            ? "Dernière maintenance le " + last.ToString("dd/MM", Fr) + " : "
                + LowerFirst(settings.LastMaintenanceSummary ?? "terminée.")
                + (MaintenancePlanner.NextDue(last, settings.MaintenanceIntervalDays, now) > now
                    ? " Prochaine vers le " + MaintenancePlanner.NextDue(last, settings.MaintenanceIntervalDays, now).ToString("dd/MM", Fr) + "."
                    : " Prochaine dès que le PC ne sera plus utilisé.")
            : "Première maintenance dans les prochains jours, quand le PC ne sera pas utilisé.";

        return new CareSummary(
            true,
            "Entretien automatique activé (" + Interval(settings.MaintenanceIntervalDays) + ")",
            text,
            freedText);
    }

    /// <summary>
    /// Only 14 and 30 have their own wording. Any other value, such as 7 or 10, reads as weekly.
    /// </summary>
    public static string Interval(int days) => days switch
    {
        14 => "toutes les deux semaines",
        30 => "chaque mois",
        _ => "chaque semaine",
    };

    /// <summary>
    /// An empty string is returned unchanged, so text[0] is never read. The summary's first letter
    /// is lowercased so it reads on after the colon.
    /// </summary>
    private static string LowerFirst(string text) =>
        text.Length == 0 ? text : char.ToLower(text[0], Fr) + text[1..];
}
