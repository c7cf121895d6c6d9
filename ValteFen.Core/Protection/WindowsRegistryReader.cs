/*
 * Reads every value under one registry key and returns each as a name and text pair. HKLM opens
 * the 64-bit machine view, and any other hive opens the registry returned by the session user's
 * OpenRegistry. A missing key, or any caught security, access, I/O or invalid-operation error,
 * yields an empty list instead of an exception.
 */
using System.Security;
using Microsoft.Win32;

namespace ValteFen.Core.Protection;

/// <summary>
/// Implémentation réelle : lit toutes les valeurs d'une clé du registre, dans la
/// vue 64 bits pour la machine, ou dans la ruche de l'utilisateur de session.
/// </summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    public IReadOnlyList<RegistryText> Values(
        Actions.RegistryHive hive, string key)
    {
        try
        {
            using RegistryKey baseKey = hive == Actions.RegistryHive.HKLM
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64)
                : Safety.SessionUser.Current.OpenRegistry();
            using RegistryKey? policies = baseKey.OpenSubKey(key);
            if (policies is null)
            {
                return [];
            }

            // ToList runs the projection while the keys are still open; a deferred query would run
            // after the using declarations dispose them.
            return policies.GetValueNames().Select(name =>
            {
                // DoNotExpandEnvironmentNames returns expandable strings as stored, so
                // "%SystemRoot%" stays unexpanded.
                object? value = policies.GetValue(
                    name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // Multi-strings are joined with ";", binary data becomes uppercase hex ({0x0A,
                // 0xFF} gives "0AFF"), and other types such as DWORD use invariant-culture
                // formatting.
                string text = value switch
                {
                    string s => s,
                    string[] many => string.Join(";", many),
                    byte[] bytes => Convert.ToHexString(bytes),
                    null => "",
                    _ => Convert.ToString(
                        value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
                };
                return new RegistryText(name, text);
            }).ToList();
        }
        catch (Exception ex) when (ex is SecurityException
            or UnauthorizedAccessException or IOException
            or InvalidOperationException)
        {
            return [];
        }
    }
}
