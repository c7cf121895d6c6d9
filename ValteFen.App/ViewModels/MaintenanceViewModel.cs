/*
 * Binds the maintenance screen to the settings store, writing each checkbox or interval change
 * through Save as soon as it happens. LoadAsync has to run first to fill the properties, and
 * _loading stops those assignments from being written back. Events from the maintenance service
 * and the license manager are posted to the UI dispatcher to refresh the running state, progress,
 * last-run text and the RunNow command's availability. RunNow starts a manual run and turns its
 * result into an InfoBar message, and EnableBackground turns on the tray and the logon task needed
 * for unattended runs.
 */
using System.Windows;
using ValteFen.App.Services;
using ValteFen.Core.Maintenance;
using ValteFen.Core.Settings;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Réglages et déclenchement de la maintenance automatique.</summary>
public sealed partial class MaintenanceViewModel : ObservableObject
{
    /// <summary>Fréquences proposées.</summary>
    public IReadOnlyList<IntervalOption> Intervals { get; } =
    [
        new("Chaque semaine", 7),
        new("Toutes les deux semaines", 14),
        new("Chaque mois", 30)
    ];

    private readonly SettingsStore _settings;
    private readonly MaintenanceService _maintenance;
    private readonly LicenseManager _license;
    private readonly LogonTask _logonTask;
    private readonly TrayService _tray;
    /// <summary>
    /// True while properties are being set from code rather than by the user, so change handlers
    /// skip saving and skip the license check.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextRunText))]
    private bool _enabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextRunText))]
    private IntervalOption _selectedInterval;

    [ObservableProperty]
    private bool _cleanup;

    [ObservableProperty]
    private bool _reapplyTweaks;

    [ObservableProperty]
    private bool _healthCheck;

    [ObservableProperty]
    private bool _softwareCheck;

    [ObservableProperty]
    private bool _softwareInstall;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunNowCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextRunText))]
    private string _lastRunText = "";

    [ObservableProperty]
    private string? _requirementText;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private InfoBarSeverity _messageSeverity;

    public MaintenanceViewModel(
        SettingsStore settings, MaintenanceService maintenance,
        LicenseManager license, LogonTask logonTask, TrayService tray)
    {
        _settings = settings;
        _maintenance = maintenance;
        _license = license;
        _logonTask = logonTask;
        _tray = tray;

        // The event may be raised off the UI thread, so the update is posted to the dispatcher;
        // when Application.Current is null nothing is queued. Once a run is no longer running, the
        // last-run text is reread because the run may have just written it.
        maintenance.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            IsRunning = _maintenance.IsRunning;
            ProgressText = _maintenance.ProgressText;
            if (!IsRunning)
            {
                LoadLastRun();
            }
        });

        // CanRunNow depends on IsLicensed, so a license change must re-raise both the property and
        // the command's CanExecute.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            RunNowCommand.NotifyCanExecuteChanged();
        });
    }

    public bool IsLicensed => _license.IsLicensed;

    public string NextRunText
    {
        get
        {
            if (!Enabled)
            {
                return "Maintenance automatique désactivée.";
            }

            // Reads the stored settings on every get and falls back to a 7-day interval when
            // nothing is selected.
            var due = MaintenancePlanner.NextDue(_settings.Load().LastMaintenance,
                SelectedInterval?.Days ?? 7, DateTimeOffset.Now);

            // A due date at or before now means the run is already owed and waits only for idle
            // time. Otherwise the date is shown as weekday, day and month name.
            return due <= DateTimeOffset.Now
                ? "Prochaine maintenance : dès que le PC ne sera plus utilisé pendant quelques minutes."
                : $"Prochaine maintenance : à partir du {due:dddd d MMMM}, quand le PC ne sera pas utilisé.";
        }
    }

    /// <summary>Charge les réglages dans les cases à cocher.</summary>
    public async Task LoadAsync()
    {
        _loading = true;
        var settings = _settings.Load();
        Enabled = settings.MaintenanceEnabled;
        // A stored interval with no matching option, for example 10 days, selects the first option
        // (7 days). Since _loading is set, this fallback is not saved.
        SelectedInterval = Intervals.FirstOrDefault(i => i.Days == settings.MaintenanceIntervalDays)
            ?? Intervals[0];
        Cleanup = settings.MaintenanceCleanup;
        ReapplyTweaks = settings.MaintenanceReapplyTweaks;
        HealthCheck = settings.MaintenanceHealthCheck;
        SoftwareCheck = settings.MaintenanceSoftwareCheck;
        SoftwareInstall = settings.MaintenanceSoftwareInstall;
        IsRunning = _maintenance.IsRunning;
        ProgressText = _maintenance.ProgressText;
        LoadLastRun();
        // The flag is cleared before the await because it only needs to cover the synchronous
        // assignments above.
        _loading = false;

        await CheckRequirementsAsync();
    }

    private void LoadLastRun()
    {
        var settings = _settings.Load();
        // The summary line is shown only when a last maintenance date is stored.
        LastRunText = settings.LastMaintenance is { } last
            ? $"Dernière maintenance le {last:dd/MM/yyyy 'à' HH:mm} : {settings.LastMaintenanceSummary}"
            : "Aucune maintenance pour l'instant.";
    }

    /// <summary>
    /// Pour que la maintenance se lance toute seule, il faut que l'application
    /// démarre avec Windows et reste dans la zone de notification : on le dit
    /// plutôt que de laisser croire qu'il suffit de cocher.
    /// </summary>
    private async Task CheckRequirementsAsync()
    {
        // The registration check runs on the thread pool. A null RequirementText means both
        // conditions hold and the warning is hidden.
        var registered = await Task.Run(_logonTask.IsRegistered);
        var trayEnabled = _settings.Load().TrayEnabled;

        RequirementText = registered && trayEnabled ? null
            : "Pour que la maintenance se lance toute seule, ValteFen doit démarrer avec Windows et rester dans la zone de notification.";
    }

    /// <summary>Permet la maintenance automatique et active ce qu'il faut pour la faire tourner.</summary>
    [RelayCommand]
    private async Task EnableBackgroundAsync()
    {
        // The tray setting is saved and applied before registration, and it stays on even if
        // registration fails. The requirement check runs again in either case.
        _settings.Update(s => s with { TrayEnabled = true });
        _tray.Refresh();

        var (enabled, error) = await Task.Run(_logonTask.Register);
        if (!enabled)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = $"Lancement au démarrage impossible : {error}";
        }

        await CheckRequirementsAsync();
    }

    private bool CanRunNow => IsLicensed && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanRunNow))]
    private async Task RunNowAsync()
    {
        Message = null;
        // A null result returns with Message already cleared and the last-run text unchanged.
        var result = await _maintenance.RunAsync(automatic: false);
        if (result is null)
        {
            return;
        }

        // Success only when there are no errors and no new problems. Any error or new problem
        // gives a warning.
        MessageSeverity = result.Errors.Count == 0 && result.NewProblems.Count == 0
            ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        // Summary must have at least one character; its first letter is lowercased to continue the
        // sentence, so "Nettoyage fait" becomes "Maintenance terminée : nettoyage fait". Reapplied
        // items, new problem titles and errors each add a line only when present.
        Message = $"Maintenance terminée : {char.ToLowerInvariant(result.Summary[0])}{result.Summary[1..]}"
            + (result.Reapplied.Count > 0 ? "\nRemises en place : " + string.Join(", ", result.Reapplied) : "")
            + (result.NewProblems.Count > 0 ? "\nÀ voir sur le tableau de bord : " + string.Join(", ", result.NewProblems.Select(p => p.Title)) : "")
            + (result.Errors.Count > 0 ? "\n" + string.Join("\n", result.Errors) : "");
        LoadLastRun();
    }

    /// <summary>
    /// Each change is a record copy applied through the store. NextRunText is refreshed because it
    /// depends on the enabled flag, the interval and the stored last run.
    /// </summary>
    private void Save(Func<AppSettings, AppSettings> change)
    {
        if (_loading)
        {
            return;
        }

        _settings.Update(change);
        OnPropertyChanged(nameof(NextRunText));
    }

    partial void OnEnabledChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        // The revert happens under _loading so that setting Enabled back to false returns early in
        // this handler and saves nothing. The user then sees an informational message.
        if (value && !IsLicensed)
        {
            _loading = true;
            Enabled = false;
            _loading = false;
            MessageSeverity = InfoBarSeverity.Informational;
            Message = "La maintenance automatique est réservée à la version complète : activez une licence.";
            return;
        }

        Save(s => s with { MaintenanceEnabled = value });
    }

    /// <summary>
    /// A null selection, such as when the ComboBox is cleared, is not saved.
    /// </summary>
    partial void OnSelectedIntervalChanged(IntervalOption value)
    {
        if (value is not null)
        {
            Save(s => s with { MaintenanceIntervalDays = value.Days });
        }
    }

    /// <summary>
    /// Each step's checkbox is saved the moment it changes, except while loading.
    /// </summary>
    partial void OnCleanupChanged(bool value) => Save(s => s with { MaintenanceCleanup = value });
    partial void OnReapplyTweaksChanged(bool value) => Save(s => s with { MaintenanceReapplyTweaks = value });
    partial void OnHealthCheckChanged(bool value) => Save(s => s with { MaintenanceHealthCheck = value });
    partial void OnSoftwareCheckChanged(bool value) => Save(s => s with { MaintenanceSoftwareCheck = value });
    partial void OnSoftwareInstallChanged(bool value) => Save(s => s with { MaintenanceSoftwareInstall = value });
}
