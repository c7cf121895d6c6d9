using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.SystemInfo;

/// <summary>
/// A physical disk as Windows sees it: its media/bus type, SMART health, and the
/// mounted volumes stacked on it.
/// </summary>
public sealed record DiskDetails(uint Number, string Model, string Firmware, ulong SizeBytes,
    DiskMedia Media, DiskBus Bus, DiskHealth Health, bool IsSystemDisk, DiskReliability? Reliability,
    IReadOnlyList<VolumeDetails> Volumes) {

    /// <summary>Drive health assessed for the drive as a whole.</summary>
    public DiskAssessment Assessment => DiskHealthAnalyzer.Assess(Health, Media, Reliability);
}

/// <summary>A network adapter: its name, whether it's wireless, and its link speed.</summary>
public sealed record NetworkAdapterDetails(string Name, bool Wireless, long SpeedBitsPerSecond);

/// <summary>Battery capacity wear. Absent on machines without one.</summary>
public sealed record BatteryDetails(uint DesignCapacity, uint FullChargeCapacity, uint? CycleCount) {
    /// <summary>How much capacity the battery has lost, as a percentage of the design value.</summary>
    public int WearPercent => DesignCapacity == 0
        ? 0
        : Math.Max(0, 100 - (int)Math.Round(100.0 * FullChargeCapacity / DesignCapacity));
}

/// <summary>Everything gathered from one inventory pass over the PC.</summary>
public sealed record SystemInventory {
    /// <summary>
    /// Stamped with local time and offset when the record is created, not when collection finishes;
    /// a with-expression copies the value rather than re-stamping it.
    /// </summary>
    public DateTimeOffset CollectedAt { get; init; } = DateTimeOffset.Now;
    public bool IsAdministrator { get; init; }
    /// <summary>
    /// Null unless the pass sets it, as with the other nullable sections.
    /// </summary>
    public WindowsDetails? Windows { get; init; }
    public ProcessorDetails? Processor { get; init; }
    public BoardDetails? Board { get; init; }
    public MemoryDetails? Memory { get; init; }
    /// <summary>
    /// The list properties default to empty, so a section the pass never filled enumerates as
    /// nothing rather than null.
    /// </summary>
    public IReadOnlyList<GpuDetails> Gpus { get; init; } = [];
    public IReadOnlyList<DiskDetails> Disks { get; init; } = [];
    public IReadOnlyList<NetworkAdapterDetails> Network { get; init; } = [];
    public BatteryDetails? Battery { get; init; }
    public IReadOnlyList<TemperatureReading> Temperatures { get; init; } = [];
    public BackupStatus? Backup { get; init; }

    /// <summary>Errors met during the inventory pass.</summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}
