/*
 * Builds the drivers page: it lists devices in error and the key installed drivers, looks for
 * newer drivers on Windows Update, and installs the selected ones or exports and reimports a
 * driver backup. RefreshAsync fills the three collections, and install and restore call it again
 * when they finish. IsBusy is the shared lock: each operation sets it, and through
 * NotifyCanExecuteChangedFor this turns off the refresh, install, backup and restore commands
 * until the operation clears it in its finally block. Changes to the license or to a row's
 * selection raise notifications for the properties computed from them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using ValteFen.Core.Drivers;
using ValteFen.Core.Reports;
using ValteFen.Core.Safety;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Périphériques en panne, pilotes en place et mises à jour proposées par Windows Update.
/// </summary>
public sealed partial class DriversViewModel : ObservableObject
{
    private readonly DriverInventory _drivers;
    private readonly IRestorePointService _restorePoints;
    private readonly ActivityLog _activity;
    private readonly LicenseManager _license;
    private readonly DriverBackup _backup;
    /// <summary>
    /// Set before the first refresh starts and never reset, so EnsureLoadedAsync loads only once;
    /// later reloads go through RefreshCommand.
    /// </summary>
    private bool _loaded;

    public DriversViewModel(DriverInventory drivers, IRestorePointService restorePoints, ActivityLog activity,
        LicenseManager license, DriverBackup backup)
    {
        _backup = backup;
        _drivers = drivers;
        _restorePoints = restorePoints;
        _activity = activity;
        _license = license;

        // Posts through the application dispatcher with BeginInvoke, and does nothing when there
        // is no current Application. IsLicensed feeds the CanExecute of install, backup and
        // restore, so all three are re-queried.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(ShowAdminHint));
            InstallCommand.NotifyCanExecuteChanged();
            BackupDriversCommand.NotifyCanExecuteChanged();
            RestoreDriversCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Read once, when the view model is built; the value is not checked again later.
    /// </summary>
    public bool IsAdministrator { get; } = Elevation.IsAdministrator();

    public ObservableCollection<ProblemDeviceRow> Problems { get; } = [];
    public ObservableCollection<DriverRow> Drivers { get; } = [];
    public ObservableCollection<DriverUpdateRow> Updates { get; } = [];

    public bool IsLicensed => _license.IsLicensed;

    /// <summary>On installe des pilotes : il faut le mode administrateur.</summary>
    public bool ShowAdminHint => IsLicensed && !IsAdministrator && HasUpdates;

    /// <summary>
    /// Changing IsBusy re-queries these four commands. The Open* commands have no CanExecute and
    /// stay available.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(InstallCommand),
        nameof(BackupDriversCommand), nameof(RestoreDriversCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private string _problemsText = "";
    [ObservableProperty] private string _updatesText = "";
    [ObservableProperty] private string? _message;
    [ObservableProperty] private InfoBarSeverity _messageSeverity = InfoBarSeverity.Informational;

    /// <summary>Lien vers le site du constructeur, affiché sous la liste quand une carte graphique a une mise à jour.</summary>
    [ObservableProperty] private string? _graphicsVendorLabel;

    /// <summary>
    /// Not observable: only the label is bound. It is always set together with GraphicsVendorLabel
    /// and cleared at the start of every ShowDrivers.
    /// </summary>
    private string? _graphicsVendorUrl;

    public SymbolRegular InstallIcon => SymbolRegular.ArrowDownload24;
    public SymbolRegular OpenIcon => SymbolRegular.Open24;
    public SymbolRegular BackupIcon => SymbolRegular.SaveMultiple24;

    public bool HasUpdates => Updates.Count > 0;
    /// <summary>
    /// Counts the rows again on every read, so OnSelectionChanged must raise it by hand whenever
    /// the selection or the list changes.
    /// </summary>
    public int SelectedCount => Updates.Count(u => u.IsSelected);
    public string InstallButtonText => $"Installer la sélection ({SelectedCount})";

    public async Task EnsureLoadedAsync()
    {
        // If a refresh is already running, it returns without setting _loaded, so a later call can
        // still do the first load.
        if (_loaded || IsBusy) return;
        _loaded = true;
        await RefreshAsync();
    }

    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        Message = null;
        try
        {
            ProgressText = "Lecture des périphériques et des pilotes…";
            // Problems and drivers are shown before the Windows Update search, so they stay
            // visible even if that search is slow or fails.
            var problems = await _drivers.ProblemDevicesAsync();
            var installed = await _drivers.InstalledDriversAsync();
            ShowProblems(problems);
            ShowDrivers(installed);

            ProgressText = "Recherche des mises à jour de pilotes sur Windows Update…";
            try
            {
                var offered = await _drivers.SearchWindowsUpdateAsync();
                ShowUpdates(DriverAnalysis.UsefulUpdates(offered, installed));
            }
            catch (InvalidOperationException e)
            {
                Updates.Clear();
                UpdatesText = e.Message;
            }
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
            // Runs after IsBusy is false so that HasUpdates, the button text and the install
            // command reflect the new Updates list.
            OnSelectionChanged();
        }
    }

    private void ShowProblems(IReadOnlyList<ProblemDevice> problems)
    {
        Problems.Clear();
        foreach (var p in problems)
        {
            Problems.Add(new ProblemDeviceRow(p.Name, p.Explanation, p.Advice, p.IsDisabled));
        }

        // Disabled devices are listed but not counted. With 3 problems, 1 of them disabled,
        // inError is 2 and the text reads "2 périphériques…". If every device is disabled, the
        // last message is shown.
        var inError = problems.Count(p => !p.IsDisabled);
        ProblemsText = inError switch
        {
            > 1 => $"{inError} périphériques ne fonctionnent pas correctement.",
            1 => "1 périphérique ne fonctionne pas correctement.",
            _ => problems.Count == 0
                ? "Aucun périphérique en erreur : tout le matériel reconnu par Windows fonctionne."
                : "Aucun périphérique en erreur (certains ont simplement été désactivés).",
        };
    }

    private void ShowDrivers(IReadOnlyList<InstalledDriver> installed)
    {
        Drivers.Clear();
        GraphicsVendorLabel = null;
        _graphicsVendorUrl = null;

        foreach (var driver in DriverAnalysis.KeyDrivers(installed))
        {
            // Status is judged against today's date. Only the drivers returned by KeyDrivers
            // appear in the list.
            var status = DriverAnalysis.StatusOf(driver, DateTime.Today);
            var (label, brush) = status switch
            {
                DriverStatus.Unsigned => ("Non signé", Palette.Red),
                DriverStatus.VeryOld => ("Ancien", Palette.Orange),
                DriverStatus.Outdated => ("À mettre à jour", Palette.Orange),
                _ => ("Récent", Palette.Green),
            };

            // A driver with no date gets no " du …" suffix.
            var detail = driver.Date is { } date ? $" du {date:dd/MM/yyyy}" : "";
            // The explanation is left null for up-to-date drivers and filled from Describe for
            // every other status.
            Drivers.Add(new DriverRow(
                driver.DeviceName,
                $"{driver.Provider} · version {driver.Version}{detail}",
                label,
                brush,
                status == DriverStatus.UpToDate ? null : DriverAnalysis.Describe(status, driver)));

            // On propose le site du fabricant de la carte quand Windows Update a une mise à jour,
            // ou quand le pilote est dépassé.
            if (status is DriverStatus.Outdated or DriverStatus.VeryOld
                && DriverAnalysis.IsRealGraphicsCard(driver)
                && DriverAnalysis.GraphicsVendorSite(driver.Provider) is var site && site is not null
                && _graphicsVendorUrl is null)
            {
                // The condition requires _graphicsVendorUrl to be null, so only the first outdated
                // or very old graphics card with a known vendor site sets the link.
                GraphicsVendorLabel = "Ouvrir le site : " + site.Value.Name;
                _graphicsVendorUrl = site.Value.Url;
            }
        }
    }

    private void ShowUpdates(IReadOnlyList<DriverUpdateCandidate> candidates)
    {
        Updates.Clear();
        foreach (var candidate in candidates)
        {
            // Each row gets OnSelectionChanged as a callback, so checking a row updates the count,
            // the button text and the install command.
            Updates.Add(new DriverUpdateRow(candidate, OnSelectionChanged));
        }

        // Example: 3 candidates falls into the var n branch and gives "Windows Update propose 3
        // pilotes…".
        UpdatesText = candidates.Count switch
        {
            0 => "Windows Update ne propose aucun pilote plus récent que ceux installés.",
            1 => "Windows Update propose 1 pilote plus récent que celui installé.",
            var n => $"Windows Update propose {n} pilotes plus récents que ceux installés.",
        };
    }

    /// <summary>
    /// Installing needs a license, elevation, no operation in progress and at least one selected
    /// row.
    /// </summary>
    private bool CanInstall => IsLicensed && IsAdministrator && !IsBusy && SelectedCount > 0;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // The selection is copied before the dialog opens, so the list shown in the dialog is
        // exactly what gets installed.
        var selected = Updates.Where(u => u.IsSelected).Select(u => u.Candidate).ToList();

        var confirm = new MessageBox
        {
            Title = $"Installer {selected.Count} pilote{(selected.Count > 1 ? "s" : "")} ?",
            Content = "• " + string.Join("\n• ", selected.Select(c => c.Update.Title))
                      + "\n\nCes pilotes viennent de Windows Update. Un point de restauration est créé avant l'installation."
                      + " L'écran peut clignoter pendant la mise à jour d'un pilote graphique, et un redémarrage peut être demandé.",
            PrimaryButtonText = "Installer",
            CloseButtonText = "Annuler",
        };
        // On cancel it returns before IsBusy is set, so nothing changes.
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary) return;

        IsBusy = true;
        Message = null;
        try
        {
            ProgressText = "Création du point de restauration…";
            // The restore point result only changes the final message; installation goes ahead
            // even if creation failed.
            var restore = await _restorePoints.CreateAsync("Avant mise à jour de pilotes (ValteFen)");

            // Progress<string> is created on the calling thread and reports back through its
            // synchronization context, so ProgressText is updated there.
            var progress = new Progress<string>(text => ProgressText = text);
            var results = await _drivers.InstallAsync(selected.Select(c => c.Update).ToList(), progress);

            var installed = results.Where(r => r.Success).ToList();
            if (installed.Count > 0)
            {
                _activity.Append(ActivityCategory.Drivers,
                    installed.Count > 1 ? "Pilotes mis à jour" : "Pilote mis à jour",
                    string.Join(", ", installed.Select(r => r.Title)));
            }

            var rebootNeeded = results.Any(r => r.RebootRequired);
            var failures = results.Where(r => !r.Success).ToList();
            // Example: 3 results, 2 succeeded. The message reads "2 pilotes installés." followed
            // by one line "title : error", with Warning severity. With no failures the severity is
            // Success, even when zero drivers were installed.
            MessageSeverity = failures.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            Message = $"{installed.Count} pilote{(installed.Count > 1 ? "s" : "")} installé{(installed.Count > 1 ? "s" : "")}."
                      + (restore.Success ? " Point de restauration créé." : "")
                      + (rebootNeeded ? " Redémarrez le PC pour terminer." : "")
                      + (failures.Count > 0
                          ? "\n" + string.Join("\n", failures.Select(f => f.Title + " : " + f.Error))
                          : "");
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }

        // Runs after the finally block has cleared IsBusy, because RefreshAsync sets it again
        // itself. It is called directly, so CanRefresh is not checked.
        await RefreshAsync();
    }

    private bool CanBackup => IsLicensed && IsAdministrator && !IsBusy;

    /// <summary>
    /// Exporte tous les pilotes du PC dans un dossier que l'on choisit.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackup))]
    private async Task BackupDriversAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Dossier où sauvegarder les pilotes (idéalement une clé USB ou un autre disque)",
            InitialDirectory = SessionUser.Current.Documents,
        };
        if (dialog.ShowDialog() != true) return;

        // The export goes into a subfolder of the chosen folder, named with today's date in
        // yyyy-MM-dd format.
        var folder = Path.Combine(dialog.FolderName, $"Sauvegarde des pilotes {DateTime.Today:yyyy-MM-dd}");

        await RunBackupAsync("Sauvegarde des pilotes…", async progress =>
        {
            // Task.Run starts the export on a thread-pool thread; progress still comes back
            // through the Progress created in RunBackupAsync.
            var result = await Task.Run(() => _backup.ExportAsync(folder, progress));
            if (result.Success)
            {
                _activity.Append(ActivityCategory.Drivers, "Pilotes sauvegardés", $"{result.Drivers} pilotes dans {folder}");
                // Explorer opens the backup folder only on success; the quotes keep a path with
                // spaces as a single argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            }
            return result;
        });
    }

    /// <summary>
    /// Réinstalle les pilotes d'une sauvegarde.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackup))]
    private async Task RestoreDriversAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Dossier d'une sauvegarde de pilotes",
            InitialDirectory = SessionUser.Current.Documents,
        };
        if (dialog.ShowDialog() != true) return;

        var folder = dialog.FolderName;

        await RunBackupAsync("Création du point de restauration…", async progress =>
        {
            // The restore point result is ignored: the import runs whether or not the point was
            // created.
            await _restorePoints.CreateAsync("Avant réinstallation de pilotes sauvegardés (ValteFen)");
            var result = await Task.Run(() => _backup.ImportAsync(folder, progress));
            if (result.Success)
            {
                _activity.Append(ActivityCategory.Drivers, "Pilotes réinstallés depuis une sauvegarde", folder);
            }
            return result;
        });

        await RefreshAsync();
    }

    /// <summary>
    /// Shared wrapper for backup and restore. It sets the busy state and initial text, runs the
    /// work, and turns the result into the info bar message. Only the four listed exception types
    /// become an error message; any other exception propagates after the finally block.
    /// </summary>
    private async Task RunBackupAsync(string text, Func<IProgress<string>, Task<DriverBackupResult>> work)
    {
        IsBusy = true;
        Message = null;
        ProgressText = text;
        try
        {
            var result = await work(new Progress<string>(p => ProgressText = p));
            MessageSeverity = result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            // The formatted size is appended only when SizeBytes is positive.
            Message = result.Message + (result.SizeBytes > 0 ? $" ({Bytes.Format(result.SizeBytes)})" : "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = e.Message;
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }
    }

    /// <summary>Le Gestionnaire de périphériques, là où l'on installe à la main un pilote récupéré d'ailleurs.</summary>
    [RelayCommand]
    private static void OpenDeviceManager()
    {
        // mmc.exe is taken from the system directory and opened with the devmgmt.msc console.
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mmc.exe"), "devmgmt.msc")
        {
            UseShellExecute = true,
        });
    }

    [RelayCommand]
    private static void OpenOptionalUpdates()
    {
        // Explorer hands the ms-settings URI to Windows, which opens the optional updates page in
        // Settings.
        Process.Start(new ProcessStartInfo("explorer.exe", "ms-settings:windowsupdate-optionalupdates") { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenGraphicsVendor()
    {
        // The URL is null when the last refresh found no matching graphics card; the command then
        // does nothing.
        if (_graphicsVendorUrl is not null)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", _graphicsVendorUrl) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// These properties are all computed from Updates or from the row selection, so nothing raises
    /// them automatically; every change to the list or to a checkbox must go through here.
    /// </summary>
    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(HasUpdates));
        OnPropertyChanged(nameof(ShowAdminHint));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(InstallButtonText));
        InstallCommand.NotifyCanExecuteChanged();
    }
}
