/*
 * Backs the tweaks page. It lists the catalog tweaks that fit the selected profile and this
 * Windows build, grouped by category, shows a history of applied sessions, and lets the user apply
 * a selection or undo one tweak, one session or everything. Refresh rebuilds Rows and History from
 * the engine history and the catalog. It runs after every apply or undo, on each profile change
 * and whenever the catalog raises Changed. The apply and undo-all commands depend on the license,
 * the busy flag, the selection count and, for Expert, risk acceptance, so NotifyCommands must run
 * whenever any of these changes. Outcomes go to Message and MessageSeverity, and to the activity
 * log only when something was actually changed or restored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using ValteFen.App.Services;
using ValteFen.Core.Actions;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Reports;
using ValteFen.Core.Repair;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace ValteFen.App.ViewModels;

public sealed partial class TweaksViewModel : ObservableObject
{
    private readonly ActionEngine _engine;
    private readonly LicenseManager _license;
    private readonly CatalogProvider _catalog;
    private readonly ActivityLog _activity;
    private readonly IRepairSystem _system;
    /// <summary>
    /// Read once at construction and passed to TweakCatalog.For, so only tweaks matching this build
    /// are listed.
    /// </summary>
    private readonly int _windowsBuild = WindowsVersion.CurrentBuild();

    public TweaksViewModel(
        ActionEngine engine, LicenseManager license, CatalogProvider catalog, ActivityLog activity,
        IRepairSystem system)
    {
        _system = system;
        _engine = engine;
        _license = license;
        _catalog = catalog;
        _activity = activity;
        // License and catalog events may be raised off the UI thread, so both handlers post their
        // work to the WPF dispatcher before touching bound properties or Rows; with no current
        // Application they do nothing.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            NotifyCommands();
        });
        catalog.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Cleared before Refresh so SummaryText stops showing the loading text once the rows
            // arrive.
            IsCatalogLoading = false;
            Refresh();
        });
    }

    // --- Redémarrage ciblé : seuls les réglages Explorateur le provoquent ---

    /// <summary>True quand un changement visible demande l'Explorateur.</summary>
    [ObservableProperty]
    private bool explorerRestartSuggested;

    [RelayCommand]
    private async Task RestartExplorerAsync()
    {
        // Hidden before the await, so the banner goes away whether the restart works or not; a
        // failure shows manual steps instead.
        ExplorerRestartSuggested = false;
        if (await _system.RestartExplorerAsync(CancellationToken.None))
        {
            MessageSeverity = InfoBarSeverity.Success;
            Message = "L'Explorateur a redémarré : les changements sont visibles.";
        }
        else
        {
            MessageSeverity = InfoBarSeverity.Warning;
            Message = "L'Explorateur ne s'est pas relancé : appuyez sur Ctrl+Maj+Échap, puis « Exécuter une nouvelle tâche » et tapez explorer.";
        }
    }

    /// <summary>Profil choisi : Sûr, Performance, Expert ou Personnalisation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSafeProfile),
        nameof(IsPerformanceProfile),
        nameof(IsExpertProfile),
        nameof(IsCustomizeProfile),
        nameof(ProfileTitle),
        nameof(ProfileIcon),
        nameof(ProfileBrush),
        nameof(ShowLaptopWarning))]
    private TweakProfile selectedProfile = TweakProfile.Safe;

    // Liaisons vers les RadioButton côté XAML : une seule valeur est active.
    public bool IsSafeProfile => SelectedProfile == TweakProfile.Safe;
    public bool IsPerformanceProfile => SelectedProfile == TweakProfile.Performance;
    public bool IsExpertProfile => SelectedProfile == TweakProfile.Expert;
    public bool IsCustomizeProfile => SelectedProfile == TweakProfile.Customize;

    /// <summary>Acceptation explicite requise avant d'appliquer le profil Expert.</summary>
    [ObservableProperty]
    private bool risksAccepted;

    // Détecté une seule fois, à la première lecture : utile au Profil Performance.
    private readonly Lazy<bool> _isLaptop = new(() =>
        WindowsSnapshotCollector.DetectChassis() == ChassisKind.Laptop);

    /// <summary>
    /// Also used as the session title given to the engine and in activity log entries, so changing
    /// these strings changes recorded titles.
    /// </summary>
    public string ProfileTitle => SelectedProfile switch
    {
        TweakProfile.Performance => "Profil Performance",
        TweakProfile.Expert => "Profil Expert (expérimental)",
        TweakProfile.Customize => "Personnalisation",
        _ => "Profil Sûr",
    };

    /// <summary>Glyphe Fluent du profil actif.</summary>
    public SymbolRegular ProfileIcon => SelectedProfile switch
    {
        TweakProfile.Performance => (SymbolRegular)58905,
        TweakProfile.Expert => (SymbolRegular)63594,
        TweakProfile.Customize => (SymbolRegular)62867,
        _ => (SymbolRegular)60105,
    };

    /// <summary>Couleur d'accent du profil actif.</summary>
    public System.Windows.Media.Brush ProfileBrush => IsExpertProfile
        ? Palette.Orange
        : (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BrandGreenBrush"];

    /// <summary>Performance sur PC portable : rappel pour ne pas sacrifier l'autonomie.</summary>
    public bool ShowLaptopWarning => IsPerformanceProfile && _isLaptop.Value;

    /// <summary>Choisit le profil passé en paramètre.</summary>
    [RelayCommand]
    private void SelectProfile(TweakProfile profile) => SelectedProfile = profile;

    /// <summary>
    /// Rebuilt wholesale by Refresh: rows are new objects each time, so checkbox selections do not
    /// survive a refresh.
    /// </summary>
    public ObservableCollection<TweakRow> Rows { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryText))]
    private bool isCatalogLoading;

    /// <summary>
    /// Read straight from the catalog; the UI only learns of a change when Refresh raises the
    /// notification.
    /// </summary>
    public string? CatalogError => _catalog.Error;

    /// <summary>
    /// Shows whatever the catalog already holds, then fetches it only when no level is known yet;
    /// the Changed handler performs the second Refresh and clears the loading flag.
    /// </summary>
    public async Task LoadAsync()
    {
        Refresh();
        if (_catalog.Level is null)
        {
            IsCatalogLoading = true;
            await _catalog.RefreshAsync();
        }
    }

    // Vue groupée par catégorie.
    private ICollectionView? _rowsView;
    /// <summary>
    /// Built on first binding; it is the default view of Rows, so the category grouping applies to
    /// every binding that uses that view.
    /// </summary>
    public ICollectionView RowsView => _rowsView ??= CreateRowsView();

    private ICollectionView CreateRowsView()
    {
        var view = CollectionViewSource.GetDefaultView(Rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TweakRow.Category)));
        return view;
    }

    public bool IsLicensed => _license.IsLicensed;

    /// <summary>Évite une double application si l'on clique pendant un traitement.</summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? message;

    [ObservableProperty]
    private InfoBarSeverity messageSeverity;

    public string SummaryText
    {
        get
        {
            if (Rows.Count == 0)
            {
                return IsCatalogLoading ? "Chargement des optimisations…" : "Aucune optimisation disponible.";
            }

            // Only the first row is checked, because Refresh builds every row the same way: with
            // engine state when the catalog is Full, and with null otherwise.
            if (!Rows[0].HasState)
            {
                return $"{Rows.Count} optimisations adaptées à votre Windows.";
            }

            // Example: 12 rows with 1 applied gives "12 optimisations adaptées à votre Windows, 1
            // déjà appliquée."; with 3 applied the word takes an "s".
            var applied = Rows.Count(r => r.IsApplied);
            return $"{Rows.Count} optimisations adaptées à votre Windows, {applied} déjà appliquée{(applied > 1 ? "s" : "")}.";
        }
    }

    /// <summary>
    /// Uses the same filter as ApplyAsync, so the count on the button equals the number of tweaks
    /// that will be sent.
    /// </summary>
    public int SelectedCount => Rows.Count(r => r.IsSelected && r.CanSelect);
    public string ApplyButtonText => $"Appliquer la sélection ({SelectedCount})";
    public bool HasHistory => History.Count > 0;

    public void Refresh()
    {
        // Read once and used both for the changed marks and for the History list.
        var sessions = _engine.History();
        // A tweak counts as changed even if its application or its undo failed.
        var changedIds = sessions.SelectMany(s => s.Entries)
            .Where(e => e.Status is EntryStatus.Applied or EntryStatus.Failed or EntryStatus.UndoRefused)
            .Select(e => e.TweakId)
            .ToHashSet();
        // Below Full, the engine is not queried: rows get null state and every tweak is treated as
        // supported.
        var full = _catalog.Level == CatalogLevel.Full;

        Rows.Clear();
        // GroupBy keeps categories in the order they first appear and keeps catalog order inside
        // each group; tweaks with no category go under "Autres réglages".
        foreach (var tweak in TweakCatalog.For(_catalog.Tweaks, SelectedProfile, _windowsBuild)
            .GroupBy(t => t.Category ?? "Autres réglages") // ordre du plan, pas de l'alphabet
            .SelectMany(g => g))
        {
            // Each row gets OnSelectionChanged as its callback, so ticking a box updates the
            // count, the button text and the Apply command.
            Rows.Add(new TweakRow(
                tweak,
                full ? _engine.GetState(tweak) : null,
                !full || _engine.IsSupported(tweak),
                changedIds.Contains(tweak.Id),
                OnSelectionChanged
            ));
        }

        History.Clear();
        // Only the first 20 sessions are listed. Count example: entries for A, A and B give "2
        // modifications".
        foreach (var session in sessions.Take(20))
        {
            var count = session.Entries.Select(e => e.TweakId).Distinct().Count();
            // A session that can no longer be undone is tagged as cancelled and its row gets
            // CanUndo false.
            var state = session.CanUndo ? "" : " · annulé";
            var restore = session.RestorePointCreated ? " · point de restauration créé" : "";
            History.Add(new HistoryRow(
                session.Id,
                session.Title,
                $"{session.CreatedAt:dd/MM/yyyy HH:mm} · {count} modification{(count > 1 ? "s" : "")}{restore}{state}",
                session.CanUndo
            ));
        }

        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(CatalogError));
        OnPropertyChanged(nameof(HasHistory));
        // Also refreshes both command gates, since they depend on Rows and History.
        OnSelectionChanged();
    }

    /// <summary>
    /// Expert additionally needs RisksAccepted; every other profile ignores it.
    /// </summary>
    private bool CanApply => IsLicensed && !IsBusy && SelectedCount > 0 && (!IsExpertProfile || RisksAccepted);

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // Captured before the dialog and reused for the retry and for Report, so rows rebuilt
        // meanwhile do not change what is applied.
        var selected = Rows.Where(r => r.IsSelected && r.CanSelect).Select(r => r.Tweak).ToList();
        var confirm = IsExpertProfile
            ? new MessageBox
            {
                Title = "Appliquer des réglages expérimentaux ?",
                Content = string.Join("\n\n", selected.Select(t =>
                    $"• {t.Title}" + (t.Note is null ? "" : $"\n   ⚠ {t.Note}")))
                    + "\n\nCes réglages réduisent la sécurité ou désactivent des fonctions de Windows. "
                    + "Un point de restauration est créé avant, et chacun peut être rétabli depuis ValteFen, "
                    + "mais ils sont réservés aux utilisateurs avertis.",
                PrimaryButtonText = "J'ai compris, appliquer",
                CloseButtonText = "Annuler",
            }
            : new MessageBox
            {
                Title = $"Appliquer {selected.Count} optimisation{(selected.Count > 1 ? "s" : "")} ?",
                Content = "• " + string.Join("\n• ", selected.Select(t => t.Title))
                    + "\n\nUn point de restauration Windows est créé avant toute modification. "
                    + "Chaque optimisation peut être annulée à tout moment.",
                PrimaryButtonText = "Appliquer",
                CloseButtonText = "Annuler",
            };
        // Any answer other than the primary button leaves everything untouched; IsBusy was never
        // set.
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary)
        {
            return;
        }

        IsBusy = true;
        Message = null;
        try
        {
            // Customize requires a restore point; the other profiles ask the engine for one on a
            // best-effort basis. When the engine refuses to start, the fallback below runs.
            var result = await _engine.ApplyAsync(
                ProfileTitle,
                selected,
                IsCustomizeProfile ? RestorePointPolicy.Required : RestorePointPolicy.BestEffort);
            if (!result.Started)
            {
                // Refus d'un point de restauration : proposer de continuer sans.
                IsBusy = false;
                var fallback = new MessageBox
                {
                    Title = "Point de restauration impossible",
                    Content = result.BlockingError
                        + "\n\nLes optimisations restent annulables depuis ValteFen, mais Windows n'aura pas de point de restauration. Continuer ?",
                    PrimaryButtonText = "Continuer sans",
                    CloseButtonText = "Annuler",
                };
                if (await fallback.ShowDialogAsync() != MessageBoxResult.Primary)
                {
                    // Returning inside try still runs the finally block, so IsBusy is reset and
                    // the lists are refreshed.
                    return;
                }
                IsBusy = true;
                // Same title and selection, without a restore point; this result replaces the
                // refused one.
                result = await _engine.ApplyAsync(
                    ProfileTitle,
                    selected,
                    RestorePointPolicy.None);
            }

            Report(result, selected);
        }
        finally
        {
            // Runs after success, cancellation or an exception, so rows reflect what the engine
            // actually did.
            IsBusy = false;
            Refresh();
        }
    }

    [RelayCommand]
    private void UndoTweak(TweakRow row)
    {
        // This command has no CanExecute, so the license and busy checks happen here and a blocked
        // click does nothing.
        if (!IsLicensed || IsBusy)
        {
            return;
        }

        var result = _engine.UndoTweak(row.Tweak.Id);
        LogUndo(result, "Optimisation rétablie comme avant", row.Title);
        ShowUndo(result, $"« {row.Title} » est rétabli comme avant.");
        // Set only when something was restored and the tweak needs Explorer; any other case also
        // clears an earlier suggestion.
        ExplorerRestartSuggested = result.Restored > 0
            && row.Tweak.Restart == RestartRequirement.Explorer;
        Refresh();
    }

    [RelayCommand]
    private void UndoSession(HistoryRow row)
    {
        if (!IsLicensed || IsBusy)
        {
            return;
        }

        // Undoes the whole session identified by the history row.
        var result = _engine.Undo(row.Id);
        LogUndo(result, "Modifications annulées", row.Title);
        ShowUndo(result, $"« {row.Title} » a été annulé.");
        Refresh();
    }

    /// <summary>
    /// Looks only at the listed rows, so it depends on the 20 most recent sessions shown.
    /// </summary>
    private bool CanUndoAll => IsLicensed && !IsBusy && History.Any(h => h.CanUndo);

    [RelayCommand(CanExecute = nameof(CanUndoAll))]
    private async Task UndoAllAsync()
    {
        var confirm = new MessageBox
        {
            Title = "Tout annuler ?",
            Content = "Toutes les modifications faites par ValteFen (optimisations et programmes au démarrage) seront annulées, de la plus récente à la plus ancienne.",
            PrimaryButtonText = "Tout annuler",
            CloseButtonText = "Garder",
        };
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary)
        {
            return;
        }

        // Runs synchronously on the UI thread and does not set IsBusy.
        var result = _engine.UndoAll();
        LogUndo(result, "Toutes les modifications annulées", "Optimisations et programmes au démarrage remis comme avant");
        ShowUndo(result, "Toutes les modifications ont été annulées.");
        Refresh();
    }

    private void Report(ApplyResult result, IReadOnlyList<TweakDefinition> selected)
    {
        var failures = result.Outcomes.Where(o => !o.Success).ToList();

        // Le redémarrage est le plus contraignant des réglages réussis.
        var required = selected
            .Where(t => result.Outcomes.Any(o => o.TweakId == t.Id && o.Success))
            .Max(t => (RestartRequirement?)t.Restart);
        var restartText = required switch
        {
            RestartRequirement.Reboot => " Redémarrez le PC pour tout appliquer.",
            RestartRequirement.SignOut => " Déconnectez-vous puis reconnectez-vous pour tout appliquer.",
            RestartRequirement.Explorer => " Certains changements seront visibles après redémarrage de l'Explorateur.",
            _ => "",
        };
        // Only when Explorer is the strongest requirement; a required reboot or sign-out takes
        // precedence.
        ExplorerRestartSuggested = required == RestartRequirement.Explorer;

        // Example: 5 outcomes with 2 failures gives "3 optimisations appliquées.", Warning
        // severity, and one "title : error" line per failure.
        var applied = result.Outcomes.Count - failures.Count;
        // A restore point gets its own activity entry, even when no tweak succeeded.
        if (result.RestorePointCreated)
        {
            _activity.Append(ActivityCategory.RestorePoint, "Point de restauration créé", "Avant : "
                + ProfileTitle);
        }
        if (applied > 0)
        {
            _activity.Append(
                ActivityCategory.Repair,
                $"Optimisations ({ProfileTitle.ToLowerInvariant()})",
                string.Join(", ", result.Outcomes.Where(o => o.Success).Select(o => o.Title)));
        }
        MessageSeverity = failures.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        Message = $"{applied} optimisation{(applied > 1 ? "s" : "")} appliquée{(applied > 1 ? "s" : "")}"
            + (result.RestorePointCreated ? " (point de restauration créé)." : ".")
            + restartText
            + (failures.Count > 0 ? "\n" + string.Join("\n", failures.Select(f => $"{f.Title} : {f.Error}")) : "");
    }

    /// <summary>
    /// Nothing is logged when nothing was restored, including undos that only produced errors.
    /// </summary>
    private void LogUndo(UndoResult result, string title, string detail)
    {
        if (result.Restored > 0)
        {
            _activity.Append(ActivityCategory.Repair, title, detail);
        }
    }

    /// <summary>
    /// Errors take priority and are shown as Warning; with no errors and nothing restored, the
    /// "rien à annuler" text appears with Success severity; otherwise the given success text is
    /// shown.
    /// </summary>
    private void ShowUndo(UndoResult result, string success)
    {
        MessageSeverity = result.Errors.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        Message = result.Errors.Count > 0
            ? string.Join("\n", result.Errors)
            : result.Restored == 0
                ? "Rien à annuler : ces réglages n'ont pas été modifiés par ValteFen."
                : success;
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ApplyButtonText));
        NotifyCommands();
    }

    /// <summary>
    /// Only Apply and UndoAll have CanExecute gates; the single undo commands check the same
    /// conditions inside their bodies.
    /// </summary>
    private void NotifyCommands()
    {
        ApplyCommand.NotifyCanExecuteChanged();
        UndoAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Switching profile clears the message and the Explorer suggestion, withdraws risk acceptance
    /// so Expert must be accepted again, and rebuilds the rows, which drops any selection.
    /// </summary>
    partial void OnSelectedProfileChanged(TweakProfile value)
    {
        Message = null;
        ExplorerRestartSuggested = false;
        RisksAccepted = false;
        Refresh(); // recharge la liste pour le profil choisi
    }

    /// <summary>
    /// Accepting or withdrawing the risks changes CanApply.
    /// </summary>
    partial void OnRisksAcceptedChanged(bool value) => NotifyCommands();

    /// <summary>
    /// Both gated commands read IsBusy, so they are re-evaluated whenever it flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyCommands();
}
