namespace ValteFen.Core.Files;
/// <summary>
/// Where disk-space advice sends the technician.
/// </summary>
public enum DiskAdviceTarget
{
    /// <summary>
    /// None is zero, so disk advice with no destination needs no value set.
    /// </summary>
    None,
    Cleanup,
    Tweaks,
    RestorePoints,
    Software,
    Files,
}
/// <summary>
/// Which part of a check is running.
/// </summary>
public enum ScanPhase
{
    /// <summary>Walking the tree itself - nothing is compared yet.</summary>
    Listing,
    /// <summary>Comparing what was listed against what was kept.</summary>
    Comparing,
}
