namespace ValteFen.Core.Diagnostics;
/// <summary>Whether Windows is activated.</summary>
public enum ActivationState
{
    /// <summary>
    /// Unknown is zero, so an activation state that was never read stays Unknown rather than
    /// NotActivated.
    /// </summary>
    Unknown,
    Activated,
    NotActivated,
    Tampered,
}
/// <summary>What kind of computer this is.</summary>
public enum ChassisKind
{
    Unknown,
    Desktop,
    Laptop,
}
/// <summary>What a crash most likely came from.</summary>
public enum CrashCause
{
    /// <summary>
    /// Unknown is declared last here, so default(CrashCause) is Driver, not Unknown.
    /// </summary>
    Driver,
    Graphics,
    Memory,
    Disk,
    SystemFiles,
    Hardware,
    Unknown,
}
/// <summary>How a disk is attached.</summary>
public enum DiskBus
{
    /// <summary>
    /// Other is zero, so a bus that is unrecognised or never read defaults to Other.
    /// </summary>
    Other,
    Sata,
    Nvme,
    Usb,
}
/// <summary>What Windows reports about a disk's health.</summary>
public enum DiskHealth
{
    Unknown,
    Healthy,
    Warning,
    Unhealthy,
}
/// <summary>What kind of disk this is.</summary>
public enum DiskMedia
{
    Unknown,
    Hdd,
    Ssd,
}
/// <summary>What the technician should do about a disk.</summary>
public enum DiskVerdict
{
    Unknown,
    Good,
    Watch,
    Replace,
}
/// <summary>Which part of the machine a finding is about.</summary>
public enum FindingCategory
{
    System,
    Memory,
    Storage,
    Processor,
    Graphics,
    Battery,
    Startup,
    Security,
    Stability,
    Network,
}
/// <summary>Takes one reading of the whole machine.</summary>
public interface ISnapshotCollector
{
    Task<MachineSnapshot> CollectAsync(CancellationToken ct = default);
}
/// <summary>Whether this machine can run Windows 11.</summary>
public enum Win11Verdict
{
    /// <summary>
    /// Unknown is last, so default(Win11Verdict) is Compatible.
    /// </summary>
    Compatible,
    AfterBiosSettings,
    Incompatible,
    Unknown,
}
