namespace ValteFen.Core.Diagnostics;

/// <summary>
/// One physical disk as reported by Windows. Media / Bus / Health are
/// Windows' own classification — Media = HDD or SSD; Bus tells where it
/// physically lives (Internal = a drive bay, USB/SD/MMC = external or media-card).
/// </summary>
/// <param name="Name">Friendly name, e.g. "CT512..." or "TBWGV20".</param>
/// <param name="SizeBytes">Disk capacity in bytes.</param>
/// <param name="Media">HDD / SSD / Unspecified.</param>
/// <param name="Bus">SATA / NVMe / M.2 / MMC / SD / USB / RAID / ... / Unknown.</param>
/// <param name="Health">Windows health: Healthy / Warning / Unhealthy / ...</param>
/// <param name="IsSystemDisk">True when this disk holds Windows.</param>
/// <param name="Reliability">
/// Raw reliability counters where the driver surfaces them, null otherwise.
/// </param>
public sealed record PhysicalDiskInfo(
    string Name,
    ulong SizeBytes,
    DiskMedia Media,
    DiskBus Bus,
    DiskHealth Health,
    bool IsSystemDisk,
    DiskReliability? Reliability = null);
