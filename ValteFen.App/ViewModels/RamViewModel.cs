/*
 * Drives the RAM page by turning memory monitor snapshots into gauge and text properties, listing
 * the six processes with the largest working sets, and running manual optimisation. Monitor and
 * license events are passed to the UI thread through the dispatcher before they touch bound
 * properties. LoadAsync fills the settings properties while _loading is set. After that, each
 * property change handler writes back through Save. The optimise command is enabled only while
 * licensed and not already running.
 */
using System.Collections.ObjectModel;
using ValteFen.App.Services;
using ValteFen.Core.Memory;
using ValteFen.Core.Reports;
using ValteFen.Core.Settings;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using Application = System.Windows.Application;

namespace ValteFen.App.ViewModels;

/// <summary>RAM page model: gauge, top memory consumers and the automatic optimization settings.</summary>
public sealed partial class RamViewModel : ObservableObject
{
    private readonly MemoryMonitor _monitor;
    private readonly MemoryOptimizer _optimizer;
    private readonly SettingsStore _settings;
    private readonly LicenseManager _license;
    private readonly LogonTask _logonTask;
    private readonly TrayService _tray;
    private readonly ActivityLog _activity;
    private bool _loading; // True while loading persisted settings, so changes don't bounce back.

    public RamViewModel(
        MemoryMonitor monitor,
        MemoryOptimizer optimizer,
        SettingsStore settings,
        LicenseManager license,
        LogonTask logonTask,
        TrayService tray,
        ActivityLog activity)
    {
        _activity = activity;
        _monitor = monitor;
        _optimizer = optimizer;
        _settings = settings;
        _license = license;
        _logonTask = logonTask;
        _tray = tray;

        // BeginInvoke queues the update without waiting. When Application.Current is null, the
        // snapshot is dropped.
        monitor.Updated += (_, stats) => Application.Current?.Dispatcher.BeginInvoke(() => Apply(stats));
        monitor.AutoOptimized += (_, result) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            MessageSeverity = InfoBarSeverity.Success;
            Message = "Optimisation automatique : " + Describe(result);
        });
        // IsLicensed is computed rather than stored, so its change must be raised by hand here,
        // and the command's enabled state must be re-evaluated.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            OptimizeCommand.NotifyCanExecuteChanged();
        });

        // Shows the latest snapshot straight away, if one exists, instead of waiting for the next
        // Updated event.
        var stats = monitor.Current;
        if (stats is not null) Apply(stats);
    }

    public ObservableCollection<ProcessRow> TopProcesses { get; } = new();

    public bool IsLicensed => _license.IsLicensed;

    [ObservableProperty] private double _loadPercent;
    [ObservableProperty] private string _usageText = "";
    [ObservableProperty] private string _availableText = "";
    [ObservableProperty] private string _cacheText = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OptimizeCommand))]
    private bool _isOptimizing;

    [ObservableProperty] private string? _message;
    [ObservableProperty] private InfoBarSeverity _messageSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private bool _autoEnabled;
    [ObservableProperty] private double _threshold;
    [ObservableProperty] private bool _trayEnabled;
    [ObservableProperty] private bool _startWithWindows;

    public string ThresholdText => $"Quand la mémoire disponible passe sous {Threshold:0} %";

    /// <summary>
    /// Computed on read, so OptimizeAsync and LoadAsync raise its change after anything that may
    /// move LastOptimization.
    /// </summary>
    public string LastRunText => _monitor.LastOptimization is { } when
        ? $"Dernière optimisation : {when:HH:mm}"
        : "Aucune optimisation depuis le lancement.";

    /// <summary>
    /// Both inputs refresh the command: IsOptimizing through the NotifyCanExecuteChangedFor
    /// attribute, and IsLicensed through the license event handler.
    /// </summary>
    private bool CanOptimize => IsLicensed && !IsOptimizing;

    [RelayCommand(CanExecute = nameof(CanOptimize))]
    private async Task OptimizeAsync()
    {
        // Disabling the command here keeps a second click from starting a concurrent run. Clearing
        // Message hides the previous outcome.
        IsOptimizing = true;
        Message = null;
        try
        {
            var result = await _monitor.OptimizeNowAsync();
            // A null result logs nothing and shows no message, but the finally block still runs.
            if (result is not null)
            {
                _activity.Append(ActivityCategory.Memory, "Mémoire optimisée", Describe(result));
                MessageSeverity = result.Warning is null ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                Message = Describe(result) + (result.Warning is null ? "" : "\n" + result.Warning);
            }
        }
        finally
        {
            IsOptimizing = false;
            OnPropertyChanged(nameof(LastRunText));
            await RefreshProcessesAsync();
        }
    }

    /// <summary>Loads persisted settings and the current memory and service state.</summary>
    public async Task LoadAsync()
    {
        // While this flag is set, the property assignments below still fire their change handlers,
        // but Save and logon-task registration are skipped.
        _loading = true;
        var settings = _settings.Load();
        AutoEnabled = settings.RamAutoEnabled;
        Threshold = settings.RamThresholdPercent;
        TrayEnabled = settings.TrayEnabled;
        // The registration check runs on the thread pool. The assignment after the await happens
        // back on the calling context.
        StartWithWindows = await Task.Run(_logonTask.IsRegistered);
        _loading = false;

        OnPropertyChanged(nameof(LastRunText));
        await RefreshProcessesAsync();
    }

    private void Save(Func<AppSettings, AppSettings> change)
    {
        // Makes every settings handler a no-op during loading or during a reverted
        // StartWithWindows change.
        if (!_loading) _settings.Update(change);
    }

    partial void OnAutoEnabledChanged(bool value) => Save(s => s with { RamAutoEnabled = value });

    partial void OnThresholdChanged(double value)
    {
        OnPropertyChanged(nameof(ThresholdText));
        // The persisted value is rounded with Math.Round's default to-even rule, so 14.6 stores 15
        // and 12.5 stores 12.
        Save(s => s with { RamThresholdPercent = (int)Math.Round(value) });
    }

    partial void OnTrayEnabledChanged(bool value)
    {
        Save(s => s with { TrayEnabled = value });
        // The tray is refreshed even while loading, because only the save is gated by the flag.
        _tray.Refresh();
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // This guard also stops the revert below from re-entering: setting StartWithWindows back
        // calls this handler again, which then returns without trying to register or unregister.
        if (_loading) return;
        var (ok, error) = value ? _logonTask.Register() : _logonTask.Unregister();
        if (!ok)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = "Lancement au démarrage impossible : " + error;
            _loading = true;
            StartWithWindows = !value;
            _loading = false;
        }
    }

    private async Task RefreshProcessesAsync()
    {
        // The process query runs off the calling thread. The collection is then cleared and
        // rebuilt, so the list always shows just the latest top six.
        var top = await Task.Run(() => _optimizer.TopProcesses(6));
        TopProcesses.Clear();
        foreach (var p in top)
            TopProcesses.Add(new ProcessRow(p.Name, Bytes.Format(p.WorkingSetBytes)));
    }

    private void Apply(MemoryStats stats)
    {
        LoadPercent = stats.LoadPercent;
        // The byte counts are cast to long for Bytes.Format. The load percentage is shown as the
        // monitor reports it.
        UsageText = $"{Bytes.Format((long)stats.UsedBytes)} utilisés sur {Bytes.Format((long)stats.TotalBytes)} ({stats.LoadPercent} %)";
        AvailableText = Bytes.Format((long)stats.AvailableBytes) + " disponibles";
        // With no standby figure, the cache line becomes an empty string.
        CacheText = stats.StandbyBytes is { } standby
            ? $"dont {Bytes.Format((long)standby)} de cache, rendu aux applications dès qu'elles en ont besoin"
            : "";
    }

    /// <summary>
    /// The cache clause appears only when some cache was released; otherwise the sentence ends
    /// right after the process count with a full stop.
    /// </summary>
    private static string Describe(OptimizationResult r)
        => $"{Bytes.Format(r.AvailableGainBytes)} de mémoire disponible en plus ({r.TrimmedProcesses} applications allégées)"
           + (r.CacheReleasedBytes > 0 ? ", " + Bytes.Format(r.CacheReleasedBytes) + " de cache vidé." : ".");
}

/// <summary>A row in the top-memory-consumers list.</summary>
public sealed record ProcessRow(string Name, string Size);
