/*
 * Reads the machine's network interfaces without changing anything and turns each kept one into a
 * NetworkConnection. ReadAsync first runs netsh through the given ICommandRunner and maps Wi-Fi
 * signal strength by interface name with ParseWifiSignals. It then walks the adapters reported by
 * the operating system, filters them in one of two modes, and reads static DNS from the registry
 * through ReadStaticDns and ParseNameServers. A static DNS entry takes precedence over the
 * addresses the system reports, and having none marks the interface as automatic.
 */
using System.Text.RegularExpressions;
using ValteFen.Core.Repair;

namespace ValteFen.Core.Network;

/// <summary>
/// Lecture pure de l'&eacute;tat r&eacute;seau, sans toucher &agrave; rien.
/// Les fonctions de parsing (<see cref="ParseWifiSignals"/>, <see cref="ParseNameServers"/>)
/// n'ont aucun effet de bord.
/// </summary>
public static partial class NetworkReader
{
    /// <summary>
    /// Matched anywhere in the description and ignoring case, so "Hyper-V Virtual Ethernet Adapter"
    /// counts as virtual.
    /// </summary>
    [GeneratedRegex(
        @"TAP-|TUN|WireGuard|VPN|Virtual|Hyper-V|VMware|VirtualBox|Wintun|OpenVPN|Tailscale|ZeroTier|Loopback|Bluetooth",
        RegexOptions.IgnoreCase)]
    private static partial Regex VirtualAdapter();

    public static bool IsVirtual(string description) =>
        VirtualAdapter().IsMatch(description);

    /// <summary>
    /// Associe le nom de chaque interface Wi-Fi à sa force de signal dans la
    /// sortie de <c>netsh wlan show interfaces</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, int> ParseWifiSignals(string netshOutput)
    {
        // The keys ignore case, and ReadAsync keeps this instance, so the later lookup by adapter
        // name ignores case too.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Holds the name from the most recent Nom/Name line. Signal lines that appear before any
        // name are ignored.
        string? ssid = null;

        // Splitting on '\n' alone leaves a trailing '\r' on each line. The trailing \s* in the
        // patterns absorbs it.
        foreach (var line in netshOutput.Split('\n'))
        {
            var name = WlanName().Match(line);
            if (name.Success)
            {
                ssid = name.Groups["name"].Value;
                continue;
            }

            if (ssid is null) continue;

            var signal = WlanSignal().Match(line);
            if (signal.Success)
            {
                // A later signal line for the same name overwrites the earlier one. The regex
                // allows at most three digits, so int.Parse cannot overflow, and "Signal : 150 %"
                // is clamped to 100.
                result[ssid] = Math.Clamp(int.Parse(signal.Groups["value"].Value), 0, 100);
            }
        }
        return result;
    }

    /// <summary>
    /// Accepts the French or English label. The lazy group with \s*$ strips trailing spaces, so "
    /// Nom : Wi-Fi  " gives "Wi-Fi".
    /// </summary>
    [GeneratedRegex(@"^\s*(Nom|Name)\s*:\s*(?<name>.+?)\s*$")]
    private static partial Regex WlanName();

    [GeneratedRegex(@"^\s*Signal\s*:\s*(?<value>\d{1,3})\s*%")]
    private static partial Regex WlanSignal();

    /// <summary>Pose des questions au système et ne modifie rien.</summary>
    public static async Task<IReadOnlyList<NetworkConnection>> ReadAsync(
        ICommandRunner commands, bool physicalAdapters = false,
        CancellationToken ct = default)
    {
        // Stays empty when netsh fails, and every connection then gets a null signal.
        var signals = new Dictionary<string, int>();
        try
        {
            var result = await commands.RunAsync("netsh.exe", "wlan show interfaces", null, ct).ConfigureAwait(false);
            // The cast holds because ParseWifiSignals builds a Dictionary, so the case-insensitive
            // comparer carries over.
            signals = (Dictionary<string, int>)ParseWifiSignals(result.Output);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Wi-Fi coupé : simple absence d'information, pas une panne.
        }

        // The 64-bit view reads the real Tcpip keys whatever the process bitness. It is disposed
        // in the finally block.
        var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64);
        try
        {
            var connections = new List<NetworkConnection>();

            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                switch (nic.NetworkInterfaceType)
                {
                    case System.Net.NetworkInformation.NetworkInterfaceType.Loopback:
                    case System.Net.NetworkInformation.NetworkInterfaceType.Tunnel:
                        continue;
                }
                // With physicalAdapters, only Ethernet, Gigabit or Wi-Fi adapters whose
                // description does not match the virtual pattern and which are present are kept,
                // even if they are down. Without it, any interface that is Up is kept.
                if (!(physicalAdapters
                    ? nic.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                        or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                        or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet
                      && !IsVirtual(nic.Description)
                      && nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.NotPresent
                    : nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
                {
                    continue;
                }

                var props = nic.GetIPProperties();

                var gateways = props.GatewayAddresses
                    .Select(g => g.Address)
                    .Where(a => !a.Equals(System.Net.IPAddress.Any)
                                && !a.Equals(System.Net.IPAddress.IPv6Any))
                    .Select(a => a.ToString())
                    .ToList();

                if (gateways.Count == 0 && !physicalAdapters)
                {
                    continue;
                }

                int index;
                try
                {
                    // The IPv4 index is preferred and the IPv6 index is used for IPv6-only
                    // interfaces. If either query throws, the interface is left out instead of
                    // failing the whole read.
                    index = nic.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4)
                        ? props.GetIPv4Properties().Index
                        : props.GetIPv6Properties().Index;
                }
                catch (System.Net.NetworkInformation.NetworkInformationException)
                {
                    continue;
                }

                var staticDns = ReadStaticDns(hklm, nic.Id);

                connections.Add(new NetworkConnection(
                    Id: nic.Id,
                    InterfaceIndex: index,
                    Name: nic.Name,
                    Description: nic.Description,
                    IsWireless: nic.NetworkInterfaceType
                        == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211,
                    IsVirtual: IsVirtual(nic.Description),
                    SpeedBitsPerSecond: nic.Speed,
                    Addresses: props.UnicastAddresses
                        .Where(a => a.Address.AddressFamily
                            == System.Net.Sockets.AddressFamily.InterNetwork)
                        .Select(a => a.Address.ToString())
                        .ToList(),
                    Gateways: gateways,
                    DnsServers: staticDns.Count > 0
                        ? staticDns
                        : [.. props.DnsAddresses.Select(a => a.ToString())],
                    DnsIsAutomatic: staticDns.Count == 0,
                    WifiSignalPercent: signals.TryGetValue(nic.Name, out var s) ? s : null));
            }

            // OrderBy is stable and false sorts first, so physical wired interfaces come first,
            // then physical Wi-Fi, then virtual ones.
            return connections
                .OrderBy(c => c.IsVirtual)
                .ThenBy(c => c.IsWireless)
                .ToList();
        }
        finally
        {
            hklm.Dispose();
        }
    }

    /// <summary>
    /// Découpe la valeur <c>NameServer</c> du registre en adresses de serveurs.
    /// </summary>
    public static IReadOnlyList<string> ParseNameServers(string value)
    {
        return value.Split([',', ' ', '\0'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Les DNS statiques d'une interface, lus dans le registre (IPv4 et IPv6).</summary>
    public static IReadOnlyList<string> ReadStaticDns(
        Microsoft.Win32.RegistryKey hklm, string interfaceId)
    {
        var result = new List<string>();
        // IPv4 servers come before IPv6 ones. A missing key or a non-string value contributes
        // nothing, so an empty result means DNS is automatic.
        foreach (var stack in new[] { "Tcpip", "Tcpip6" })
        {
            using var key = hklm.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + stack
                + @"\Parameters\Interfaces\" + interfaceId);
            if (key?.GetValue("NameServer") is string value)
            {
                result.AddRange(ParseNameServers(value));
            }
        }
        return result;
    }
}
