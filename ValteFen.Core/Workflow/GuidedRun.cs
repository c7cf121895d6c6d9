/*
 * Immutable records for choosing guided steps and for reporting each step's outcome and progress.
 */
using ValteFen.Core.Model;

namespace ValteFen.Core.Workflow;

/// <summary>
/// All flags default to true, so a bare GuidedOptions() enables every step.
/// </summary>
public sealed record GuidedOptions(
    bool Cleanup = true,
    bool Apps = true,
    bool Startup = true,
    bool Tweaks = true,
    bool Maintenance = true);

public sealed record GuidedStepResult(
    GuidedStep Step,
    StepState State,
    string Summary);

public sealed record GuidedProgress(
    GuidedStep Step,
    StepState State,
    string Text);
