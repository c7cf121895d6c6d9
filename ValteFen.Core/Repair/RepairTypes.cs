using ValteFen.Core.Actions;
namespace ValteFen.Core.Repair;
/// <summary>Runs an external program and hands back how it ended.</summary>
public interface ICommandRunner
{
    /// <summary>
    /// onLine is optional and may be null. How the program ended comes back as CommandResult.
    /// </summary>
    Task<CommandResult> RunAsync(string executable, string arguments,
        Action<string>? onLine = null, CancellationToken ct = default);
}
/// <summary>
/// What the repairs touch on the machine. Behind an interface so the repairs
/// can be driven without changing the real system.
/// </summary>
public interface IRepairSystem
{
    string WindowsDirectory { get; }
    bool RunsAsSessionUser { get; }
    ServiceStartType? GetStartType(string service);
    void SetStartType(string service, ServiceStartType startType);
    /// <summary>
    /// Stopping and starting answer with a bool, so callers have to check it before carrying on.
    /// </summary>
    Task<bool> StopServiceAsync(string service, CancellationToken ct);
    Task<bool> StartServiceAsync(string service, CancellationToken ct);
    bool DirectoryExists(string path);
    void MoveDirectory(string from, string to);
    void DeleteDirectory(string path);
    /// <summary>
    /// DeleteFilesIn returns an int count, so a repair can report how many files went.
    /// </summary>
    int DeleteFilesIn(string directory);
    RegistryValueState ReadRegistry(RegistryLocation location);
    void DeleteRegistryValue(RegistryLocation location);
    IReadOnlyList<string> FixedDrives();
    Task<bool> RestartExplorerAsync(CancellationToken ct);
    void LaunchAsUser(string path);
    void Launch(string path);
}
/// <summary>How a repair finished.</summary>
public enum RepairOutcome
{
    /// <summary>
    /// Success is zero, so an outcome that is never assigned reads as Success.
    /// </summary>
    Success,
    Warning,
    Failed,
}
/// <summary>The repairs the tool offers.</summary>
public enum RepairToolId
{
    SystemFiles,
    WindowsUpdate,
    DiskScan,
    DiskRepairAtBoot,
    DiskOptimize,
    DnsCache,
    NetworkReset,
    TimeSync,
    PrintQueue,
    Explorer,
    Store,
    MemoryTest,
}
/// <summary>What the system file check concluded.</summary>
public enum SfcVerdict
{
    /// <summary>
    /// Unknown is zero. CouldNotRun is a separate member, so a check that never ran is not confused
    /// with an unknown result.
    /// </summary>
    Unknown,
    NoViolation,
    Repaired,
    NotRepaired,
    CouldNotRun,
}
