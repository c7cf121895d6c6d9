/*
 * Exercises the cleanup service, the guard that decides which folders may be swept, and the
 * pruning of the driver store. CleanupService takes a catalog factory plus checks for admin rights
 * and running processes. ScanAsync sums each category's targets and assigns an availability.
 * CleanAsync runs only ready categories and turns a blocked or admin-only one into an error
 * message without touching its targets. Files go into a per-instance temporary folder that Dispose
 * deletes. The driver tests run from choosing obsolete packages, through a target that measures
 * and deletes them via IDriverStore, to parsing the output of Get-WindowsDriver.
 */
using Xunit;
using ValteFen.Core.Apps;
using ValteFen.Core.Cleanup;

namespace ValteFen.Tests;

public sealed class CleanupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// removes it together with everything File wrote.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("valtefen-cleanup-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Returns fixed scan and clean results. Cleaned is incremented before any throw, so it tells a
    /// skipped target (0) from one that was called, even one that fails.
    /// </summary>
    private sealed class FakeTarget(ScanResult scan, CleanResult clean, Exception? cleanError = null) : ICleanupTarget
    {
        public int Cleaned { get; private set; }
        public ScanResult Scan(CancellationToken ct) => scan;
        public CleanResult Clean(CancellationToken ct)
        {
            Cleaned++;
            return cleanError is null ? clean : throw cleanError;
        }
    }

    /// <summary>
    /// Writes a zero-filled file of exactly size bytes, so a real file target measures exactly that
    /// many bytes.
    /// </summary>
    private string File(string name, int size)
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    /// <summary>
    /// Passes the id as both of the first two fields, an empty third field and always selected by
    /// default. Blocking lists the process names that make the category unavailable while any of
    /// them runs.
    /// </summary>
    private static CleanupCategory Category(string id, bool admin, string[] blocking, params ICleanupTarget[] targets)
        => new(id, id, "", DefaultSelected: true, RequiresAdmin: admin, blocking, targets);

    [Fact]
    public async Task Scan_measures_each_category_and_clean_skips_the_one_a_running_program_blocks()
    {
        var dump = File("MEMORY.DMP", 3000);
        var cache = File("cache.bin", 500);
        // Kept in a variable so the test can later prove that the blocked category never called
        // its Clean.
        var appCache = new FakeTarget(new ScanResult(700, 2), new CleanResult(700, 2, 0));
        var catalog = new List<CleanupCategory>
        {
            Category("error-reports", false, [], new SingleFileTarget(dump), new FakeTarget(new ScanResult(100, 1), new CleanResult(100, 1, 0))),
            Category("apps-cache", false, ["Discord", "Spotify"], new SingleFileTarget(cache), appCache),
            Category("temp.windows", true, [], new FakeTarget(new ScanResult(50, 1), CleanResult.Empty)),
        };
        // The admin check always answers false, and only the second blocking name of apps-cache
        // counts as running.
        var service = new CleanupService(() => catalog, isAdmin: () => false, isProcessRunning: name => name == "Spotify");

        var scans = await service.ScanAsync();

        Assert.Equal(["error-reports", "apps-cache", "temp.windows"], scans.Select(s => s.Category.Id));
        // The 3000-byte dump plus 100 bytes from the other target gives 3100 bytes in 2 files.
        Assert.Equal(new ScanResult(3100, 2), scans[0].Result);
        // 500 bytes for the cache file plus 700 from the other target gives 1200 bytes in 1 + 2 =
        // 3 files.
        Assert.Equal(new ScanResult(1200, 3), scans[1].Result);
        // apps-cache is blocked by the second name on its list because the first is not running.
        // temp.windows needs admin because the admin check answers false.
        Assert.Equal([CategoryAvailability.Ready, CategoryAvailability.BlockedByProcess, CategoryAvailability.NeedsAdmin], scans.Select(s => s.Availability));
        Assert.Equal("Spotify", scans[1].BlockingProcess);
        Assert.Equal([true, false, false], scans.Select(s => s.CanClean));

        // The whole catalog goes in, so the service itself must skip the two categories that are
        // not ready.
        var results = await service.CleanAsync(catalog);

        Assert.Equal(new CleanResult(3100, 2, 0), results[0].Result);
        Assert.Null(results[0].Error);
        // The real single-file target deleted the dump.
        Assert.False(System.IO.File.Exists(dump));
        Assert.Equal(CleanResult.Empty, results[1].Result);
        // The error names the running blocker, and the cache file and the other target stay
        // untouched.
        Assert.Equal("Fermez Spotify puis relancez le nettoyage.", results[1].Error);
        Assert.True(System.IO.File.Exists(cache));
        Assert.Equal(0, appCache.Cleaned);
        Assert.Equal("Droits administrateur requis.", results[2].Error);
    }

    [Fact]
    public async Task A_failing_target_keeps_its_error_while_the_others_still_count()
    {
        // This target's Clean throws. Targets after it must still run, and its exception message
        // becomes the category's error.
        var broken = new FakeTarget(ScanResult.Empty, CleanResult.Empty, new InvalidOperationException("pnputil a refusé"));
        var after = new FakeTarget(new ScanResult(10, 1), new CleanResult(10, 1, 0));
        // One target of unknown size marks the whole category as size-unknown, but the category
        // stays cleanable.
        var unknown = new FakeTarget(new ScanResult(0, 0, SizeUnknown: true), CleanResult.Empty);
        var catalog = new List<CleanupCategory> { Category("old-drivers", false, [], broken, after, unknown) };
        // Admin rights granted and no process running, so the only category is ready.
        var service = new CleanupService(() => catalog, () => true, _ => false);

        var scan = Assert.Single(await service.ScanAsync());
        var result = Assert.Single(await service.CleanAsync(catalog));

        Assert.True(scan.Result.SizeUnknown);
        Assert.True(scan.CanClean);
        Assert.Equal(new CleanResult(10, 1, 0), result.Result);
        Assert.Equal("pnputil a refusé", result.Error);
        // The last target still ran once after the throwing one.
        Assert.Equal(1, unknown.Cleaned);
    }

    /// <summary>
    /// Safe means absolute, not a drive root, not a protected base and not a parent of one. The
    /// prefix "le" is accepted, so bases are compared by path segment and not by string start. The
    /// uppercase form with a trailing separator is refused, so case and a final separator are
    /// ignored. The dotted path is normalised back onto a base before the check. Relative and empty
    /// paths are refused.
    /// </summary>
    [Theory]
    [InlineData("~/lea/AppData/Local/Temp", true)]
    [InlineData("~/le", true)]
    [InlineData("~/lea", false)]
    [InlineData("~/LEA/", false)]
    [InlineData("~/lea/Documents/../../lea", false)]
    [InlineData("~", false)]
    [InlineData("Temp", false)]
    [InlineData("", false)]
    public void Only_an_absolute_folder_that_is_no_drive_root_nor_a_protected_base_or_its_parent_is_swept(string path, bool safe)
    {
        var root = Path.GetFullPath(Path.Combine(_folder, "Users"));
        IReadOnlyList<string> bases = [Path.Combine(root, "lea"), Path.Combine(root, "lea", "Documents")];

        // "~" becomes a Users folder under the temp directory, so the same cases hold on any
        // machine. The drive root of that folder must never be safe either.
        Assert.Equal(safe, PathGuard.IsSafeRoot(path.Replace("~", root), bases));
        Assert.False(PathGuard.IsSafeRoot(Path.GetPathRoot(root)!, bases));
    }

    [Fact]
    public void Obsolete_drivers_keep_the_newest_version_and_never_touch_used_boot_critical_or_inbox_packages()
    {
        // Builds a package whose folder is named after its published name. Every package shares
        // one provider unless another is given.
        static DriverPackage P(string published, string original, string version, int day, bool boot = false, string provider = "NVIDIA")
            => new(published, original, provider, "Display", Version.Parse(version), new DateTime(2024, 1, day), $"/store/{published}", boot);
        var packages = new[]
        {
            P("oem1.inf", "nv_dispi.inf", "31.0.15.1000", 1),
            P("oem2.inf", "NV_DISPI.INF", "32.0.15.2000", 2),
            P("oem3.inf", "nv_dispi.inf", "32.0.15.2000", 3),
            P("oem4.inf", "nv_dispi.inf", "30.0.0.1", 4, boot: true),
            P("oem5.inf", "nv_dispi.inf", "29.0.0.1", 5),
            P("nv.inf", "nv_dispi.inf", "28.0.0.1", 6),
            P("oem7.inf", "nv_dispi.inf", "27.0.0.1", 7, provider: "Other"),
            P("oem8.inf", "alone.inf", "1.0", 8),
        };

        // Only oem1 and oem2 qualify. oem2's uppercase original file name still groups it with the
        // others, so grouping ignores case. oem3 is the kept newest: it ties oem2 on version and
        // has the later date. oem4 is boot-critical and oem5 is in use. nv.inf is not an oemN
        // name. oem7 (other provider) and oem8 (other original file) each sit alone in their
        // group.
        var obsolete = DuplicateDriversTarget.FindObsolete(packages, new HashSet<string>(["oem5.inf"], StringComparer.OrdinalIgnoreCase));

        Assert.Equal(["oem1.inf", "oem2.inf"], obsolete.Select(p => p.PublishedName).Order());
    }

    /// <summary>
    /// A null package list makes List throw, as an unreadable store would. FolderSize returns 100
    /// bytes per character of the folder path, which keeps sizes easy to predict.
    /// </summary>
    private sealed class FakeDriverStore(IReadOnlyList<DriverPackage>? packages) : IDriverStore
    {
        public List<string> Deleted { get; } = [];
        public IReadOnlyList<DriverPackage> List() => packages ?? throw new InvalidOperationException("magasin illisible");
        public IReadOnlySet<string> InUse() => new HashSet<string>();
        public long FolderSize(string folder) => folder.Length * 100L;
        public void Delete(string publishedName) => Deleted.Add(publishedName);
    }

    [Fact]
    public void Duplicate_drivers_target_measures_and_deletes_the_obsolete_packages_and_reports_an_unreadable_store_as_unknown()
    {
        var old = new DriverPackage("oem1.inf", "a.inf", "Intel", "Net", new Version(1, 0), DateTime.MinValue, "dossier1", false);
        var store = new FakeDriverStore([old, old with { PublishedName = "oem2.inf", Version = new Version(2, 0) }]);
        var target = new DuplicateDriversTarget(store);

        // Only oem1 is obsolete because oem2 has the higher version. Its folder name has 8
        // characters, so 8 × 100 = 800 bytes for one package.
        Assert.Equal(new ScanResult(800, 1), target.Scan(default));
        Assert.Equal(new CleanResult(800, 1, 0), target.Clean(default));
        Assert.Equal(["oem1.inf"], store.Deleted);
        // A List that throws gives an unknown size with zero counts instead of passing the
        // exception on.
        Assert.Equal(new ScanResult(0, 0, SizeUnknown: true), new DuplicateDriversTarget(new FakeDriverStore(null)).Scan(default));
    }

    [Fact]
    public void Driver_store_reads_the_single_object_form_of_Get_WindowsDriver_and_refuses_a_failed_query()
    {
        // With one driver, Get-WindowsDriver prints a single object instead of an array, and List
        // must read it as a one-item list.
        const string json = """{"Driver":"oem12.inf","OriginalFileName":"C:\\Windows\\System32\\DriverStore\\FileRepository\\nv.inf_amd64\\nv.inf","ProviderName":"NVIDIA","ClassName":"Display","Version":"32.0.15.6094","Date":"2024-09-30","BootCritical":false}""";

        var package = Assert.Single(new WindowsDriverStore(new FakePowerShell(output: json)).List());

        Assert.Equal("oem12.inf", package.PublishedName);
        Assert.Equal("NVIDIA", package.Provider);
        Assert.Equal(new Version(32, 0, 15, 6094), package.Version);
        Assert.Equal(new DateTime(2024, 9, 30), package.Date);
        // Output of only whitespace means no drivers, not a parse error.
        Assert.Empty(new WindowsDriverStore(new FakePowerShell(output: "  ")).List());
        var error = Assert.Throws<InvalidOperationException>(() => new WindowsDriverStore(new FakePowerShell(1, "Accès refusé\r\n")).List());
        // A failed query throws. Its message adds a French prefix and trims the trailing CR LF
        // from the runner's error.
        Assert.Equal("Lecture du magasin de pilotes impossible : Accès refusé", error.Message);
    }
}
