/*
 * Runs the guided optimization service from end to end, with fakes for everything outside it. The
 * fakes are a snapshot collector that counts its calls, a tweak catalogue that never reports a
 * full load, a PowerShell runner scripted for app listing and removal, and a registry holding two
 * Run entries beside a startup folder with one shortcut. Service builds a fresh service over these
 * fakes, with real ActivityLog and InterventionStore files in the temporary folder, so tests can
 * read back the journal and baseline. The licence is a plain flag, and the scheduler delegate only
 * counts its calls.
 */
using ValteFen.Core.Actions;
using ValteFen.Core.Apps;
using ValteFen.Core.Cleanup;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Protection;
using ValteFen.Core.Reports;
using ValteFen.Core.Startup;
using ValteFen.Core.Workflow;
using Xunit;

namespace ValteFen.Tests;

public sealed class GuidedTests : IDisposable
{
    /// <summary>
    /// _rig supplies the action engine and a registry that can deny writes to chosen paths. Dispose
    /// releases it before deleting the folder.
    /// </summary>
    private readonly ActionRig _rig = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("valtefen-guided-").FullName;
    private readonly FakeRestorePoints _restorePoints = new();
    private readonly GuidedCollector _collector = new();
    private readonly GuidedCatalog _catalog = new();
    /// <summary>
    /// Counts calls to the weekly scheduling delegate given to the service.
    /// </summary>
    private int _scheduled;

    public void Dispose()
    {
        _rig.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private sealed class GuidedCollector : ISnapshotCollector
    {
        public int Calls { get; private set; }

        public Task<MachineSnapshot> CollectAsync(CancellationToken ct = default)
        {
            Calls++;
            // Every snapshot is identical, so the before and after scores match, which is why the
            // test expects a ScoreGain of 0.
            return Task.FromResult(new MachineSnapshot { Os = new OsInfo("Windows", "", 0) });
        }
    }

    /// <summary>A catalogue that never manages to load in full.</summary>
    private sealed class GuidedCatalog : ITweakSource
    {
        public int Refreshes { get; private set; }
        /// <summary>
        /// With an empty list and IsFullCatalog false, the service tries a refresh; the test
        /// expects exactly one.
        /// </summary>
        public IReadOnlyList<TweakDefinition> Tweaks => [];
        public bool IsFullCatalog => false;
        public Task RefreshAsync() { Refreshes++; return Task.CompletedTask; }
    }

    /// <summary>Get-AppxPackage finding apps A, B and C; the removal of B fails.</summary>
    private sealed class GuidedPowerShell : IPowerShellRunner
    {
        /// <summary>
        /// The reply is chosen by script prefix. The listing query gets apps A, B and C, and any
        /// other script gets a removal report in which B fails.
        /// </summary>
        public Task<(int ExitCode, string Output, string Error)> RunAsync(string script, CancellationToken ct = default)
            => Task.FromResult((0, script.StartsWith("Get-AppxPackage", StringComparison.Ordinal)
                ? """[{"Name":"A","PackageFullName":"A_1"},{"Name":"B","PackageFullName":"B_1"},{"Name":"C","PackageFullName":"C_1"}]"""
                : """[{"PackageFullName":"A_1","Success":true},{"PackageFullName":"B_1","Success":false,"Error":"Refus"},{"PackageFullName":"C_1","Success":true}]""", ""));
    }

    /// <summary>Reports synchronously, so the test sees each step as it happens.</summary>
    private sealed class GuidedProgressLog(Action<GuidedProgress>? onReport = null) : IProgress<GuidedProgress>
    {
        public List<GuidedProgress> Reports { get; } = [];
        /// <summary>
        /// Records the report, then runs the callback within the same call, which lets the
        /// cancellation test cancel at an exact step.
        /// </summary>
        public void Report(GuidedProgress value) { Reports.Add(value); onReport?.Invoke(value); }
    }

    private GuidedOptimizationService Service(bool licensed, out ActivityLog activity, out InterventionStore store)
    {
        activity = new ActivityLog(Path.Combine(_folder, "activite.json"));
        store = new InterventionStore(Path.Combine(_folder, "etat-de-depart.json"));
        var startupFolder = Directory.CreateDirectory(Path.Combine(_folder, "demarrage")).FullName;
        File.WriteAllText(Path.Combine(startupFolder, "Spotify.lnk"), "");
        File.WriteAllText(Path.Combine(_folder, "OneDrive.exe"), "");
        var runKeys = new FakeRegistryReader();
        // The first Run entry targets a file that exists in the temporary folder. The second
        // quotes a path with a "-tray" argument, under a folder the test never creates.
        runKeys.Keys[(RegistryHive.HKCU, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")] =
            [new("OneDrive", Path.Combine(_folder, "OneDrive.exe")), new("Ghost", "\"C:/Program Files/Gone/ghost.exe\" -tray")];
        return new GuidedOptimizationService(
            new DiagnosticService(_collector),
            _restorePoints,
            new CleanupService(() => [], () => false, _ => false),
            new AppxManager(new GuidedPowerShell(), new AppxRules([], [new("A", "A", AppVerdict.Remove, ""), new("B", "B", AppVerdict.Remove, ""), new("C", "C", AppVerdict.Remove, "")]), () => false),
            new StartupManager(_rig.Engine, StartupRules.LoadEmbedded(), runKeys, startupFolder, Path.Combine(_folder, "aucun")),
            _rig.Engine,
            _catalog,
            activity,
            store,
            () => licensed,
            () => { _scheduled++; return (true, "Programmée chaque semaine."); });
    }

    [Fact]
    public async Task Runs_every_step_in_order_and_records_the_baseline()
    {
        var service = Service(licensed: true, out var activity, out var store);
        var progress = new GuidedProgressLog();
        // Denying this path makes switching off the startup-folder shortcut fail, so that entry is
        // left out of the journal.
        _rig.Registry.Denied.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder\Spotify.lnk");

        var result = await service.RunAsync(new GuidedOptions(), progress);

        Assert.Equal(Enum.GetValues<GuidedStep>(), result.Steps.Select(s => s.Step));
        // Warnings do not stop the run: the steps after the three Warning states still end in
        // Done.
        Assert.Equal(
            [StepState.Done, StepState.Done, StepState.Done, StepState.Warning, StepState.Warning, StepState.Warning, StepState.Done, StepState.Done],
            result.Steps.Select(s => s.State));
        // Each step reports Running once, in the order of the GuidedStep enum.
        Assert.Equal(Enum.GetValues<GuidedStep>(), progress.Reports.Where(p => p.State == StepState.Running).Select(p => p.Step));
        Assert.Equal(1, _catalog.Refreshes);
        Assert.Equal(1, _scheduled);
        // The collector runs twice, once before and once after the work. The snapshots are
        // identical, so the gain is 0.
        Assert.Equal(2, _collector.Calls);
        Assert.Equal(0, result.ScoreGain);
        // The stored baseline takes the creation date of the Before snapshot.
        Assert.Equal(result.Before!.CreatedAt, store.LoadBaseline()!.Date);
        // The journal names the apps removed and the startup entries switched off (not the
        // optional one), leaving out those that failed.
        Assert.Equal(
            [("Point de restauration créé", "Avant : optimisation guidée"), ("Optimisation guidée : applications retirées", "A, C"),
             ("Optimisation guidée : programmes au démarrage désactivés", "Ghost")],
            activity.ReadSince(DateTimeOffset.MinValue).Select(e => (e.Title, e.Detail)));
    }

    [Fact]
    public async Task Refuses_without_a_licence_and_stops_when_cancelled()
    {
        // Without a licence the run throws before collecting a single snapshot.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service(licensed: false, out _, out _).RunAsync(new GuidedOptions()));
        Assert.Equal(0, _collector.Calls);

        using var cancel = new CancellationTokenSource();
        // Cancels the moment the restore point step reports Done. Reports are synchronous, so the
        // token is already cancelled before the next step begins.
        var progress = new GuidedProgressLog(p => { if (p.Step == GuidedStep.RestorePoint && p.State == StepState.Done) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Service(licensed: true, out _, out _).RunAsync(new GuidedOptions(), progress, cancel.Token));

        // No step ordered after RestorePoint reported anything, one restore point was made, and
        // scheduling never ran.
        Assert.Equal(GuidedStep.RestorePoint, progress.Reports.Max(p => p.Step));
        Assert.Equal(1, _restorePoints.Calls);
        Assert.Equal(0, _scheduled);
    }
}
