/*
 * Lists preinstalled app packages through AppxManager and wraps each one in an AppRow, which
 * starts checked when its rule verdict is Remove. The user can then uninstall the checked rows
 * after confirming in a dialog. Each row calls back into AppsViewModel whenever its selection
 * changes, so SelectedCount, the button text and the Remove command's availability are refreshed.
 * Removal needs a license, an idle view model and at least one checked row. Successes go to the
 * activity log, failures are listed in Message, and the list is then reloaded. IsBusy spans each
 * long operation and disables both commands while it is true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

using ValteFen.Core.Apps;
using ValteFen.Core.Reports;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Une application préinstallée affichée dans la liste.</summary>
public sealed partial class AppRow : ObservableObject
{
    /// <summary>
    /// Callback from the owning view model, invoked on every change of IsSelected.
    /// </summary>
    private readonly Action _selectionChanged;

    public AppRow(PreinstalledApp app, Action selectionChanged)
    {
        App = app;
        _selectionChanged = selectionChanged;
        // This assignment already fires OnIsSelectedChanged for Remove rows (false to true), so
        // _selectionChanged must be assigned first or the callback would be null.
        IsSelected = app.Rule.Verdict == AppVerdict.Remove;
    }

    public PreinstalledApp App { get; }
    public string Label => App.Rule.Label;
    public string Reason => App.Rule.Reason;
    public string PackageName => App.Package.Name;

    public string VerdictLabel => App.Rule.Verdict == AppVerdict.Remove
        ? "Désinstallable sans risque"
        : "Selon votre usage";

    /// <summary>
    /// Green for Remove verdicts and blue otherwise, matching the two texts of VerdictLabel.
    /// </summary>
    public Brush VerdictBrush => App.Rule.Verdict == AppVerdict.Remove ? Palette.Green : Palette.Blue;

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}

/// <summary>
/// Le désinstalleur d'applications préinstallées.
/// </summary>
public sealed partial class AppsViewModel : ObservableObject
{
    private readonly AppxManager _apps;
    private readonly LicenseManager _license;
    private readonly ActivityLog _activity;

    public ObservableCollection<AppRow> Rows { get; } = new();

    public AppsViewModel(AppxManager apps, LicenseManager license, ActivityLog activity)
    {
        _apps = apps;
        _license = license;
        _activity = activity;
        // The notifications are posted to the application dispatcher so they run on the UI thread.
        // When Application.Current is null, the event has no effect.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            RemoveCommand.NotifyCanExecuteChanged();
        });
    }

    public bool IsLicensed => _license.IsLicensed;

    /// <summary>
    /// Changing IsBusy re-evaluates CanExecute for both commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand), nameof(RefreshCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private InfoBarSeverity _messageSeverity = InfoBarSeverity.Informational;

    public string SummaryText
    {
        get
        {
            var total = Rows.Count;
            // An empty list shows the search text while busy and the none-detected text otherwise,
            // including after a failed load.
            if (total == 0)
            {
                return IsBusy ? "Recherche des applications préinstallées…" : "Aucune application inutile détectée.";
            }

            var removable = Rows.Count(r => r.App.Rule.Verdict == AppVerdict.Remove);
            // Plural suffixes are added only above 1. For 3 rows with 1 Remove verdict this gives
            // "3 applications préinstallées détectées, dont 1 désinstallable sans risque."
            return $"{total} application{(total > 1 ? "s" : "")} préinstallée{(total > 1 ? "s" : "")} " +
                $"détectée{(total > 1 ? "s" : "")}, dont {removable} désinstallable{(removable > 1 ? "s" : "")} sans risque.";
        }
    }

    /// <summary>
    /// Recounted on every read and never cached, so changes must be announced through
    /// OnSelectionChanged.
    /// </summary>
    public int SelectedCount => Rows.Count(r => r.IsSelected);

    public string RemoveButtonText => $"Désinstaller la sélection ({SelectedCount})";

    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        ProgressText = "Recherche des applications préinstallées…";
        // SummaryText is computed and has no notifier of its own, so it is raised here to show the
        // busy text.
        OnPropertyChanged(nameof(SummaryText));
        try
        {
            var found = await _apps.ListAsync();
            // Rows are cleared only after listing succeeds, so an InvalidOperationException keeps
            // the previous rows. Any other exception propagates once the finally block has run.
            Rows.Clear();
            foreach (var app in found)
            {
                Rows.Add(new AppRow(app, OnSelectionChanged));
            }
        }
        catch (InvalidOperationException ex)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = ex.Message;
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
            OnPropertyChanged(nameof(SummaryText));
            // Added rows may start selected, so the selection-derived properties are raised again
            // here.
            OnSelectionChanged();
        }
    }

    private bool CanRemove => IsLicensed && !IsBusy && SelectedCount > 0;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private async Task RemoveAsync()
    {
        // Snapshot taken before the dialog. Later label lookups use this list and not the live
        // Rows.
        var selected = Rows.Where(r => r.IsSelected).ToList();
        var confirm = new Wpf.Ui.Controls.MessageBox
        {
            Title = $"Désinstaller {selected.Count} application{(selected.Count > 1 ? "s" : "")} ?",
            Content = "• " + string.Join("\n• ", selected.Select(r => r.Label)) +
                "\n\nElles pourront être réinstallées gratuitement depuis le Microsoft Store si besoin.",
            PrimaryButtonText = "Désinstaller",
            CloseButtonText = "Annuler",
        };
        // Any result other than the primary button, including closing the dialog, returns without
        // changing any state.
        if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            return;
        }

        IsBusy = true;
        ProgressText = "Désinstallation en cours…";
        Message = null;
        try
        {
            var results = await _apps.RemoveAsync(selected.Select(r => r.App).ToList());
            var failures = results.Where(r => !r.Success).ToList();
            // For example, 4 results with 1 failure give removedCount 3 and Warning severity.
            var removedCount = results.Count - failures.Count;

            // Logged only when at least one package was removed. The detail is the comma-joined
            // labels of the successes.
            if (removedCount > 0)
            {
                _activity.Append(ActivityCategory.Apps,
                    removedCount > 1 ? "Applications désinstallées" : "Application désinstallée",
                    string.Join(", ", results.Where(r => r.Success)
                        .Select(r => Label(selected, r.PackageFullName))));
            }

            // Warning covers any failure, even when nothing was removed. The message then adds one
            // "label : error" line per failure.
            MessageSeverity = failures.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            Message = $"{removedCount} application{(removedCount > 1 ? "s" : "")} désinstallée{(removedCount > 1 ? "s" : "")}." +
                (failures.Count > 0
                    ? "\n" + string.Join("\n", failures.Select(f => Label(selected, f.PackageFullName) + " : " + f.Error))
                    : string.Empty);
        }
        finally
        {
            // Reset before RefreshAsync, which sets IsBusy again itself. If RemoveAsync throws,
            // the refresh below is not reached.
            ProgressText = null;
            IsBusy = false;
        }

        // Reloads the list so that uninstalled packages disappear. The result Message set above
        // stays, because a successful refresh does not clear it.
        await RefreshAsync();
    }

    public async Task EnsureLoadedAsync()
    {
        // Skips reloading when rows exist or a load is running. A list that is really empty is
        // queried again on each call.
        if (Rows.Count == 0 && !IsBusy)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Maps a full package name back to its row's label. If no row matches, the raw name is used.
    /// </summary>
    private static string Label(IEnumerable<AppRow> rows, string packageFullName) =>
        rows.FirstOrDefault(r => r.App.Package.PackageFullName == packageFullName)?.Label ?? packageFullName;

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(RemoveButtonText));
        // CanRemove depends on SelectedCount, so the command is re-evaluated together with the
        // count.
        RemoveCommand.NotifyCanExecuteChanged();
    }
}
