namespace ValteFen.Core.Cleanup;
/// <summary>Whether a cleanup category can run on this machine, right now.</summary>
public enum CategoryAvailability
{
    /// <summary>Can run without anything else.</summary>
    Ready,
    /// <summary>Needs elevation - the user has not allowed it yet.</summary>
    NeedsAdmin,
    /// <summary>Needs something closed that is currently running.</summary>
    BlockedByProcess,
}
/// <summary>One cleanup category: what it would remove, and removing it.</summary>
public interface ICleanupTarget
{
    /// <summary>
    /// Scan reports what would go and Clean removes it. Both take a token so that a long category
    /// can be cancelled.
    /// </summary>
    ScanResult Scan(CancellationToken ct);
    CleanResult Clean(CancellationToken ct);
}
/// <summary>The Windows driver store.</summary>
public interface IDriverStore
{
    IReadOnlyList<DriverPackage> List();
    IReadOnlySet<string> InUse();
    long FolderSize(string folder);
    /// <summary>
    /// Delete takes the published name, not the folder that FolderSize measures.
    /// </summary>
    void Delete(string publishedName);
}
/// <summary>Removes the previous Windows installation.</summary>
public interface IPreviousWindowsCleaner
{
    void RemovePreviousInstallation(CancellationToken ct);
}
