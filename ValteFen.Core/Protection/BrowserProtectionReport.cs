namespace ValteFen.Core.Protection;

/// <summary>
/// The browser-protection state of a PC: the browser policies, the proxy, the hosts-file
/// entries and the extensions installed in the browsers.
/// </summary>
public sealed record BrowserProtectionReport(
    IReadOnlyList<BrowserPolicy> Policies,
    ProxyStatus Proxy,
    IReadOnlyList<HostsEntry> Hosts,
    IReadOnlyList<BrowserExtension> Extensions)
{
    /// <summary>Hosts entries that redirect traffic away from where it belongs.</summary>
    public IReadOnlyList<HostsEntry> SuspiciousHosts =>
        Hosts.Where(h => h.IsSuspicious).ToList();

    /// <summary>
    /// Extensions an analysis would call suspicious. Policy-forced extensions are
    /// managed-browser configuration and stay out.
    /// </summary>
    public IReadOnlyList<BrowserExtension> SuspiciousExtensions =>
        Extensions.Where(e => e.IsSuspicious && e.Origin != ExtensionOrigin.Policy).ToList();

    /// <summary>
    /// True when no policy is set, no proxy relays the browser and no hosts entry is
    /// suspicious. Extensions do not count here.
    /// </summary>
    public bool IsClean =>
        Policies.Count == 0 && Proxy?.IsSet != true && SuspiciousHosts.Count == 0;
}
