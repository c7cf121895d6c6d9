using ValteFen.Core.Actions;
using ValteFen.Core.Cleanup;
using ValteFen.Core.Drivers;
using ValteFen.Core.Network;
using ValteFen.Core.Protection;
using ValteFen.Core.Safety;
using ValteFen.Core.Software;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// A point-in-time picture of the PC, gathered for the health report and the
/// in-app diagnostics. Every collection is best-effort: a field the WMI query
/// could not read is left at its default rather than failing the whole scan.
/// </summary>
public sealed record MachineSnapshot
{
    /// <summary>
    /// The only member an initializer must set.
    /// </summary>
    public required OsInfo Os { get; init; }
    public ChassisKind Chassis { get; init; } = ChassisKind.Unknown;
    public CpuInfo Cpu { get; init; }
    public IReadOnlyList<MemoryModule> MemoryModules { get; init; } = [];
    /// <summary>
    /// Null means the slot count was not read, which is distinct from zero slots.
    /// </summary>
    public int? MemorySlots { get; init; }
    public ulong TotalMemoryBytes { get; init; }
    public uint MemoryLoadPercent { get; init; }
    public IReadOnlyList<PhysicalDiskInfo> Disks { get; init; } = [];
    public DriveSpace SystemDrive { get; init; }
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = [];
    public DateTime? BiosDate { get; init; }
    public BatteryInfo Battery { get; init; }
    public double? CpuPerformanceLimitPercent { get; init; }
    /// <summary>
    /// Defaults to true, so a snapshot that could not read the power state reads as running on
    /// mains power.
    /// </summary>
    public bool OnAcPower { get; init; } = true;
    /// <summary>
    /// Null means the startup list was not read; zero means it was read and nothing is enabled.
    /// </summary>
    public int? EnabledStartupItems { get; init; }
    public TimeSpan Uptime { get; init; }
    public ProtectionStatus? SystemProtection { get; init; }
    public IReadOnlyList<ProblemDevice> ProblemDevices { get; init; } = [];
    public SecurityStatus Security { get; init; }
    public StabilityReport Stability { get; init; }
    public IReadOnlyList<TemperatureReading> Temperatures { get; init; } = [];
    public IReadOnlyList<NetworkConnection> Connections { get; init; } = [];
    public BrowserProtectionReport Browsers { get; init; }
    public IReadOnlyList<InstalledProgram> UnwantedPrograms { get; init; } = [];
    public PreviousWindowsInfo PreviousWindows { get; init; }
    public BackupStatus Backup { get; init; }
    public FirmwareMode Firmware { get; init; } = FirmwareMode.Unknown;
    public string? TpmVersion { get; init; }
    public int? ProcessCount { get; init; }
    public ActivationStatus Activation { get; init; }
    public DiskMaintenanceStatus DiskMaintenance { get; init; }

    /// <summary>
    /// Sections the scan could not read. The report leaves those rows blank;
    /// this lets a support call say why.
    /// </summary>
    public IReadOnlyList<string> CollectionErrors { get; init; } = [];
}

/// <summary>
/// One antivirus product registered with Windows.
/// </summary>
public sealed record AntivirusProduct(string Name, bool Enabled, bool UpToDate)
{
    /// <summary>
    /// Matches any registered name containing "Defender", ignoring case, so any product whose name
    /// includes that word counts too, not only the built-in one.
    /// </summary>
    public bool IsDefender => Name.Contains("Defender", StringComparison.OrdinalIgnoreCase);
}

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
