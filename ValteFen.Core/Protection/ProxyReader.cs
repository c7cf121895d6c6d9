using ValteFen.Core.Actions;

namespace ValteFen.Core.Protection;

/// <summary>
/// The signed-in user's proxy settings: whether a static server is enabled, which server,
/// and which auto-config script.
/// </summary>
public sealed record ProxyStatus(bool Enabled, string? Server, string? AutoConfigUrl)
{
    /// <summary>
    /// What the user's traffic is relayed through: the auto-config script when one is set,
    /// otherwise the static server when it is enabled.
    /// </summary>
    public string? Target =>
        !string.IsNullOrWhiteSpace(AutoConfigUrl) ? AutoConfigUrl.Trim()
        : Enabled && !string.IsNullOrWhiteSpace(Server) ? Server.Trim()
        : null;

    public bool IsSet => Target is not null;

    /// <summary>True when the relay is this machine itself — a local interceptor.</summary>
    public bool IsLocal
    {
        get
        {
            var host = Target is null ? null : ProxyReader.HostOf(Target);
            // The "127." prefix covers the whole IPv4 loopback range. HostOf lowercases, so
            // "LOCALHOST" matches too.
            return host is "localhost" or "::1" || host?.StartsWith("127.", StringComparison.Ordinal) == true;
        }
    }
}

public static class ProxyReader
{
    public const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    public static ProxyStatus Read(IRegistryReader registry)
    {
        var values = registry.Values(RegistryHive.HKCU, SettingsKey);
        // Value names match case-insensitively and the first match wins. A missing value reads as
        // null.
        string? Named(string name) => values.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Data;

        // A missing or non-numeric ProxyEnable reads as disabled. Any nonzero integer reads as
        // enabled.
        return new ProxyStatus(
            int.TryParse(Named("ProxyEnable"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var on) && on != 0,
            Named("ProxyServer"),
            Named("AutoConfigURL"));
    }

    /// <summary>
    /// Where a relay sends traffic. ProxyServer is <c>[scheme=]host[:port]</c> entries
    /// separated by semicolons; the first one is read, and a bracketed IPv6 host loses its
    /// brackets.
    /// </summary>
    public static string? HostOf(string target)
    {
        var first = target.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (first is null) return null;

        // "scheme=" is cut only when no "://" is present, so an '=' inside a URL query is kept.
        // Example: "https=proxy.local:8443" becomes "proxy.local:8443".
        var schemed = first.Contains('=', StringComparison.Ordinal) && !first.Contains("://", StringComparison.Ordinal)
            ? first[(first.IndexOf('=') + 1)..] : first;
        // A scheme is added so that a bare host:port parses as an absolute Uri. "[::1]:8080" gives
        // host "::1" once the brackets are trimmed.
        if (!schemed.Contains("://", StringComparison.Ordinal)) schemed = "http://" + schemed;

        return Uri.TryCreate(schemed, UriKind.Absolute, out var uri) ? uri.Host.Trim('[', ']').ToLowerInvariant() : null;
    }
}
