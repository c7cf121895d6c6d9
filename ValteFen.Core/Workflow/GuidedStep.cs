namespace ValteFen.Core.Workflow;
/// <summary>How a step finished. Skipped is distinct from Done for the report.</summary>
public enum StepState
{
    /// <summary>
    /// Waiting is zero, so a fresh step starts as Waiting without being set.
    /// </summary>
    Waiting,
    Running,
    Done,
    Warning,
    Failed,
    Skipped,
}
/// <summary>The steps of the guided workflow, in the order they run.</summary>
public enum GuidedStep
{
    /// <summary>Read-only scan first, so it records what the
    /// machine looked like before anything is changed.</summary>
    Diagnostic,
    /// <summary>
    /// RestorePoint comes before Cleanup and every later step that changes the machine.
    /// </summary>
    RestorePoint,
    Cleanup,
    Apps,
    Startup,
    Tweaks,
    Maintenance,
    /// <summary>Read-only, so it runs last.</summary>
    FinalDiagnostic,
}
