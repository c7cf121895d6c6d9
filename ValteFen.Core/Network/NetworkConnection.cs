namespace ValteFen.Core.Network;

/// <summary>
/// Une interface réseau locale, lue de façon passive.
/// Immuable : la relecture après un changement produit une nouvelle instance.
/// </summary>
public sealed record NetworkConnection(
    string Id,
    int InterfaceIndex,
    string Name,
    string Description,
    bool IsWireless,
    bool IsVirtual,
    long SpeedBitsPerSecond,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    bool DnsIsAutomatic,
    int? WifiSignalPercent = null)
{
    /// <summary>DNS effectivement identifiables parmi les serveurs du poste.</summary>
    public DnsProvider DnsProvider => Core.Network.DnsProviders.Identify(DnsServers);
}
