/*
 * Tests how hardware data becomes French report text and verdicts. One test builds a fixed
 * inventory, collects it and checks the lines of the text report. Others pass hand-built ATA SMART
 * sectors and NVMe health logs through the parsers, the reliability mapping and the health
 * assessment. The remaining tests cover the powercfg battery report with a fake command runner and
 * the parsing of nvidia-smi output.
 */
using System.Buffers.Binary;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.SystemInfo;
using Xunit;

namespace ValteFen.Tests;

public class SystemInfoTests
{
    /// <summary>
    /// One binary gibibyte. Sizes built from it print as whole "Go", so 465 * GiB appears as "465
    /// Go".
    /// </summary>
    private const ulong GiB = 1UL << 30;

    /// <summary>
    /// Hands back the inventory it was built with, so the test checks only the report formatting
    /// and not the reading of real hardware.
    /// </summary>
    private sealed class FakeInventoryCollector(SystemInventory inventory) : IInventoryCollector
    {
        public Task<SystemInventory> CollectAsync(CancellationToken ct = default) => Task.FromResult(inventory);
    }

    [Fact]
    public async Task Inventory_is_copied_as_text()
    {
        IInventoryCollector collector = new FakeInventoryCollector(new SystemInventory
        {
            CollectedAt = new DateTimeOffset(2026, 5, 4, 9, 30, 0, TimeSpan.FromHours(2)),
            Windows = new WindowsDetails("Windows 10 Pro", "22H2", 19045, 4291, "PC-SALON", TimeSpan.FromHours(26),
                FirmwareMode.Uefi, true, "2.0", new ActivationStatus(ActivationState.Activated, null)),
            Processor = new ProcessorDetails("Intel(R) Core(TM) i5-8400 CPU @ 2.80GHz", "LGA1151", 6, 6, 2800, 384, 1536, 9216, true),
            Memory = new MemoryDetails(16 * GiB, 40, 4, [new MemoryModuleDetails("DIMM1", 16 * GiB, 3200, 2666, 26, "Kingston", "")]),
            Disks =
            [
                new DiskDetails(0, "Samsung SSD 860", "FW1", 465 * GiB, DiskMedia.Ssd, DiskBus.Sata, DiskHealth.Healthy, true,
                    new DiskReliability(35, null, 5, null, null, null, null), [new VolumeDetails("C:", "", "NTFS", 465 * GiB, 100 * GiB)]),
            ],
        });

        var text = InventoryReport.ToText(await collector.CollectAsync());

        Assert.StartsWith("ValteFen — Informations système du 04/05/2026 à 09:30", text);
        var lines = text.Split(Environment.NewLine);
        Assert.Contains("[Windows]", lines);
        Assert.Contains("Système : Windows 10 Pro 22H2", lines);
        Assert.Contains("Version : 19045.4291", lines);
        Assert.Contains("Activation : Activé", lines);
        Assert.Contains("Allumé depuis : 1 j 2 h", lines);
        Assert.Contains("Démarrage : UEFI, démarrage sécurisé activé", lines);
        Assert.Contains("Windows 11 : Compatible : mise à niveau gratuite", lines);
        // The 2800 MHz base clock appears in GHz with a French decimal comma.
        Assert.Contains("Fréquence de base : 2,80 GHz", lines);
        Assert.Contains("DIMM1 : 16 Go DDR4 · 2666 MHz (prévue pour 3200 MHz) · Kingston", lines);
        Assert.Contains("Samsung SSD 860 (465 Go · SSD SATA · disque de Windows) : Bon état", lines);
        Assert.Contains("  Santé restante : 95 % (usure 5 % de la durée de vie prévue)", lines);
        Assert.Contains("  C: — 100 Go libres sur 465 Go", lines);
        // Parts that were not read leave no empty section.
        Assert.DoesNotContain("[Batterie]", lines);
        Assert.DoesNotContain("[Carte graphique]", lines);
    }

    /// <summary>One 12-byte entry of a SMART data sector: id, flags, current, worst, 6-byte raw, reserved.</summary>
    private static void Attribute(byte[] sector, int index, byte id, byte current, ulong raw)
    {
        // Entries start after a 2-byte header. Index 1 therefore spans bytes 14 to 25, which is
        // why the threshold for the second entry is written at offset 14.
        var entry = sector.AsSpan(2 + index * 12, 12);
        entry[0] = id;
        // The same value goes into both the current and the worst bytes.
        entry[3] = current;
        entry[4] = current;
        // Writes the raw value little-endian into six bytes, so any bits above 48 are dropped.
        for (int i = 0; i < 6; i++) entry[5 + i] = (byte)(raw >> (8 * i));
    }

    [Fact]
    public void Ata_smart_sectors_are_parsed_and_judged()
    {
        var data = new byte[512];
        Attribute(data, 0, 0x05, 100, 12);
        Attribute(data, 1, 0xC2, 59, 0x0032_0014_0029);
        Attribute(data, 2, 0xB1, 93, 150);
        Attribute(data, 3, 0x09, 98, 0x0001_0000_1234);
        // A current value of 1 against the threshold of 10 set below makes this attribute the only
        // failing one.
        Attribute(data, 4, 0xC5, 1, 0);
        var thresholds = new byte[512];
        // Thresholds are found by id, not by position.
        thresholds[2] = 0xC5; thresholds[3] = 10;
        thresholds[14] = 0x05; thresholds[15] = 36;

        var attributes = AtaSmart.Parse(data, thresholds);

        Assert.Equal([0x05, 0xC2, 0xB1, 0x09, 0xC5], attributes.Select(a => a.Id));
        Assert.Equal(new SmartAttribute(0x05, 100, 100, 36, 12), attributes[0]);
        Assert.Equal(0x0001_0000_1234UL, attributes[3].Raw);
        Assert.Equal([0xC5], attributes.Where(a => a.IsFailing).Select(a => a.Id));
        // With no threshold sector, no attribute counts as failing, not even the one whose current
        // value is 1.
        Assert.DoesNotContain(AtaSmart.Parse(data, []), a => a.IsFailing);

        var r = AtaSmart.ToReliability(attributes, DiskMedia.Ssd, "Crucial MX500");
        // The expected temperature of 41 is 0x29, the lowest byte of that raw value. A current
        // value of 93 gives a wear of 100 - 93 = 7. The power-on hours keep only 0x1234, not the
        // higher bytes.
        Assert.Equal((41u, 7u, 0x1234u, 12UL), (r.TemperatureC, r.WearPercent, r.PowerOnHours, r.ReallocatedSectors));
        Assert.Equal(["seuil de défaillance SMART atteint : secteurs instables"], r.Failures);
        // A failing attribute forces a Replace verdict even though the disk reports itself as
        // healthy.
        Assert.Equal(DiskVerdict.Replace, DiskHealthAnalyzer.Assess(DiskHealth.Healthy, DiskMedia.Ssd, r).Verdict);
    }

    [Fact]
    public void Nvme_health_log_is_parsed()
    {
        var log = new byte[NvmeHealthLog.Size];
        log[0] = 0x04;
        // The NVMe composite temperature is in kelvin, so 318 must come out as 318 - 273 = 45 °C.
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1), 318);
        log[3] = 100;
        log[4] = 10;
        log[5] = 3;
        // Data units written count thousands of 512-byte blocks, so 1000 units give 512,000,000
        // bytes.
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(48), 1000);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(112), 50);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(128), 1200);

        var r = NvmeHealthLog.Parse(log).ToReliability();

        Assert.Equal((45u, 3u, 1200u, 50u, 512_000_000UL), (r.TemperatureC, r.WearPercent, r.PowerOnHours, r.StartStopCycles, r.BytesWritten));
        Assert.Equal(["le disque signale lui-même une fiabilité dégradée"], r.Failures);
        // A buffer shorter than the full log size is rejected.
        Assert.Throws<ArgumentException>(() => NvmeHealthLog.Parse(new byte[100]));
    }

    /// <summary>Records each call; on success writes the report where powercfg was told to.</summary>
    private sealed class FakeCommands(int exitCode) : ValteFen.Core.Repair.ICommandRunner
    {
        public List<string> Calls { get; } = [];

        public Task<ValteFen.Core.Repair.CommandResult> RunAsync(string executable, string arguments, Action<string>? onLine = null, CancellationToken ct = default)
        {
            Calls.Add(executable + " " + arguments);
            // Takes the text between the first pair of double quotes, the /output path, and
            // creates the report there, much as powercfg would.
            if (exitCode == 0) File.WriteAllText(arguments.Split('"')[1], "<html></html>");
            return Task.FromResult(new ValteFen.Core.Repair.CommandResult(exitCode, ""));
        }
    }

    [Fact]
    public async Task Battery_report_is_written_by_powercfg_in_documents_and_a_failure_gives_no_path()
    {
        var documents = Directory.CreateTempSubdirectory("valtefen-battery-").FullName;
        try
        {
            // The file name is built from the given date in year-month-day order, placed under the
            // given Documents folder.
            string path = BatteryReport.DefaultPath(Path.Combine(documents, "Documents"), new DateTime(2026, 5, 4));
            var commands = new FakeCommands(0);

            Assert.Equal(path, await BatteryReport.GenerateAsync(commands, path));
            Assert.Equal(Path.Combine(documents, "Documents", "Rapport de batterie 2026-05-04.html"), path);
            Assert.Equal($"powercfg.exe /batteryreport /output \"{path}\"", Assert.Single(commands.Calls));
            // Removed first, so the failing run starts with no report on disk.
            File.Delete(path);
            Assert.Null(await BatteryReport.GenerateAsync(new FakeCommands(1), path));
            // A bare relative file name is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => BatteryReport.GenerateAsync(commands, "rapport.html"));
        }
        finally
        {
            Directory.Delete(documents, recursive: true);
        }
    }

    [Fact]
    public void Gpu_temperatures_are_read_from_nvidia_smi_and_out_of_range_lines_dropped()
    {
        // Readings of 0 and 140 fall outside the accepted range, so their lines are dropped. In
        // the kept line, "[N/A]" becomes null.
        var readings = TemperatureReader.ParseNvidiaSmi("NVIDIA GeForce RTX 3060, 64, 12, [N/A]\r\nNVIDIA T400, 0, 5, 30\r\nAutre, 140, 1, 1\r\n");

        Assert.Equal([new TemperatureReading("NVIDIA GeForce RTX 3060", 64, TemperatureSource.Graphics, 12, null)], readings);
    }
}
