/*
 * Checks how a machine snapshot becomes a diagnostic report. DiagnosticService asks an
 * ISnapshotCollector for a MachineSnapshot, DiagnosticAnalyzer.Analyze turns it into findings for
 * a given date, and DiagnosticReport scores them and splits them into problems and strengths. Most
 * tests start from Bare, which holds only an OS of build 0 with every optional part absent. They
 * add one part with a with-expression and analyse at a fixed date, so date-based rules stay
 * repeatable. Stability parsing, disk wear assessment and the Windows 11 readiness check are
 * tested through their static helpers.
 */
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Software;
using ValteFen.Core.SystemInfo;
using Xunit;

namespace ValteFen.Tests;

public class DiagnosticTests
{
    /// <summary>
    /// Bytes in one gibibyte (2^30), so sizes can be written as a number of GiB.
    /// </summary>
    private const ulong GiB = 1UL << 30;

    /// <summary>
    /// Returns the given snapshot as is, which lets a test check report.Snapshot by reference.
    /// </summary>
    private sealed class FakeSnapshotCollector(MachineSnapshot snapshot) : ISnapshotCollector
    {
        public Task<MachineSnapshot> CollectAsync(CancellationToken ct = default) => Task.FromResult(snapshot);
    }

    /// <summary>Build 0: no OS finding, so nothing depends on today's date.</summary>
    private static MachineSnapshot Bare() => new() { Os = new OsInfo("Windows", "", 0) };

    /// <summary>
    /// Every analysis uses one fixed date; the Windows 10 test compares it with a later one.
    /// </summary>
    private static IReadOnlyList<Finding> Analyze(MachineSnapshot s) => DiagnosticAnalyzer.Analyze(s, new DateTime(2026, 6, 1));

    [Fact]
    public async Task Diagnostic_gives_score_grade_problems_and_strengths()
    {
        // Two 8 GiB modules at full speed and 300 of 500 GiB free supply the strengths. The 95 %
        // memory load and the hard disk as system disk supply the two problems.
        var snapshot = Bare() with
        {
            MemoryModules = [new(8 * GiB, 3200, 3200, 26, "A"), new(8 * GiB, 3200, 3200, 26, "B")],
            MemoryLoadPercent = 95,
            Disks = [new("WD Blue", 1000 * GiB, DiskMedia.Hdd, DiskBus.Sata, DiskHealth.Healthy, true)],
            SystemDrive = new DriveSpace("C:", 500 * GiB, 300 * GiB),
        };

        var report = await new DiagnosticService(new FakeSnapshotCollector(snapshot)).RunAsync();

        // Critical (-25) and Warning (-10) give 65, which the critical cap lowers to 59.
        Assert.Equal(59, report.Score);
        Assert.Equal("À améliorer", report.Grade);
        Assert.Equal(["disk.system-hdd", "ram.load.high"], report.Problems.Select(f => f.Id));
        Assert.Equal(["ram.ok", "disk.space.ok"], report.Strengths.Select(f => f.Id));
        // The report keeps the very snapshot the collector returned.
        Assert.Same(snapshot, report.Snapshot);
    }

    [Fact]
    public async Task Snapshot_with_every_optional_part_missing_still_gives_a_report()
    {
        // Nothing to judge means no findings and nothing deducted, so the score is 100 and the
        // grade Excellent.
        var report = await new DiagnosticService(new FakeSnapshotCollector(Bare())).RunAsync();

        Assert.Empty(report.Findings);
        Assert.Equal(100, report.Score);
        Assert.Equal("Excellent", report.Grade);
    }

    [Fact]
    public void Blue_screens_are_explained_from_their_event_text()
    {
        var events = new[]
        {
            (new DateTime(2026, 5, 3), "Le système a redémarré après une erreur. Le code d'erreur était : 0x00000116 (0xffff...)"),
            (new DateTime(2026, 5, 9), "0x00000116 (0x0, 0x0)"),
            (new DateTime(2026, 5, 20), "0x0000001a (0x41792)"),
        };
        // Newest first, as StabilityReader.Read hands them over.
        var screens = events.Select(e => new BlueScreen(e.Item1, StabilityReader.ParseBugCheck(e.Item2)!.Value))
            .OrderByDescending(b => b.Date).ToList();
        // A 30-day window with the three blue screens, no unexpected shutdowns and one app summary
        // of 4 crashes and 1 hang.
        var stability = new StabilityReport(30, screens, [], [new AppCrashSummary("app.exe", 4, 1, new DateTime(2026, 5, 2))]);

        var found = Analyze(Bare() with { Stability = stability });

        // Three screens in the window make the finding critical. 0x116 occurs twice, so it is the
        // one explained, dated from its newer occurrence, and its cause sends the user to drivers.
        var blue = Assert.Single(found, f => f.Id == "stability.blue-screens");
        // Three or more are critical; the most frequent code is explained, from its latest date.
        Assert.Equal(Severity.Critical, blue.Severity);
        Assert.Equal("3 écrans bleus ces 30 derniers jours", blue.Title);
        Assert.StartsWith("Le plus fréquent 9 mai : VIDEO_TDR_FAILURE (0x00000116).", blue.Detail);
        Assert.Equal(FindingTarget.Drivers, blue.Target);
        Assert.Contains(found, f => f.Id == "stability.app.app.exe");
        // Text without a hex code gives null, and code 0x1 gets the Unknown cause.
        Assert.Null(StabilityReader.ParseBugCheck("pas de code"));
        Assert.Equal(CrashCause.Unknown, new BlueScreen(DateTime.Today, 0x1).Info.Cause);
    }

    [Fact]
    public void Stability_report_is_built_from_events()
    {
        var day = new DateTime(2026, 5, 10, 20, 0, 0);
        const string xml = """
            <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event"><EventData>
            <Data Name="BugcheckCode">159</Data><Data Name="SleepInProgress">0</Data></EventData></Event>
            """;
        // EventData reads the Data elements of the event namespace by their Name attribute;
        // BugcheckCode 159 in decimal is 0x9F.
        var data = StabilityReader.EventData(xml);

        // The first list holds one crash. The second list's entry ten minutes later with the same
        // code merges into it, code 0 becomes an unexpected shutdown, and the code read from the
        // XML adds a second blue screen.
        var report = StabilityReader.Build(30,
            [(day, 0x116u)],
            // Logged 10 minutes after the 1001 report: the same crash. Code 0 is a dirty shutdown.
            [(day.AddMinutes(10), 0x116u), (day.AddDays(-2), 0u),
             (day.AddDays(-1), uint.Parse(StabilityReader.Value(data, "BugcheckCode", 0)!))],
            [(day, "Outlook.exe", false), (day.AddDays(-3), "OUTLOOK.EXE", true), (day, "paint.exe", false)],
            [TimeSpan.FromSeconds(40), TimeSpan.Zero, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(45), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(70)]);

        // Newest first: the crash on day comes before the one the day before.
        Assert.Equal([0x116u, 0x9Fu], report.BlueScreens.Select(b => b.Code));
        Assert.Equal("DRIVER_POWER_STATE_FAILURE", report.BlueScreens[1].Info.Name);
        Assert.Equal([day.AddDays(-2)], report.UnexpectedShutdowns);
        var outlook = report.AppCrashes[0];
        // Both casings of the same exe merge under the first-seen name. The false event counts as
        // a crash and the true one as a hang, and Last is the later of the two.
        Assert.Equal(("Outlook.exe", 1, 1, day), (outlook.App, outlook.Crashes, outlook.Hangs, outlook.Last));
        // Zero and 30 min or more are dropped; the median of 4 takes the upper middle; the first is the latest.
        Assert.Equal(TimeSpan.FromSeconds(40), report.TypicalBootDuration);
        Assert.Equal(TimeSpan.FromSeconds(40), report.LastBootDuration);
        // Blue screens in the window make the report unstable.
        Assert.False(report.IsStable);
    }

    [Theory]
    [InlineData(0x7AU, FindingTarget.Repair)]
    [InlineData(0x124U, FindingTarget.Technician)]
    public void Single_blue_screen_is_a_warning_sent_where_its_cause_is_fixed(uint code, FindingTarget target)
    {
        // One blue screen and one unexpected shutdown in the window.
        var stability = new StabilityReport(30, [new BlueScreen(new DateTime(2026, 5, 3), code)], [new DateTime(2026, 5, 4)], []);

        var found = Analyze(Bare() with { Stability = stability });

        var blue = Assert.Single(found, f => f.Id == "stability.blue-screens");
        Assert.Equal(Severity.Warning, blue.Severity);
        // The target follows the cause of the code: one code goes to repair, the other to a
        // technician.
        Assert.Equal(target, blue.Target);
        Assert.Equal(Severity.Info, Assert.Single(found, f => f.Id == "stability.shutdowns").Severity);
        // Any blue screen or shutdown rules out the stability.ok finding.
        Assert.DoesNotContain(found, f => f.Id == "stability.ok");
    }

    /// <summary>
    /// 60 of 500 GiB (12 %) and 24 of 100 (24 %) only warn, while 40 of 500 (8 %) is critical, and
    /// 9 GiB free is critical even on a 1000 GiB drive.
    /// </summary>
    [Theory]
    [InlineData(500, 300, "disk.space.ok", Severity.Ok)]
    [InlineData(500, 60, "disk.space.low", Severity.Warning)]
    [InlineData(100, 24, "disk.space.low", Severity.Warning)]
    [InlineData(1000, 9, "disk.space.critical", Severity.Critical)]
    [InlineData(500, 40, "disk.space.critical", Severity.Critical)]
    public void System_drive_space(ulong totalGiB, ulong freeGiB, string id, Severity severity)
    {
        var found = Analyze(Bare() with { SystemDrive = new DriveSpace("C:", totalGiB * GiB, freeGiB * GiB) });

        var space = Assert.Single(found, f => f.Id.StartsWith("disk.space"));
        Assert.Equal((id, severity), (space.Id, space.Severity));
    }

    [Fact]
    public void No_backup_is_critical_once_a_disk_shows_wear()
    {
        // A wear value of 85 lies between the 75 that gives Watch and the 95 that gives Replace in
        // Disk_wear_and_heat.
        var worn = new PhysicalDiskInfo("SSD", 500 * GiB, DiskMedia.Ssd, DiskBus.Nvme, DiskHealth.Healthy, true,
            new DiskReliability(40, null, 85, 1000, 0, 0, 10));
        var none = new BackupStatus([], false, []);

        var healthy = Analyze(Bare() with { Backup = none });
        var ageing = Analyze(Bare() with { Backup = none, Disks = [worn] });

        // Without wear, a missing backup is only a warning; a worn disk raises it to critical.
        Assert.Equal(Severity.Warning, Assert.Single(healthy, f => f.Id == "backup.none").Severity);
        Assert.Equal(Severity.Critical, Assert.Single(ageing, f => f.Id == "backup.none").Severity);
        Assert.Contains(ageing, f => f.Id == "disk.warning.SSD");
        // A single backed-up folder leaves backup.found as the only finding.
        Assert.Equal("backup.found", Assert.Single(Analyze(Bare() with { Backup = new BackupStatus(["Documents"], false, []) })).Id);
    }

    [Fact]
    public void Unwanted_programs_are_split_by_seriousness()
    {
        // Unwanted comes from the program itself, so whether a program is judged unwanted depends
        // on the name given here.
        InstalledProgram P(string name) => new(name, "", "1.0", null, 0, "", false, name, ProgramScope.Machine);

        var found = Analyze(Bare() with { UnwantedPrograms = [P("Super Registry Cleaner"), P("Ask Toolbar"), P("Game Booster")] });

        // The two serious programs are counted together in one Security finding.
        Assert.Equal(("software.unwanted", FindingCategory.Security, "2 logiciels indésirables"), (found[0].Id, found[0].Category, found[0].Title));
        Assert.Equal(("software.extra", "Logiciel superflu : Game Booster"), (found[1].Id, found[1].Title));
        // The lesser program gets its own finding named after it, and the finding's detail is the
        // reason the program carries.
        Assert.Equal(P("Game Booster").Unwanted!.Reason, found[1].Detail);
    }

    [Fact]
    public void Antivirus_rules()
    {
        SecurityStatus With(params AntivirusProduct[] av) => new() { Antiviruses = av };

        // A lone product with its first flag false is critical.
        Assert.Equal(Severity.Critical, Assert.Single(Analyze(Bare() with { Security = With(new AntivirusProduct("Norton", false, true)) })).Severity);
        // Defender beside one other product is normal; two others fight each other.
        Assert.Equal("security.antivirus-ok", Assert.Single(Analyze(Bare() with
            { Security = With(new AntivirusProduct("Microsoft Defender Antivirus", true, true), new AntivirusProduct("Norton", true, true)) })).Id);
        Assert.Equal("security.several-antiviruses", Assert.Single(Analyze(Bare() with
            { Security = With(new AntivirusProduct("Norton", true, true), new AntivirusProduct("Avast", true, true)) })).Id);
        // An unread list (null) says nothing.
        Assert.Empty(Analyze(Bare() with { Security = new SecurityStatus() }));
    }

    [Fact]
    public void Memory_rules()
    {
        // One 4 GiB module running at 2666 of its 3200 on a desktop gives three findings, and the
        // slow speed is a warning.
        var single = Analyze(Bare() with { MemoryModules = [new(4 * GiB, 3200, 2666, 26, "A")], Chassis = ChassisKind.Desktop });

        Assert.Equal(["ram.medium", "ram.single-channel", "ram.underclocked"], single.Select(f => f.Id));
        Assert.Equal(Severity.Warning, single[2].Severity);
        // On a laptop the speed is the maker's choice: only Info.
        Assert.Equal(Severity.Info, Analyze(Bare() with { MemoryModules = [new(8 * GiB, 3200, 2666, 26, "A")], MemorySlots = 1, Chassis = ChassisKind.Laptop })
            .Single(f => f.Id == "ram.underclocked").Severity);
        // 2 GiB in total, with no module list at all, gives one critical finding.
        Assert.Equal(Severity.Critical, Analyze(Bare() with { TotalMemoryBytes = 2 * GiB }).Single().Severity);
    }

    [Fact]
    public void Hot_graphics_card_goes_to_graphics_and_idle_heat_is_a_warning()
    {
        var found = Analyze(Bare() with
        {
            Temperatures = [new("RTX", 85, TemperatureSource.Graphics, LoadPercent: 10), new("Carte mère", 95, TemperatureSource.Board)],
        });

        // 85 °C on the graphics card at 10 % load counts as idle heat and is filed under Graphics
        // as a warning.
        Assert.Equal((FindingCategory.Graphics, Severity.Warning), (found[0].Category, found[0].Severity));
        // 95 °C on the board is only Info, under System.
        Assert.Equal((FindingCategory.System, Severity.Info), (found[1].Category, found[1].Severity));
    }

    [Fact]
    public void Windows_10_finding_names_the_windows_11_verdict()
    {
        var s = Bare() with
        {
            Os = new OsInfo("Windows 10 Pro", "22H2", 19045),
            Cpu = new CpuInfo("Intel(R) Core(TM) i7-7700 CPU @ 3.60GHz", 4, 8, 1024, 8192),
        };

        var before = Analyze(s).Single(f => f.Id == "os.win10");
        // Only the analysis date changes, and the later date turns the same warning critical.
        var after = DiagnosticAnalyzer.Analyze(s, new DateTime(2026, 10, 14)).Single(f => f.Id == "os.win10");

        Assert.Equal(Severity.Warning, before.Severity);
        // The detail carries the Windows 11 verdict; this processor is also listed as unsupported
        // in Windows_11_processor_lists.
        Assert.Contains("Windows 11 sur ce PC : non compatible (processeur trop ancien)", before.Detail);
        Assert.Equal(Severity.Critical, after.Severity);
    }

    [Fact]
    public void A_critical_finding_keeps_the_score_below_good()
    {
        Finding F(Severity s) => new("x", FindingCategory.System, s, "t", "d");

        // 100 − 10 − 10 − 3 for Info − 0 for Ok gives 77.
        Assert.Equal(77, DiagnosticReport.ComputeScore([F(Severity.Warning), F(Severity.Warning), F(Severity.Info), F(Severity.Ok)]));
        // 100 − 25 would be 75, but one critical finding caps the score at 59.
        Assert.Equal(59, DiagnosticReport.ComputeScore([F(Severity.Critical)]));
        // Five critical findings give 100 − 125 = −25, which is clamped to 0.
        Assert.Equal(0, DiagnosticReport.ComputeScore(Enumerable.Repeat(F(Severity.Critical), 5)));
    }

    [Theory]
    [InlineData(DiskMedia.Ssd, 65u, 40u, DiskVerdict.Good)]
    [InlineData(DiskMedia.Ssd, 75u, 40u, DiskVerdict.Watch)]
    [InlineData(DiskMedia.Ssd, 95u, 40u, DiskVerdict.Replace)]
    [InlineData(DiskMedia.Ssd, 5u, 72u, DiskVerdict.Watch)]
    [InlineData(DiskMedia.Ssd, null, 60u, DiskVerdict.Good)]
    [InlineData(DiskMedia.Hdd, null, 56u, DiskVerdict.Watch)]
    public void Disk_wear_and_heat(DiskMedia media, uint? wear, uint? temperature, DiskVerdict verdict)
    {
        // On an SSD, wear 65 is Good, 75 Watch and 95 Replace. At 72 °C the SSD is Watch even with
        // wear 5. A hard disk is already Watch at 56 °C, while an SSD at 60 °C with no wear
        // reading stays Good.
        var assessment = DiskHealthAnalyzer.Assess(DiskHealth.Healthy, media, new DiskReliability(temperature, null, wear, null, null, null, null));

        Assert.Equal(verdict, assessment.Verdict);
    }

    [Fact]
    public void Disk_verdict_sources()
    {
        var sectors = new DiskReliability(null, null, null, null, 1, 0, null, ReallocatedSectors: 8);

        var hdd = DiskHealthAnalyzer.Assess(DiskHealth.Healthy, DiskMedia.Hdd, sectors);
        // Sector counters only count off SSDs; uncorrected errors count everywhere.
        Assert.Equal(["1 erreur de lecture ou d'écriture non corrigée", "8 secteurs réalloués"], hdd.Reasons);
        Assert.Equal(["1 erreur de lecture ou d'écriture non corrigée"], DiskHealthAnalyzer.Assess(DiskHealth.Healthy, DiskMedia.Ssd, sectors).Reasons);
        // Windows reporting a failure forces Replace, and the 75 °C reading adds its own reason.
        var failing = DiskHealthAnalyzer.Assess(DiskHealth.Unhealthy, DiskMedia.Ssd, new DiskReliability(75, null, null, null, null, null, null));
        Assert.Equal((DiskVerdict.Replace, "À remplacer"), (failing.Verdict, failing.Label));
        Assert.Equal(["Windows signale une panne du disque", "température élevée (75 °C)"], failing.Reasons);
        // With no reliability data at all the verdict is Unknown, not Good.
        Assert.Equal(DiskVerdict.Unknown, DiskHealthAnalyzer.Assess(DiskHealth.Healthy, DiskMedia.Ssd, null).Verdict);
        Assert.Equal("Vérifiez la ventilation du PC (poussière, ventilateurs) : la chaleur use les disques.",
            DiskHealthAnalyzer.Assess(DiskHealth.Healthy, DiskMedia.Hdd, new DiskReliability(58, null, null, null, null, null, null)).Advice);
    }

    /// <summary>
    /// 3 GiB of memory or TPM 1.2 makes the PC incompatible. BIOS firmware with an empty TPM
    /// version is fixable in settings. A null processor or unknown firmware gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("Intel(R) Core(TM) i5-8400 CPU @ 2.80GHz", 8UL, FirmwareMode.Uefi, "2.0", Win11Verdict.Compatible)]
    [InlineData("AMD Ryzen 5 2600 Six-Core Processor", 8UL, FirmwareMode.Bios, "", Win11Verdict.AfterBiosSettings)]
    [InlineData("AMD Ryzen 5 2400G with Radeon Vega Graphics", 8UL, FirmwareMode.Uefi, "2.0", Win11Verdict.Incompatible)]
    [InlineData("Intel(R) Core(TM) i5-8400 CPU @ 2.80GHz", 3UL, FirmwareMode.Uefi, "2.0", Win11Verdict.Incompatible)]
    [InlineData("Intel(R) Core(TM) i5-8400 CPU @ 2.80GHz", 8UL, FirmwareMode.Uefi, "1.2", Win11Verdict.Incompatible)]
    [InlineData(null, 8UL, FirmwareMode.Uefi, "2.0", Win11Verdict.Unknown)]
    [InlineData("Intel(R) Core(TM) i5-8400 CPU @ 2.80GHz", 8UL, FirmwareMode.Unknown, "", Win11Verdict.Unknown)]
    public void Windows_11_readiness(string? cpu, ulong memoryGiB, FirmwareMode firmware, string tpm, Win11Verdict verdict)
    {
        // Memory and storage go in as bytes, with storage fixed at 256 GiB.
        Assert.Equal(verdict, Windows11.Evaluate(cpu, memoryGiB * GiB, 256 * GiB, firmware, tpm).Verdict);
    }

    [Theory]
    [InlineData("Intel(R) Core(TM) i7-10700 CPU @ 2.90GHz", true)]
    [InlineData("Intel(R) Core(TM) i7-7700 CPU @ 3.60GHz", false)]
    [InlineData("Intel(R) Pentium(R) CPU G4560 @ 3.50GHz", false)]
    [InlineData("Intel(R) Pentium(R) Silver N5000 CPU @ 1.10GHz", true)]
    [InlineData("AMD Ryzen Threadripper 1950X 16-Core Processor", false)]
    [InlineData("Intel(R) Core(TM) Ultra 7 155H", true)]
    [InlineData("AMD FX-8350 Eight-Core Processor", false)]
    [InlineData("QEMU Virtual CPU version 2.5+", null)]
    [InlineData("AMD A10-7850K Radeon R7", false)]
    public void Windows_11_processor_lists(string name, bool? supported)
    {
        // A name on neither list gives null, as the virtual processor shows.
        Assert.Equal(supported, Windows11.IsSupportedProcessor(name));
    }
}
