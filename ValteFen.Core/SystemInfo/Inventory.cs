namespace ValteFen.Core.SystemInfo;
/// <summary>
/// Unknown is zero, so the firmware mode stays Unknown until it is read.
/// </summary>
public enum FirmwareMode
{
    Unknown,
    Bios,
    Uefi,
}
/// <summary>
/// Reads the machine's identity. Behind an interface so the
/// rest is testable without a BIOS to query.
/// </summary>
public interface IInventoryCollector
{
    Task<SystemInventory> CollectAsync(CancellationToken ct = default);
}
