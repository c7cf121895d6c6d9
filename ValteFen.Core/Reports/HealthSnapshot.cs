using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Reports;

/// <summary>
/// The few health figures an intervention report compares, kept from one diagnostic so that they
/// can be saved as the starting state and read back later. A figure the scan could not read is null.
/// </summary>
public sealed record HealthSnapshot(
    DateTimeOffset Date,
    int Score,
    string Grade,
    IReadOnlyList<Finding> Problems,
    string? SystemDriveLetter = null,
    ulong? SystemDriveFreeBytes = null,
    ulong? SystemDriveTotalBytes = null,
    int? StartupItems = null,
    TimeSpan? LastBootDuration = null,
    uint? MemoryLoadPercent = null,
    int? ProcessCount = null)
{
    public static HealthSnapshot From(DiagnosticReport report)
    {
        var snapshot = report.Snapshot;
        return new HealthSnapshot(
            report.CreatedAt,
            report.Score,
            report.Grade,
            report.Problems.ToList(),
            snapshot.SystemDrive?.Letter,
            snapshot.SystemDrive?.FreeBytes,
            snapshot.SystemDrive?.TotalBytes,
            snapshot.EnabledStartupItems,
            snapshot.Stability?.LastBootDuration,
            // A memory size of zero means the memory was not read, so neither was its load.
            snapshot.TotalMemoryBytes > 0 ? snapshot.MemoryLoadPercent : null,
            snapshot.ProcessCount);
    }
}

/// <summary>One before/after line of the report; Before is null when there is no starting state.</summary>
public sealed record ComparisonRow(string Label, string? Before, string After, Trend Trend);
