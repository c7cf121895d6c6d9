namespace ValteFen.Core.Network;

/// <summary>Un serveur DNS public bien connu, avec son adresse DNS-over-HTTPS.</summary>
public sealed record DnsProvider(
    string Id, string Name, string Description,
    IReadOnlyList<string> Ipv4, IReadOnlyList<string> Ipv6,
    /// <summary>Adresse modèle RFC 8484 (GET avec paramètre <c>dns</c>), vide si indisponible.</summary>
    string DohTemplate)
{
    /// <summary>
    /// IPv4 addresses come first, then IPv6.
    /// </summary>
    public IEnumerable<string> AllAddresses => Ipv4.Concat(Ipv6);
}

/// <summary>
/// Serveurs DNS publics reconnus. Les adresses et les URL <c>DohTemplate</c>
/// sont vérifiées contre les documentations officielles de chaque
/// opérateur, pas devinées :
/// Cloudflare — github.com/cloudflare/developers-site, 1.1.1.1/dns.md ;
/// Google — developers.google.com/speed/public-dns/docs/using ;
/// Quad9 — quad9.net « IP Addresses in Use ».
/// Ne pas en ajouter sans montrer une source officielle.
/// </summary>
public static class DnsProviders
{
    /// <summary>
    /// Identify returns the first provider in this order with a matching address, so addresses must
    /// not repeat across entries.
    /// </summary>
    public static IReadOnlyList<DnsProvider> All { get; } =
    [
        new("cloudflare", "Cloudflare",
            "Très rapide, sans revente des données de navigation.",
            ["1.1.1.1", "1.0.0.1"], ["2606:4700:4700::1111", "2606:4700:4700::1001"],
            "https://cloudflare-dns.com/dns-query"),
        new("cloudflare-security", "Cloudflare Sécurité",
            "Rapide, et bloque les sites malveillants connus (hameçonnage, virus).",
            ["1.1.1.2", "1.0.0.2"], ["2606:4700:4700::1112", "2606:4700:4700::1002"],
            "https://security.cloudflare-dns.com/dns-query"),
        new("cloudflare-family", "Cloudflare Famille",
            "Bloque les sites malveillants et les sites pour adultes : pour un PC utilisé par des enfants.",
            ["1.1.1.3", "1.0.0.3"], ["2606:4700:4700::1113", "2606:4700:4700::1003"],
            "https://family.cloudflare-dns.com/dns-query"),
        new("quad9", "Quad9",
            "Fondation suisse à but non lucratif, bloque les sites malveillants connus.",
            ["9.9.9.9", "149.112.112.112"], ["2620:fe::fe", "2620:fe::9"],
            "https://dns.quad9.net/dns-query"),
        new("google", "Google Public DNS",
            "Rapide et très fiable.",
            ["8.8.8.8", "8.8.4.4"],
            ["2001:4860:4860::8888", "2001:4860:4860::8844"],
            "https://dns.google/dns-query"),
    ];

    /// <summary>Identifie un fournisseur à partir des adresses actuellement configurées.</summary>
    public static DnsProvider? Identify(IEnumerable<string> servers)
    {
        // Trimming and lower-casing let " 2606:4700:4700::1111 " or uppercase hex match. IPv6
        // written in another form, e.g. with leading zeros, does not match.
        var set = servers.Select(s => s.Trim().ToLowerInvariant()).ToHashSet();
        return All.FirstOrDefault(
            p => p.AllAddresses.Any(a => set.Contains(a.ToLowerInvariant())));
    }
}
