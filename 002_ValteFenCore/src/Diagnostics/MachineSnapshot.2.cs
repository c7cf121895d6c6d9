using ValteFen.Core.Actions;
using ValteFen.Core.Cleanup;
namespace ValteFen.Core.Diagnostics;
/// <summary>
/// How bad something is. Kept small on purpose - four levels is what a
/// technician can act on; five would be theatre.
/// </summary>
public enum Severity
{
    /// <summary>
    /// Checked and fine. Lets a report say what was looked at and passed
    /// instead of only listing what went wrong.
    /// </summary>
    Ok,
    /// <summary>
    /// Worth knowing, but neither proven healthy nor a problem found.
    /// </summary>
    Info,
    /// <summary>
    /// Members are declared from least to most severe, so numeric values rise with severity.
    /// Reordering them changes every stored or compared value.
    /// </summary>
    Warning,
    Critical,
}

/// <summary>
/// Where a finding suggests the session go next - carried by a finding and
/// nothing more. Grouped by what the follow-up is for rather than by which
/// screen it opens.
/// </summary>
public enum FindingTarget
{
    /// <summary>
    /// None is zero, so a finding with no follow-up needs no value set.
    /// </summary>
    None,
    /// <summary>The summary itself.</summary>
    Technician,
    /// <summary>Memory.</summary>
    Ram,
    /// <summary>The startup list.</summary>
    Startup,
    /// <summary>Freeing space.</summary>
    Cleanup,
    Tweaks,
    RestorePoints,
    Drivers,
    Repair,
    /// <summary>The software list.</summary>
    Software,
    /// <summary>Network settings.</summary>
    Network,
    Browsers,
    UnwantedPrograms,
    WindowsSecurity,
    /// <summary>How far behind Windows is.</summary>
    WindowsUpdate,
    /// <summary>Which UAC level Windows is set to.</summary>
    UacSettings,
    Activation,
}
