/*
 * Builds one MachineSnapshot of the local PC for the diagnostic from WMI, the registry, Win32
 * calls and the per-domain readers. CollectAsync moves the blocking work onto the thread pool.
 * Collect wraps each read in Part or PartAsync: these check cancellation first, catch the failure
 * types accepted by IsReadFailure, append "name : message" to one shared error list and return the
 * default. Disks and installed programs are read before the snapshot because later parts reuse
 * them. The error list is attached last, so it also holds messages that the security and stability
 * readers add through errors.Add.
 */
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using ValteFen.Core.Actions;
using ValteFen.Core.Drivers;
using ValteFen.Core.Memory;
using ValteFen.Core.Network;
using ValteFen.Core.Protection;
using ValteFen.Core.Repair;
using ValteFen.Core.Safety;
using ValteFen.Core.Software;
using ValteFen.Core.Startup;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Relevé réel de la machine pour le diagnostic : WMI, registre, journaux d'événements et les
/// lecteurs de chaque domaine. Chaque partie est lue à part ; une partie illisible reste à sa
/// valeur par défaut et son erreur est notée dans CollectionErrors.
/// </summary>
public sealed class WindowsSnapshotCollector : ISnapshotCollector
{
    // SMBIOS chassis types (Win32_SystemEnclosure.ChassisTypes).
    private static readonly ushort[] LaptopChassis = [8, 9, 10, 14, 30, 31, 32];
    /// <summary>
    /// DetectChassis tests the laptop list first, so an enclosure reporting both 3 and 10 reads as
    /// a laptop.
    /// </summary>
    private static readonly ushort[] DesktopChassis = [3, 4, 5, 6, 7, 13, 15, 16, 35, 36];

    /// <summary>
    /// _tasks is used only by the disk-maintenance part, _commands by the temperature and network
    /// parts, and _startup to count enabled startup entries.
    /// </summary>
    private readonly IScheduledTasks _tasks;
    private readonly ICommandRunner _commands;
    private readonly StartupManager _startup;

    public WindowsSnapshotCollector(IScheduledTasks tasks, ICommandRunner commands, StartupManager startup)
    {
        _tasks = tasks;
        _commands = commands;
        _startup = startup;
    }

    /// <summary>
    /// Sequential layout matches SYSTEM_POWER_STATUS: four one-byte fields, then two ints at
    /// offsets 4 and 8. Only ACLineStatus is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        /// <summary>
        /// 0 means on battery, 1 means on mains and 255 means unknown.
        /// </summary>
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    public Task<MachineSnapshot> CollectAsync(CancellationToken ct = default)
        // WMI, registry and event-log reads block, so collection runs on the thread pool.
        => Task.Run(() => Collect(ct), ct);

    /// <summary>
    /// The Part calls run one after another, even across the awaits, so the errors list is never
    /// written by two threads at once.
    /// </summary>
    private async Task<MachineSnapshot> Collect(CancellationToken ct)
    {
        var errors = new List<string>();
        // Turns "C:\" into "C:". ReadDriveSpace and ReadPreviousWindows add the backslash back,
        // and the bare form is what SystemDrive.Letter holds.
        var systemDrive = SystemProtection.SystemDrive.TrimEnd('\\');

        // Cancellation is checked before each part and never caught. A listed exception is stored
        // as "name : message" and that part keeps its default.
        T? Part<T>(string name, Func<T> read)
        {
            ct.ThrowIfCancellationRequested();
            try { return read(); }
            catch (Exception ex) when (IsReadFailure(ex))
            { errors.Add(name + " : " + ex.Message); return default; }
        }
        async Task<T?> PartAsync<T>(string name, Func<Task<T>> read)
        {
            ct.ThrowIfCancellationRequested();
            try { return await read().ConfigureAwait(false); }
            catch (Exception ex) when (IsReadFailure(ex))
            { errors.Add(name + " : " + ex.Message); return default; }
        }

        var memory = Part("Mémoire", ReadMemoryStatus);
        // Use 3 marks system memory arrays. Slot counts are summed across them; a failed read
        // gives 0, which becomes a null MemorySlots.
        var slots = Part("Mémoire", () => Wmi.Query(@"root\cimv2", "SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray")
            .Where(r => Wmi.UInt(r, "Use") == 3).Sum(r => Wmi.UInt(r, "MemoryDevices")));
        // Disks are read once: the diagnostic keeps its own form, the temperatures reuse them.
        var disks = Part("Disques", () => DiskReader.Read(systemDrive)) ?? [];
        var programs = Part("Programmes installés", ProgramInventory.Read) ?? [];
        // If the registry read fails, the snapshot still gets a name, with an empty version and
        // build 0.
        var os = Part("Windows", ReadOs) ?? new OsInfo("Windows", "", 0);

        // Initializers run top to bottom, so errors are listed in this order. Chassis, OnAcPower
        // and Uptime are not wrapped in Part because they cannot throw the listed failures or
        // handle them themselves.
        var snapshot = new MachineSnapshot
        {
            Os = os,
            Chassis = DetectChassis(),
            Cpu = Part("Processeur", ReadCpu),
            MemoryModules = Part("Mémoire", ReadModules) ?? [],
            MemorySlots = slots > 0 ? (int)slots : null,
            TotalMemoryBytes = memory?.TotalBytes ?? 0,
            MemoryLoadPercent = memory?.LoadPercent ?? 0,
            Disks = [.. disks.Select(d => new PhysicalDiskInfo(d.Model, d.SizeBytes, d.Media, d.Bus, d.Health, d.IsSystemDisk, d.Reliability))],
            SystemDrive = Part("Espace disque", () => ReadDriveSpace(systemDrive)),
            Gpus = Part("Carte graphique", ReadGpus) ?? [],
            BiosDate = Part("BIOS", () => Wmi.Date(Wmi.Query(@"root\cimv2", "SELECT ReleaseDate FROM Win32_BIOS").FirstOrDefault(), "ReleaseDate")),
            Battery = Part("Batterie", () => WindowsInventoryCollector.ReadBattery() is { } b
                ? new BatteryInfo(b.DesignCapacity, b.FullChargeCapacity) : null),
            CpuPerformanceLimitPercent = Part("Processeur", ReadPerformanceLimit),
            OnAcPower = ReadOnAcPower(),
            EnabledStartupItems = Part("Démarrage", () => (int?)_startup.List().Count(e => e.Item.Enabled)),
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            SystemProtection = Part("Protection du système", () => (ProtectionStatus?)SystemProtection.Read().Status),
            ProblemDevices = Part("Périphériques", DriverInventory.ReadProblemDevices) ?? [],
            Security = Part("Sécurité", () => SecurityReader.Read(errors.Add)),
            Stability = Part("Stabilité", () => StabilityReader.Read(30, errors.Add)),
            Temperatures = await PartAsync("Températures", () => TemperatureReader.ReadAsync(_commands, disks, ct)).ConfigureAwait(false) ?? [],
            Connections = await PartAsync("Réseau", () => NetworkReader.ReadAsync(_commands, ct: ct)).ConfigureAwait(false) ?? [],
            Browsers = Part("Navigateurs", BrowserProtectionScanner.ScanThisPc),
            UnwantedPrograms = [.. programs.Where(p => p.Unwanted is not null)],
            PreviousWindows = Part("Windows.old", () => ReadPreviousWindows(systemDrive)),
            Backup = Part("Sauvegardes", () => BackupReader.Read(programs.Select(p => p.Name))),
            Firmware = Part("Démarrage UEFI", WindowsInventoryCollector.ReadFirmware),
            TpmVersion = Part("Puce TPM", WindowsInventoryCollector.ReadTpmVersion),
            ProcessCount = Part("Processus", () => (int?)Process.GetProcesses().Length),
            Activation = Part("Activation", ActivationReader.Read),
            DiskMaintenance = Part("Entretien des disques", () => DiskMaintenanceReader.Read(_tasks)),
        };
        // The with-expression copies the snapshot and attaches the completed error list after
        // every part has run.
        return snapshot with { CollectionErrors = errors };
    }

    /// <summary>
    /// Any other exception, including OperationCanceledException, is not caught by Part and fails
    /// the whole collection.
    /// </summary>
    private static bool IsReadFailure(Exception ex) =>
        ex is ManagementException or COMException or UnauthorizedAccessException or SecurityException
            or InvalidCastException or FormatException or IOException or TimeoutException or ArgumentException
            or InvalidOperationException or OverflowException or NetworkInformationException
            or System.ComponentModel.Win32Exception;

    /// <summary>Nom, version affichée, build et édition de Windows, lus dans le registre.</summary>
    public static OsInfo ReadOs()
    {
        // Registry64 reads the 64-bit view even from a 32-bit process, so the values come from the
        // real CurrentVersion key.
        using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cv = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // A missing or non-numeric CurrentBuildNumber gives build 0, which also skips the Windows
        // 11 rename below.
        var build = int.TryParse(cv?.GetValue("CurrentBuildNumber") as string, out var b) ? b : 0;
        var name = (cv?.GetValue("ProductName") as string ?? "Windows").Trim();
        // Windows 11 still writes "Windows 10" in ProductName; the build tells them apart.
        if (build >= 22000) name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        // DisplayVersion ("23H2") exists from 20H2 on; older releases only have ReleaseId.
        var version = cv?.GetValue("DisplayVersion") as string ?? cv?.GetValue("ReleaseId") as string ?? "";
        // A missing EditionID becomes an empty string, not null.
        return new OsInfo(name, version, build, cv?.GetValue("EditionID") as string ?? "");
    }

    /// <summary>Mémoire physique totale, disponible et taux d'occupation.</summary>
    public static MemoryStats ReadMemoryStatus() => MemoryOptimizer.Read();

    /// <summary>Portable ou PC de bureau, d'après le type de boîtier déclaré par le BIOS ; Unknown si illisible.</summary>
    public static ChassisKind DetectChassis()
    {
        try
        {
            // A row without ChassisTypes, or whose value is not a ushort array, contributes
            // nothing. No rows at all ends in Unknown.
            var types = Wmi.Query(@"root\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure")
                .SelectMany(r => r.TryGetValue("ChassisTypes", out var v) && v is ushort[] t ? t : [])
                .ToList();
            return types.Any(LaptopChassis.Contains) ? ChassisKind.Laptop
                : types.Any(DesktopChassis.Contains) ? ChassisKind.Desktop
                : ChassisKind.Unknown;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Only these three types are caught here; other failures reach Collect, which does not
            // wrap this call in Part.
            return ChassisKind.Unknown;
        }
    }

    private static CpuInfo? ReadCpu()
    {
        var rows = Wmi.Query(@"root\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, L2CacheSize, L3CacheSize FROM Win32_Processor");
        // With no processor rows, Cpu stays null rather than being reported as zero cores.
        if (rows.Count == 0) return null;
        // Multi-socket machines add up their cores and threads.
        return new CpuInfo((Wmi.Str(rows[0], "Name") ?? "Processeur").Trim(),
            (int)rows.Sum(r => Wmi.UInt(r, "NumberOfCores")), (int)rows.Sum(r => Wmi.UInt(r, "NumberOfLogicalProcessors")),
            Wmi.UInt(rows[0], "L2CacheSize"), Wmi.UInt(rows[0], "L3CacheSize"));
    }

    /// <summary>
    /// Modules reporting a capacity of 0 are dropped, so they are not counted as installed memory.
    /// </summary>
    private static IReadOnlyList<MemoryModule> ReadModules() =>
        Wmi.Query(@"root\cimv2", "SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory")
            .Select(m => new MemoryModule(Wmi.ULong(m, "Capacity"), Wmi.UInt(m, "Speed"), Wmi.UInt(m, "ConfiguredClockSpeed"),
                Wmi.UInt(m, "SMBIOSMemoryType"), (Wmi.Str(m, "DeviceLocator") ?? "").Trim()))
            .Where(m => m.CapacityBytes != 0)
            .ToList();

    private static DriveSpace? ReadDriveSpace(string letter)
    {
        // DriveInfo needs the root form "C:\". A drive that is not ready gives a null SystemDrive
        // instead of an exception.
        var drive = new DriveInfo(letter + @"\");
        return drive.IsReady ? new DriveSpace(letter, (ulong)drive.TotalSize, (ulong)drive.AvailableFreeSpace) : null;
    }

    /// <summary>
    /// The name falls back to "Carte graphique", the driver version to an empty string.
    /// </summary>
    private static IReadOnlyList<GpuInfo> ReadGpus() =>
        Wmi.Query(@"root\cimv2", "SELECT Name, PNPDeviceID, DriverVersion, DriverDate FROM Win32_VideoController")
            // Virtual adapters (remote desktop, mirror drivers) are enumerated under ROOT\.
            .Where(r => !(Wmi.Str(r, "PNPDeviceID") ?? "").StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase))
            .Select(r => new GpuInfo(Wmi.Str(r, "Name")?.Trim() ?? "Carte graphique", Wmi.Str(r, "DriverVersion") ?? "", Wmi.Date(r, "DriverDate")))
            .ToList();

    /// <summary>Part des performances que le processeur s'autorise (100 = aucun bridage).</summary>
    private static double? ReadPerformanceLimit()
    {
        // Only the _Total instance is read. When that counter class returns no row, the limit is
        // null rather than 0.
        var total = Wmi.Query(@"root\cimv2",
            "SELECT PercentPerformanceLimit FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name='_Total'").FirstOrDefault();
        return total is null ? null : Wmi.UInt(total, "PercentPerformanceLimit");
    }

    /// <summary>Unknown (255) and a failed call both read as mains power, like the snapshot's default.</summary>
    private static bool ReadOnAcPower() => !GetSystemPowerStatus(out var status) || status.ACLineStatus != 0;

    private static PreviousWindowsInfo? ReadPreviousWindows(string systemDrive)
    {
        // For a system drive "C:" this is "C:\Windows.old". When the folder is absent the part is
        // null, not an error.
        var folder = Path.Combine(systemDrive + @"\", "Windows.old");
        if (!Directory.Exists(folder)) return null;
        long? bytes;
        try
        {
            // Reparse points are skipped so junctions are not followed into other folders.
            // Inaccessible entries are skipped silently, so the total can be lower than the
            // folder's real size.
            bytes = new DirectoryInfo(folder)
                .EnumerateFiles("*", new System.IO.EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                })
                .Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The date alone still tells the user the folder is there.
            bytes = null;
        }
        // The creation time is read even when the size could not be summed.
        return new PreviousWindowsInfo(Directory.GetCreationTime(folder), bytes);
    }
}
