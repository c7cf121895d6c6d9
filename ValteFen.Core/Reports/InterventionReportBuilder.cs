/*
 * Builds a French-language before/after intervention report from two health snapshots, the
 * activity log and an optional hardware inventory. Build matches problems by Id to find those that
 * disappeared, sums the bytes freed by the activities, and passes the comparison table to Compare.
 * Each comparison row pairs a before text, an after text and a trend. TrendOf and TrendWithin turn
 * signed gains into Better, Worse or Same, and TrendWithin treats small moves as unchanged.
 * Computer and Disk turn the inventory into display lines using InventoryReport's formatters.
 */
using ValteFen.Core.Cleanup;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Reports;

/// <summary>
/// The "health before / during / after intervention" report. <c>before</c> is null on a first
/// optimisation, and then every "before" column says as much instead of inventing a comparison.
/// </summary>
public static class InterventionReportBuilder
{
    // Rounding noise on a counter, not a change.
    private const long SpaceTolerance = 256L << 20;

    /// <summary>
    /// Only after is required. With a null inventory the computer and disk lists are empty, and the
    /// computer name falls back to Environment.MachineName.
    /// </summary>
    public static InterventionReport Build(
        HealthSnapshot? before,
        HealthSnapshot after,
        IReadOnlyList<ActivityEntry> activities,
        SystemInventory? inventory,
        DateTimeOffset generatedAt,
        string? maintenance = null)
    {
        // Problems are matched by Id rather than by instance, so a finding rebuilt with the same
        // Id in the after snapshot still counts as not fixed.
        var afterIds = after.Problems.Select(p => p.Id).ToHashSet();

        // A problem present before and gone after is not "new" or "remaining"; it is what the
        // intervention is credited with.
        var resolved = before is null
            ? new List<Finding>()
            : before.Problems.Where(p => !afterIds.Contains(p.Id))
                   .OrderByDescending(p => p.Severity)
                   .ToList();

        // Remaining lists every after problem, including ones that appeared during the
        // intervention, with the most severe first.
        return new InterventionReport(
            GeneratedAt: generatedAt,
            ComputerName: inventory?.Windows?.ComputerName ?? Environment.MachineName,
            Before: before,
            After: after,
            Comparison: Compare(before, after),
            Activities: activities,
            BytesFreed: activities.Sum(a => a.BytesFreed),
            Fixed: resolved,
            Remaining: after.Problems.OrderByDescending(p => p.Severity).ToList(),
            Computer: inventory is null ? [] : Computer(inventory),
            Disks: inventory is null ? [] : inventory.Disks.Select(Disk).ToList(),
            Maintenance: maintenance);
    }

    /// <summary>
    /// A row is added only when the after snapshot has that figure. If before or its field is
    /// missing, the before text is null and the trend is None.
    /// </summary>
    private static List<ComparisonRow> Compare(HealthSnapshot? before, HealthSnapshot after)
    {
        var rows = new List<ComparisonRow>
        {
            new("Score de santé",
                before is null ? null : $"{before.Score}/100 · {before.Grade}",
                $"{after.Score}/100 · {after.Grade}",
                before is null ? Trend.None : TrendOf(after.Score - before.Score)),
        };

        // The casts to long allow a negative difference. With the 256 MiB tolerance, freeing 100
        // MiB reads as Same and freeing 1 GiB reads as Better.
        if (after.SystemDriveFreeBytes is { } freeAfter)
        {
            var drive = after.SystemDriveLetter ?? "C:";
            rows.Add(new ComparisonRow($"Espace libre sur {drive}",
                before?.SystemDriveFreeBytes is { } f ? Space(f, before!.SystemDriveTotalBytes) : null,
                Space(freeAfter, after.SystemDriveTotalBytes),
                before?.SystemDriveFreeBytes is { } freeBefore
                    ? Math.Abs((long)freeAfter - (long)freeBefore) < SpaceTolerance ? Trend.Same
                        : TrendOf((long)freeAfter - (long)freeBefore)
                    : Trend.None));
        }

        // Fewer startup items is an improvement, so the gain is before minus after. For example,
        // going from 12 to 9 gives 3, which is Better.
        if (after.StartupItems is { } startupAfter)
            rows.Add(new ComparisonRow("Programmes au démarrage",
                before?.StartupItems is { } b ? b.ToString(Fr) : null,
                startupAfter.ToString(Fr),
                before?.StartupItems is { } startupBefore ? TrendOf(startupBefore - startupAfter) : Trend.None));

        // A gain under 3 seconds is Same. For example, a boot that goes from 45 s to 40 s gains 5
        // and is Better.
        if (after.LastBootDuration is { } bootAfter)
            rows.Add(new ComparisonRow("Durée du dernier démarrage",
                before?.LastBootDuration is { } d ? DiagnosticAnalyzer.FormatDuration(d) : null,
                DiagnosticAnalyzer.FormatDuration(bootAfter),
                before?.LastBootDuration is { } bootBefore ? TrendWithin((bootBefore - bootAfter).TotalSeconds, 3) : Trend.None));

        // Memory load is compared in percentage points with a tolerance of 5. Going from 62 % to
        // 58 % gains 4, so it stays Same.
        if (after.MemoryLoadPercent is { } memAfter)
            rows.Add(new ComparisonRow("Mémoire utilisée",
                before?.MemoryLoadPercent is { } m ? $"{m} %" : null,
                $"{memAfter} %",
                before?.MemoryLoadPercent is { } memBefore
                    ? TrendWithin((double)memBefore - memAfter, 5) : Trend.None));

        if (after.ProcessCount is { } procAfter)
            rows.Add(new ComparisonRow("Processus en cours",
                before?.ProcessCount is { } procBefore ? procBefore.ToString(Fr) : null,
                procAfter.ToString(Fr),
                before?.ProcessCount is { } p ? TrendWithin(p - procAfter, 5) : Trend.None));

        // The trend follows severity weight rather than count. One Critical before (25) and three
        // Info after (9) gives 16, which is Better even though the count rose.
        rows.Add(new ComparisonRow("Points à améliorer",
            before is null ? null : Problems(before),
            Problems(after),
            before is null ? Trend.None : TrendOf(Weight(before) - Weight(after))));
        return rows;
    }

    /// <summary>
    /// A positive delta always means an improvement, so callers order the subtraction so that a
    /// gain is positive.
    /// </summary>
    private static Trend TrendOf(long delta) => delta > 0 ? Trend.Better : delta < 0 ? Trend.Worse : Trend.Same;

    /// <summary>
    /// The comparison is strict: a gain exactly equal to the tolerance counts as a change.
    /// </summary>
    private static Trend TrendWithin(double gain, double tolerance) =>
        Math.Abs(gain) < tolerance ? Trend.Same : gain > 0 ? Trend.Better : Trend.Worse;

    /// <summary>
    /// Any severity other than the three listed weighs 0.
    /// </summary>
    private static int Weight(HealthSnapshot s) => s.Problems.Sum(p => p.Severity switch
    {
        Severity.Critical => 25,
        Severity.Warning => 10,
        Severity.Info => 3,
        _ => 0,
    });

    /// <summary>
    /// Warning and anything ranked above it count as important. For example, three findings with
    /// two warnings or worse give "3 (dont 2 importants)".
    /// </summary>
    private static string Problems(HealthSnapshot s)
    {
        var important = s.Problems.Count(p => p.Severity >= Severity.Warning);
        return s.Problems.Count == 0 ? "Aucun"
            : $"{s.Problems.Count} (dont {important} important{(important > 1 ? "s" : "")})";
    }

    /// <summary>
    /// The percentage is shown only when the total is known and positive, which avoids a division
    /// by zero. It is rounded to a whole percent.
    /// </summary>
    private static string Space(ulong free, ulong? total)
        => InventoryReport.Size(free) + (total is > 0 ? $" ({100.0 * free / total:0} %)" : "");

    private static List<InfoItem> Computer(SystemInventory inventory)
    {
        var rows = new List<InfoItem>();

        // The build and revision suffix appears only when Revision is positive.
        if (inventory.Windows is { } win)
            rows.Add(new InfoItem("Windows", $"{win.Name} {win.DisplayVersion}".Trim()
                + (win.Revision > 0 ? $" (version {win.Build}.{win.Revision})" : "")));

        if (inventory.Board is { } board)
        {
            // The system model is preferred. When it is blank, the motherboard names the machine
            // as an assembled PC, and when both are blank only "PC assemblé" remains.
            var model = $"{board.SystemManufacturer} {board.SystemModel}".Trim();
            var motherboard = $"{board.BoardManufacturer} {board.BoardProduct}".Trim();
            rows.Add(new InfoItem("Ordinateur",
                model.Length > 0 ? model : motherboard.Length > 0 ? $"PC assemblé, carte mère {motherboard}" : "PC assemblé"));
        }

        if (inventory.Processor is { } cpu)
            rows.Add(new InfoItem("Processeur", $"{cpu.Name} · {cpu.Cores} cœurs / {cpu.Threads} threads"));

        if (inventory.Memory is { } ram)
        {
            var modules = ram.Modules.Count;
            // Uses the lowest non-zero configured speed. If no module reports a speed, the result
            // is 0 and the speed is left out.
            var speed = ram.Modules.Select(m => m.ConfiguredSpeedMhz).Where(s => s != 0).DefaultIfEmpty(0u).Min();
            rows.Add(new InfoItem("Mémoire",
                InventoryReport.Size(ram.TotalBytes)
                + (modules > 0 ? $" · {modules} barrette{(modules > 1 ? "s" : "")}" : "")
                + (speed > 0 ? $" à {speed} MHz" : "")));
        }

        if (inventory.Gpus.Count > 0)
            rows.Add(new InfoItem("Carte graphique", string.Join(" + ", inventory.Gpus.Select(g => g.Name))));

        if (inventory.Battery is { } batt)
            rows.Add(new InfoItem("Batterie",
                $"usure {batt.WearPercent} %" + (batt.CycleCount is { } c ? $" · {c} cycles" : "")));

        return rows;
    }

    /// <summary>
    /// A disk without assessment reasons shows four chosen metrics, and otherwise its reasons.
    /// Volume texts are then appended, and everything is joined with " · ".
    /// </summary>
    private static DiskLine Disk(DiskDetails disk)
    {
        var assessment = disk.Assessment;

        var notes = new List<string>();
        if (assessment.Reasons.Count == 0)
        {
            // Healthy: show the few figures worth keeping, same ones the inventory shows.
            notes.AddRange(InventoryReport.DiskMetrics(disk)
                .Where(m => m.Label is "Température" or "Santé restante" or "Données écrites" or "Durée d'utilisation")
                .Select(m => $"{m.Label.ToLower(Fr)} : {m.Value}"));
        }
        else
        {
            notes.AddRange(assessment.Reasons);
        }
        notes.AddRange(disk.Volumes.Select(InventoryReport.VolumeText));

        return new DiskLine(
            Name: disk.Model,
            Description: InventoryReport.DiskSubtitle(disk),
            Verdict: assessment.Verdict,
            VerdictLabel: assessment.Label,
            Details: string.Join(" · ", notes));
    }

    /// <summary>
    /// Used for number formatting and for lower-casing metric labels, so output does not depend on
    /// the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
}
