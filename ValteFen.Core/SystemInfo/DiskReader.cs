/*
 * Builds the list of physical disks from the Windows storage WMI namespace. It first maps every
 * partition with an ASCII drive letter to its disk number. Then, for each MSFT_PhysicalDisk, it
 * attaches the ready volumes on that disk, works out the media, bus and health, and merges the WMI
 * reliability counters with SmartReader data. The system disk is the one that owns a partition
 * with the requested letter, and it is placed first.
 */
using System.Linq;
using System.Management;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Files;
namespace ValteFen.Core.SystemInfo;

/// <summary>
/// Lecture des disques via Storage Management (MSFT_PhysicalDisk, MSFT_Partition).
/// Les compteurs de fiabilité viennent de MSFT_StorageReliabilityCounter, complétés par SmartReader.
/// </summary>
static class DiskReader
{
    private const string Scope = @"root\Microsoft\Windows\Storage";

    /// <summary>
    /// Only the first character of systemLetter is used, upper-cased, so the string must not be
    /// empty.
    /// </summary>
    public static IReadOnlyList<DiskDetails> Read(string systemLetter)
    {
        var letter = char.ToUpperInvariant(systemLetter[0]);

        // Partitions with no drive letter get '\0' and are dropped by the ASCII-letter filter, so
        // they can neither supply volumes nor mark the system disk.
        List<(uint DiskNumber, char Letter)> partitions = [.. Wmi.Query(Scope, "SELECT DiskNumber, DriveLetter FROM MSFT_Partition")
            .Select(r =>
            {
                r.TryGetValue("DriveLetter", out var d);
                return (DiskNumber: Wmi.UInt(r, "DiskNumber"),
                        Letter: d is null ? '\0' : char.ToUpperInvariant(Convert.ToChar(d)));
            })
            .Where(p => char.IsAsciiLetter(p.Letter))];

        List<DiskDetails> disks = [];
        using ManagementObjectSearcher search = new(new ManagementScope(Scope), new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"),
            new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = true, Rewindable = false });
        using ManagementObjectCollection found = search.Get();
        foreach (ManagementBaseObject raw in found)
        {
            using ManagementObject disk = (ManagementObject)raw;
            // An unparseable DeviceId becomes uint.MaxValue, a marker that later skips SmartReader
            // and the direct seek-penalty query.
            var number = uint.TryParse(disk["DeviceId"]?.ToString(), out var n) ? n : uint.MaxValue;

            List<VolumeDetails> volumes = [.. partitions.Where(p => p.DiskNumber == number)
                .Select(p => ReadVolume(p.Letter))
                .OfType<VolumeDetails>()
                .OrderBy(v => v.Letter)];

            var friendlyName = disk["FriendlyName"]?.ToString()?.Trim() ?? "Disque";
            // Volumes are gathered before this call so that Media can fall back to probing them
            // when MediaType is unspecified.
            var media = Media(Convert.ToUInt32(disk["MediaType"] ?? 0u), number, volumes);
            // Codes 3 and 11 both map to Sata; any other code, including a missing property read
            // as 0, gives Other.
            var bus = Convert.ToUInt32(disk["BusType"] ?? 0u) switch
            {
                3 or 11 => DiskBus.Sata,
                17 => DiskBus.Nvme,
                7 => DiskBus.Usb,
                _ => DiskBus.Other,
            };

            var reliability = ReadReliability(disk);
            // SmartReader is only queried with a real disk number; its result takes precedence
            // through MergeWith, and Reliability is null when both sources are null.
            var smart = number != uint.MaxValue ? SmartReader.Read(number, bus, media, friendlyName) : null;

            disks.Add(new(
                Number: number,
                Model: friendlyName,
                Firmware: disk["FirmwareVersion"]?.ToString()?.Trim() ?? "",
                SizeBytes: Convert.ToUInt64(disk["Size"] ?? 0UL),
                Media: media,
                Bus: bus,
                Health: Convert.ToUInt32(disk["HealthStatus"] ?? 5u) switch
                {
                    0 => DiskHealth.Healthy,
                    1 => DiskHealth.Warning,
                    2 => DiskHealth.Unhealthy,
                    _ => DiskHealth.Unknown,
                },
                IsSystemDisk: partitions.Any(p => p.DiskNumber == number && p.Letter == letter),
                Reliability: smart?.MergeWith(reliability) ?? reliability,
                Volumes: volumes));
        }

        // True sorts after false, so descending order puts the system disk first; disks 0, 1
        // (system), 2 come out as 1, 0, 2.
        return [.. disks.OrderByDescending(d => d.IsSystemDisk).ThenBy(d => d.Number)];
    }

    /// <summary>
    /// MSFT_PhysicalDisk.MediaType vaut 0 (non spécifié) sur les disques NVMe courants de
    /// Windows 11, alors que la lettre interroge correctement
    /// IOCTL_STORAGE_QUERY_PROPERTY (BusType=17, SeekPenalty=false). Chaîne de repli, de la
    /// plus spécifique à la plus permissive : le numéro de disque exact, puis tout volume
    /// d'une de ses partitions capable d'interroger la propriété. Vraiment inconnu si tout
    /// échoue, et on ne le devine pas.
    /// </summary>
    private static DiskMedia Media(uint mediaType, uint number, IReadOnlyList<VolumeDetails> volumes) => mediaType switch
    {
        3 => DiskMedia.Hdd,
        4 => DiskMedia.Ssd,
        _ => ((number == uint.MaxValue
                ? null
                : StorageKind.PhysicalDiskHasSeekPenalty(number))
                  ?? volumes.Select(v => StorageKind.VolumeHasSeekPenalty(v.Letter[0])).FirstOrDefault(p => p.HasValue))
             switch
             {
                 // FirstOrDefault over bool? yields null when no volume answers, so for example a
                 // marker number with no ready volumes ends at Unknown.
                 true => DiskMedia.Hdd,
                 false => DiskMedia.Ssd,
                 _ => DiskMedia.Unknown,
             },
    };

    /// <summary>
    /// Returns null for a drive that is not ready, which the caller's OfType filter then discards.
    /// </summary>
    private static VolumeDetails? ReadVolume(char letter)
    {
        DriveInfo drive = new($@"{letter}:\");
        return drive.IsReady
            ? new(letter + ":", drive.VolumeLabel, drive.DriveFormat, (ulong)drive.TotalSize, (ulong)drive.AvailableFreeSpace)
            : null;
    }

    /// <summary>
    /// MSFT_StorageReliabilityCounter : 0 signifie "non exposé", pas "0 °C" ni "0 h".
    /// Permissions plus strictes que les autres classes WMI : fonctionne admin/elevé.
    /// </summary>
    private static DiskReliability? ReadReliability(ManagementObject disk)
    {
        // Only the four listed exception types are swallowed and turned into a null result; any
        // other exception propagates to Read.
        try
        {
            using ManagementObjectCollection counters = disk.GetRelated("MSFT_StorageReliabilityCounter");
            foreach (ManagementBaseObject raw in counters)
            {
                // Positive treats 0 as absent, while Count keeps 0, because zero uncorrected
                // errors is a real value.
                uint? Positive(string name) { var v = raw[name]; return v is null ? null : Convert.ToUInt32(v) is > 0 and var x ? x : null; }
                ulong? Count(string name) { var v = raw[name]; return v is null ? null : Convert.ToUInt64(v); }

                // Only the first related counter is used; the method returns inside the loop.
                using var counter = (ManagementObject)raw;
                return new DiskReliability(
                    TemperatureC: Positive("Temperature"),
                    TemperatureMaxC: Positive("TemperatureMax"),
                    WearPercent: Positive("Wear"),
                    PowerOnHours: Positive("PowerOnHours"),
                    ReadErrorsUncorrected: Count("ReadErrorsUncorrected"),
                    WriteErrorsUncorrected: Count("WriteErrorsUncorrected"),
                    StartStopCycles: Positive("StartStopCycleCount"));
            }
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException or InvalidOperationException) { }

        // Reached when no counter is related to the disk or a listed exception was caught.
        return null;
    }
}
