/*
 * Returns the path of a winget.exe, or null. It first looks at the highest-versioned x64 or arm64
 * App Installer package listed in the machine registry, then at the alias in the session user's
 * local app data folder. Registry access errors are swallowed so that the alias check still runs.
 */
using System.IO;
using ValteFen.Core.Safety;
using Microsoft.Win32;

namespace ValteFen.Core.Software;

/// <summary>
/// Localise <c>winget.exe</c>. Le package est d'abord cherché dans le référentiel AppModel,
/// lisible par tout le monde, plutôt que par énumération de WindowsApps ; à défaut, l'alias
/// per-user de la session sert de repli.
/// </summary>
public static class WingetLocator
{
    public static string? Find()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var packages = key.OpenSubKey("SOFTWARE\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\PackageRepository\\Packages");
            // Only entries whose Path value is set and whose winget.exe exists on disk are ranked;
            // if none remain, the alias is tried.
            string? packaged = packages?.GetSubKeyNames()
                .Where(n => n.StartsWith("Microsoft.DesktopAppInstaller_", StringComparison.OrdinalIgnoreCase)
                    && (n.Contains("_x64__", StringComparison.OrdinalIgnoreCase) || n.Contains("_arm64__", StringComparison.OrdinalIgnoreCase)))
                .Select(n =>
                {
                    using var entry = packages!.OpenSubKey(n);
                    string? root = entry?.GetValue("Path") as string;
                    // The second underscore-separated part of the package name is parsed as its
                    // version; when it does not parse, 0.0 is used, so that entry sorts no higher
                    // than any parsed version.
                    Version version = Version.TryParse(n.Split('_')[1], out var parsed) ? parsed : new Version();
                    return (Exe: root is null ? null : Path.Combine(root, "winget.exe"), Version: version);
                })
                .Where(p => p.Exe is not null && File.Exists(p.Exe))
                .OrderByDescending(p => p.Version)
                .Select(p => p.Exe)
                .FirstOrDefault();
            if (packaged is not null)
                return packaged;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        string alias = Path.Combine(SessionUser.Current.LocalAppData,
            "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(alias) ? alias : null;
    }
}
