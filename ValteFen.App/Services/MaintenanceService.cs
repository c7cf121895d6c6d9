/*
 * Runs a licensed installation's upkeep, either on demand or from a timer that starts one minute
 * after Start and then ticks every fifteen minutes. Each tick reloads the settings and asks
 * MaintenancePlanner.ShouldRun about the last run, the interval, the uptime, the user's idle time
 * and battery power. RunAsync admits one run at a time through a zero-wait semaphore and runs the
 * enabled steps in order: cleanup, reapplying optimisations, software updates and a health check.
 * Each step goes through StepAsync, so a failure adds an error line and a fallback value instead
 * of stopping the run. RunAsync then saves the date, the summary and the known problem ids, and
 * shows a tray balloon for automatic runs.
 */
using System.Runtime.InteropServices;
using ValteFen.App.ViewModels;
using ValteFen.Core.Actions;
using ValteFen.Core.Cleanup;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Maintenance;
using ValteFen.Core.Reports;
using ValteFen.Core.Settings;
using ValteFen.Core.Software;
using ValteFen.Core.Support;
using ValteFen.Licensing;
using Application = System.Windows.Application;

namespace ValteFen.App.Services;

/// <summary>
/// What one maintenance run did: space freed, optimisations put back, new problems found,
/// failed steps and software updates.
/// </summary>
public sealed record MaintenanceResult(
    DateTimeOffset Date,
    long FreedBytes,
    IReadOnlyList<string> Reapplied,
    IReadOnlyList<Finding> NewProblems,
    IReadOnlyList<string> Errors,
    int SoftwareUpdatesLeft = 0,
    IReadOnlyList<string>? SoftwareUpdated = null)
{
    /// <summary>"48,2 Mo libérés, 2 optimisations remises en place, …" — one sentence for the balloon and the settings.</summary>
    public string Summary
    {
        get
        {
            // The cleanup part is added unconditionally, so the list is never empty and text[0]
            // below cannot be out of range.
            var parts = new List<string>
            {
                FreedBytes > 0 ? Bytes.Format(FreedBytes) + " libérés" : "rien à nettoyer",
            };
            if (Reapplied.Count > 0)
            {
                // Singular for exactly one and plural above one; zero never reaches this line
                // because of the guard.
                parts.Add($"{Reapplied.Count} optimisation{(Reapplied.Count > 1 ? "s" : "")} remise{(Reapplied.Count > 1 ? "s" : "")} en place");
            }
            // SoftwareUpdated defaults to null, and this pattern treats null the same as an empty
            // list.
            if (SoftwareUpdated is { Count: > 0 })
            {
                parts.Add($"{SoftwareUpdated.Count} logiciel{(SoftwareUpdated.Count > 1 ? "s" : "")} mis à jour");
            }
            if (SoftwareUpdatesLeft > 0)
            {
                parts.Add($"{SoftwareUpdatesLeft} mise{(SoftwareUpdatesLeft > 1 ? "s" : "")} à jour de logiciels disponible{(SoftwareUpdatesLeft > 1 ? "s" : "")}");
            }
            // The problem count is also always present, even when it is zero.
            parts.Add(NewProblems.Count switch
            {
                0 => "aucun nouveau problème",
                1 => "1 nouveau problème",
                _ => $"{NewProblems.Count} nouveaux problèmes",
            });
            if (Errors.Count > 0)
            {
                parts.Add($"{Errors.Count} étape{(Errors.Count > 1 ? "s" : "")} en erreur");
            }

            var text = string.Join(", ", parts);
            // Capitalises the first letter and ends the sentence; for example, 0 bytes and 2
            // reapplied give "Rien à nettoyer, 2 optimisations remises en place, aucun nouveau
            // problème.".
            return char.ToUpperInvariant(text[0]) + text[1..] + ".";
        }
    }
}

/// <summary>
/// The scheduled upkeep of a licensed installation: clean what can be cleaned, put back the
/// optimisations that Windows undid, look for software updates and run a health check. A timer
/// checks every fifteen minutes and asks the <see cref="MaintenancePlanner"/> whether this is the
/// moment. Running it on demand goes through the same door (<see cref="RunAsync"/> with
/// <c>automatic</c> false).
/// </summary>
public sealed class MaintenanceService : IDisposable
{
    /// <summary>
    /// 100 MiB; when nothing else happened, an automatic cleanup freeing less than this shows no
    /// balloon.
    /// </summary>
    private static readonly long LargeCleanupBytes = 100L * 1024 * 1024;

    private readonly SettingsStore _settings;
    private readonly LicenseManager _license;
    private readonly CleanupService _cleanup;
    private readonly ActionEngine _engine;
    private readonly CatalogProvider _catalog;
    private readonly DiagnosticService _diagnostic;
    private readonly ActivityLog _activity;
    private readonly TrayService _tray;
    private readonly WingetClient _winget;
    private readonly ErrorJournal _journal;
    /// <summary>
    /// Captured at construction; the elapsed time since then is passed to the planner as uptime.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    /// <summary>
    /// Count 1, so at most one run holds it; RunAsync tries it with a zero timeout rather than
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Kept in a field so the timer stays referenced and can be disposed.
    /// </summary>
    private System.Threading.Timer? _timer;

    public MaintenanceService(SettingsStore settings, LicenseManager license, CleanupService cleanup,
        ActionEngine engine, CatalogProvider catalog, DiagnosticService diagnostic, ActivityLog activity,
        TrayService tray, WingetClient winget, ErrorJournal journal)
    {
        _settings = settings;
        _license = license;
        _cleanup = cleanup;
        _engine = engine;
        _catalog = catalog;
        _diagnostic = diagnostic;
        _activity = activity;
        _tray = tray;
        _winget = winget;
        _journal = journal;
    }

    /// <summary>
    /// Raised on each progress change and once at the end of a run; when the timer starts the run,
    /// handlers may be called off the UI thread.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// A cheap early exit for CheckAsync; the semaphore in RunAsync is what actually prevents two
    /// runs.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>"Nettoyage des fichiers inutiles…", while it runs.</summary>
    public string? ProgressText { get; private set; }

    public void Start()
    {
        void Schedule(object? state)
        {
            // The task is discarded so the timer callback returns at once; overlapping ticks are
            // turned away by IsRunning and the gate.
            _ = CheckAsync();
        }
        _timer = new System.Threading.Timer(Schedule, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(15));
    }

    private async Task CheckAsync()
    {
        // Settings are reloaded on every tick, so changes to them take effect at the next check.
        var settings = _settings.Load();
        if (!settings.MaintenanceEnabled || !_license.IsLicensed || IsRunning)
        {
            return;
        }
        // Only Offline counts as on battery; Online and Unknown do not.
        var onBattery = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
        var due = MaintenancePlanner.ShouldRun(
            DateTimeOffset.Now, settings.LastMaintenance, settings.MaintenanceIntervalDays,
            DateTimeOffset.Now - _startedAt, UserIdleTime(), onBattery);
        if (due)
        {
            await RunAsync(automatic: true);
        }
    }

    /// <summary>
    /// Run the enabled steps once, on demand as well as on a schedule.
    /// Returns null when nothing ran (license missing, or already running).
    /// </summary>
    public async Task<MaintenanceResult?> RunAsync(bool automatic)
    {
        // The license is checked first, so the gate is never taken when unlicensed; a second
        // caller during a run gets null immediately.
        if (!_license.IsLicensed || !await _gate.WaitAsync(0))
        {
            return null;
        }
        IsRunning = true;
        try
        {
            var settings = _settings.Load();
            var errors = new List<string>();
            long freed = 0;
            IReadOnlyList<string> reapplied = [];
            IReadOnlyList<Finding> newProblems = [];
            // Starts from the stored ids, so they stay unchanged if the health check is disabled
            // or fails.
            IReadOnlyList<string> reported = settings.ReportedProblemIds;

            if (settings.MaintenanceCleanup)
            {
                Report("Nettoyage des fichiers inutiles…");
                // If cleanup throws, freed stays 0 and the message goes to errors.
                freed = await StepAsync("Nettoyage", errors, 0L, CleanAsync);
            }
            if (settings.MaintenanceReapplyTweaks)
            {
                Report("Vérification des optimisations…");
                reapplied = await StepAsync<IReadOnlyList<string>>("Optimisations", errors, [], ReapplyTweaksAsync);
            }

            int softwareLeft = 0;
            IReadOnlyList<string> softwareUpdated = [];
            // Without winget the step is skipped silently: no error, 0 left, nothing updated.
            if (settings.MaintenanceSoftwareCheck && _winget.IsAvailable)
            {
                Report("Recherche des mises à jour des logiciels…");
                (softwareUpdated, softwareLeft) = await StepAsync<(IReadOnlyList<string>, int)>(
                    "Logiciels", errors, ([], 0),
                    () => UpdateSoftwareAsync(settings.MaintenanceSoftwareInstall));
            }

            if (settings.MaintenanceHealthCheck)
            {
                Report("Contrôle de santé du PC…");
                // The cast makes T DiagnosticReport?, so a failed check yields null and leaves
                // newProblems empty.
                var report = await StepAsync("Contrôle de santé", errors, (DiagnosticReport?)null,
                    async () => await _diagnostic.RunAsync());
                if (report != null)
                {
                    // Compared against the ids saved by the previous run, not against reported,
                    // which is replaced next with every warning-or-worse id.
                    newProblems = MaintenancePlanner.NewProblems(report.Problems, settings.ReportedProblemIds);
                    // Announced or not, a problem becomes known once it has been looked at.
                    reported = report.Problems.Where(p => p.Severity >= Severity.Warning).Select(p => p.Id).ToList();
                }
            }

            // The date is taken after all steps finish, and it becomes LastMaintenance for the
            // planner's next check.
            var result = new MaintenanceResult(DateTimeOffset.Now, freed, reapplied, newProblems, errors,
                softwareLeft, softwareUpdated);
            // Manual runs are saved too, so they also reset the interval before the next automatic
            // run.
            _settings.Update(x => x.WithReportedProblems(reported) with
            {
                LastMaintenance = result.Date,
                LastMaintenanceSummary = result.Summary,
            });
            // On-demand callers get the result back instead of a balloon.
            if (automatic)
            {
                Notify(result);
            }
            return result;
        }
        finally
        {
            // This runs even if loading or saving settings throws, so the gate is released and
            // listeners see the run end.
            IsRunning = false;
            ProgressText = null;
            _gate.Release();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>One step's failure does not cancel the rest: it becomes one line of the result.</summary>
    private async Task<T> StepAsync<T>(string name, List<string> errors, T fallback, Func<Task<T>> step)
    {
        // Any exception is caught; the step name and message go to the result, and the full
        // exception goes to the journal.
        try
        {
            return await step();
        }
        catch (Exception ex)
        {
            errors.Add($"{name} : {ex.Message}");
            _journal.Record($"Maintenance automatique : {name}", ex);
            return fallback;
        }
    }

    private async Task<long> CleanAsync()
    {
        // Scans first, and the planner keeps only categories fit for unattended cleaning; an empty
        // selection skips the cleaning call.
        var categories = MaintenancePlanner.AutomaticCleanup(await _cleanup.ScanAsync());
        if (categories.Count == 0)
        {
            return 0;
        }
        var results = await _cleanup.CleanAsync(categories);
        // For example, categories freeing 30 MB and 0 bytes give 30 MB, and only the first is
        // named in the activity entry.
        var freed = results.Sum(r => r.Result.FreedBytes);
        if (freed > 0)
        {
            _activity.Append(ActivityCategory.Maintenance,
                "Maintenance automatique : nettoyage",
                string.Join(", ", results.Where(r => r.Result.FreedBytes > 0).Select(r => $"{r.Category.Title} ({Bytes.Format(r.Result.FreedBytes)})")),
                freed);
        }
        return freed;
    }

    /// <summary>
    /// Puts back the optimisations from the history that Windows undid, once the full catalog is
    /// available; returns the titles of those that were applied again.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReapplyTweaksAsync()
    {
        // Refreshes once; if the catalog is still not full, nothing is reapplied, because the
        // tweak list would be incomplete.
        if (_catalog.Level != CatalogLevel.Full)
        {
            await _catalog.RefreshAsync();
        }
        if (_catalog.Level != CatalogLevel.Full)
        {
            return [];
        }

        var tweaks = _catalog.Tweaks;
        // History, tweak state and support checks are run on a pool thread, with the engine's
        // methods passed as delegates.
        var candidates = await Task.Run(() => MaintenancePlanner.TweaksToReapply(
            _engine.History(), tweaks, _engine.GetState, _engine.IsSupported));
        if (candidates.Count == 0)
        {
            return [];
        }

        // The restore point is best effort, and only outcomes marked successful are counted as
        // reapplied.
        var applied = await Task.Run(() => _engine.ApplyAsync(
            "Maintenance : optimisations remises en place", candidates, RestorePointPolicy.BestEffort));
        var reapplied = applied.Outcomes.Where(o => o.Success).Select(o => o.Title).ToList();
        if (reapplied.Count > 0)
        {
            _activity.Append(ActivityCategory.Tweaks, "Maintenance : optimisations remises en place",
                "Défaites par Windows, remises en place : " + string.Join(", ", reapplied), 0);
        }
        return reapplied;
    }

    private async Task<(IReadOnlyList<string> Updated, int Remaining)> UpdateSoftwareAsync(bool install)
    {
        var updates = await Task.Run(() => _winget.ListUpgradesAsync());
        // With installing turned off, every listed update counts as remaining.
        if (!install || updates.Count == 0)
        {
            return ([], updates.Count);
        }
        var updated = new List<string>();
        // Upgrades run one after another, and the progress text names each package in turn.
        foreach (var update in updates)
        {
            Report("Mise à jour de " + update.Name + "…");
            var result = await Task.Run(() => _winget.UpgradeAsync(update.Id));
            // An update that only waits for a restart still counts as updated.
            if (result.Outcome is WingetOutcome.Success or WingetOutcome.RebootRequired)
            {
                updated.Add(update.Name);
            }
        }
        if (updated.Count > 0)
        {
            _activity.Append(ActivityCategory.Software, "Maintenance automatique : logiciels mis à jour",
                string.Join(", ", updated), 0);
        }
        // For example, 5 listed and 3 succeeded or waiting for a restart leave 2 remaining.
        return (updated, updates.Count - updated.Count);
    }

    private void Notify(MaintenanceResult result)
    {
        // At most one balloon is shown: new problems first, then work done, then updates
        // available.
        if (result.NewProblems.Count > 0)
        {
            var problem = result.NewProblems[0];
            // Only the first title is shown; with 3 problems the rest reads "(et 2 autres)".
            OnUi(() => _tray.ShowBalloon(
                "ValteFen a détecté un problème",
                problem.Title + (result.NewProblems.Count > 1 ? $" (et {result.NewProblems.Count - 1} autre{(result.NewProblems.Count > 2 ? "s" : "")})" : "") + ". Cliquez pour ouvrir ValteFen.",
                important: true));
            return;
        }
        // A balloon for what was done, but nothing to announce most of the time.
        if (result.FreedBytes >= LargeCleanupBytes || result.Reapplied.Count > 0
            || result.SoftwareUpdated is { Count: > 0 })
        {
            OnUi(() => _tray.ShowBalloon("Maintenance automatique terminée", result.Summary, important: false));
            return;
        }
        // Reached only when nothing was worth announcing above.
        if (result.SoftwareUpdatesLeft > 0)
        {
            OnUi(() => _tray.ShowBalloon(
                "Mises à jour de logiciels disponibles",
                $"{result.SoftwareUpdatesLeft} logiciel{(result.SoftwareUpdatesLeft > 1 ? "s peuvent" : " peut")} être mis à jour. Cliquez pour ouvrir ValteFen, puis Logiciels.",
                important: false));
        }
    }

    private void Report(string text)
    {
        ProgressText = text;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// BeginInvoke queues the call on the UI thread without waiting; with no current Application,
    /// nothing is shown.
    /// </summary>
    private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    /// <summary>Time since the last keyboard or mouse input, from Win32 (tick counter wraps every 49 days; the subtraction handles it).</summary>
    private static TimeSpan UserIdleTime()
    {
        // The Win32 call requires the size field to be set before it is called.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            // A failed call reports zero idle time, so the user is treated as active.
            return TimeSpan.Zero;
        }
        // Both values are 32-bit millisecond counts, and the unchecked uint difference is correct
        // modulo 2^32; for example, TickCount 1000 and Time 2^32−1000 give 2000 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)info.Time)));
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>
    /// Mirrors Win32 LASTINPUTINFO, a size field followed by the tick of the last input, in
    /// declaration order.
    /// </summary>
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    public void Dispose()
    {
        // Stops further ticks before the semaphore is disposed.
        _timer?.Dispose();
        _gate.Dispose();
    }
}
