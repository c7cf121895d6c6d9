namespace ValteFen.Core.Repair;

/// <summary>One guided repair, as listed on the repair screen.</summary>
/// <remarks>
/// Every tool is its own row rather than hidden behind a master action: "flush the DNS
/// cache" and "rewrite the network stack" are different decisions – the first is safe and
/// instant, the second needs a restart of the connection. Bundling them either way punishes
/// the person with the slower decision they did not agree to.
/// </remarks>
public sealed record RepairTool(
    RepairToolId Id,
    string Title,
    string Description,
    string Duration,
    bool RequiresAdmin,
    bool CreatesRestorePoint = false,
    string? Caution = null);

/// <summary>What a repair came back with.</summary>
public sealed record RepairResult(
    RepairOutcome Outcome,
    string Message,
    bool RebootRequired = false);

/// <summary>Live progress of a running repair.</summary>
/// <remarks>
/// <paramref name="Percent"/> is null when the tool has no honest percentage to offer: a scan
/// either finds something or it is still working, and inventing one would mislead more than
/// it informs. The view then shows an indeterminate bar and the running line – the truthful
/// version of progress.
/// </remarks>
public sealed record RepairProgress(string Text, double? Percent = null);
