/*
 * A timer reads memory stats every five seconds once Start is called, stores them in Current and
 * raises Updated. On each tick it may start an automatic optimization if the run is licensed, the
 * setting is on, available memory is under the threshold and at least ten minutes have passed
 * since the last run. Manual and automatic runs share the _optimizing flag, so a second request
 * during a run gets null.
 */
using ValteFen.Core.Settings;

namespace ValteFen.Core.Memory;

/// <summary>
/// Lit la mémoire périodiquement et déclenche l’optimisation seuil quand le réglage est actif.
/// </summary>
public sealed class MemoryMonitor : IDisposable
{
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(5);

    private readonly MemoryOptimizer _optimizer;
    private readonly SettingsStore _settings;
    private readonly Func<bool> _isLicensed;
    private readonly Timer _timer;
    private int _optimizing;

    public MemoryMonitor(MemoryOptimizer optimizer, SettingsStore settings, Func<bool> isLicensed)
    {
        _optimizer = optimizer;
        _settings = settings;
        _isLicensed = isLicensed;
        // The timer is created stopped, so no tick runs before Start.
        _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public event EventHandler<MemoryStats>? Updated;
    public event EventHandler<OptimizationResult>? AutoOptimized;

    public MemoryStats? Current { get; private set; }

    public DateTimeOffset? LastOptimization { get; private set; }

    public void Start() => _timer.Change(TimeSpan.Zero, Period);

    /// <summary>
    /// Optimisation manuelle immédiate ; null si une optimisation est déjà en cours.
    /// </summary>
    public async Task<OptimizationResult?> OptimizeNowAsync()
    {
        // Exchange sets the flag and returns its old value, so a result of 1 means another run
        // already holds it.
        if (Interlocked.Exchange(ref _optimizing, 1) == 1)
        {
            return null;
        }
        try
        {
            var result = await _optimizer.OptimizeAsync().ConfigureAwait(false);
            LastOptimization = DateTimeOffset.Now;
            Publish(result.After);
            return result;
        }
        finally
        {
            Interlocked.Exchange(ref _optimizing, 0);
        }
    }

    public static bool ShouldAutoOptimize(MemoryStats stats, AppSettings settings, bool licensed, DateTimeOffset? lastRun, DateTimeOffset now)
    {
        // With a threshold of 20, a reading of 25% available returns false and 15% goes on to the
        // interval check.
        if (!licensed || !settings.RamAutoEnabled || stats.AvailablePercent >= settings.RamThresholdPercent)
        {
            return false;
        }
        // If the last run was at 10:00, a tick at 10:09 returns false and a tick at 10:10 returns
        // true.
        return lastRun is null || now - lastRun >= MinimumInterval;
    }

    private void Tick()
    {
        MemoryStats stats;
        try
        {
            stats = _optimizer.ReadStats();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A failed read skips the whole tick, with no publish and no auto check.
            return;
        }
        Publish(stats);

        // This read only avoids a pointless start, because OptimizeNowAsync's Exchange still
        // decides who runs.
        if (Volatile.Read(ref _optimizing) == 0 &&
            ShouldAutoOptimize(stats, _settings.Load(), _isLicensed(), LastOptimization, DateTimeOffset.Now))
        {
            // The task is not awaited, so the tick returns at once.
            _ = RunAutoAsync();
        }
    }

    private async Task RunAutoAsync()
    {
        var result = await OptimizeNowAsync().ConfigureAwait(false);
        if (result is not null)
        {
            AutoOptimized?.Invoke(this, result);
        }
    }

    private void Publish(MemoryStats stats)
    {
        Current = stats;
        Updated?.Invoke(this, stats);
    }

    public void Dispose() => _timer.Dispose();
}
