using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ValteFen.Core.Diagnostics;

/// <summary>État de sécurité de la machine : antivirus, pare-feu, UAC, mises à jour.</summary>
public sealed record SecurityStatus
{
    public IReadOnlyList<AntivirusProduct> Antiviruses { get; init; }

    /// <summary>null quand l'état ne peut pas être déterminé (registre et WMI refusent l'accès).</summary>
    public bool? FirewallEnabled { get; init; }

    public bool? UacEnabled { get; init; }

    /// <summary>Les administrateurs reçoivent une invite de consentement plutôt qu'une élévation silencieuse.</summary>
    public bool? UacPromptsAdministrators { get; init; }

    /// <summary>Le service Windows Update (wuauserv) est désactivé : c'est une panne, pas un choix raisonnable.</summary>
    public bool? WindowsUpdateServiceDisabled { get; init; }

    /// <summary>Une stratégie de groupe empêche les mises à jour automatiques.</summary>
    public bool? AutomaticUpdatesBlockedByPolicy { get; init; }

    public DateTime? LastUpdateInstalled { get; init; }

    /// <summary>Un redémarrage final est en attente (indicateur CBS ou Windows Update).</summary>
    public bool RebootPending { get; init; }
}

/// <summary>
/// Lecture de l'état de sécurité. Chaque section a sa propre source : la panne est tolérée par
/// sonde, signalée via onError, et laisse la valeur par défaut de la section.
/// </summary>
public static class SecurityReader
{
    /// <summary>
    /// State WSC d'un produit : le quartet haut de l'octet central vaut 1 quand le produit est actif,
    /// le quartet haut de l'octet bas vaut 0 quand les signatures sont à jour.
    /// </summary>
    public static (bool Enabled, bool UpToDate) DecodeProductState(uint state) =>
        (((state >> 8) & 0xF0) == 0x10, (state & 0xF0) == 0);

    public static SecurityStatus Read(Action<string>? onError = null)
    {
        // The 64-bit view keeps a 32-bit process from being redirected to WOW6432Node keys.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        T? Safe<T>(string part, Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception ex) when (ex is System.Management.ManagementException
                or System.Runtime.InteropServices.COMException
                or UnauthorizedAccessException
                or InvalidCastException
                or InvalidOperationException
                or System.IO.IOException
                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                onError?.Invoke($"{part} : {ex.Message}");
                // For Antiviruses this is null, not an empty list.
                return default;
            }
        }

        // A missing value makes ReadDword return null, so EnableLUA and ConsentPromptBehaviorAdmin
        // then read true, Start and NoAutoUpdate read false. Only a thrown exception leaves a
        // property null. RebootPending bypasses Safe, so its registry exceptions escape Read.
        return new SecurityStatus
        {
            Antiviruses = Safe("Antivirus", ReadAntiviruses)!,
            FirewallEnabled = Safe("Pare-feu", () => (bool?)ReadFirewall(hklm)),
            UacEnabled = Safe("UAC", () => (bool?)(ReadDword(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") != 0)),
            UacPromptsAdministrators = Safe("UAC", () => (bool?)(ReadDword(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") != 0)),
            WindowsUpdateServiceDisabled = Safe("Windows Update", () => (bool?)(ReadDword(hklm, @"SYSTEM\CurrentControlSet\Services\wuauserv", "Start") == 4)),
            AutomaticUpdatesBlockedByPolicy = Safe("Windows Update", () => (bool?)(ReadDword(hklm, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate") == 1)),
            LastUpdateInstalled = Safe("Dernière mise à jour", ReadLastUpdateInstalled),
            RebootPending = KeyExists(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")
                            || KeyExists(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"),
        };
    }

    private static IReadOnlyList<AntivirusProduct> ReadAntiviruses() => Wmi
        .Query("root\\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct")
        .Select(r =>
        {
            // Example: 0x061100 gives enabled and up to date, while 0x060110 gives disabled and
            // out of date.
            var (enabled, upToDate) = DecodeProductState(Wmi.UInt(r, "productState"));
            return new AntivirusProduct(Wmi.Str(r, "displayName") ?? "Antivirus", enabled, upToDate);
        })
        .GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.OrderByDescending(a => a.Enabled).First())
        .ToList();

    /// <summary>
    /// SecurityCenter2\FirewallProduct est souvent absent en dehors des postes clients. À défaut,
    /// le pare-feu Windows compte comme actif quand les profils privé et public le sont ; la
    /// stratégie de groupe prime sur la configuration locale.
    /// </summary>
    private static bool ReadFirewall(RegistryKey hklm)
    {
        bool product;
        try
        {
            product = Wmi.Query("root\\SecurityCenter2", "SELECT productState FROM FirewallProduct")
                .Any(r => DecodeProductState(Wmi.UInt(r, "productState")).Enabled);
        }
        catch (System.Management.ManagementException)
        {
            // No security center, as on a server edition: the registry profiles decide.
            product = false;
        }

        // Any enabled FirewallProduct settles it, and the registry profiles are read only when
        // none is.
        return product
               || (WindowsFirewallProfile(hklm, "StandardProfile", "PrivateProfile")
                   && WindowsFirewallProfile(hklm, "PublicProfile", "PublicProfile"));
    }

    private static bool WindowsFirewallProfile(RegistryKey hklm, string localName, string policyName)
    {
        int? policy = ReadDword(hklm,
            $@"SOFTWARE\Policies\Microsoft\WindowsFirewall\{policyName}", "EnableFirewall");
        // When the policy value exists it decides alone, even if the local setting differs.
        if (policy.HasValue) return policy.Value != 0;
        return ReadDword(hklm,
            $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{localName}",
            "EnableFirewall") is not 0;
    }

    /// <summary>
    /// L'agent Microsoft.Update.AutoUpdate est lu en liaison tardive par le binder dynamique du
    /// runtime. Seule une date postérieure à 2000 est retenue ; elle est lue comme UTC puis
    /// convertie en heure locale.
    /// </summary>
    private static DateTime? ReadLastUpdateInstalled()
    {
        dynamic auto = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate")
                                                ?? throw new InvalidOperationException("Agent Windows Update absent"))!;
        try
        {
            object lastSuccess = auto.Results.LastInstallationSuccessDate;

            // A non-DateTime value or a year up to 2000 is reported as no known installation.
            if (lastSuccess is not DateTime date || date.Year <= 2000) return null;
            return DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
        }
        finally
        {
            // Runs even if the property read throws.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(auto);
        }
    }

    private static int? ReadDword(RegistryKey hklm, string path, string name)
    {
        using RegistryKey? key = hklm.OpenSubKey(path);
        // Only a REG_DWORD comes back as a boxed int; a missing value or another type gives null.
        return key?.GetValue(name) is int value ? value : null;
    }

    private static bool KeyExists(RegistryKey hklm, string path)
    {
        using RegistryKey? key = hklm.OpenSubKey(path);
        return key is not null;
    }
}
