/*
 * Backs a WPF cleanup page: CleanupService scans the categories, each result becomes a CleanupRow,
 * and each row reports tick changes back through a callback so the totals and the clean command
 * stay current. Cleaning needs a license, a non-empty selection and a confirmation dialog. A
 * cleanup that finishes runs a fresh scan so the list shows what is left. IsScanning and
 * IsCleaning together form IsBusy, which blocks both commands. Bytes formats sizes in French
 * binary units, and Converters supplies one-way binding converters.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ValteFen.App.Views.Pages;
using ValteFen.Core.Cleanup;
using ValteFen.Core.Reports;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace ValteFen.App.ViewModels;

/// <summary>Une ligne de la liste : une catégorie, et si elle est cochée pour le nettoyage.</summary>
public sealed partial class CleanupRow : ObservableObject
{
    private readonly Action _selectionChanged;
    public CleanupRow(CategoryScan scan, Action selectionChanged)
    {
        Scan = scan;
        // The callback must be stored before IsSelected is set below, because setting it to true
        // fires OnIsSelectedChanged, which calls this delegate straight away.
        _selectionChanged = selectionChanged;
        // A category that cannot be cleaned always starts unticked, even if it is selected by
        // default.
        IsSelected = scan.Category.DefaultSelected && scan.CanClean;
    }

    public CategoryScan Scan { get; }
    public string Title => Scan.Category.Title;
    public string Description => Scan.Category.Description;
    public string? Warning => Scan.Category.Warning;

    /// <summary>Cocher la case n'a de sens que si la catégorie peut effectivement être nettoyée.</summary>
    public bool CanSelect => Scan.CanClean;

    public string SizeText
    {
        get
        {
            var r = Scan.Result;
            // The checks run in order: an unknown size comes first, then zero files, then a
            // formatted size. For example, Files = 0 with NeedsAdmin shows "—" rather than
            // claiming there is nothing to clean, because the scan could not look inside.
            return r is { SizeUnknown: true } ? "Taille inconnue"
                : r is { Files: 0 } ? (Scan.Availability == CategoryAvailability.NeedsAdmin ? "—" : "Rien à nettoyer")
                : Bytes.Format(r!.Bytes);
        }
    }
    /// <summary>
    /// Null for Ready and any other availability, so no status line is produced.
    /// </summary>
    public string? StatusText => Scan.Availability switch
    {
        CategoryAvailability.NeedsAdmin => "Droits administrateur requis",
        CategoryAvailability.BlockedByProcess => $"Fermez {Bytes.ProcessLabel(Scan.BlockingProcess)} pour nettoyer",
        _ => null
    };

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Pushes every tick change to the owning view model, which then recomputes the totals and the
    /// clean button's state.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}

public sealed partial class CleanupViewModel : ObservableObject
{
    private readonly CleanupService _cleanup;
    private readonly LicenseManager _license;
    private readonly ActivityLog _activity;
    private readonly INavigationService _navigation;

    public ObservableCollection<CleanupRow> Rows { get; } = [];
    public CleanupViewModel(CleanupService cleanup, LicenseManager license, ActivityLog activity,
        INavigationService navigation)
    {
        _navigation = navigation;
        _cleanup = cleanup;
        _license = license;
        _activity = activity;
        // StateChanged may be raised off the UI thread, so notifications go through the
        // dispatcher. If there is no current Application, nothing is refreshed.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            CleanCommand.NotifyCanExecuteChanged();
        });
    }
    [RelayCommand] private void OpenDiskUsage() => _navigation.Navigate(typeof(DiskUsagePage));

    /// <summary>Le nettoyage n'est disponible qu'avec une licence active.</summary>
    public bool IsLicensed => _license.IsLicensed;
    

    // Deux opérations : "Analyser" est disponible tant que rien ne tourne — y compris après un
    // nettoyage réussi, pour revérifier.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(CleanCommand)), NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isScanning;
    /// <summary>
    /// Changing either flag re-evaluates both commands and raises IsBusy, so neither operation can
    /// start while the other runs.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(CleanCommand)), NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isCleaning;
    public bool IsBusy => IsScanning || IsCleaning;

    /// <summary>Texte de progression pendant l'une ou l'autre opération — distinct de <see cref="Message"/>,
    /// qui annonce le résultat d'un nettoyage déjà terminé.</summary>
    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private InfoBarSeverity _messageSeverity;
    [ObservableProperty] private bool _hasAdminOnlyCategories;

    /// <summary>
    /// Rows whose size is unknown still add their Bytes value. SelectedText flags them separately.
    /// </summary>
    public long SelectedBytes => Rows.Where(r => r.IsSelected).Sum(r => r.Scan.Result!.Bytes);
    /// <summary>
    /// Only rows with Ready availability count, ticked or not. The text is empty before the first
    /// scan.
    /// </summary>
    public string TotalText =>
        Rows.Count == 0 ? ""
        : $"{Bytes.Format(Rows.Where(r => r.Scan.Availability == CategoryAvailability.Ready).Sum(r => r.Scan.Result!.Bytes))} récupérables";
    /// <summary>
    /// The suffix appears as soon as any ticked row has an unknown size, since the byte total
    /// leaves those parts out.
    /// </summary>
    public string SelectedText => $"{Bytes.Format(SelectedBytes)} sélectionnés" +
        (Rows.Any(r => r.IsSelected && r.Scan.Result!.SizeUnknown) ? " (+ composants de Windows)" : "");
    public string CleanButtonText => $"Nettoyer ({Bytes.Format(SelectedBytes)})";

    private bool CanScan => !IsBusy;

    /// <remarks>
    /// Aucune confirmation, contrairement à <see cref="CleanAsync"/> — scanner ne supprime rien.
    /// Exposé publiquement pour pouvoir le déclencher depuis l'extérieur.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanScan))]
    public async Task ScanAsync()
    {
        // The flag is set before the await, so the scan command disables itself at once and a
        // second click cannot start a parallel scan.
        IsScanning = true; ProgressText = "Analyse de l'espace récupérable…";
        try
        {
            var scans = await _cleanup.ScanAsync();
            // The rows are replaced only after the scan returns. If ScanAsync throws, the old rows
            // stay and the finally block still clears the busy state.
            Rows.Clear();
            foreach (var s in scans) Rows.Add(new CleanupRow(s, OnSelectionChanged));
            HasAdminOnlyCategories = scans.Any(s => s.Availability == CategoryAvailability.NeedsAdmin);
            // Called explicitly because rows that start unticked raise no change, and clearing the
            // list does not refresh the selection totals either.
            OnSelectionChanged();
            // TotalText ignores ticks, so it is refreshed here only, not in OnSelectionChanged.
            OnPropertyChanged(nameof(TotalText));
        }
        finally { ProgressText = null; IsScanning = false; }
    }

    /// <summary>Premier chargement quand la page s'ouvre. Ne relance pas un scan déjà fait.</summary>
    public async Task EnsureScannedAsync()
    {
        // If a scan returned no categories, Rows stays empty, so every call scans again.
        if (Rows.Count == 0 && !IsBusy) await ScanAsync();
    }

    private bool CanClean => IsLicensed && !IsBusy && Rows.Any(r => r.IsSelected);

    [RelayCommand(CanExecute = nameof(CanClean))]
    private async Task CleanAsync()
    {
        // Snapshot of the ticked rows, so the dialog lists exactly the categories that will be
        // sent to the service.
        var toClean = Rows.Where(r => r.IsSelected).ToList();
        var confirm = new MessageBox
        {
            Title = $"Nettoyer {Bytes.Format(SelectedBytes)} ?",
            Content = "Les éléments suivants seront supprimés définitivement :\n\n• "
                + string.Join("\n• ", toClean.Select(r => $"{r.Title} ({r.SizeText})"))
                + "\n\nVos documents, photos, téléchargements, mots de passe et cookies ne sont jamais touchés.",
            PrimaryButtonText = "Nettoyer", CloseButtonText = "Annuler"
        };
        // Closing or cancelling the dialog returns before any state changes.
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary) return;

        // Clears the previous result so it is not shown next to the new run's progress.
        IsCleaning = true; Message = null;
        try
        {
            // A Progress created here posts its callbacks to the current synchronization context,
            // so ProgressText is set on the UI thread.
            var progress = new Progress<CleanupCategory>(c => ProgressText = $"Nettoyage : {c.Title}…");
            var results = await _cleanup.CleanAsync([.. toClean.Select(r => r.Scan.Category)], progress);
            var freed = results.Sum(r => r.Result.FreedBytes);
            var failed = results.Where(r => r.Error is not null).Select(r => $"{r.Category.Title} : {r.Error}").ToList();
            var lockedFiles = results.Sum(r => r.Result.FailedFiles);
            // The activity log gets an entry only when something was freed, and it names only the
            // categories that freed bytes.
            if (freed > 0)
                _activity.Append(ActivityCategory.Cleanup, "Nettoyage",
                    string.Join(", ", results.Where(r => r.Result.FreedBytes > 0)
                        .Select(r => $"{r.Category.Title} ({Bytes.Format(r.Result.FreedBytes)})")), freed);
            // Only category errors give Warning. Files skipped because they are in use still count
            // as Success. For example, lockedFiles = 3 appends " 3 fichiers en cours d'utilisation
            // ignorés.", and 1 gives the singular.
            MessageSeverity = failed.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            Message = $"{Bytes.Format(freed)} libérés."
                + (lockedFiles > 0 ? $" {lockedFiles} fichier{(lockedFiles > 1 ? "s" : "")} en cours d'utilisation ignoré{(lockedFiles > 1 ? "s" : "")}." : "")
                + (failed.Count > 0 ? "\n" + string.Join("\n", failed) : "");
        }
        finally { ProgressText = null; IsCleaning = false; }
        // The rescan runs after the finally block has cleared IsCleaning, so IsBusy then reflects
        // only the scan. If the cleanup throws, this line is not reached.
        await ScanAsync();
    }

    /// <summary>
    /// Refreshes everything that depends on which rows are ticked, including whether CleanCommand
    /// can run.
    /// </summary>
    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedBytes));
        OnPropertyChanged(nameof(SelectedText));
        OnPropertyChanged(nameof(CleanButtonText));
        CleanCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>Affichage d'octets en Ko/Mo/Go (français).</summary>
internal static class Bytes
{
    /// <summary>
    /// A fixed culture makes the decimal separator a comma whatever the system culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Uses 1024-based thresholds. For example, 1_610_612_736 is 1.5 and becomes "1,5 Go", and
    /// 5_000_000 is about 4.77 and becomes "5 Mo". Anything under 1024, negatives included, prints
    /// as "N octets".
    /// </summary>
    public static string Format(long bytes) =>
        bytes >= 1_073_741_824 ? (bytes / 1_073_741_824.0).ToString("0.0", Fr) + " Go"
        : bytes >= 1_048_576 ? (bytes / 1_048_576.0).ToString("0", Fr) + " Mo"
        : bytes >= 1_024 ? (bytes / 1024.0).ToString("0", Fr) + " Ko"
        : $"{bytes} octets";

    /// <summary>Nom court en français pour les processus connus (sinon le nom en minuscules).</summary>
    public static string ProcessLabel(string? process) => process?.ToLowerInvariant() switch
    {
        "msedge" => "Microsoft Edge", "chrome" => "Google Chrome", "firefox" => "Firefox",
        "brave" => "Brave", "opera" => "Opera", "vivaldi" => "Vivaldi",
        "discord" => "Discord", "spotify" => "Spotify", "teams" => "Teams",
        null => "l'application", var other => other
    };
}

/// <summary>Convertisseurs utilisés par les pages.</summary>
public static class Converters
{
    /// <summary>
    /// Each converter is one shared instance exposed as a static property.
    /// </summary>
    public static System.Windows.Data.IValueConverter NotNull { get; } = new Lambda(v => v is not null);
    public static System.Windows.Data.IValueConverter NotNullToVisible { get; } =
        new Lambda(v => v is not null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
    /// <summary>
    /// Any value that is not a bool, null included, counts as false here and gives Visible.
    /// </summary>
    public static System.Windows.Data.IValueConverter InverseBoolToVisibility { get; } =
        new Lambda(v => v is bool b && b ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
    public static System.Windows.Data.IValueConverter BoolToVisible { get; } =
        new Lambda(v => v is bool b && b ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
    public static System.Windows.Data.IValueConverter InverseBool { get; } =
        new Lambda(v => !(v is bool b && b));
    /// <summary>Apparence principale quand la valeur est vraie, secondaire sinon.</summary>
    public static System.Windows.Data.IValueConverter BoolToPrimaryAppearance { get; } =
        new Lambda(v => v is bool b && b ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary);

    /// <summary>
    /// Wraps a one-argument function and ignores the target type, parameter and culture.
    /// ConvertBack returns Binding.DoNothing, so a two-way binding never writes a value back to its
    /// source.
    /// </summary>
    private sealed class Lambda(Func<object?, object?> convert) : System.Windows.Data.IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => convert(value);
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }
}
