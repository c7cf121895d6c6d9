using ValteFen.Core.Repair;
using ValteFen.Core.Software;
using Xunit;

namespace ValteFen.Tests;

public sealed class SoftwareTests
{
    private const string UpgradeTable =
        "   \r▒▒▒▒▒▒▒▒  40%\rName                      Id               Version  Available Source\r\n" +
        "------------------------------------------------------------------------\r\n" +
        "Mozilla Firefox (x64 fr)  Mozilla.Firefox  128.0    129.0     winget\r\n" +
        "7-Zip 23.01 (x64)         7zip.7zip        23.01    24.08     winget\r\n" +
        "Some Long Program Name…   Vendor.LongNa…   1.0      2.0       winget\r\n" +
        "Local Tool                Local.Tool       1.0      2.0       other\r\n" +
        "3 upgrades available.\r\n";

    /// <summary>Answers each winget verb with its own output and exit code, and records the calls.</summary>
    private sealed class SoftwareFakeCommands : ICommandRunner
    {
        public List<string> Calls { get; } = [];

        public Task<CommandResult> RunAsync(string executable, string arguments, Action<string>? onLine = null, CancellationToken ct = default)
        {
            Calls.Add(arguments);
            return Task.FromResult(arguments.Split(' ')[0] switch
            {
                "upgrade" when !arguments.Contains("--id") => new CommandResult(0, UpgradeTable),
                "list" => new CommandResult(0, "Name  Id  Version\n-----------------------\nVLC media player  VideoLAN.VLC  3.0.21\n"),
                "upgrade" => new CommandResult(0, ""),
                // 0x8A150109: installed, a restart is needed to finish.
                _ => new CommandResult(unchecked((int)0x8A150109), ""),
            });
        }
    }

    [Fact]
    public async Task Winget_lists_upgrades_then_upgrades_and_installs_and_reports_a_missing_winget()
    {
        var commands = new SoftwareFakeCommands();
        var winget = new WingetClient(commands, () => @"C:\winget.exe");

        var updates = await winget.ListUpgradesAsync();
        Assert.Equal(new[] { "Mozilla.Firefox", "7zip.7zip" }, updates.Select(u => u.Id));
        Assert.Equal(("Mozilla Firefox (x64 fr)", "128.0", "129.0"), (updates[0].Name, updates[0].InstalledVersion, updates[0].AvailableVersion));

        var installed = await winget.InstalledAmongAsync(SoftwareCatalog.Essentials.Select(e => e.Id));
        Assert.Equal(new[] { "VideoLAN.VLC" }, installed);
        var vlc = SoftwareCatalog.Essentials.Single(e => e.Id == "VideoLAN.VLC");
        var firefox = SoftwareCatalog.Essentials.Single(e => e.Id == "Mozilla.Firefox");
        Assert.True(SoftwareCatalog.IsInstalled(vlc, installed, []));
        Assert.True(SoftwareCatalog.IsInstalled(firefox, installed, ["Mozilla Firefox (x64 fr)"]));
        Assert.False(SoftwareCatalog.IsInstalled(firefox, installed, ["VLC media player"]));

        var upgrade = await winget.UpgradeAsync("Mozilla.Firefox");
        Assert.Equal(WingetOutcome.Success, upgrade.Outcome);
        var install = await winget.InstallAsync("VideoLAN.VLC");
        Assert.Equal(WingetOutcome.RebootRequired, install.Outcome);
        Assert.True(install.Succeeded);
        Assert.StartsWith("install --id VideoLAN.VLC --exact --silent", commands.Calls[^1]);
        Assert.EndsWith("--source winget", commands.Calls[^1]);

        // An id that could carry extra arguments never reaches the command line.
        await Assert.ThrowsAsync<ArgumentException>(() => winget.InstallAsync("-x --override evil"));
        Assert.Equal(4, commands.Calls.Count);

        var missing = new WingetClient(commands, () => null);
        Assert.False(missing.IsAvailable);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => missing.ListUpgradesAsync());
        Assert.Contains("winget", error.Message);
    }

    [Theory]
    [InlineData(0, WingetOutcome.Success)]
    [InlineData(-1978335189, WingetOutcome.AlreadyUpToDate)] // 0x8A15002B
    [InlineData(unchecked((int)0x8A150101), WingetOutcome.Failed)]
    [InlineData(unchecked((int)0x8A15FFFF), WingetOutcome.Failed)]
    public void Winget_exit_codes_are_read_as_outcomes(int exitCode, WingetOutcome expected) =>
        Assert.Equal(expected, WingetParser.Describe(exitCode).Outcome);

    [Fact]
    public void Winget_rows_without_a_header_are_read_from_the_right()
    {
        var fromRight = WingetParser.ParseUpgrades("-------------------------\nNotepad++ (64-bit x64) Notepad++.Notepad++ < 8.6 8.7 winget\n");
        Assert.Equal(("Notepad++ (64-bit x64)", "Notepad++.Notepad++", "< 8.6"), (fromRight[0].Name, fromRight[0].Id, fromRight[0].InstalledVersion));
    }

    [Fact]
    public void Installed_programs_are_flagged_by_the_unwanted_rules()
    {
        static InstalledProgram Program(string name) =>
            new(name, "Editeur", "1.0", null, 0, "uninstall.exe", false, name, ProgramScope.Machine);

        var scareware = Program("Super Registry Cleaner Pro").Unwanted;
        Assert.NotNull(scareware);
        Assert.Equal(UnwantedKind.Scareware, scareware.Kind);
        Assert.True(scareware.IsSerious);

        var redundant = Program("Game Booster 5").Unwanted;
        Assert.Equal(UnwantedKind.Redundant, redundant?.Kind);
        Assert.False(redundant!.IsSerious);

        Assert.Equal(UnwantedKind.Adware, Program("Shopping Assistant Toolbar").Unwanted?.Kind);
        Assert.Null(Program("Mozilla Firefox (x64 fr)").Unwanted);
        // A programme the inventory keeps is never flagged, even when a pattern matches its name.
        Assert.Null(Program("ValteFen PC Booster").Unwanted);
        Assert.Null(Program("Intel(R) Wi-Fi 6 AX201 Driver Updater").KeepReason);
        Assert.NotNull(Program("Intel(R) Wi-Fi 6 AX201 Driver 23.50").KeepReason);
    }

    [Theory]
    [InlineData("\"{0}unins000.exe\" /SILENT", "{0}unins000.exe", "/SILENT")]
    [InlineData("{0}Foo Bar/uninstall.exe /S /norestart", "{0}Foo Bar/uninstall.exe", "/S /norestart")]
    [InlineData("\"{0}no closing quote.exe", "{0}no closing quote.exe", "")]
    [InlineData("MsiExec.exe /X{{11111111-2222-3333-4444-555555555555}}", "{1}MsiExec.exe", "/X{{11111111-2222-3333-4444-555555555555}}")]
    public void Uninstall_commands_are_split_into_program_and_arguments(string command, string file, string arguments)
    {
        var root = Path.GetTempPath();
        var system = Path.Combine(root, "System32") + Path.DirectorySeparatorChar;
        var parsed = ProgramInventory.ParseCommand(string.Format(command, root, system), system);
        Assert.Equal(new CommandLine(string.Format(file, root, system), string.Format(arguments, root, system)), parsed);
    }

    [Fact]
    public void An_msi_product_is_removed_with_msiexec_and_its_product_code()
    {
        var code = "{11111111-2222-3333-4444-555555555555}";
        var msi = new InstalledProgram("Foo", "Editeur", "1.0", null, 0, "MsiExec.exe /I" + code, true, code, ProgramScope.Machine);
        Assert.Equal(new CommandLine(Path.Combine("sys", "msiexec.exe"), "/x " + code), ProgramInventory.UninstallCommandFor(msi, "sys"));
    }

    [Fact]
    public void Leftovers_of_a_removed_program_are_found_but_not_those_still_in_use()
    {
        var root = Directory.CreateTempSubdirectory("valtefen-leftovers-").FullName;
        try
        {
            var roots = new LeftoverRoots(Path.Combine(root, "pf"), Path.Combine(root, "pf86"), Path.Combine(root, "pd"),
                Path.Combine(root, "roaming"), Path.Combine(root, "local"));
            var install = Directory.CreateDirectory(Path.Combine(roots.ProgramFiles, "Acme", "Foo")).FullName;
            File.WriteAllBytes(Path.Combine(install, "foo.dll"), new byte[1000]);
            var data = Directory.CreateDirectory(Path.Combine(roots.RoamingAppData, "Foo")).FullName;
            File.WriteAllBytes(Path.Combine(data, "settings.json"), new byte[10]);
            // Another Foo programme is still installed and uses this one.
            var shared = Directory.CreateDirectory(Path.Combine(roots.LocalAppData, "Foo Tools")).FullName;
            Directory.CreateDirectory(roots.ProgramData);

            var foo = new InstalledProgram("Foo 2.1 (x64)", "Acme", "2.1", null, 0, "u.exe", false, "Foo", ProgramScope.Machine, InstallLocation: install);
            var wrong = foo with { Name = "Bar", InstallLocation = roots.ProgramFiles };
            var tools = new InstalledProgram("Foo Tools", "Acme", "1.0", null, 0, "u.exe", false, "FooTools", ProgramScope.Machine);

            // A wrong install location naming a whole root is never a candidate.
            Assert.Empty(LeftoverFinder.Candidates(wrong, roots));
            var candidates = LeftoverFinder.Candidates(foo, roots);
            Assert.Equal(2, candidates.Count);

            // A still-installed programme whose recorded folder is a whole root or a drive hides nothing.
            var leftovers = LeftoverFinder.Find(candidates, [tools, wrong, wrong with { InstallLocation = Path.GetPathRoot(root) }], roots);
            Assert.Equal(new[] { (install, 1000L, LeftoverKind.InstallFolder, true), (data, 10L, LeftoverKind.AppData, false) },
                leftovers.Select(l => (l.Path, l.SizeBytes, l.Kind, l.Preselected)));
            Assert.Empty(LeftoverFinder.Find(LeftoverFinder.Candidates(tools, roots), [tools], roots));
            Assert.Empty(LeftoverFinder.Find(candidates, [tools, foo with { Version = "3.0" }], roots));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
