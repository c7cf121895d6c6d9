/*
 * Tests the driver analysis, rating and backup code against fixed dates and a scripted command
 * runner, so nothing reads or changes the real machine. FakeCommands replaces ICommandRunner: it
 * records each command line, pushes its canned lines to the line callback one at a time, then
 * returns its exit code with all lines joined. The backup tests can then check both the exact
 * pnputil command that was built and how the streamed output is counted. The analysis tests pass a
 * fixed "today", so every driver age is exact.
 */
using Xunit;
using ValteFen.Core.Drivers;
using ValteFen.Core.Repair;

namespace ValteFen.Tests;

public sealed class DriversTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it with all its
    /// contents. xUnit creates a new instance for every test, so tests never share this folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("valtefen-drivers-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Replays the given lines and exit code, recording every command line.</summary>
    private sealed class FakeCommands(int exitCode, params string[] lines) : ICommandRunner
    {
        public List<string> Calls { get; } = [];

        public Task<CommandResult> RunAsync(string executable, string arguments, Action<string>? onLine = null, CancellationToken ct = default)
        {
            // The call is recorded as executable, one space, then arguments, which is exactly the
            // form the backup asserts compare against.
            Calls.Add($"{executable} {arguments}");
            // Lines reach the callback before the result is returned, as output would while a
            // process runs, so progress is reported during the call itself.
            foreach (var line in lines) onLine?.Invoke(line);
            // The full output joins the lines with CRLF, as Windows console output would.
            return Task.FromResult(new CommandResult(exitCode, string.Join("\r\n", lines)));
        }
    }

    /// <summary>
    /// The hardware id is "PCI\VEN_" plus the name, so every test driver gets a distinct id. Signed
    /// and version have defaults, so each test sets only the fields it checks.
    /// </summary>
    private static InstalledDriver Driver(string name, string className, string provider, DateTime? date, bool signed = true, string version = "1.0")
        => new(name, className, provider, version, date, "PCI\\VEN_" + name, signed);

    [Fact]
    public void Problem_devices_are_explained_and_key_drivers_are_rated_by_age()
    {
        // A fixed date makes the ages exact: seven years, 300 days and zero days back.
        var today = new DateTime(2025, 6, 1);
        // The asserts show that code 28 yields the "no driver installed" explanation and that only
        // code 22 counts as disabled.
        var devices = new[] { new ProblemDevice("Wi-Fi", "NET", 28), new ProblemDevice("Webcam", "CAMERA", 22) };
        // The list mixes media and display drivers with keyboard and network ones, and repeats the
        // audio driver to test that duplicates collapse.
        var drivers = new[]
        {
            Driver("Realtek Audio", "MEDIA", "Realtek", today.AddYears(-7)),
            Driver("NVIDIA GeForce RTX 3060", "Display", "NVIDIA", today.AddDays(-300)),
            Driver("Clavier HID", "Keyboard", "Logitech", today),
            Driver("Carte réseau", "NET", "Microsoft", today),
            Driver("Realtek Audio", "MEDIA", "Realtek", today.AddYears(-7)),
        };

        var key = DriverAnalysis.KeyDrivers(drivers);

        Assert.Equal("Aucun pilote n'est installé pour ce périphérique.", devices[0].Explanation);
        Assert.Equal([false, true], devices.Select(d => d.IsDisabled));
        // Keyboard and network drivers are left out, and the repeated audio entry appears only
        // once.
        Assert.Equal(["NVIDIA GeForce RTX 3060", "Realtek Audio"], key.Select(d => d.DeviceName));
        // 300 days is past the 181-day mark the theory shows as outdated for a graphics card, but
        // short of 549, so the card is Outdated. Seven years is past the 2191-day general limit,
        // so the audio driver is VeryOld.
        Assert.Equal([DriverStatus.Outdated, DriverStatus.VeryOld], key.Select(d => DriverAnalysis.StatusOf(d, today)));
        // The vendor site is looked up from the provider string alone.
        Assert.Equal("Application NVIDIA", DriverAnalysis.GraphicsVendorSite(key[0].Provider)?.Name);
        // A key driver whose device has no name is still listed and rated.
        var unnamed = new InstalledDriver(null, "DISPLAY", "AMD", "1.0", today.AddYears(-2), "PCI\\VEN_1002", true);
        Assert.Same(unnamed, Assert.Single(DriverAnalysis.KeyDrivers([unnamed])));
        // Two years is about 730 days, past the 549 days that the theory rates VeryOld for a
        // display driver. A null device name therefore does not stop the rating.
        Assert.Equal(DriverStatus.VeryOld, DriverAnalysis.StatusOf(unnamed, today));
    }

    /// <summary>
    /// The rows pin the boundaries. A real graphics card is up to date at 100 days, outdated at 181
    /// and very old at 549. A virtual display at 600 days is still up to date. General drivers turn
    /// very old between 2190 and 2191 days. An unsigned driver is rated Unsigned however recent it
    /// is.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce", "Display", 100, true, DriverStatus.UpToDate)]
    [InlineData("NVIDIA GeForce", "Display", 181, true, DriverStatus.Outdated)]
    [InlineData("NVIDIA GeForce", "Display", 549, true, DriverStatus.VeryOld)]
    [InlineData("Parsec Virtual Display", "Display", 600, true, DriverStatus.UpToDate)]
    [InlineData("Chipset", "System", 2190, true, DriverStatus.UpToDate)]
    [InlineData("Chipset", "System", 2191, true, DriverStatus.VeryOld)]
    [InlineData("Chipset", "System", 1, false, DriverStatus.Unsigned)]
    public void Driver_age_is_judged_from_its_date_with_a_shorter_limit_for_real_graphics_cards(string name, string className, int days, bool signed, DriverStatus expected)
    {
        var today = new DateTime(2025, 6, 1);
        Assert.Equal(expected, DriverAnalysis.StatusOf(Driver(name, className, "Vendor", today.AddDays(-days), signed), today));
    }

    [Fact]
    public void Only_newer_offers_for_installed_devices_are_useful_and_the_newest_wins()
    {
        // The second installed driver has no date, so the age of its current version is unknown.
        var installed = new[] { Driver("Intel Wi-Fi 6", "NET", "Intel", new DateTime(2024, 1, 10)), Driver("Lecteur", "HDC", "Intel", null) };
        // Every offer shares the same provider and class, so the cases differ only in model and
        // date.
        OfferedDriverUpdate Offer(string id, string model, DateTime? date) => new(id, id, model, "Intel", "NET", date, "", 1);

        var useful = DriverAnalysis.UsefulUpdates(
        [
            Offer("same-day", "Intel Wi-Fi 6", new DateTime(2024, 1, 10, 18, 0, 0)),
            Offer("newer", "Intel Wi-Fi 6", new DateTime(2024, 5, 1)),
            Offer("newest", "intel wi-fi 6", new DateTime(2024, 8, 1)),
            Offer("undated", "Intel Wi-Fi 6", null),
            Offer("unknown-current", "Lecteur", new DateTime(2020, 1, 1)),
            Offer("other-pc", "Bluetooth", new DateTime(2025, 1, 1)),
        ], installed);

        // Only two offers survive. The same-day offer is not newer despite its later time of day.
        // The undated offer is dropped. The lower-case model still matches and beats the older
        // "newer" offer. The offer for the undated installed driver is kept, and the one for a
        // model that is not installed is dropped.
        Assert.Equal(["newest", "unknown-current"], useful.Select(c => c.Update.UpdateId));
    }

    [Fact]
    public async Task Backup_counts_each_exported_inf_once_and_restore_reports_a_needed_restart()
    {
        // oem12.inf appears twice in the output, once in a progress line and once on its own, and
        // oem40.inf appears once. The expected count is 2, so each exported inf is counted once.
        var export = new FakeCommands(0, "Exporting driver package:   oem12.inf (nv.inf)", "Driver package exported successfully.", "oem12.inf", "Exporting driver package:   oem40.inf (rt.inf)");
        var backup = Path.Combine(_folder, "Sauvegarde");
        var progress = new List<string>();

        // SyncProgress is used instead of Progress<T>, so each report lands in the list at once
        // rather than being posted to a synchronization context.
        var saved = await new DriverBackup(export).ExportAsync(backup, new SyncProgress(progress.Add));

        Assert.Equal($"pnputil.exe /export-driver * \"{backup}\"", Assert.Single(export.Calls));
        Assert.True(saved.Success);
        Assert.Equal(2, saved.Drivers);
        Assert.Equal(["Sauvegarde des pilotes… 1 copiés", "Sauvegarde des pilotes… 2 copiés"], progress);

        // The fake runner writes nothing to disk, so the backup folder holds no .inf yet and the
        // import fails.
        Assert.False((await new DriverBackup(export).ImportAsync(backup)).Success);
        Directory.CreateDirectory(Path.Combine(backup, "nv.inf_amd64"));
        File.WriteAllText(Path.Combine(backup, "nv.inf_amd64", "nv.inf"), "[Version]");
        // 3010 is the Windows exit code for success with a restart needed. The assert expects both
        // Success and RebootRequired.
        var restore = new FakeCommands(3010, "Adding driver package:  nv.inf", "Driver package added successfully.");

        var restored = await new DriverBackup(restore).ImportAsync(backup);

        Assert.Equal($"pnputil.exe /add-driver \"{Path.Combine(backup, "*.inf")}\" /subdirs /install", Assert.Single(restore.Calls));
        Assert.Equal((true, 1, true), (restored.Success, restored.Drivers, restored.RebootRequired));
        // 740 is the Windows exit code for an operation that needs elevation. The import turns it
        // into the administrator-rights message.
        Assert.Equal("La réinstallation des pilotes demande les droits administrateur.", (await new DriverBackup(new FakeCommands(740)).ImportAsync(backup)).Message);
    }

    /// <summary>
    /// Calls the callback directly inside Report, so a test sees each report before the reporting
    /// call returns.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
