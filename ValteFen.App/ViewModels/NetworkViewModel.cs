/*
 * Drives the Network tab: it reads the connections through NetworkReader and shows them as
 * ConnectionRow items. It lists an automatic choice followed by each known DNS provider as
 * DnsChoiceRow items, benchmarks them, applies one to every non-virtual adapter and can restore
 * saved original settings. RefreshAsync is the hub: EnsureLoadedAsync calls it once, and UseAsync
 * and RestoreOriginalAsync call it after they finish so that current markers and HasOriginal are
 * recomputed. Each command sets the shared IsBusy flag first and clears it in finally, and every
 * CanExecute check reads it, so the bound commands cannot overlap.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;
using ValteFen.Core.Network;
using System.Collections.ObjectModel;
using ValteFen.Core.Reports;
using ValteFen.Core.Repair;
using ValteFen.Core.Safety;
using ValteFen.Licensing;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Read-only display projection of one NetworkConnection; each text is recomputed from the
/// connection on every read.
/// </summary>
public sealed record ConnectionRow(NetworkConnection Connection)
{
    public string Name => Connection.Name;
    /// <summary>
    /// Wireless is tested before virtual, so a connection flagged as both shows as Wi-Fi, and
    /// anything that is neither is labelled as an Ethernet cable.
    /// </summary>
    public string Kind => Connection.IsWireless ? "Wi-Fi" : Connection.IsVirtual ? "Connexion virtuelle (VPN…)" : "Câble Ethernet";
    public SymbolRegular Icon => Connection.IsWireless ? SymbolRegular.Wifi124 : SymbolRegular.DesktopSignal24;
    public string Description => Connection.Description;
    /// <summary>
    /// 2_500_000_000 bit/s gives "2.5 Gbit/s" (one optional decimal, current culture separator),
    /// 100_000_000 gives "100 Mbit/s", and zero or below gives "inconnue".
    /// </summary>
    public string Speed => Connection.SpeedBitsPerSecond >= 1_000_000_000
        ? $"{Connection.SpeedBitsPerSecond / 1e9:0.#} Gbit/s"
        : Connection.SpeedBitsPerSecond > 0 ? $"{Connection.SpeedBitsPerSecond / 1e6:0} Mbit/s" : "inconnue";
    /// <summary>
    /// Every gateway without a colon is listed; if there is none, the first gateway of any kind is
    /// shown instead, and "?" when the list is empty.
    /// </summary>
    public string Addresses => "Adresse : " + string.Join(", ", Connection.Addresses)
        + " · box ou routeur : " + string.Join(", ", Connection.Gateways.Where(g => !g.Contains(':')).DefaultIfEmpty(Connection.Gateways.FirstOrDefault() ?? "?"));
    public string Dns
    {
        get
        {
            var known = Connection.DnsProvider;
            // A recognised provider is checked first and only its IPv4 servers are listed;
            // otherwise the text tells automatic from manual DNS and shows at most two servers of
            // either family.
            return known is not null
                ? $"DNS : {known.Name} ({string.Join(", ", Connection.DnsServers.Where(s => !s.Contains(':')))})"
                : Connection.DnsIsAutomatic
                    ? "DNS : automatique, fourni par la box (" + string.Join(", ", Connection.DnsServers.Take(2)) + ")"
                    : "DNS : réglé à la main (" + string.Join(", ", Connection.DnsServers.Take(2)) + ")";
        }
    }
    /// <summary>
    /// Thresholds: 75 and up is excellent, 50 to 74 good, 30 to 49 medium and below 30 weak; null
    /// when the connection reports no signal.
    /// </summary>
    public string? Signal => Connection.WifiSignalPercent is { } s
        ? $"Signal Wi-Fi : {s} % ({(s >= 75 ? "excellent" : s >= 50 ? "bon" : s >= 30 ? "moyen : internet peut ralentir" : "faible : rapprochez le PC de la box")})"
        : null;
    /// <summary>
    /// Uses the same 50 and 30 cut-offs as Signal (green, orange, red) and falls back to red when
    /// no signal is reported.
    /// </summary>
    public Brush SignalBrush
        => Connection.WifiSignalPercent is { } q ? q >= 50 ? Palette.Green : q >= 30 ? Palette.Orange : Palette.Red : Palette.Red;
}

public sealed partial class DnsChoiceRow(DnsProvider provider, string name, string description) : ObservableObject
{
    /// <summary>
    /// A null Provider marks the automatic row; the commands and the benchmark label "auto" rely on
    /// that.
    /// </summary>
    public DnsProvider Provider { get; } = provider;
    public string Name { get; } = name;
    public string Description { get; } = description;
    [ObservableProperty]
    private bool isCurrent;
    [ObservableProperty]
    private string? measure;
    /// <summary>
    /// Set only by TestDnsAsync, and cleared again when the results look intercepted.
    /// </summary>
    [ObservableProperty]
    private bool isFastest;
}

/// <summary>
/// L'onglet « Réseau » : les connexions, les serveurs DNS utilisés, leur
/// vitesse depuis ce PC et le retour à la configuration d'origine.
/// </summary>
public sealed partial class NetworkViewModel : ObservableObject
{
    private readonly ICommandRunner _commands;
    private readonly DnsBenchmark _benchmark;
    private readonly DnsConfigurator _dns;
    private readonly ActivityLog _activity;
    private readonly LicenseManager _license;
    private bool _loaded;
    /// <summary>
    /// Adapters from the second read in RefreshAsync; UseAsync and RestoreOriginalAsync act on
    /// these, not on the displayed Connections. The list stays empty until the first refresh, so a
    /// use before then reports that no adapter was found.
    /// </summary>
    private IReadOnlyList<NetworkConnection> _adapters = Array.Empty<NetworkConnection>();

    /// <summary>
    /// Encrypted DNS is handled only on build 22000 or later; below that, no encryption state is
    /// read or written.
    /// </summary>
    public bool SupportsEncryption { get; }
        = Environment.OSVersion.Version.Build >= 22000;

    /// <summary>Transporter les requêtes DNS de chaque carte dans un tunnel chiffré.</summary>
    [ObservableProperty]
    public partial bool EncryptDns { get; set; } = true;

    [ObservableProperty]
    public partial string? EncryptionStatus { get; set; }

    public ObservableCollection<ConnectionRow> Connections { get; } = [];

    public ObservableCollection<DnsChoiceRow> Choices { get; } = [];

    public NetworkViewModel(ICommandRunner commands, DnsBenchmark benchmark,
        DnsConfigurator dns, ActivityLog activity, LicenseManager license)
    {
        _commands = commands;
        _benchmark = benchmark;
        _dns = dns;
        _activity = activity;
        _license = license;
        IsAdministrator = Elevation.IsAdministrator();
        // The first row has a null provider and stands for automatic DNS; the provider rows follow
        // in DnsProviders.All order.
        Choices.Add(new DnsChoiceRow(null, "Automatique (box ou opérateur)",
            "Réglage d'origine de la plupart des PC : la box indique les serveurs de l'opérateur."));
        foreach (var provider in DnsProviders.All)
            Choices.Add(new DnsChoiceRow(provider, provider.Name, provider.Description));

        // BeginInvoke runs the IsLicensed notification and the CanExecute refresh of the two
        // licensed commands on the UI dispatcher, whatever thread raises StateChanged.
        license.StateChanged += (_, _) =>
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(IsLicensed));
                UseCommand.NotifyCanExecuteChanged();
                RestoreOriginalCommand.NotifyCanExecuteChanged();
            });
        };
    }

    public bool IsLicensed => _license.IsLicensed;
    public bool IsAdministrator { get; }

    public SymbolRegular TestIcon => SymbolRegular.Timer24;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(TestDnsCommand),
        nameof(UseCommand), nameof(RestoreOriginalCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ProgressText { get; set; }

    [ObservableProperty]
    public partial string? Message { get; set; }

    [ObservableProperty]
    public partial InfoBarSeverity MessageSeverity { get; set; }

    [ObservableProperty]
    public partial string? BenchmarkSummary { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreOriginalCommand))]
    public partial bool HasOriginal { get; set; }

    public async Task EnsureLoadedAsync()
    {
        // Loads only once. When the call is skipped because a command is busy, _loaded stays
        // false, so a later call retries.
        if (_loaded || IsBusy) return;
        _loaded = true;
        await RefreshAsync();
    }

    private bool CanWork => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        ProgressText = "Lecture des connexions…";
        try
        {
            // La lecture lance des processus : hors du thread de l'interface.
            var adapters = await System.Threading.Tasks.Task.Run(
                () => NetworkReader.ReadAsync(_commands, physicalAdapters: false));
            // A second read with physicalAdapters set; its result is kept for applying and
            // restoring, while the first read feeds the display and the current choice.
            _adapters = await System.Threading.Tasks.Task.Run(
                () => NetworkReader.ReadAsync(_commands, physicalAdapters: true));

            Connections.Clear();
            foreach (var connection in adapters)
                Connections.Add(new ConnectionRow(connection));

            // The first non-virtual connection decides which row is current and whether encryption
            // is checked; when there is none, no row is current.
            var active = adapters.FirstOrDefault(c =>
                !c.IsVirtual);
            // The automatic row is current when DNS is automatic. A provider row needs a matching
            // Id and manual DNS, so automatic servers that belong to a provider do not mark that
            // provider.
            foreach (var choice in Choices)
                choice.IsCurrent = active != null && (choice.Provider == null
                    ? active.DnsIsAutomatic
                    : active.DnsProvider?.Id == choice.Provider.Id && !active.DnsIsAutomatic);

            // Restore stays possible while any physical adapter has saved original settings or an
            // original encryption state is kept.
            HasOriginal = _adapters.Any(_dns.HasOriginal) || _dns.HasEncryptionOriginal;
            EncryptionStatus = null;
            // Encryption is checked only for a recognised provider set by hand; for automatic or
            // unknown DNS, the status stays null.
            if (SupportsEncryption && active?.DnsProvider is { } current && !active.DnsIsAutomatic)
            {
                var servers = await System.Threading.Tasks.Task.Run(() =>
                    _dns.ReadEncryptionAsync());
                // Covered means at least one auto-upgrade entry targets one of the provider's
                // addresses, compared case-insensitively.
                bool covered = servers.Any(s => s.AutoUpgrade
                    && current.AllAddresses.Contains(s.ServerAddress, StringComparer.OrdinalIgnoreCase));
                EncryptionStatus = covered
                    ? $"Requêtes vers {current.Name} chiffrées (DNS sur HTTPS) : le fournisseur d'accès ne voit plus les sites consultés."
                    : $"Requêtes vers {current.Name} non chiffrées.";
            }

            // Warns only when the display read finds nothing; otherwise Message keeps what the
            // previous command set, such as the success text from UseAsync.
            if (adapters.Count == 0)
            {
                Message = "Aucune connexion à Internet en service.";
                MessageSeverity = InfoBarSeverity.Warning;
            }
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task TestDnsAsync()
    {
        IsBusy = true;
        Message = null;
        try
        {
            // Reads the displayed connections, so the automatic server is measured only after a
            // refresh has filled Connections.
            var adapter = Connections.Select(c => c.Connection).FirstOrDefault(c => !c.IsVirtual);
            // Only an automatic adapter's first IPv4 server is measured, labelled "auto"; manual
            // DNS adds no such entry, which the loop below reports as not measured.
            string? assigned = adapter is { DnsIsAutomatic: true }
                ? adapter.DnsServers.FirstOrDefault(s => !s.Contains(':'))
                : null;
            var servers = new List<(string Address, string Label)>();
            if (assigned != null) servers.Add((assigned, "auto"));
            // Each provider is measured on its first IPv4 address and labelled with its Id, so the
            // results map back to their rows.
            servers.AddRange(DnsProviders.All.Select(p => (p.Ipv4[0], p.Id)));

            // Created on the UI thread, so each reported percentage is posted back to it even
            // though RunAsync runs inside Task.Run.
            var progress = new Progress<int>(p => ProgressText = $"Test de vitesse des DNS… {p} %");
            ProgressText = "Test de vitesse des DNS…";

            var results = await System.Threading.Tasks.Task.Run(
                () => _benchmark.RunAsync(servers, rounds: 3, progress));
            // The first reachable result is taken as the fastest, so the order of the results
            // returned by RunAsync decides the winner.
            var fastest = results.FirstOrDefault(r => r.Reachable);
            foreach (var choice in Choices)
            {
                var result = results.FirstOrDefault(r => r.Label == (choice.Provider?.Id ?? "auto"));
                // With no result, the automatic row means DNS was set by hand; an unreachable
                // server gives "Pas de réponse"; otherwise the median is shown with a floor of 1,
                // so 0.4 ms shows "1 ms" and 23.6 ms shows "24 ms".
                choice.Measure = result is null
                    ? choice.Provider == null ? "Non mesuré (DNS réglé à la main)" : null
                    : !result.Reachable ? "Pas de réponse"
                    : result.Median is { } median ? $"{Math.Max(1, median.TotalMilliseconds):0} ms" : null;
                choice.IsFastest = result != null && fastest != null && result.Label == fastest.Label;
            }
            // Read after the loop, so best is the name of the row whose label matched the first
            // reachable result.
            string? best = Choices.FirstOrDefault(c => c.IsFastest)?.Name;
            // Des logiciels de sécurité (Portmaster…) ou un cache du PC
            // peuvent répondre à leur place : un score sur les DNS officiels
            // prouve alors autre chose que l'accès de ce PC — jamais de rang
            // gagnant au hasard.
            if (DnsBenchmark.LooksIntercepted(results, DnsProviders.All.SelectMany(p => p.Ipv4)))
            {
                // Clears every fastest marker so that no row is highlighted from skewed
                // measurements; the check is given all providers' IPv4 addresses.
                foreach (var choice in Choices) choice.IsFastest = false;
                BenchmarkSummary = "Mesures faussées : un logiciel de ce PC (pare-feu comme Portmaster, antivirus ou filtre DNS) répond à la place des serveurs. Changer de DNS ici n'aurait pas d'effet tant que ce logiciel gère les requêtes.";
            }
            else
                BenchmarkSummary = best == null
                    ? "Aucun serveur DNS n'a répondu : vérifiez la connexion Internet."
                    : $"Le plus rapide depuis ce PC : {best}. Un écart de quelques millisecondes ne se ressent pas ; au-delà de 30 ms d'écart, le changement accélère l'ouverture des sites.";
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applying DNS needs a selected row, no running command, a licence and administrator rights;
    /// CanExecute is re-evaluated when IsBusy or the licence changes.
    /// </summary>
    private bool CanUse(DnsChoiceRow? choice) => choice != null && !IsBusy && IsLicensed && IsAdministrator;

    [RelayCommand(CanExecute = nameof(CanUse))]
    private async Task UseAsync(DnsChoiceRow? choice)
    {
        if (choice == null) return;
        // Only non-virtual adapters from the last refresh are changed; with none, the warning is
        // set before IsBusy, so there is nothing to reset.
        var adapters = _adapters.Where(a => !a.IsVirtual).ToList();
        if (adapters.Count == 0)
        {
            MessageSeverity = InfoBarSeverity.Warning;
            Message = "Aucune carte réseau Ethernet ou Wi-Fi trouvée.";
            return;
        }

        IsBusy = true;
        Message = null;
        ProgressText = $"Application de « {choice.Name} »…";
        try
        {
            // L'adresse source des requêtes est celle de l'adaptateur : tous
            // les adaptateurs prennent la même résolution, sinon changer de
            // DNS puis de connexion ferait rejaillir l'ancien choix.
            foreach (var adapter in adapters)
                if (choice.Provider is { } provider)
                    await _dns.SetProviderAsync(adapter, provider);
                else
                    await _dns.SetAutomaticAsync(adapter);
            // Le transport et les adresses vont ensemble : un serveur chiffré
            // refuserait les requêtes adressées à son ancien transport.
            bool encrypt = SupportsEncryption && EncryptDns && choice.Provider != null;
            // Null is passed both for the automatic choice and when EncryptDns is off, so
            // encryption is turned off in those cases.
            if (SupportsEncryption)
                await _dns.SetEncryptionAsync(encrypt ? choice.Provider : null);

            // Logged only after every adapter and the encryption step have succeeded; an exception
            // skips it.
            _activity.Append(ActivityCategory.Network, "Serveurs DNS : " + choice.Name
                + (encrypt ? " (chiffrés)" : ""),
                "Cartes réseau : " + string.Join(", ", adapters.Select(a => a.Name)));
            MessageSeverity = InfoBarSeverity.Success;
            Message = $"« {choice.Name} » est utilisé par {string.Join(" et ", adapters.Select(a => a.Name))}. Rouvrez le navigateur pour en profiter."
                + (choice.Provider == null ? "" : " La configuration d'origine peut être rétablie à tout moment.");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException
                                  or UnauthorizedAccessException or ArgumentException)
        {
            MessageSeverity = InfoBarSeverity.Error;
            // Only these four exception types are caught and shown; any other exception propagates
            // once finally has run.
            Message = "Le changement de DNS a échoué : " + e.Message;
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }
        // Runs after finally, so IsBusy is false again. It reloads the adapters and recomputes the
        // current row and HasOriginal even after a failure, and it leaves Message as set above.
        await RefreshAsync();
    }

    /// <summary>
    /// Like CanUse, but saved originals are also needed; a change to HasOriginal re-evaluates this
    /// through its NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanRestore => HasOriginal && !IsBusy && IsLicensed && IsAdministrator;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreOriginalAsync()
    {
        IsBusy = true;
        Message = null;
        ProgressText = "Rétablissement de la configuration d'origine…";
        try
        {
            // Only adapters with a saved original are restored; encryption is then cleared on
            // supporting systems, whatever it was before.
            foreach (var adapter in _adapters.Where(_dns.HasOriginal))
                await _dns.RestoreOriginalAsync(adapter);
            if (SupportsEncryption)
                await _dns.SetEncryptionAsync(null);
            _activity.Append(ActivityCategory.Network, "Serveurs DNS d'origine rétablis");
            MessageSeverity = InfoBarSeverity.Success;
            Message = "La configuration DNS d'origine est rétablie.";
        }
        catch (Exception e) when (e is InvalidOperationException or IOException
                                  or UnauthorizedAccessException or ArgumentException)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = "Le rétablissement a échoué : " + e.Message;
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
        }
        await RefreshAsync();
    }
}
