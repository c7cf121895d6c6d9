/*
 * Backs the home screen with diagnostic results, module tiles, licence state, maintenance summary
 * and update notice. The constructor subscribes to licence, maintenance, update and display-mode
 * events and marshals each onto the WPF dispatcher so bound properties change on the UI thread. A
 * diagnostic run stores a DiagnosticReport in Report, and every text, brush and list shown for it
 * is computed from that single value on each read. Findings are turned into FindingItem rows by
 * ToItem, and OpenFinding either navigates to an app page or launches a Windows tool from that
 * row.
 */
using System.Windows;
using System.Windows.Media;
using ValteFen.App.Services;
using ValteFen.App.Views.Pages;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Maintenance;
using ValteFen.Core.Reports;
using ValteFen.Core.Settings;
using ValteFen.Core.Support;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Écran d'accueil : diagnostic global, accès aux modules, état de la licence.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// The services are injected once and kept for the view model's lifetime; every computed
    /// property reads them live rather than caching their values.
    /// </summary>
    private readonly LicenseManager _license;
    private readonly INavigationService _navigation;
    private readonly DiagnosticService _diagnostic;
    private readonly UpdateService _updates;
    private readonly InterventionStore _intervention;
    private readonly DisplayModeService _display;
    private readonly SoftwareViewModel _software;
    private readonly SettingsStore _settings;
    private readonly ActivityLog _activity;

    /// <summary>Ce que la version complète débloque, affiché dans l'offre.</summary>
    public IReadOnlyList<string> OfferFeatures { get; } =
    [
        "Nettoyage en un clic et maintenance automatique chaque semaine",
        "Optimisations de Windows (Sûr, Performance, Expert), toutes annulables",
        "Démarrage, mémoire, pilotes et logiciels indésirables",
        "Réparations de Windows, du réseau et des navigateurs",
        "Rapport d'intervention PDF avant / après",
        "Licence à vie pour ce PC, mises à jour comprises",
    ];

    /// <summary>
    /// MaintenanceService is only used to subscribe its StateChanged event and is not stored in a
    /// field.
    /// </summary>
    public DashboardViewModel(
        LicenseManager license, INavigationService navigation,
        DiagnosticService diagnostic, UpdateService updates,
        InterventionStore intervention, DisplayModeService display,
        SoftwareViewModel software, SettingsStore settings, ActivityLog activity,
        MaintenanceService maintenance)
    {
        _settings = settings;
        _activity = activity;
        // BeginInvoke queues RefreshCare without blocking the raiser, and when Application.Current
        // is null the event is simply ignored.
        maintenance.StateChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(RefreshCare);
        _software = software;
        _display = display;
        // Display mode changes only the tile filter, so raising Modules is enough for the view to
        // rebuild its tiles.
        display.Changed += (_, _) => OnPropertyChanged(nameof(Modules));
        _license = license;
        _navigation = navigation;
        _diagnostic = diagnostic;
        _updates = updates;
        _intervention = intervention;
        // Status is computed once here and afterwards only in the licence handler, so it reflects
        // the licence as of the last StateChanged.
        Status = LicenseStatus.From(license);

        // Unlike the other handlers this one uses Invoke, so the raiser waits until Status,
        // ShowOffer and the care summary are updated on the UI thread.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.Invoke(() =>
        {
            Status = LicenseStatus.From(_license);
            OnPropertyChanged(nameof(ShowOffer));
            RefreshCare();
        });
        // RefreshCare reads _license, _settings and _activity, so this first call must stay after
        // those fields are assigned.
        RefreshCare();

        // UpdateReady and UpdateText are computed from _updates on each read, so raising both is
        // all the refresh they need.
        updates.Changed += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(UpdateReady));
            OnPropertyChanged(nameof(UpdateText));
        });
    }

    /// <summary>Vraie quand une mise à jour attend un redémarrage.</summary>
    public bool UpdateReady => _updates.State == UpdateState.ReadyToRestart;

    /// <summary>
    /// PendingVersion is read at each get, so the text follows the update service after each
    /// Changed notification.
    /// </summary>
    public string UpdateText =>
        $"La version {_updates.PendingVersion} d'ValteFen est prête. " +
        $"Elle s'installera à la fermeture de l'application, ou tout de suite :";

    [RelayCommand]
    private void RestartForUpdate() => _updates.RestartToApply();

    /// <summary>
    /// Status, Report and Care become generated observable properties; assigning Report also raises
    /// the eight listed report-derived properties.
    /// </summary>
    [ObservableProperty] private LicenseStatus _status;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport), nameof(ScoreText), nameof(GradeText),
        nameof(ScoreBrush), nameof(SummaryText), nameof(Problems), nameof(Strengths), nameof(OfferHook))]
    private DiagnosticReport? _report;
    [ObservableProperty] private CareSummary? _care;

    /// <summary>
    /// Reconstruit la synthèse de maintenance à partir du journal d'activité,
    /// uniquement quand le PC est sous licence.
    /// </summary>
    public void RefreshCare()
    {
        // Settings and the whole activity log, from DateTimeOffset.MinValue onward, are re-read on
        // every call; without a licence Care becomes null.
        Care = _license.IsLicensed
            ? CareSummary.Build(_settings.Load(), _activity.ReadSince(DateTimeOffset.MinValue), DateTimeOffset.Now)
            : null;
    }

    [RelayCommand]
    private void OpenMaintenance() => _navigation.Navigate(typeof(MaintenancePage));

    /// <summary>Vrai quand le PC n'a pas encore de licence.</summary>
    public bool ShowOffer => _license.State == LicenseState.Free;

    public string OfferPrice => "30 €";
    public string OfferContact => "Ou par téléphone : 07 00 00 00 00";

    /// <summary>
    /// Accroche de l'offre : le nombre de points du diagnostic que la version
    /// complète peut corriger.
    /// </summary>
    public string OfferHook
    {
        get
        {
            // The range test leaves out every target whose value lies between WindowsSecurity and
            // Activation, so the count depends on the enum's declaration order. Those four
            // open Windows tools rather than a page of the app; None and Technician are left out as
            // well. A target added inside that range would silently stop counting.
            int problems = Report?.Problems.Count(p =>
                p.Target is not FindingTarget.None
                    and not FindingTarget.Technician
                    and (< FindingTarget.WindowsSecurity or > FindingTarget.Activation)) ?? 0;
            // With no report or no counted problem the fallback wording is used; one problem gets
            // the singular sentence and two or more quote the count.
            return problems switch
            {
                > 1 => $"Le diagnostic a trouvé {problems} points que la version complète peut corriger, " +
                    "en toute sécurité et de façon annulable.",
                1 => "Le diagnostic a trouvé 1 point que la version complète peut corriger, " +
                    "en toute sécurité et de façon annulable.",
                _ => "Gardez ce PC rapide et propre dans la durée, sans rien avoir à faire.",
            };
        }
    }

    [RelayCommand]
    private void RequestLicense() => Shell.TryOpen(SupportContact.LicenseRequestLink());
    /// <summary>
    /// Toggling this flag re-evaluates RunDiagnosticCommand's CanExecute, so the command is
    /// disabled while a run is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunDiagnosticCommand))]
    private bool _isDiagnosing;

    public bool HasReport => Report is not null;
    /// <summary>
    /// Before the first diagnostic the score shows a dash and the grade stays empty.
    /// </summary>
    public string ScoreText => Report?.Score.ToString() ?? "–";
    public string GradeText => Report?.Grade ?? "";
    /// <summary>
    /// Thresholds are checked from highest down: a score of 72 fails 85 but passes 70 and gives
    /// Blue, 50 gives Orange, 49 gives Red; with no report the brush is gray.
    /// </summary>
    public Brush ScoreBrush => Report?.Score is { } s
        ? s >= 85 ? Palette.Green : s >= 70 ? Palette.Blue : s >= 50 ? Palette.Orange : Palette.Red
        : Brushes.Gray;

    public string SummaryText
    {
        get
        {
            if (Report is null) return "";
            // The problems are materialised once so both counts below enumerate the same list.
            var problems = Report.Problems.ToList();
            // Important means Warning or above in the Severity order, so Critical findings are
            // counted too.
            int important = problems.Count(p => p.Severity >= Severity.Warning);
            string when = $"Analyse du {Report.CreatedAt:dd/MM/yyyy à HH:mm}";
            if (problems.Count == 0) return "Aucun problème détecté. " + when;
            // For three problems of which one is a warning this yields "3 points à améliorer, dont
            // 1 important." followed by the analysis date.
            return $"{problems.Count} point{(problems.Count > 1 ? "s" : "")} à améliorer, " +
                $"dont {important} important{(important > 1 ? "s" : "")}. " + when;
        }
    }

    /// <summary>
    /// A fresh list is built on each read, so the view gets new FindingItem instances whenever
    /// Problems is raised.
    /// </summary>
    public IReadOnlyList<FindingItem> Problems =>
        Report?.Problems.Select(ToItem).ToList() ?? [];

    public IReadOnlyList<FindingItem> Strengths =>
        Report?.Strengths.Select(ToItem).ToList() ?? [];

    /// <summary>
    /// Sixteen tiles in display order; the last constructor argument is ForClient, true only for
    /// Nettoyage, Maintenance automatique and Assistance.
    /// </summary>
    private static readonly IReadOnlyList<ModuleTile> AllModules =
    [
        new("Nettoyage", "Récupérer de l'espace disque en sécurité",
            SymbolRegular.Broom24, typeof(CleanupPage), true),
        new("Gros fichiers et doublons", "Retrouver vos fichiers volumineux et en double",
            SymbolRegular.DocumentCopy24, typeof(FilesPage), false),
        new("Espace disque", "Voir ce qui remplit chaque disque, dossier par dossier",
            SymbolRegular.DataPie24, typeof(DiskUsagePage), false),
        new("Démarrage", "Accélérer l'ouverture de Windows",
            SymbolRegular.Power24, typeof(StartupAppsPage), false),
        new("Mémoire (RAM)", "Libérer la mémoire quand elle sature",
            SymbolRegular.DeveloperBoard24, typeof(RamPage), false),
        new("Logiciels", "Mises à jour, installations, applications imposées",
            SymbolRegular.Apps24, typeof(SoftwarePage), false),
        new("Optimisations", "Profils Sûr, Performance et Expert",
            SymbolRegular.Sparkle24, typeof(TweaksPage), false),
        new("Maintenance automatique", "Nettoyage et contrôles réguliers, tout seul",
            SymbolRegular.CalendarClock24, typeof(MaintenancePage), true),
        new("Réparation", "Fichiers de Windows, Windows Update, réseau, impressions",
            SymbolRegular.Toolbox24, typeof(RepairPage), false),
        new("Pilotes", "Périphériques en erreur et pilotes à mettre à jour",
            SymbolRegular.ChipMultiple24, typeof(DriversPage), false),
        new("Réseau", "Connexion, signal Wi-Fi et DNS plus rapides",
            SymbolRegular.Wifi124, typeof(NetworkPage), false),
        new("Navigateurs", "Réglages imposés, proxy, hosts et extensions",
            SymbolRegular.Globe24, typeof(BrowsersPage), false),
        new("Points de restauration", "Revenir en arrière en cas de problème",
            SymbolRegular.History24, typeof(RestorePointsPage), false),
        new("Infos système", "Matériel et santé des disques",
            SymbolRegular.Info24, typeof(SystemInfoPage), false),
        new("Rapport d'intervention", "Avant / après en PDF pour le client",
            SymbolRegular.DocumentPdf24, typeof(ReportPage), false),
        new("Assistance", "Joindre votre technicien",
            SymbolRegular.PersonSupport24, typeof(SupportPage), true),
    ];

    /// <summary>En mode simple, seules les tuiles destinées au client restent.</summary>
    public IReadOnlyList<ModuleTile> Modules =>
        _display.IsSimple ? AllModules.Where(m => m.ForClient).ToList() : AllModules;

    /// <summary>
    /// Serves as the CanExecute for RunDiagnosticCommand, so a second run cannot start while one is
    /// pending.
    /// </summary>
    private bool CanRunDiagnostic => !IsDiagnosing;

    [RelayCommand(CanExecute = nameof(CanRunDiagnostic))]
    private async Task RunDiagnosticAsync()
    {
        // Setting the flag before awaiting disables the command for the whole run, and the finally
        // clears it even when RunAsync throws, in which case Report keeps its previous value.
        IsDiagnosing = true;
        try
        {
            Report = await _diagnostic.RunAsync();
            // Each new report is passed to the intervention store right after it is published to
            // the view.
            _intervention.EnsureBaseline(Report);
        }
        finally { IsDiagnosing = false; }
    }

    /// <summary>Démarre le diagnostic au premier affichage, en arrière-plan.</summary>
    public void EnsureDiagnosticStarted()
    {
        // Execute starts the async command without awaiting it, and the guard keeps a page revisit
        // from re-running a finished or running diagnostic.
        if (Report is null && !IsDiagnosing) RunDiagnosticCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenModule(ModuleTile tile) => _navigation.Navigate(tile.PageType);

    [RelayCommand]
    private void OpenFinding(FindingItem item)
    {
        // An app page takes precedence over a Windows target; for unwanted programs the Software
        // tab is selected before navigating so the page opens on Programs.
        if (item.PageType is not null)
        {
            if (item.SoftwareTab is { } tab) _software.Tab = tab;
            _navigation.Navigate(item.PageType);
            return;
        }
        if (item.WindowsTarget is { } target)
        {
            // A value with a colon that is not a rooted path, such as windowsdefender: or
            // ms-settings:windowsupdate, is handed to explorer.exe; the rooted UAC executable path
            // also contains a colon but is started directly.
            var psi = target.Contains(':') && !Path.IsPathRooted(target)
                ? new System.Diagnostics.ProcessStartInfo("explorer.exe", target)
                : new System.Diagnostics.ProcessStartInfo(target);
            psi.UseShellExecute = true;
            try { System.Diagnostics.Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception) { /* outil absent de cette édition */ }
        }
    }

    [RelayCommand]
    private void OpenLicense() => _navigation.Navigate(typeof(LicensePage));

    /// <summary>
    /// Severities other than Critical, Warning and Info fall to the green checkmark.
    /// </summary>
    private static FindingItem ToItem(Finding f)
    {
        var (icon, brush) = f.Severity switch
        {
            Severity.Critical => (SymbolRegular.ErrorCircle24, Palette.Red),
            Severity.Warning => (SymbolRegular.Warning24, Palette.Orange),
            Severity.Info => (SymbolRegular.Info24, Palette.Blue),
            _ => (SymbolRegular.CheckmarkCircle24, Palette.Green),
        };
        // Windows targets get a hint but no page, which sends OpenFinding to the windowsTarget
        // launch branch. UnwantedPrograms reuses the Software page and selects the Programs tab
        // below.
        var (actionHint, pageType) = f.Target switch
        {
            FindingTarget.Ram => ("Ouvrir Mémoire", typeof(RamPage)),
            FindingTarget.Startup => ("Ouvrir Démarrage", typeof(StartupAppsPage)),
            FindingTarget.Cleanup => ("Ouvrir Nettoyage", typeof(CleanupPage)),
            FindingTarget.Tweaks => ("Ouvrir Optimisations", typeof(TweaksPage)),
            FindingTarget.RestorePoints => ("Ouvrir Points de restauration", typeof(RestorePointsPage)),
            FindingTarget.Drivers => ("Ouvrir Pilotes", typeof(DriversPage)),
            FindingTarget.Repair => ("Ouvrir Réparation", typeof(RepairPage)),
            FindingTarget.Software => ("Ouvrir Logiciels", typeof(SoftwarePage)),
            FindingTarget.Network => ("Ouvrir Réseau", typeof(NetworkPage)),
            FindingTarget.Browsers => ("Ouvrir Navigateurs", typeof(BrowsersPage)),
            FindingTarget.UnwantedPrograms => ("Voir les programmes", typeof(SoftwarePage)),
            FindingTarget.WindowsSecurity => ("Ouvrir Sécurité Windows", null),
            FindingTarget.WindowsUpdate => ("Ouvrir Windows Update", null),
            FindingTarget.UacSettings => ("Régler le contrôle de compte", null),
            FindingTarget.Activation => ("Ouvrir Activation", null),
            FindingTarget.Technician => ("Contacter le technicien", typeof(SupportPage)),
            _ => ((string?)null, (Type?)null),
        };
        // Only the four Windows targets get a launch string; a finding whose target maps to
        // neither a page nor this string produces a row that OpenFinding ignores.
        string? windowsTarget = f.Target switch
        {
            FindingTarget.WindowsSecurity => "windowsdefender:",
            FindingTarget.WindowsUpdate => "ms-settings:windowsupdate",
            FindingTarget.UacSettings => Path.Combine(Environment.SystemDirectory, "UserAccountControlSettings.exe"),
            FindingTarget.Activation => "ms-settings:activation",
            _ => null,
        };
        // The Technician flag and the Programs tab are derived from the same Target, so those rows
        // carry both a page and their extra marker.
        return new FindingItem(
            f.Title, f.Detail, f.Recommendation, icon, brush, actionHint, pageType,
            f.Target == FindingTarget.Technician, windowsTarget,
            f.Target == FindingTarget.UnwantedPrograms ? SoftwareTab.Programs : null);
    }
}
