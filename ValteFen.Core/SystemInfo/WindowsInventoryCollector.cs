/*
 * Gathers a hardware and Windows inventory from WMI, the registry, a kernel32 call and the .NET
 * network APIs, running the blocking reads on a thread-pool task. Collect wraps each section in a
 * local guard that checks cancellation, catches a fixed set of read exceptions, records them in a
 * shared error list as "name : message" and leaves that section null or empty. The disk list is
 * read first because the temperature section reuses it. Free-text firmware strings pass through a
 * placeholder filter, and network adapters through a virtual-adapter filter, so vendor filler text
 * and tunnel adapters stay out of the result.
 */
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Safety;
using Microsoft.Win32;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

namespace ValteFen.Core.SystemInfo;

public sealed class WindowsInventoryCollector : IInventoryCollector
{
    [DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out int firmwareType);
    /// <summary>
    /// Entries here are compared against the whole trimmed value, while the prefixes below only
    /// need to start it; both comparisons ignore case.
    /// </summary>
    private static readonly string[] PlaceholderValues = { "oem", "none", "unknown", "n/a", "undefined", "base board", "product name", "manufacturer" };
    private static readonly string[] PlaceholderPrefixes = { "system manufacturer", "system product name", "to be filled", "default string", "not applicable", "not specified", "o.e.m" };

    public Task<SystemInventory> CollectAsync(CancellationToken ct = default)
    {
        // The token is also given to Task.Run, so a token cancelled before the task starts cancels
        // it without running any query.
        return Task.Run(() => Collect(ct), ct);
    }

    /// <summary> Each part is read independently: a failure in one never empties the report. </summary>
    private static SystemInventory Collect(CancellationToken ct)
    {
        var errors = new List<string>();
        // The drive is taken from the root of the Windows folder, e.g. "C:\Windows" gives "C:\",
        // trimmed to "C:"; "C:" is also the fallback when no root is found.
        var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\') ?? "C:";

        // Cancellation is checked before each section and OperationCanceledException is not in the
        // filter, so it stops the whole collection; any exception type not listed also escapes.
        T? Part<T>(string name, Func<T> read)
        {
            ct.ThrowIfCancellationRequested();
            try { return read(); }
            catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or SecurityException
                                          or InvalidCastException or FormatException or IOException or TimeoutException or ArgumentException
                                          or InvalidOperationException or OverflowException or NetworkInformationException)
            { errors.Add(name + " : " + ex.Message); return default; }
        }

        // Read before the initializer so the temperature section can be given the same disk list;
        // a failed read becomes an empty array.
        var disks = Part("Disques", () => DiskReader.Read(systemDrive)) ?? Array.Empty<DiskDetails>();
        // IsAdministrator is not guarded by Part; the temperature reader is awaited synchronously
        // with GetResult, which blocks this worker thread rather than the caller.
        return new SystemInventory
        {
            IsAdministrator = Elevation.IsAdministrator(),
            Windows = Part("Windows", ReadWindows),
            Processor = Part("Processeur", ReadProcessor),
            Board = Part("Carte mère", ReadBoard),
            Memory = Part("Mémoire", ReadMemory),
            Gpus = Part("Carte graphique", ReadGpus) ?? Array.Empty<GpuDetails>(),
            Disks = disks,
            Network = Part("Réseau", ReadNetwork) ?? Array.Empty<NetworkAdapterDetails>(),
            Battery = Part("Batterie", ReadBattery),
            Temperatures = Part("Températures", () => TemperatureReader.ReadAsync(new Repair.WindowsCommandRunner(), disks, ct).GetAwaiter().GetResult()) ?? Array.Empty<TemperatureReading>(),
            Backup = Part("Sauvegardes", () => BackupReader.Read(Software.ProgramInventory.Read().Select(p => p.Name))),
            Errors = errors
        };
    }

    private static WindowsDetails ReadWindows()
    {
        var os = WindowsSnapshotCollector.ReadOs();
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cv = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        using var sb = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        // A missing or non-integer UBR becomes 0; Secure Boot is null unless the value is an
        // integer, and only 1 counts as enabled; uptime comes from TickCount64.
        return new WindowsDetails(os.Name, os.DisplayVersion, os.Build, (cv?.GetValue("UBR") as int?) ?? 0, Environment.MachineName,
            TimeSpan.FromMilliseconds(Environment.TickCount64), ReadFirmware(),
            sb?.GetValue("UEFISecureBootEnabled") is int sbv ? sbv == 1 : null, ReadTpmVersion(), ActivationReader.Read());
    }

    internal static FirmwareMode ReadFirmware()
    {
        // A failed call and any type other than 1 or 2 both give Unknown.
        return GetFirmwareType(out var type)
            ? type switch
            {
                1 => FirmwareMode.Bios,
                2 => FirmwareMode.Uefi,
                _ => FirmwareMode.Unknown
            }
            : FirmwareMode.Unknown;
    }

    internal static string? ReadTpmVersion()
    {
        // Without elevation no query is made; null means the version could not be read, whereas an
        // empty string means the query ran but returned no TPM row.
        if (!Elevation.IsAdministrator()) return null;
        try
        {
            var tpm = Wmi.Query(@"root\cimv2\Security\MicrosoftTpm", "SELECT SpecVersion FROM Win32_Tpm").FirstOrDefault();
            // Only the first comma-separated entry is kept, e.g. "2.0, 0, 1.38" gives "2.0".
            return tpm == null ? "" : (Wmi.Str(tpm, "SpecVersion") ?? "").Split(',')[0].Trim();
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException) { return null; }
    }

    private static ProcessorDetails? ReadProcessor()
    {
        var rows = Wmi.Query(@"root\cimv2", "SELECT Name, SocketDesignation, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, VirtualizationFirmwareEnabled FROM Win32_Processor");
        if (rows.Count == 0) return null;
        // Name, socket, clock speed and fallback cache sizes come from the first processor row,
        // but core and thread counts are summed over every row, e.g. two rows of 8 cores give 16.
        var cpu = rows[0];
        var caches = Wmi.Query(@"root\cimv2", "SELECT Level, InstalledSize FROM Win32_CacheMemory");
        // Takes the first cache row of the given level, or the fallback when none matches: level 3
        // falls back to 0, levels 4 and 5 to the processor's L2CacheSize and L3CacheSize.
        uint CacheKb(uint level, uint fallback) => caches.Where(c => Wmi.UInt(c, "Level") == level).Select(c => Wmi.UInt(c, "InstalledSize")).FirstOrDefault(fallback);
        return new ProcessorDetails(
            (Wmi.Str(cpu, "Name") ?? "Processeur").Trim(), Wmi.Str(cpu, "SocketDesignation")?.Trim() ?? "",
            (int)rows.Sum(r => Wmi.UInt(r, "NumberOfCores")), (int)rows.Sum(r => Wmi.UInt(r, "NumberOfLogicalProcessors")),
            Wmi.UInt(cpu, "MaxClockSpeed"), CacheKb(3, 0), CacheKb(4, Wmi.UInt(cpu, "L2CacheSize")), CacheKb(5, Wmi.UInt(cpu, "L3CacheSize")),
            cpu.TryGetValue("VirtualizationFirmwareEnabled", out var v) && v is bool b ? b : null);
    }

    private static BoardDetails ReadBoard()
    {
        var sys = Wmi.Query(@"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
        var bb = Wmi.Query(@"root\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
        var bios = Wmi.Query(@"root\cimv2", "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        // Every string goes through Meaningful, so placeholder text is stored as an empty string;
        // only the BIOS date is taken as is.
        return new BoardDetails(Meaningful(Wmi.Str(sys, "Manufacturer")), Meaningful(Wmi.Str(sys, "Model")), Meaningful(Wmi.Str(bb, "Manufacturer")),
            Meaningful(Wmi.Str(bb, "Product")), Meaningful(Wmi.Str(bios, "Manufacturer")), Meaningful(Wmi.Str(bios, "SMBIOSBIOSVersion")),
            Wmi.Date(bios, "ReleaseDate"));
    }

    internal static string Meaningful(string? value)
    {
        // Trimmed values shorter than two characters become empty, as do exact placeholders and
        // anything starting with a listed prefix: "OEM" and "To Be Filled By O.E.M." become "",
        // but "OEM Corp" is kept.
        var v = value?.Trim() ?? "";
        return v.Length >= 2 && !PlaceholderValues.Any(p => v.Equals(p, StringComparison.OrdinalIgnoreCase))
            && !PlaceholderPrefixes.Any(p => v.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ? v : "";
    }

    private static MemoryDetails ReadMemory()
    {
        var status = WindowsSnapshotCollector.ReadMemoryStatus();
        var modules = Wmi.Query(@"root\cimv2", "SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory")
            .Select(m => new MemoryModuleDetails((Wmi.Str(m, "DeviceLocator") ?? "").Trim(), Wmi.ULong(m, "Capacity"), Wmi.UInt(m, "Speed"), Wmi.UInt(m, "ConfiguredClockSpeed"), Wmi.UInt(m, "SMBIOSMemoryType"), Meaningful(Wmi.Str(m, "Manufacturer")), Meaningful(Wmi.Str(m, "PartNumber")))).Where(m => m.CapacityBytes != 0).ToList();
        // Only arrays whose Use is 3 are counted; a total of 0 is reported as null rather than
        // zero slots.
        var slots = Wmi.Query(@"root\cimv2", "SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray").Where(r => Wmi.UInt(r, "Use") == 3).Sum(r => Wmi.UInt(r, "MemoryDevices"));
        return new MemoryDetails(status.TotalBytes, status.LoadPercent, slots > 0 ? (int)slots : null, modules);
    }

    private static IReadOnlyList<GpuDetails> ReadGpus()
    {
        // Read once up front; lookups by adapter name ignore case, matching the dictionary's
        // comparer.
        var memory = ReadGpuMemoryFromRegistry();
        // Adapters whose PNPDeviceID starts with ROOT\ are skipped.
        return Wmi.Query(@"root\cimv2", "SELECT Name, PNPDeviceID, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController")
            .Where(r => !(Wmi.Str(r, "PNPDeviceID") ?? "").StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase))
            .Select(r =>
            {
                var name = Wmi.Str(r, "Name")?.Trim() ?? "Carte graphique";
                var horizontal = Wmi.UInt(r, "CurrentHorizontalResolution");
                var vertical = Wmi.UInt(r, "CurrentVerticalResolution");
                var refresh = Wmi.UInt(r, "CurrentRefreshRate");
                // The registry's 64-bit value is authoritative; Win32_VideoController.AdapterRAM is a 32-bit value.
                var memoryBytes = memory.TryGetValue(name, out var wide) ? wide : Wmi.ULong(r, "AdapterRAM");
                // Zero memory becomes null; the resolution string needs both dimensions above 0
                // and adds the refresh rate only above 1, e.g. "1920 × 1080 à 60 Hz".
                return new GpuDetails(name, memoryBytes == 0 ? null : memoryBytes, Wmi.Str(r, "DriverVersion") ?? "", Wmi.Date(r, "DriverDate"),
                    horizontal > 0 && vertical > 0 ? $"{horizontal} × {vertical}{(refresh > 1 ? $" à {refresh} Hz" : "")}" : null);
            }).ToList();
    }

    private static Dictionary<string, ulong> ReadGpuMemoryFromRegistry()
    {
        var values = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var adapters = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        // Only all-digit subkeys such as "0000" are visited; a missing class key yields an empty
        // map.
        foreach (var name in adapters?.GetSubKeyNames().Where(n => n.All(char.IsDigit)) ?? Array.Empty<string>())
        {
            try
            {
                using var key = adapters!.OpenSubKey(name);
                // Entries without a string DriverDesc have no name to match against WMI, so they
                // are skipped.
                if (key?.GetValue("DriverDesc") is not string driver)
                {
                    continue;
                }
                // Only a positive value stored as a long is taken; when two entries share a
                // description, the later one overwrites the earlier.
                if (key.GetValue("HardwareInformation.qwMemorySize") is long size && size > 0)
                {
                    values[driver.Trim()] = (ulong)size;
                }
            }
            catch (SecurityException)
            {
                // One protected adapter entry must not lose the memory values of the other GPUs.
            }
        }

        return values;
    }

    /// <summary> Virtual and filter adapters (hotspot, VPN, Hyper-V, enrollment-style "-1234" clones) would bury the real connection. </summary>
    private static readonly string[] VirtualAdapterHints =
    {
        "virtual", "hyper-v", "vmware", "virtualbox", "tap-", "wan miniport", "loopback",
        "bluetooth", "npcap", "wintun", "wireguard", "tailscale", "zerotier", "vpn", "pseudo"
    };

    private static IReadOnlyList<NetworkAdapterDetails> ReadNetwork()
    {
        // Keeps interfaces that are up, of an Ethernet or Wi-Fi type, and whose description and
        // name both pass the virtual filter; duplicates on the record's Name keep the first
        // occurrence.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet
                && !IsFilterOrVirtual(n.Description) && !IsFilterOrVirtual(n.Name))
            .Select(n => new NetworkAdapterDetails(n.Description, n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211, n.Speed))
            .DistinctBy(n => n.Name).ToList();
    }

    /// <summary>
    /// A case-insensitive substring hit or a trailing dash plus four digits marks an adapter as
    /// virtual, e.g. "Intel Ethernet-0001" is excluded while "Ethernet 2" is kept.
    /// </summary>
    internal static bool IsFilterOrVirtual(string name)
        => VirtualAdapterHints.Any(h => name.Contains(h, StringComparison.OrdinalIgnoreCase))
           || Regex.IsMatch(name, @"-\d{4}$");

    internal static BatteryDetails? ReadBattery()
    {
        var present = Wmi.Query(@"root\cimv2", "SELECT Name FROM Win32_Battery");
        // Without a Win32_Battery row, the root\wmi classes are not queried at all.
        if (present.Count == 0) return null;
        var design = Wmi.UInt(Wmi.Query(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData").FirstOrDefault(), "DesignedCapacity");
        var full = Wmi.UInt(Wmi.Query(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity").FirstOrDefault(), "FullChargedCapacity");
        // Only a ManagementException from the cycle query is absorbed here; other failures reach
        // the Part guard and drop the whole battery section.
        uint? cycles = null;
        try
        {
            var c = Wmi.UInt(Wmi.Query(@"root\wmi", "SELECT CycleCount FROM BatteryCycleCount").FirstOrDefault(), "CycleCount");
            // A reported count of 0 is treated as unknown rather than as a new battery.
            cycles = c > 0 ? c : null;
        }
        catch (ManagementException) { /* not all batteries report a cycle count */ }
        // If either capacity is 0 no battery details are returned, even when a battery is present.
        return design > 0 && full > 0 ? new BatteryDetails(design, full, cycles) : null;
    }
}
