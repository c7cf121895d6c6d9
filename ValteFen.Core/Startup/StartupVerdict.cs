namespace ValteFen.Core.Startup;
/// <summary>
/// What the analysis thinks of one startup item.
/// </summary>
public enum StartupVerdict
{
    /// <summary>Started with Windows out of habit and not a reason this computer needs it.
    /// Offered for disabling.</summary>
    Disable,
    /// <summary>Up to the technician.
    /// Offered for disabling, never preset.</summary>
    Optional,
    /// <summary>Needed.
    /// Shown with why, and never selectable.</summary>
    Keep,
    /// <summary>No claim either way.
    /// Shown as plain information and never preset.</summary>
    Unknown,
    /// <summary>The program it starts no longer exists.
    /// Offered for disabling and already selected - nothing working depends on it.</summary>
    Broken,
}
/// <summary>
/// Whether an expert item is a scheduled task or a service.
/// </summary>
public enum ExpertItemKind
{
    /// <summary>
    /// Task is zero, so a kind that is never set reads as a scheduled task.
    /// </summary>
    Task,
    Service,
}
/// <summary>Where a startup item is registered.</summary>
public enum StartupSource
{
    /// <summary>
    /// Registry Run entries are declared before the startup folders. Reordering changes the stored
    /// numeric values.
    /// </summary>
    UserRun,
    MachineRun,
    MachineRun32,
    UserStartupFolder,
    CommonStartupFolder,
}
