/*
 * Drives a four-tab software page: pending winget upgrades, a catalog of essential programs to
 * install, the installed-program inventory with uninstall and leftover cleanup, and Windows apps
 * handed to AppsViewModel. Each tab loads the first time it is selected, and per-tab flags stop it
 * from loading again. Every long task runs through RunBusyAsync, which sets IsBusy, turns the
 * expected exception types into the message bar and then re-evaluates button labels and command
 * states. Update and essential rows receive OnSelectionChanged, so ticking one re-evaluates
 * CanExecute. Uninstall lists candidate leftover folders before the vendor uninstaller runs, then
 * reads the inventory again to keep only true leftovers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using ValteFen.Core.Files;
using ValteFen.Core.Reports;
using ValteFen.Core.Safety;
using ValteFen.Core.Software;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using WpfMessageBox = Wpf.Ui.Controls.MessageBox;
using WpfMessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace ValteFen.App.ViewModels;

/// <summary>Mises à jour, installation et désinstallation des logiciels, par winget (Programme d'installation d'application).</summary>
public sealed partial class SoftwareViewModel : ObservableObject
{
    private readonly WingetClient _winget;
    private readonly ActivityLog _activity;
    private readonly LicenseManager _license;
    /// <summary>
    /// Each flag is set only at the end of a refresh that did not throw, so a load that fails (or
    /// never starts because winget is missing) is tried again the next time the tab is selected.
    /// </summary>
    private bool _updatesLoaded, _installedLoaded, _programsLoaded;

    public ObservableCollection<SoftwareUpdateRow> Updates { get; } = [];
    public ObservableCollection<EssentialRow> Essentials { get; } = [];
    public ObservableCollection<ProgramRow> Programs { get; } = [];
    /// <summary>
    /// Holds the leftovers of the most recent successful uninstall only; it is emptied by
    /// IgnoreLeftovers, after recycling, or replaced by the next uninstall.
    /// </summary>
    public ObservableCollection<LeftoverRow> Leftovers { get; } = [];

    public SoftwareViewModel(WingetClient winget, ActivityLog activity, LicenseManager license, AppsViewModel apps)
    {
        Apps = apps;
        _winget = winget;
        _activity = activity;
        _license = license;
        // Read once at construction; it gates upgrade and install but not uninstall.
        IsAdministrator = Elevation.IsAdministrator();
        // Null when the process runs as the session user, which the view can use to hide the
        // warning.
        OtherAccountText = SessionUser.Current.IsProcessUser ? null :
            $"TALLENEX PC Care tourne sous le compte « {SessionUser.ProcessUserName} » : certains logiciels prévus pour un seul utilisateur s'installeraient dans ce compte au lieu de celui de « {SessionUser.Current.Name} ».";

        // Passing OnSelectionChanged lets a ticked row update InstallButtonText and CanInstall at
        // once.
        foreach (var software in SoftwareCatalog.Essentials)
            Essentials.Add(new EssentialRow(software, OnSelectionChanged));
        EssentialsView = CollectionViewSource.GetDefaultView(Essentials);
        EssentialsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(EssentialRow.Category)));
        ProgramsView = CollectionViewSource.GetDefaultView(Programs);
        // A row passes when the search is blank, or its name or publisher contains the text,
        // case-insensitively under the current culture; a null publisher never matches. For
        // example "adobe" keeps a row whose publisher is "Adobe Inc." even if its name does not
        // contain it. OnSearchTextChanged reruns this filter.
        ProgramsView.Filter = o => o is ProgramRow r &&
            (string.IsNullOrWhiteSpace(SearchText) ||
             r.Name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ||
             (r.Program.Publisher?.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ?? false));

        // The handler posts to the UI dispatcher, so it works even when StateChanged is raised on
        // another thread; nothing runs when there is no current Application.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            NotifyCommands();
        });
    }

    /// <summary>
    /// Computed on each read; bindings only see a change through the StateChanged handler above.
    /// </summary>
    public bool IsLicensed => _license.IsLicensed;
    public bool IsAdministrator { get; }

    /// <summary>Renseigné quand l'application tourne sous un autre compte que le propriétaire du poste.</summary>
    public string? OtherAccountText { get; }
    public bool WingetAvailable => _winget.IsAvailable;
    public SymbolRegular UpdateIcon => SymbolRegular.ArrowClockwise24;
    public SymbolRegular InstallIcon => SymbolRegular.Add24;
    public SymbolRegular UninstallIcon => SymbolRegular.Delete24;

    public ICollectionView EssentialsView { get; }
    public ICollectionView ProgramsView { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUpdatesTab), nameof(IsInstallTab), nameof(IsProgramsTab), nameof(IsWindowsAppsTab))]
    public partial SoftwareTab Tab { get; set; }

    public bool IsUpdatesTab => Tab == SoftwareTab.Updates;
    public bool IsInstallTab => Tab == SoftwareTab.Install;
    public bool IsProgramsTab => Tab == SoftwareTab.Programs;
    public bool IsWindowsAppsTab => Tab == SoftwareTab.WindowsApps;

    /// <summary>Les applications fournies par Windows, dans leur propre page.</summary>
    public AppsViewModel Apps { get; }

    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string? ProgressText { get; set; }
    [ObservableProperty] public partial string? UpdatesText { get; set; } = "";
    [ObservableProperty] public partial string? ProgramsText { get; set; } = "";
    [ObservableProperty] public partial string? Message { get; set; }
    [ObservableProperty] public partial InfoBarSeverity MessageSeverity { get; set; }
    [ObservableProperty] public partial string? SearchText { get; set; } = "";
    [ObservableProperty] public partial string? LeftoversTitle { get; set; }

    public string UpgradeButtonText => $"Mettre à jour la sélection ({Updates.Count(u => u.IsSelected)})";
    public string InstallButtonText => $"Installer la sélection ({Essentials.Count(e => e.IsSelected)})";
    public bool HasUpdates => Updates.Count > 0;

    /// <summary>L'onglet n'est rempli qu'à l'ouverture : la page s'affiche sans attendre winget (Programme d'installation d'application).</summary>
    public Task EnsureLoadedAsync() => SelectTabAsync(Tab);

    [RelayCommand]
    private Task SelectTab(SoftwareTab tab) => SelectTabAsync(tab);

    /// <summary>
    /// Tab is assigned before the busy check so the view switches tabs even during work; the load
    /// is then skipped, but its flag stays false, so selecting the tab later loads it.
    /// </summary>
    private async Task SelectTabAsync(SoftwareTab tab)
    {
        Tab = tab;
        if (IsBusy) return;
        switch (tab)
        {
            // The when guards make an already loaded tab fall through with no work; WindowsApps
            // has no flag here and always delegates to Apps.EnsureLoadedAsync.
            case SoftwareTab.Updates when !_updatesLoaded:
                await RefreshUpdatesAsync();
                break;
            case SoftwareTab.Install when !_installedLoaded:
                await RefreshInstalledAsync();
                break;
            case SoftwareTab.Programs when !_programsLoaded:
                await RefreshProgramsAsync();
                break;
            case SoftwareTab.WindowsApps:
                await Apps.EnsureLoadedAsync();
                break;
        }
    }

    private bool CanWork => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task RefreshUpdatesAsync()
    {
        // Only the text is set, and _updatesLoaded stays false, so each visit checks again.
        if (!WingetAvailable)
        {
            UpdatesText = "winget (Programme d'installation d'application) n'est pas installé : il est fourni par le Microsoft Store.";
            return;
        }
        await RunBusyAsync("Recherche des mises à jour des logiciels…", async () =>
        {
            // Task.Run keeps the winget call off the UI thread; the await resumes on the calling
            // context, where Updates is changed.
            var found = await Task.Run(() => _winget.ListUpgradesAsync());
            Updates.Clear();
            foreach (var update in found) Updates.Add(new SoftwareUpdateRow(update, OnSelectionChanged));
            _updatesLoaded = true;
            UpdatesText = found.Count switch
            {
                0 => "Tous les logiciels suivis par winget sont à jour.",
                1 => "1 logiciel peut être mis à jour.",
                _ => $"{found.Count} logiciels peuvent être mis à jour.",
            };
        });
    }

    private bool CanUpgrade => CanWork && IsLicensed && IsAdministrator && Updates.Any(u => u.IsSelected);

    [RelayCommand(CanExecute = nameof(CanUpgrade))]
    private async Task UpgradeSelectedAsync()
    {
        // A snapshot is taken because successful rows are unticked inside the loop, which would
        // otherwise change what Where yields.
        var selected = Updates.Where(u => u.IsSelected).ToList();
        var done = new List<string>();
        bool reboot = false;

        // Empty header text: ProgressText is rewritten for each package inside the loop.
        await RunBusyAsync("", async () =>
        {
            for (int i = 0; i < selected.Count; i++)
            {
                var row = selected[i];
                ProgressText = $"Mise à jour {i + 1} sur {selected.Count} : {row.Name}…";
                row.Status = "En cours…";
                row.StatusBrush = Palette.Blue;
                // Packages run one after another; a failed result is shown on its row and the loop
                // goes on to the next.
                var result = await Task.Run(() => _winget.UpgradeAsync(row.Update.Id));
                row.Status = result.Message;
                row.StatusBrush = result.Succeeded ? Palette.Green : Palette.Orange;
                if (result.Succeeded) { done.Add(row.Name); row.IsSelected = false; }
                // One package needing a reboot is enough for the summary to ask for a restart.
                if (result.Outcome == WingetOutcome.RebootRequired) reboot = true;
            }
        });

        // Nothing is logged when every package failed.
        if (done.Count > 0)
            _activity.Append(ActivityCategory.Software, done.Count > 1 ? $"{done.Count} logiciels mis à jour" : "Logiciel mis à jour", string.Join(", ", done));
        ShowSummary(done.Count, selected.Count, "mis à jour", reboot);
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task RefreshInstalledAsync()
    {
        // Without winget the rows keep their current IsInstalled values and the flag stays false.
        if (!WingetAvailable) return;
        await RunBusyAsync("Recherche des logiciels déjà installés…", async () =>
        {
            // Deux sources : winget voit les paquets connus ; le registre et les raccourcis de l'ordinateur
            // complètent pour les logiciels qu'il ne gère pas.
            var installed = await Task.Run(() => _winget.InstalledAmongAsync(Essentials.Select(e => e.Software.Id)));
            // The inventory names let SoftwareCatalog.IsInstalled recognise software that winget
            // does not report.
            var names = (await Task.Run(ProgramInventory.Read)).Select(p => p.Name).ToList();
            foreach (var row in Essentials)
            {
                row.IsInstalled = SoftwareCatalog.IsInstalled(row.Software, installed, names);
                // An installed row is unticked so it cannot be counted in InstallButtonText or
                // CanInstall.
                if (row.IsInstalled) row.IsSelected = false;
            }
            _installedLoaded = true;
        });
    }

    /// <summary>
    /// Unlike CanUpgrade, this also checks WingetAvailable, since the install list is shown even
    /// without winget.
    /// </summary>
    private bool CanInstall => CanWork && IsLicensed && IsAdministrator && WingetAvailable && Essentials.Any(e => e.IsSelected);

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallSelectedAsync()
    {
        var selected = Essentials.Where(e => e.IsSelected).ToList();
        var done = new List<string>();
        bool reboot = false;

        await RunBusyAsync("", async () =>
        {
            for (int i = 0; i < selected.Count; i++)
            {
                var row = selected[i];
                ProgressText = $"Installation {i + 1} sur {selected.Count} : {row.Name} (téléchargement depuis l'éditeur)…";
                row.Status = "En cours…";
                row.StatusBrush = Palette.Blue;
                var result = await Task.Run(() => _winget.InstallAsync(row.Software.Id));
                row.Status = result.Message;
                row.StatusBrush = result.Succeeded ? Palette.Green : Palette.Orange;
                // The row is marked installed straight away rather than by re-reading the machine.
                if (result.Succeeded) { done.Add(row.Name); row.IsSelected = false; row.IsInstalled = true; }
                if (result.Outcome == WingetOutcome.RebootRequired) reboot = true;
            }
        });

        if (done.Count > 0)
            _activity.Append(ActivityCategory.Software, done.Count > 1 ? $"{done.Count} logiciels installés" : "Logiciel installé", string.Join(", ", done));
        ShowSummary(done.Count, selected.Count, "installé", reboot);
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task RefreshProgramsAsync()
    {
        await RunBusyAsync("Lecture des programmes installés…", async () =>
        {
            var found = await Task.Run(ProgramInventory.Read);
            Programs.Clear();
            // Sort key: serious unwanted 0, other unwanted 1, wanted 2; OrderBy is stable, so
            // inventory order is kept inside each group.
            var rows = found.Select(p => new ProgramRow(p))
                            .OrderBy(r => r.Unwanted is null ? 2 : r.Unwanted.IsSerious ? 0 : 1)
                            .ToList();
            foreach (var row in rows) Programs.Add(row);
            _programsLoaded = true;

            // When no program declares a size the total is 0 and the sentence ends with a plain
            // period. For example 120 programs, no sizes and 3 unwanted give "120 programmes
            // installés. 3 logiciels indésirables…".
            long totalBytes = found.Sum(p => p.SizeBytes);
            int unwanted = rows.Count(r => r.Unwanted is not null);
            ProgramsText = $"{found.Count} programmes installés"
                         + (totalBytes > 0 ? ", " + Bytes.Format(totalBytes) + " déclarés par leurs éditeurs." : ".")
                         + unwanted switch
                         {
                             0 => "",
                             1 => " 1 logiciel indésirable ou superflu, en tête de liste.",
                             _ => $" {unwanted} logiciels indésirables ou superflus, en tête de liste.",
                         };
        });
    }

    /// <summary>
    /// Administrator rights are not required here, unlike upgrade and install.
    /// </summary>
    private bool CanUninstall(ProgramRow? row) => row is not null && row.CanUninstall && CanWork && IsLicensed;

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private async Task UninstallAsync(ProgramRow? row)
    {
        if (row is null) return;
        var confirm = new WpfMessageBox
        {
            Title = $"Désinstaller {row.Name} ?",
            Content = "Le désinstalleur de l'éditeur va s'ouvrir : suivez ses étapes. Vos documents ne sont pas concernés, mais les réglages de ce logiciel peuvent être perdus.",
            PrimaryButtonText = "Désinstaller",
            CloseButtonText = "Annuler",
        };
        // Closing the box or pressing Annuler both leave without changes.
        if (await confirm.ShowDialogAsync() != WpfMessageBoxResult.Primary) return;

        bool removed = false;
        IReadOnlyList<Leftover> leftovers = [];

        // Dossiers où des restes seraient rangés, repérés AVANT la désinstallation : une fois retiré de la liste,
        // le logiciel n'apparaît plus dans la lecture des emplacements d'installation.
        var roots = LeftoverRoots.ForSession();
        // Candidates must be computed now: after uninstall the program no longer appears among the
        // install locations used to find them.
        var candidates = LeftoverFinder.Candidates(row.Program, roots);

        await RunBusyAsync($"Désinstallation de {row.Name} : suivez la fenêtre du désinstalleur…", async () =>
        {
            // Awaited directly rather than through Task.Run; the result says whether the program
            // is gone.
            removed = await ProgramInventory.UninstallAsync(row.Program);

            // Après la désinstallation : les dossiers de travail sont souvent effacés en même temps que le logiciel.
            if (removed)
            {
                ProgressText = "Recherche des restes…";
                // Relu maintenant : la liste des logiciels encore là est ce qui sépare un reste d'une
                // installation toujours présente.
                leftovers = await Task.Run(() => LeftoverFinder.Find(candidates, ProgramInventory.Read(), roots));
            }
        });

        if (removed)
        {
            // Only this row is removed; the rest of Programs is not read again.
            Programs.Remove(row);
            _activity.Append(ActivityCategory.Software, "Logiciel désinstallé", row.Name);
            MessageSeverity = InfoBarSeverity.Success;
            Message = $"{row.Name} a été désinstallé." + (leftovers.Count > 0 ? " Des dossiers restent sur le disque : voir ci-dessous." : "");
            // Leftovers from an earlier uninstall are replaced by this one's.
            Leftovers.Clear();
            foreach (var l in leftovers) Leftovers.Add(new LeftoverRow(l));
            // A null title lets the view hide the leftovers section when there is nothing to show.
            LeftoversTitle = leftovers.Count > 0 ? $"Restes de {row.Name}" : null;
        }
        else
        {
            MessageSeverity = InfoBarSeverity.Warning;
            Message = $"{row.Name} est toujours présent : la désinstallation a été annulée ou continue en arrière-plan. Actualisez la liste dans un instant.";
        }
    }

    /// <summary>Envoie à la corbeille les dossiers cochés que le désinstalleur de l'éditeur a laissés.</summary>
    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task RecycleLeftoversAsync()
    {
        // Path and size are copied into tuples, the shape SendFolders takes.
        var selected = Leftovers.Where(l => l.IsSelected).Select(l => (l.Leftover.Path, l.Leftover.SizeBytes)).ToList();
        if (selected.Count == 0) return;
        // Stays null if SendFolders throws: RunBusyAsync has then shown the error, and the list
        // stays as it was.
        RecycleResult? result = null;
        await RunBusyAsync("Envoi des restes à la corbeille…", async () =>
        {
            result = await Task.Run(() => RecycleBin.SendFolders(selected));
        });
        if (result is null) return;
        if (result.Moved > 0)
            _activity.Append(ActivityCategory.Software, "Restes de logiciel mis à la corbeille (" + Bytes.Format(result.MovedBytes) + ")",
                             string.Join(", ", selected.Select(s => s.Path).Take(result.Moved)));
        // Any skipped folder turns the bar to a warning, and each skipped entry is added on its
        // own line.
        MessageSeverity = result.Skipped.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        Message = $"{result.Moved} dossier{(result.Moved > 1 ? "s" : "")} à la corbeille ({Bytes.Format(result.MovedBytes)}), récupérable{(result.Moved > 1 ? "s" : "")} si besoin."
                  + (result.Skipped.Count > 0 ? "\n" + string.Join("\n", result.Skipped) : "");
        // The list is cleared even when some folders were skipped; their details remain only in
        // Message.
        IgnoreLeftovers();
    }

    [RelayCommand]
    private void IgnoreLeftovers()
    {
        Leftovers.Clear();
        LeftoversTitle = null;
    }

    /// <summary>
    /// Clears Message first so the previous result disappears while work runs. Only the four listed
    /// exception types are shown in the bar; any other exception propagates after the finally
    /// block. The finally always re-enables commands and refreshes labels, since rows may have been
    /// ticked or unticked during the work.
    /// </summary>
    private async Task RunBusyAsync(string text, Func<Task> work)
    {
        IsBusy = true;
        Message = null;
        ProgressText = text;
        try { await work(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException
                                      or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = ex.Message;
        }
        finally { ProgressText = null; IsBusy = false; OnSelectionChanged(); }
    }

    /// <summary>Le résultat par logiciel est déjà détaillé ligne par ligne : le message général dit seulement la synthèse.</summary>
    private void ShowSummary(int done, int total, string verb, bool reboot)
    {
        // Examples: done 2 of 2 with "installé" gives "2 logiciels installés."; done 1 of 3 gives
        // "1 sur 3 installé : le détail…". A plural "s" is added to the verb whenever more than
        // one succeeded.
        MessageSeverity = done == total ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        Message = (done == total
                      ? $"{done} logiciel{(done > 1 ? "s" : "")} {verb}{(done > 1 ? "s" : "")}."
                      : $"{done} sur {total} {verb}{(done > 1 ? "s" : "")} : le détail est indiqué sous chaque logiciel.")
                  + (reboot ? " Redémarrez le PC pour terminer." : "");
    }

    // Les coches des lignes changent les libellés des boutons et l'état exécutable des commandes.
    private void OnSelectionChanged()
    {
        // These three properties are computed from the collections, so nothing else raises their
        // change notifications.
        OnPropertyChanged(nameof(UpgradeButtonText));
        OnPropertyChanged(nameof(InstallButtonText));
        OnPropertyChanged(nameof(HasUpdates));
        NotifyCommands();
    }

    /// <summary>
    /// SelectTab and IgnoreLeftovers have no CanExecute, so they are not listed.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshUpdatesCommand.NotifyCanExecuteChanged();
        UpgradeSelectedCommand.NotifyCanExecuteChanged();
        RefreshInstalledCommand.NotifyCanExecuteChanged();
        InstallSelectedCommand.NotifyCanExecuteChanged();
        RefreshProgramsCommand.NotifyCanExecuteChanged();
        UninstallCommand.NotifyCanExecuteChanged();
        RecycleLeftoversCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every CanExecute depends on CanWork, so each change of IsBusy must re-evaluate them.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyCommands();
    /// <summary>
    /// Refresh reruns the ProgramsView filter with the new SearchText.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => ProgramsView.Refresh();
}
