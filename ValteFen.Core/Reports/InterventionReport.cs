using ValteFen.Core.Diagnostics;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Reports;

/// <summary>One drive row — the C: system drive plus any other fixed drives.</summary>
public sealed record DiskLine(string Name, string Description, DiskVerdict Verdict, string VerdictLabel, string Details);

/// <summary>
/// Assembles the intervention report: the report-shaped diagnostic slice (health areas with their
/// content, machine identity, end-of-work maintenance figures) beside the activity journal
/// (actions run, the time saved and the area-by-area comparison).
/// </summary>
/// <param name="GeneratedAt">When the report was generated.</param>
/// <param name="ComputerName">Name of the computer the intervention ran on.</param>
/// <param name="Before">Health snapshot taken at the start of the session.</param>
/// <param name="After">Health snapshot taken at the end of the session.</param>
/// <param name="Comparison">Area-by-area before/after verdict rows.</param>
/// <param name="Activities">The run actions.</param>
/// <param name="BytesFreed">Bytes freed by cleaning.</param>
/// <param name="Fixed">Findings that were present before and are gone after.</param>
/// <param name="Remaining">Findings still present after.</param>
/// <param name="Computer">Which machine this is — the identity block.</param>
/// <param name="Disks">Drive-health lines — the C: system drive and any other fixed drives.</param>
/// <param name="Maintenance">End-of-work maintenance figures; null when maintenance was skipped.</param>
public sealed record InterventionReport(
    DateTimeOffset GeneratedAt,
    string ComputerName,
    HealthSnapshot? Before,
    HealthSnapshot After,
    IReadOnlyList<ComparisonRow> Comparison,
    IReadOnlyList<ActivityEntry> Activities,
    long BytesFreed,
    IReadOnlyList<Finding> Fixed,
    IReadOnlyList<Finding> Remaining,
    IReadOnlyList<InfoItem> Computer,
    IReadOnlyList<DiskLine> Disks,
    string? Maintenance = null);
