/*
 * Backs the browsers page. It scans the PC on a worker thread, fills four observable lists and
 * their explanatory texts, and offers commands to remove browser policies, comment out suspicious
 * hosts lines and undo earlier sessions. Each change is wrapped by Change into a one-item tweak
 * definition and applied through ActionEngine by ApplyAsync, which handles a failed restore point
 * and then rescans. IsBusy blocks every command while work runs, and changes also need a licence
 * and elevation. The undo list is rebuilt from engine history filtered on the two title constants,
 * so those strings link applied sessions to this page.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ValteFen.Core.Actions;
using ValteFen.Core.Protection;
using ValteFen.Core.Reports;
using ValteFen.Core.Repair;
using ValteFen.Core.Safety;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Navigateurs : ce que le poste leur impose (« géré par une organisation »), leurs proxies,
/// le hosts, et ce que des logiciels publicitaires y ajoutent.
/// Les réglages imposés et les lignes du hosts sont propres et réversibles ; les extensions,
/// elles, ne se retirent pas ici.
/// </summary>
public sealed partial class BrowsersViewModel : ObservableObject
{
    /// <summary>
    /// These titles are stored as session titles by the engine and matched exactly in
    /// RefreshSessions and UndoAsync, so editing the text hides sessions recorded under the old
    /// wording and stops hosts undos from flushing DNS.
    /// </summary>
    public const string PoliciesTitle = "Navigateurs : réglages imposés retirés";
    public const string HostsTitle = "Fichier hosts : lignes suspectes désactivées";

    private readonly ActionEngine _engine;
    private readonly ICommandRunner _commands;
    private readonly ActivityLog _activity;
    private readonly LicenseManager _license;
    /// <summary>
    /// Set once by EnsureLoadedAsync and never reset, so only the first page visit triggers an
    /// automatic scan.
    /// </summary>
    private bool _loaded;

    public BrowsersViewModel(ActionEngine engine, ICommandRunner commands, ActivityLog activity, LicenseManager license)
    {
        _engine = engine;
        _commands = commands;
        _activity = activity;
        _license = license;
        // Evaluated once here, so CanChange and CanUndo use the elevation the process had when
        // this view model was built.
        IsAdministrator = Elevation.IsAdministrator();
        // IsLicensed is computed, so its change must be announced by hand; BeginInvoke moves the
        // notification and the command re-evaluation onto the UI dispatcher, and nothing happens
        // if Application.Current is null.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            NotifyCommands();
        });
    }

    public ObservableCollection<PolicyRow> Policies { get; } = new();
    public ObservableCollection<HostsRow> SuspiciousHosts { get; } = new();
    public ObservableCollection<ExtensionRow> Extensions { get; } = new();
    public ObservableCollection<BrowserSessionRow> Sessions { get; } = new();

    public bool IsLicensed => _license.IsLicensed;
    public bool IsAdministrator { get; }
    public SymbolRegular PolicyIcon => SymbolRegular.LockOpen24;
    public SymbolRegular ProxyIcon => SymbolRegular.Globe24;
    public SymbolRegular HostsIcon => SymbolRegular.DocumentBulletListMultiple24;
    public SymbolRegular ExtensionIcon => SymbolRegular.PuzzlePiece24;

    /// <summary>
    /// Changing IsBusy re-queries these four commands, but the licence and list counts they also
    /// depend on are covered separately by NotifyCommands.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(RemovePoliciesCommand), nameof(DisableHostsCommand), nameof(UndoCommand))]
    private bool _isBusy;
    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private InfoBarSeverity _messageSeverity;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private Brush _summaryBrush = Palette.Grey;
    [ObservableProperty] private string? _policiesText;
    [ObservableProperty] private string? _proxyText;
    [ObservableProperty] private bool _hasProxy;
    [ObservableProperty] private string? _hostsText;
    [ObservableProperty] private string? _extensionsText;
    /// <summary>
    /// These counts raise no change notification on their own, so Show and RefreshSessions announce
    /// them after rebuilding the collections.
    /// </summary>
    public bool HasPolicies => Policies.Count > 0;
    public bool HasSuspiciousHosts => SuspiciousHosts.Count > 0;
    public bool HasSessions => Sessions.Count > 0;

    public async Task EnsureLoadedAsync()
    {
        // The flag is set before the await, so a second call made during the first scan returns
        // instead of starting another one.
        if (_loaded || IsBusy)
        {
            return;
        }
        _loaded = true;
        // Calls the method directly, not the command, so CanWork is not consulted here.
        await RefreshAsync();
    }

    // ------------------------------------------------------------------ état ------------------------------------------------------------------

    private bool CanWork => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        ProgressText = "Analyse des navigateurs…";
        try
        {
            // The scan runs on the thread pool; the continuation resumes on the caller's context,
            // so when started from the UI the collections are filled on the UI thread.
            var report = await Task.Run(BrowserProtectionScanner.ScanThisPc);
            Show(report);
        }
        finally
        {
            // The finally block clears the busy state even when the scan throws, and the exception
            // still propagates to the caller.
            ProgressText = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds every list and text from one report, so a rescan fully replaces what was shown
    /// before.
    /// </summary>
    private void Show(BrowserProtectionReport report)
    {
        Policies.Clear();
        foreach (var policy in report.Policies)
        {
            Policies.Add(new PolicyRow(policy));
        }
        PoliciesText = report.Policies.Count == 0
            ? "Aucun réglage imposé : les navigateurs ne sont pas « gérés par une organisation »."
            : "Ces réglages verrouillent le navigateur (« Géré par votre organisation »). Normal seulement sur un PC " +
              "fourni par un employeur ou une école. Le retrait est annulable ; si un réglage revient, désinstallez " +
              "le logiciel qui le pose (Logiciels > Programmes installés).";

        // A null proxy counts as not set.
        HasProxy = report.Proxy?.IsSet ?? false;
        ProxyText = report.Proxy is { IsSet: true } proxy
            ? $"Les pages visitées passent par {proxy.Target}{(proxy.IsLocal ? " (un logiciel de ce PC : antivirus, contrôle parental… ou logiciel publicitaire)." : ".")} " +
              "Si personne ne l'a réglé exprès, coupez-le dans les paramètres de Windows (« Utiliser un serveur proxy » et « Utiliser un script d'installation »)."
            : "Aucun proxy : le PC se connecte directement à Internet.";

        SuspiciousHosts.Clear();
        foreach (var entry in report.SuspiciousHosts)
        {
            SuspiciousHosts.Add(new HostsRow(entry));
        }
        // Blocked entries come from the full hosts list, not the suspicious one. For example, no
        // suspicious lines and 3 Block entries give "Aucune redirection suspecte." followed by the
        // plural sentence about 3 blocked sites.
        int blocked = report.Hosts.Count(h => h.Kind == HostsEntryKind.Block);
        HostsText = (report.SuspiciousHosts.Count == 0
            ? "Aucune redirection suspecte."
            : "Ces lignes seront mises en commentaire (conservées dans le fichier, annulables).")
            + (blocked == 0 ? "" : blocked == 1
                ? " 1 site bloqué volontairement (liste anti-publicité ou anti-télémétrie), sans danger."
                : $" {blocked} sites bloqués volontairement (liste anti-publicité ou anti-télémétrie), sans danger.");

        Extensions.Clear();
        // Ordering by a bool puts false first, so extensions not from an official store appear at
        // the top, then they are grouped by browser and sorted by name ignoring case.
        foreach (var extension in report.Extensions.OrderBy(e => e.Origin == ExtensionOrigin.OfficialStore).ThenBy(e => e.Browser).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Extensions.Add(new ExtensionRow(extension));
        }
        int suspicious = report.SuspiciousExtensions.Count;
        ExtensionsText = report.Extensions.Count == 0
            ? "Aucune extension installée dans Chrome, Edge, Brave, Vivaldi ou Firefox."
            : (suspicious == 0
                ? "Toutes les extensions actives viennent des boutiques officielles. "
                : $"{suspicious} extension{(suspicious > 1 ? "s" : "")} hors boutique à examiner. ") +
              "Pour en retirer une : ouvrez le navigateur et tapez chrome://extensions (Chrome, Brave, Vivaldi), " +
              "edge://extensions (Edge) ou about:addons (Firefox) dans la barre d'adresse.";

        // Extensions are left out of this count. For example, 2 policies, a proxy and 1 hosts line
        // give 4 and a red summary. At zero, the summary is green unless some extensions are
        // flagged, which makes it orange.
        int issues = report.Policies.Count + (HasProxy ? 1 : 0) + report.SuspiciousHosts.Count;
        if (issues > 0)
        {
            Summary = $"{issues} modification{(issues > 1 ? "s" : "")} typique{(issues > 1 ? "s" : "")} des logiciels publicitaires.";
            SummaryBrush = Palette.Red;
        }
        else
        {
            Summary = suspicious == 0 ? "Aucun signe de logiciel publicitaire dans les navigateurs." : "Rien d'imposé aux navigateurs ; quelques extensions sont à examiner.";
            SummaryBrush = suspicious == 0 ? Palette.Green : Palette.Orange;
        }

        RefreshSessions();
        OnPropertyChanged(nameof(HasPolicies));
        OnPropertyChanged(nameof(HasSuspiciousHosts));
        // The remove and disable commands depend on the counts just rebuilt, so they are
        // re-queried here.
        NotifyCommands();
    }

    private void RefreshSessions()
    {
        Sessions.Clear();
        // Keeps the first five undoable sessions carrying one of this page's titles, in the order
        // History returns them.
        foreach (var session in _engine.History()
            .Where(s => s.CanUndo && s.Title is PoliciesTitle or HostsTitle)
            .Take(5))
        {
            // Only applied entries are counted. For example, 3 entries with 2 applied show "2
            // modifications".
            int applied = session.Entries.Count(e => e.Status == EntryStatus.Applied);
            Sessions.Add(new BrowserSessionRow(session.Id, session.Title, session.CreatedAt.ToString("dd/MM/yyyy HH:mm") + " · " + applied + " modification" + (applied > 1 ? "s" : "")));
        }
        OnPropertyChanged(nameof(HasSessions));
    }

    // ------------------------------------------------------------------ réglages imposés ------------------------------------------------------------------

    private bool CanChange => !IsBusy && IsLicensed && IsAdministrator;
    /// <summary>
    /// The button is disabled when the last scan found no policy.
    /// </summary>
    private bool CanRemovePolicies => CanChange && Policies.Count > 0;

    [RelayCommand(CanExecute = nameof(CanRemovePolicies))]
    private async Task RemovePoliciesAsync()
    {
        // A snapshot is taken so that the dialog, the operations and the activity log all use the
        // same list.
        var policies = Policies.Select(p => p.Policy).ToList();
        var confirm = new MessageBox
        {
            Title = $"Retirer {policies.Count} réglage{(policies.Count > 1 ? "s" : "")} imposé{(policies.Count > 1 ? "s" : "")} ?",
            Content = "• " + string.Join("\n• ", policies.Select(p => $"{p.Browser} : {p.KindLabel.ToLowerInvariant()} ({p.ExtensionName ?? p.Value})")) +
                      "\n\nÀ ne pas faire sur un PC fourni par un employeur ou une école. Fermez les navigateurs " +
                      "avant : les extensions imposées seront désinstallées par le navigateur à sa prochaine " +
                      "ouverture. Tout est annulable depuis cette page.",
            PrimaryButtonText = "Retirer",
            CloseButtonText = "Annuler",
        };
        // Any result other than the primary button, including closing the dialog, cancels without
        // changing anything.
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary)
        {
            return;
        }

        var change = Change("browser-policies", PoliciesTitle, BrowserPolicyScanner.RemovalOperations(policies));
        // The callback runs only when every operation succeeded; it logs the change and returns
        // the text shown to the user.
        await ApplyAsync(change, () =>
        {
            _activity.Append(ActivityCategory.Browsers, "Réglages imposés aux navigateurs retirés",
                string.Join(", ", policies.Select(p => p.Browser + " : " + p.KindLabel.ToLowerInvariant()).Distinct()));
            return "Réglages retirés. Rouvrez les navigateurs : la mention « Géré par votre organisation » disparaît s'il ne reste aucune autre stratégie. Si un réglage revient, un logiciel le repose : désinstallez-le (Logiciels > Programmes installés).";
        });
    }

    // ------------------------------------------------------------------ hosts ------------------------------------------------------------------

    private bool CanDisableHosts => CanChange && SuspiciousHosts.Count > 0;

    [RelayCommand(CanExecute = nameof(CanDisableHosts))]
    private async Task DisableHostsAsync()
    {
        var entries = SuspiciousHosts.Select(h => h.Entry).ToList();
        var confirm = new MessageBox
        {
            Title = $"Désactiver {entries.Count} ligne{(entries.Count > 1 ? "s" : "")} du fichier hosts ?",
            Content = string.Join("\n", entries.Select(e => e.Line.Trim())) +
                      "\n\nLes lignes restent dans le fichier, en commentaire : elles peuvent être rétablies " +
                      "depuis cette page.",
            PrimaryButtonText = "Désactiver",
            CloseButtonText = "Annuler",
        };
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary)
        {
            return;
        }

        // Each suspicious line becomes one operation, identified by its raw line text.
        var change = Change("hosts-entries", HostsTitle, entries.Select(e => (Operation)new HostsEntryOperation(e.Line, false)).ToList());
        await ApplyAsync(change, () =>
        {
            _activity.Append(ActivityCategory.Browsers, HostsTitle,
                string.Join(", ", entries.SelectMany(e => e.Hosts).Distinct(StringComparer.OrdinalIgnoreCase).Take(10)));
            return "Lignes désactivées : les sites concernés utilisent de nouveau leur vraie adresse.";
        });
        // This runs once ApplyAsync has returned, whatever its outcome, so cached name resolutions
        // are dropped.
        await _commands.RunAsync("ipconfig.exe", "/flushdns");
    }

    /// <summary>
    /// ms-settings URIs are resolved by the shell, hence UseShellExecute.
    /// </summary>
    [RelayCommand]
    private static void OpenProxySettings() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:network-proxy") { UseShellExecute = true });

    /// <summary>
    /// The path is quoted so that a path containing spaces reaches Notepad as one argument.
    /// </summary>
    [RelayCommand]
    private static void OpenHostsFile() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + HostsFile.DefaultPath + "\"") { UseShellExecute = true });

    // ------------------------------------------------------------------ annuler ------------------------------------------------------------------

    private bool CanUndo(BrowserSessionRow? row) => row is not null && !IsBusy && IsLicensed && IsAdministrator;

    /// <summary>
    /// A null parameter disables the command, so each row's button must bind its own row.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync(BrowserSessionRow? row)
    {
        if (row is null)
        {
            return;
        }
        // Pour le hosts, la résolution des noms est gardée en cache : il faut la vider après l'annulation.
        bool flushDns = row.Title == HostsTitle;

        // Undo is called synchronously without setting IsBusy, so the other commands stay enabled
        // until the rescan below starts.
        var result = _engine.Undo(row.Id);
        // The activity log gets an entry only when at least one change was actually restored.
        if (result.Restored > 0)
        {
            _activity.Append(ActivityCategory.Browsers, "Modifications annulées", row.Title);
        }
        // Errors are shown one per line as a warning. RefreshAsync does not touch Message, so this
        // text stays visible after the rescan.
        MessageSeverity = result.Errors.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        Message = result.Errors.Count > 0
            ? string.Join("\n", result.Errors)
            : "« " + row.Title + " » a été annulé : tout est remis comme avant.";

        if (flushDns)
        {
            await _commands.RunAsync("ipconfig.exe", "/flushdns");
        }
        await RefreshAsync();
    }

    // ------------------------------------------------------------------ correctifs ------------------------------------------------------------------

    private static TweakDefinition Change(string id, string title, IReadOnlyList<Operation> operations) =>
        new(id, title, title, TweakProfile.Safe, TweakRisk.Low, RestartRequirement.None, 0, null,
            operations);

    /// <summary>
    /// The first attempt uses the engine's default restore-point handling. If it does not start,
    /// the user is asked whether to continue without a restore point, and the second attempt passes
    /// RestorePointPolicy.None.
    /// </summary>
    private async Task ApplyAsync(TweakDefinition change, Func<string> onSuccess)
    {
        IsBusy = true;
        Message = null;
        ProgressText = "Création du point de restauration…";
        try
        {
            // The change is sent as a one-element array under its own title, which becomes the
            // session title that RefreshSessions filters on.
            var result = await _engine.ApplyAsync(change.Title, new[] { change });
            if (!result.Started)
            {
                ProgressText = null;
                var dialog = new MessageBox
                {
                    Title = "Point de restauration impossible",
                    Content = result.BlockingError + "\n\nLa modification reste annulable depuis ValteFen, mais Windows n'aura pas de point de restauration. Continuer ?",
                    PrimaryButtonText = "Continuer sans",
                    CloseButtonText = "Annuler",
                };
                if (await dialog.ShowDialogAsync() != MessageBoxResult.Primary)
                {
                    // Returning from inside the try still runs the finally block but skips the
                    // rescan after it.
                    return;
                }
                result = await _engine.ApplyAsync(change.Title, new[] { change }, RestorePointPolicy.None);
            }

            // A created restore point is logged on its own, under the restore-point category.
            if (result.RestorePointCreated)
            {
                _activity.Append(ActivityCategory.RestorePoint, "Point de restauration créé", "Avant : " + change.Title);
            }
            if (result.AllSucceeded)
            {
                MessageSeverity = InfoBarSeverity.Success;
                Message = onSuccess();
            }
            else
            {
                MessageSeverity = InfoBarSeverity.Error;
                // The errors of the failed operations are joined with " ; " after the fixed
                // lead-in text.
                Message = "La modification a échoué, rien n'a été changé : " +
                          string.Join(" ; ", result.Outcomes.Where(o => !o.Success).Select(o => o.Error));
            }
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }
        // The rescan runs only after the busy state is cleared, because RefreshAsync sets IsBusy
        // and ProgressText itself.
        await RefreshAsync();
    }

    /// <summary>
    /// RefreshCommand is left out because it depends only on IsBusy, which the attribute on _isBusy
    /// already covers.
    /// </summary>
    private void NotifyCommands()
    {
        RemovePoliciesCommand.NotifyCanExecuteChanged();
        DisableHostsCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
    }
}
