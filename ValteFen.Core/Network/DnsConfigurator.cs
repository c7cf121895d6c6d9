using System.Text.Json;
using System.Text.RegularExpressions;
using ValteFen.Core.Apps;

namespace ValteFen.Core.Network;

public sealed partial class DnsConfigurator(IPowerShellRunner powerShell, DnsBackupStore backup)
{
    /// <summary>
    /// Pointe les serveurs DNS (IPv4 puis IPv6) d’une connexion sur le fournisseur choisi.
    /// </summary>
    public async Task SetProviderAsync(NetworkConnection connection, DnsProvider provider, CancellationToken ct = default)
    {
        // Only the first change is kept, so switching provider twice still restores the settings
        // from before the first switch.
        backup.RememberIfFirst(connection.Id, Original(connection));
        await SetServersAsync(connection.InterfaceIndex, provider.Ipv4, provider.Ipv6, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rend les DNS automatiques.
    /// </summary>
    public async Task SetAutomaticAsync(NetworkConnection connection, CancellationToken ct = default)
    {
        backup.RememberIfFirst(connection.Id, Original(connection));
        await RunAsync(ResetScript(connection.InterfaceIndex), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ramène les serveurs mémorisés au premier changement.
    /// </summary>
    public async Task RestoreOriginalAsync(NetworkConnection connection, CancellationToken ct = default)
    {
        if (!backup.Load().TryGetValue(connection.Id, out var original))
        {
            return;
        }

        // An empty list cannot be passed to Set-DnsClientServerAddress, so it is treated like
        // automatic and reset.
        if (original.Automatic || original.Servers.Count == 0)
        {
            await RunAsync(ResetScript(connection.InterfaceIndex), ct).ConfigureAwait(false);
        }
        else
        {
            // IPv6 addresses contain ':' and IPv4 addresses never do, which is enough to split
            // them.
            await SetServersAsync(
                connection.InterfaceIndex,
                original.Servers.Where(s => !s.Contains(':')).ToList(),
                original.Servers.Where(s => s.Contains(':')).ToList(),
                ct).ConfigureAwait(false);
        }
        // RunAsync throws on failure, so the backup is dropped only after a successful restore and
        // a failed one can be retried.
        backup.Forget(connection.Id);
    }

    public bool HasOriginal(NetworkConnection connection) => backup.Load().ContainsKey(connection.Id);

    /// <summary>
    /// Automatic DNS is stored with no server list, so restoring resets to DHCP instead of pinning
    /// the servers DHCP handed out at the time.
    /// </summary>
    private static DnsOriginal Original(NetworkConnection connection) => new(
        connection.DnsIsAutomatic,
        connection.DnsIsAutomatic ? [] : connection.DnsServers);

    // --- DNS chiffré (Windows 11 : Get-/Set-DnsClientDohServerAddress) ---

    /// <summary>
    /// Vrai si une sauvegarde d’origine existe pour la restauration du chiffrement DNS.
    /// </summary>
    public bool HasEncryptionOriginal => backup.LoadDoh().Count > 0;

    /// <summary>
    /// Serveurs pour lesquels Windows 11 dispose d’un modèle de chiffrement (DoH) réglé.
    /// </summary>
    public async Task<IReadOnlyList<DohServer>> ReadEncryptionAsync(CancellationToken ct = default)
    {
        var result = await powerShell.RunAsync(
            "$ErrorActionPreference = 'Stop'\n" +
            "ConvertTo-Json -Compress -InputObject @(Get-DnsClientDohServerAddress | " +
            "Select-Object ServerAddress, DohTemplate, AutoUpgrade, AllowFallbackToUdp)",
            ct).ConfigureAwait(false);

        // A nonzero code ends here, for example when the DoH cmdlets are not available; this is
        // read as "nothing configured".
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<DohServer>>(result.Output.Trim()) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Active le chiffrement DNS sur les serveurs du fournisseur (par modèle DoH) ;
    /// null pour tout restaurer ce qui a été mémorisé.
    /// </summary>
    public async Task SetEncryptionAsync(DnsProvider? provider, CancellationToken ct = default)
    {
        // Stop turns cmdlet errors into terminating ones, so the script exits nonzero and RunAsync
        // throws. Only the Remove line is exempt.
        var lines = new List<string> { "$ErrorActionPreference = 'Stop'" };

        // Remembered entries are always restored first. An address this tool created is removed
        // and then re-added below, so the script order matters. A later switch to another
        // provider may have removed it already, which is not an error.
        foreach (var (address, original) in backup.LoadDoh())
        {
            lines.Add(original.Existed
                ? $"Set-DnsClientDohServerAddress -ServerAddress {Quote(address)} " +
                  $"-DohTemplate {QuoteTemplate(original.Template ?? "")} " +
                  $"-AutoUpgrade ${original.AutoUpgrade.ToString().ToLowerInvariant()} " +
                  $"-AllowFallbackToUdp ${original.AllowFallbackToUdp.ToString().ToLowerInvariant()}"
                : $"Remove-DnsClientDohServerAddress -ServerAddress {Quote(address)} -Confirm:$false -ErrorAction SilentlyContinue");
        }

        if (provider is not null)
        {
            var existing = (await ReadEncryptionAsync(ct).ConfigureAwait(false))
                .ToDictionary(s => s.ServerAddress, StringComparer.OrdinalIgnoreCase);
            var remembered = backup.LoadDoh();
            foreach (var address in provider.AllAddresses)
            {
                var had = existing.TryGetValue(address, out var previous);
                // Keep the state from before the first change; later calls must not overwrite it
                // with the provider's own template.
                if (!remembered.ContainsKey(address))
                {
                    backup.RememberDohIfFirst(address, new DohOriginal(had, previous?.DohTemplate, previous?.AutoUpgrade ?? false, previous?.AllowFallbackToUdp ?? false));
                }
                // Set quand le serveur existe et a été mémorisé tel quel (il est restauré par Set) ;
                // Add quand il vient d’être créé (il sera retiré par Remove).
                var created = remembered.TryGetValue(address, out var prior) && !prior.Existed;
                // Add when no entry existed, or when the entry was created earlier. In that case
                // the Remove line above deletes it in the same script, so it must be added again.
                var verb = had && !created ? "Set" : "Add";
                lines.Add($"{verb}-DnsClientDohServerAddress -ServerAddress {Quote(address)} " +
                          $"-DohTemplate {QuoteTemplate(provider.DohTemplate)} -AutoUpgrade $true -AllowFallbackToUdp $true");
            }
        }
        else if (lines.Count == 1)
        {
            return; // rien mémorisé à restaurer
        }

        lines.Add("Clear-DnsClientCache");
        await RunAsync(string.Join("\n", lines), ct).ConfigureAwait(false);
        // The backup is cleared only after a successful restore. After setting a provider it is
        // kept for a later null call.
        if (provider is null)
        {
            backup.ForgetAllDoh();
        }
    }

    private static string Quote(string address)
    {
        // The character check and TryParse together allow only hex digits, dots and colons inside
        // the single-quoted script text.
        if (!AddressCharacters().IsMatch(address) || !System.Net.IPAddress.TryParse(address, out _))
        {
            throw new ArgumentException("Adresse DNS invalide : " + address);
        }
        return "'" + address + "'";
    }

    private static string QuoteTemplate(string template)
    {
        if (!TemplateCharacters().IsMatch(template))
        {
            throw new ArgumentException("Adresse de chiffrement invalide : " + template);
        }
        return "'" + template + "'";
    }

    /// <summary>
    /// Lowercase https host and path only. No quotes, spaces or query, and an empty string fails.
    /// </summary>
    [GeneratedRegex(@"^https://[a-z0-9.\-]+(/[a-z0-9.\-/]*)?$")]
    private static partial Regex TemplateCharacters();

    private Task SetServersAsync(int index, IReadOnlyList<string> ipv4, IReadOnlyList<string> ipv6, CancellationToken ct)
        => RunAsync(SetScript(index, ipv4, ipv6), ct);

    internal static string SetScript(int index, IReadOnlyList<string> ipv4, IReadOnlyList<string> ipv6)
    {
        static string List(IEnumerable<string> addresses) => string.Join(",",
            addresses.Select(c => AddressCharacters().IsMatch(c) && System.Net.IPAddress.TryParse(c, out _)
                ? "'" + c + "'"
                : throw new ArgumentException("Adresse DNS invalide : " + c)));
        // With Stop preference, a refused IPv4+IPv6 list throws into catch, which retries with
        // IPv4 only. A failure there exits nonzero.
        return $"$ErrorActionPreference = 'Stop'\ntry {{ Set-DnsClientServerAddress -InterfaceIndex {index} -ServerAddresses @({List([.. ipv4, .. ipv6])}) }}\ncatch {{ Set-DnsClientServerAddress -InterfaceIndex {index} -ServerAddresses @({List(ipv4)}) }}\nClear-DnsClientCache";
    }

    internal static string ResetScript(int index)
        => $"$ErrorActionPreference = 'Stop'\nSet-DnsClientServerAddress -InterfaceIndex {index} -ResetServerAddresses\nClear-DnsClientCache";

    private async Task RunAsync(string script, CancellationToken ct)
    {
        var result = await powerShell.RunAsync(script, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Error)
                ? "Windows a refusé de modifier les serveurs DNS (droits administrateur ?)."
                : result.Error.Trim());
        }
    }

    [GeneratedRegex(@"^[0-9A-Fa-f:.]{2,45}$")]
    private static partial Regex AddressCharacters();
}
