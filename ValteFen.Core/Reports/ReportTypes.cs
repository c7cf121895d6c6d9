namespace ValteFen.Core.Reports;
/// <summary>Which part of the tool an activity came from.</summary>
public enum ActivityCategory
{
    Cleanup,
    Startup,
    Apps,
    Tweaks,
    Memory,
    Files,
    RestorePoint,
    Drivers,
    Repair,
    Software,
    Network,
    Browsers,
    Maintenance,
}
/// <summary>How a reading compares to the one before.</summary>
public enum Trend
{
    /// <summary>
    /// None is distinct from Same, so a reading that was not compared is not shown as unchanged.
    /// </summary>
    None,
    Same,
    Better,
    Worse,
}
