/*
 * Holds a guided run's step results, optional before/after diagnostic reports and freed bytes.
 */
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Workflow;

public sealed record GuidedResult(IReadOnlyList<GuidedStepResult> Steps, DiagnosticReport? Before, DiagnosticReport? After, long FreedBytes)
{
    /// <summary>
    /// Null unless both reports exist; scores 60 then 75 give 15, and a drop goes negative.
    /// </summary>
    public int? ScoreGain => Before is null || After is null ? null : After.Score - Before.Score;
}
