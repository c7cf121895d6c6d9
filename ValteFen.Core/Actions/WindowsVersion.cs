/*
 * Returns the Windows build number from the registry's CurrentBuildNumber string, falling back to
 * Environment.OSVersion when the key or value is missing or does not parse as an integer.
 */
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

public static class WindowsVersion
{
    public static int CurrentBuild()
    {
        using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var build)
            ? build
            : Environment.OSVersion.Version.Build;
    }
}
