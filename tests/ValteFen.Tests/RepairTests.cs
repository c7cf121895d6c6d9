/*
 * Drives RepairService through a scripted command runner and a fake system, checking each tool's
 * exact command sequence, how command output becomes progress, verdicts and messages, and the
 * Windows Update repair's order of service, cache and policy steps. Parser tests cover sfc
 * verdicts and percentages in English and French, and one test runs the real command runner to
 * prove that cancellation ends the child process.
 */
using System.Text.Json;
using Xunit;
using ValteFen.Core.Actions;
using ValteFen.Core.Repair;

namespace ValteFen.Tests;

public sealed class RepairTests
{
    /// <summary>Answers each executable with its scripted result (exit 0, no output otherwise), replaying the output lines.</summary>
    private sealed class FakeCommands : ICommandRunner
    {
        /// <summary>
        /// Keyed ignoring case; an executable with no entry answers exit 0 with no output.
        /// </summary>
        public Dictionary<string, CommandResult> Results { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records executable and arguments in call order; tests join them with '|' to compare
        /// whole sequences.
        /// </summary>
        public List<string> Calls { get; } = [];

        public Task<CommandResult> RunAsync(string executable, string arguments, Action<string>? onLine = null, CancellationToken ct = default)
        {
            Calls.Add($"{executable} {arguments}");
            var result = Results.GetValueOrDefault(executable, new CommandResult(0, ""));
            // Output lines reach the callback before the task completes, so progress parsing sees
            // them in order; blank lines are dropped.
            foreach (var line in result.Output.Split("\r\n", StringSplitOptions.RemoveEmptyEntries)) onLine?.Invoke(line);
            return Task.FromResult(result);
        }
    }

    private sealed class FakeSystem : IRepairSystem
    {
        /// <summary>
        /// Tools reading other services get Manual through GetStartType's default.
        /// </summary>
        public Dictionary<string, ServiceStartType?> StartTypes { get; } = new() { ["W32Time"] = ServiceStartType.Manual, ["Spooler"] = ServiceStartType.Automatic };
        public Dictionary<RegistryLocation, JsonElement> Registry { get; } = [];
        public HashSet<string> Directories { get; } = [];
        public bool StopsServices { get; set; } = true;
        /// <summary>
        /// Every mutating call is logged in order, so tests can check both presence and sequence.
        /// </summary>
        public List<string> Done { get; } = [];

        public string WindowsDirectory => @"C:\Windows";
        public bool RunsAsSessionUser => true;
        public ServiceStartType? GetStartType(string service) => StartTypes.GetValueOrDefault(service, ServiceStartType.Manual);
        public void SetStartType(string service, ServiceStartType startType) => Done.Add($"start-type {service} {startType}");
        public Task<bool> StopServiceAsync(string service, CancellationToken ct) { Done.Add("stop " + service); return Task.FromResult(StopsServices); }
        public Task<bool> StartServiceAsync(string service, CancellationToken ct) { Done.Add("start " + service); return Task.FromResult(true); }
        public bool DirectoryExists(string path) => Directories.Contains(path);
        public void MoveDirectory(string from, string to) => Done.Add($"move {from} {to}");
        public void DeleteDirectory(string path) => Done.Add("delete " + path);
        /// <summary>
        /// Always reports two deleted files.
        /// </summary>
        public int DeleteFilesIn(string directory) { Done.Add("empty " + directory); return 2; }
        /// <summary>
        /// Locations seeded in Registry return their data; any other location returns a state
        /// without data.
        /// </summary>
        public RegistryValueState ReadRegistry(RegistryLocation location) => Registry.TryGetValue(location, out var data)
            ? new RegistryValueState(true, true, Microsoft.Win32.RegistryValueKind.String, data)
            : new RegistryValueState(true, false, null, null);
        public void DeleteRegistryValue(RegistryLocation location) => Done.Add("delete-value " + location.Name);
        /// <summary>
        /// Two fixed drives, which the disk optimization passes to defrag as C: D:.
        /// </summary>
        public IReadOnlyList<string> FixedDrives() => ["C:", "D:"];
        public Task<bool> RestartExplorerAsync(CancellationToken ct) { Done.Add("explorer"); return Task.FromResult(true); }
        public void LaunchAsUser(string path) => Done.Add("launch-as-user " + path);
        public void Launch(string path) => Done.Add("launch " + path);
    }

    private sealed class SyncProgress(Action<RepairProgress> report) : IProgress<RepairProgress>
    {
        public void Report(RepairProgress value) => report(value);
    }

    /// <summary>
    /// The expected calls for each tool, joined with '|'; an empty string means the tool works only
    /// through the system fake.
    /// </summary>
    public static TheoryData<RepairToolId, string> EveryTool => new()
    {
        { RepairToolId.SystemFiles, "dism.exe /Online /Cleanup-Image /RestoreHealth|sfc.exe /scannow" },
        { RepairToolId.WindowsUpdate, "" },
        { RepairToolId.DiskScan, "chkdsk.exe" },
        { RepairToolId.DiskRepairAtBoot, "fsutil.exe" },
        { RepairToolId.DiskOptimize, "schtasks.exe /Query /TN \"\\Microsoft\\Windows\\Defrag\\ScheduledDefrag\" /XML|defrag.exe C: D: /O /H /U" },
        { RepairToolId.DnsCache, "ipconfig.exe /flushdns" },
        { RepairToolId.NetworkReset, "ipconfig.exe /flushdns|netsh.exe winsock reset|netsh.exe int ip reset" },
        { RepairToolId.TimeSync, "w32tm.exe /resync /force" },
        { RepairToolId.PrintQueue, "" },
        { RepairToolId.Explorer, "ie4uinit.exe -show" },
        { RepairToolId.Store, "" },
        { RepairToolId.MemoryTest, "" },
    };

    [Fact]
    public async Task A_cancelled_command_is_stopped_rather_than_left_running()
    {
        using var cts = new CancellationTokenSource();
        var started = new TaskCompletionSource<int>();
        // The shell prints its own process id and then exec replaces it with sleep under that same
        // id, so the printed id is the process that must be stopped.
        var run = new WindowsCommandRunner().RunAsync("/bin/sh", "-c \"echo $$; exec sleep 30\"", line => started.TrySetResult(int.Parse(line)), cts.Token);
        var pid = await started.Task;

        // Cancelling only after the id arrives ensures the child is really running.
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // The process must end within five seconds; GetProcessById throwing ArgumentException
        // means it has already exited.
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            Assert.True(process.WaitForExit(5000));
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    [Theory]
    [MemberData(nameof(EveryTool))]
    public async Task Every_tool_runs_its_commands_and_succeeds_when_they_do(RepairToolId id, string commands)
    {
        var runner = new FakeCommands();
        // Gives the system files tool a clean sfc verdict; every other executable defaults to exit
        // 0.
        runner.Results["sfc.exe"] = new CommandResult(0, "Windows Resource Protection did not find any integrity violations.");

        var result = await new RepairService(runner, new FakeSystem()).RunAsync(id);

        Assert.Equal(RepairOutcome.Success, result.Outcome);
        // chkdsk and fsutil get the drive of the Windows folder, whose form depends on the platform.
        Assert.Equal(commands, string.Join("|", runner.Calls.Select(c => c.StartsWith("chkdsk") || c.StartsWith("fsutil") ? c.Split(' ')[0] : c)));
        // Each tool id appears exactly once in the published tool list.
        Assert.Single(RepairService.Tools, t => t.Id == id);
    }

    [Fact]
    public async Task System_files_repair_maps_each_tool_on_its_half_of_the_bar_and_asks_for_a_restart()
    {
        var runner = new FakeCommands();
        // DISM fails with an error code after printing 40 %, while sfc reports 40 % and then a
        // repair.
        runner.Results["dism.exe"] = new CommandResult(unchecked((int)0x800F081F), "[=====     40.0%     ]");
        runner.Results["sfc.exe"] = new CommandResult(0, "Vérification 40 % effectuée.\r\nLe programme de protection des ressources Windows a trouvé des fichiers corrompus et les a correctement réparés.");
        var progress = new List<double?>();

        var result = await new RepairService(runner, new FakeSystem()).RunAsync(RepairToolId.SystemFiles, new SyncProgress(p => progress.Add(p.Percent)));

        // DISM fills the first half and sfc the second: 0 at start, 40 % of DISM gives 20, sfc
        // starts at 50, and 40 % of sfc gives 50 + 20 = 70.
        Assert.Equal(new double?[] { 0, 20, 50, 70 }, progress);
        // The run still succeeds because sfc repaired the files; the DISM failure only adds a note
        // at the end of the message.
        Assert.Equal(RepairOutcome.Success, result.Outcome);
        Assert.True(result.RebootRequired);
        Assert.EndsWith("DISM n'a pas pu télécharger de fichiers de remplacement (vérifiez la connexion Internet).", result.Message);
    }

    [Theory]
    [InlineData(RepairToolId.DnsCache, "ipconfig.exe", 1, RepairOutcome.Failed, "Le cache DNS n'a pas pu être vidé. Accès refusé.")]
    [InlineData(RepairToolId.NetworkReset, "netsh.exe", 1, RepairOutcome.Failed, "La réinitialisation de Winsock a échoué. Accès refusé.")]
    [InlineData(RepairToolId.DiskRepairAtBoot, "fsutil.exe", 1, RepairOutcome.Failed, "La réparation n'a pas pu être programmée (code 1). Accès refusé.")]
    [InlineData(RepairToolId.DiskScan, "chkdsk.exe", 740, RepairOutcome.Failed, "Cette réparation demande les droits administrateur : relancez ValteFen en administrateur.")]
    [InlineData(RepairToolId.SystemFiles, "dism.exe", 740, RepairOutcome.Failed, "Cette réparation demande les droits administrateur : relancez ValteFen en administrateur.")]
    public async Task A_failing_command_is_reported_with_the_tools_last_words(RepairToolId id, string executable, int exitCode, RepairOutcome outcome, string message)
    {
        var runner = new FakeCommands();
        // The message ends with the last non-blank output line, trimmed, ignoring the empty line
        // and the padding.
        runner.Results[executable] = new CommandResult(exitCode, "Erreur :\r\n\r\n  Accès refusé. \r\n");

        var result = await new RepairService(runner, new FakeSystem()).RunAsync(id);

        Assert.Equal((outcome, message), (result.Outcome, result.Message));
    }

    [Theory]
    [InlineData("http://127.0.0.1:8530", true)]
    [InlineData("", true)]
    [InlineData("http://wsus.entreprise.local:8530", false)]
    public async Task Windows_Update_repair_lifts_blockers_and_only_a_fake_update_server(string server, bool removed)
    {
        var system = new FakeSystem();
        var cache = Path.Combine(system.WindowsDirectory, "SoftwareDistribution");
        system.Directories.UnionWith([cache, cache + ".bak"]);
        // The service is disabled and the policies block updates and name an update server, so the
        // repair has blockers to lift.
        system.StartTypes["wuauserv"] = ServiceStartType.Disabled;
        var policies = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        system.Registry[new(RegistryHive.HKLM, policies + @"\AU", "NoAutoUpdate")] = JsonSerializer.SerializeToElement(1);
        system.Registry[new(RegistryHive.HKLM, policies + @"\AU", "UseWUServer")] = JsonSerializer.SerializeToElement(1);
        system.Registry[new(RegistryHive.HKLM, policies, "WUServer")] = JsonSerializer.SerializeToElement(server);

        var result = await new RepairService(new FakeCommands(), system).RunAsync(RepairToolId.WindowsUpdate);

        // The server value is deleted only when it is empty or on loopback; a real internal server
        // is kept.
        Assert.Equal(removed, system.Done.Contains("delete-value WUServer"));
        Assert.Contains("start-type wuauserv Manual", system.Done);
        // The previous backup folder is deleted just before the cache is moved into its place.
        Assert.Equal(system.Done.IndexOf($"delete {cache}.bak") + 1, system.Done.IndexOf($"move {cache} {cache}.bak"));
        // Two blockers are counted when the server value goes, one otherwise.
        Assert.Equal($"Windows Update est remis en état (services réactivés : wuauserv ; {(removed ? 2 : 1)} blocage{(removed ? "s retirés" : " retiré")}). Ouvrez Windows Update et lancez une recherche de mises à jour.", result.Message);
    }

    [Fact]
    public async Task Windows_Update_repair_stops_before_the_cache_when_the_service_will_not_stop()
    {
        // Every service stop reports failure.
        var system = new FakeSystem { StopsServices = false };
        system.Directories.Add(Path.Combine(system.WindowsDirectory, "SoftwareDistribution"));

        var result = await new RepairService(new FakeCommands(), system).RunAsync(RepairToolId.WindowsUpdate);

        Assert.Equal(RepairOutcome.Failed, result.Outcome);
        // After the failed stop, the cache is never moved and no service is started again.
        Assert.DoesNotContain(system.Done, d => d.StartsWith("move") || d.StartsWith("start "));
    }

    [Theory]
    [InlineData("Windows Resource Protection did not find any integrity violations.", SfcVerdict.NoViolation)]
    [InlineData("La protection des ressources Windows n’a trouvé aucune violation d’intégrité.", SfcVerdict.NoViolation)]
    [InlineData("Windows Resource Protection found corrupt files and successfully repaired them.", SfcVerdict.Repaired)]
    [InlineData("Windows Resource Protection found corrupt files but was unable to fix some of them. Successfully repaired others.", SfcVerdict.NotRepaired)]
    [InlineData("La protection des ressources Windows a trouvé des fichiers corrompus mais n’a pas pu réparer certains d’entre eux.", SfcVerdict.NotRepaired)]
    [InlineData("Windows Resource Protection could not perform the requested operation.", SfcVerdict.CouldNotRun)]
    [InlineData("Vérification 100 % effectuée.", SfcVerdict.Unknown)]
    public void Sfc_verdict_is_read_in_english_and_french_worst_first(string output, SfcVerdict verdict)
        => Assert.Equal(verdict, RepairParsers.Sfc(output));

    [Theory]
    [InlineData("[==========                 18.6%                ]", 18.6)]
    [InlineData("Vérification 48,2 % effectuée.", 48.2)]
    [InlineData("Stage 1: 12 percent completed.", 12.0)]
    [InlineData("Optimisation : 75 pour cent terminé", 75.0)]
    [InlineData("250%", 100.0)]
    [InlineData("Étape 2 sur 3", null)]
    public void Percent_is_read_next_to_its_sign_and_clamped(string line, double? percent)
        => Assert.Equal(percent, RepairParsers.Percent(line));
}
