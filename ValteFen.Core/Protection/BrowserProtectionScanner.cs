using System.Text;

using ValteFen.Core.Actions;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Protection;

/// <summary>
/// Reads the browser-protection state: policies and proxy from the registry, entries from
/// the hosts file and extensions from the user's app-data folders. The registry and the
/// hosts text are passed in, so a scan can run against sources other than this PC.
/// </summary>
public static class BrowserProtectionScanner
{
    /// <summary>
    /// A null hosts text gives no hosts entries rather than an error, so a scan still reports
    /// policies, proxy and extensions when the file cannot be read.
    /// </summary>
    public static BrowserProtectionReport Scan(
        IRegistryReader registry,
        string? hostsText,
        string? localAppData,
        string? roamingAppData)
    {
        var extensions = BrowserExtensionReader.Read(localAppData, roamingAppData);
        var names = BrowserExtensionReader.NamesById(extensions);

        // Only force-extension policies whose value matches an installed extension id gain its
        // name. Every other policy passes through unchanged.
        var policies = BrowserPolicyScanner.Scan(registry)
            .Select(p => p.Kind == PolicyKind.ForcedExtension && names.TryGetValue(p.Value, out var name)
                ? p with { ExtensionName = name }
                : p)
            .ToList();

        return new BrowserProtectionReport(
            policies,
            ProxyReader.Read(registry),
            hostsText is null ? [] : HostsFile.Parse(hostsText),
            extensions);
    }

    /// <summary>Reads this PC's browser protection for the session user.</summary>
    public static BrowserProtectionReport ScanThisPc()
    {
        var user = SessionUser.Current;
        return Scan(new WindowsRegistryReader(), ReadHosts(), user.LocalAppData, user.RoamingAppData);
    }

    // Latin-1 maps every byte losslessly, so the file is read the way it is on disk
    // whatever language the comments are written in.
    private static string? ReadHosts()
    {
        // A missing or unreadable file returns null, which Scan reads as no hosts entries.
        if (!File.Exists(HostsFile.DefaultPath)) return null;
        try { return Encoding.Latin1.GetString(File.ReadAllBytes(HostsFile.DefaultPath)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
