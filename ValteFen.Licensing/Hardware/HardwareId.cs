using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ValteFen.Licensing.Hardware;

// Empreinte matérielle stable, calculée localement à chaque démarrage (rien
// n'est stocké). Tant que le SMBIOS est exploitable, elle n'en dépend que :
//   1. UUID système, numéro de série carte mère et numéro de série système,
//      chacun retenu seulement s'il n'est pas une valeur générique ;
//   2. sinon (aucune de ces valeurs exploitable) : Processor ID +
//      MachineGuid, graine marquée 'fallback'.
public sealed record HardwareId(
    /// <summary>SHA-256 hexadécimal minuscules (64 caractères) : l'empreinte transmise au serveur.</summary>
    string Hash,
    /// <summary>Sources ayant nourri l'empreinte (sans valeurs sensibles) : "uuid", "board", "system", et "cpu"/"machine" seulement en fallback.</summary>
    IReadOnlyList<string> Sources)
{
    // Version incluse dans les graines.
    private const string Version = "RALLAFEN-HWID-v1";
    private const uint RsmbSignature = 0x52534D42; // 'RSMB', GetSystemFirmwareTable

    // Valeurs constructeur génériques : JunkExact en égalité exacte après
    // trim + upper, JunkFragments en sous-chaîne.
    private static readonly HashSet<string> JunkExact = new(StringComparer.Ordinal)
    {
        "NONE", "N/A", "NA", "NULL", "SERIAL", "INVALID", "UNKNOWN", "OEM", "SN", "S/N",
        "0123456789", "123456789", "1234567890", "0123456789ABCDEF", "ABCDEFGHIJ",
        "03000200-0400-0500-0006-000700080009"
    };
    /// <summary>
    /// Fragments match as substrings, so each one rejects any value that contains it, not only
    /// exact matches.
    /// </summary>
    private static readonly string[] JunkFragments =
    {
        "TO BE FILLED", "DEFAULT STRING", "SYSTEM SERIAL", "BASE BOARD SERIAL", "BASEBOARD SERIAL",
        "CHASSIS SERIAL", "NOT SPECIFIED", "NOT APPLICABLE", "NOT AVAILABLE", "O.E.M",
        "SERIAL NUMBER", "EMPTY", "NO ASSET"
    };

    // Forme courte lisible de l'empreinte, pour l'affichage.
    public string ShortDisplay => $"{Hash[..4]}-{Hash[4..8]}-{Hash[8..12]}".ToUpperInvariant();

    public static HardwareId FromCurrentMachine()
    {
        return Compute(SmbiosParser.Parse(ReadSmbiosTable()), ReadProcessorId, ReadMachineGuid);
    }

    /// <summary>Graines seules (tests) : aucune source matérielle lue.</summary>
    internal static HardwareId Compute(SmbiosIdentifiers smbios, Func<string?> processorId, Func<string?> machineGuid)
    {
        // The order of the parts fixes the seed string. Reordering them changes every hash, and
        // previously activated machines would no longer match the server.
        var parts = new List<(string Name, string Value)>();
        AddIfUseful(parts, "uuid", smbios.SystemUuid);
        AddIfUseful(parts, "board", smbios.BoardSerial);
        AddIfUseful(parts, "system", smbios.SystemSerial);

        // Aucune valeur SMBIOS exploitable : fallback Processor ID + MachineGuid.
        if (parts.Count == 0)
        {
            // The marker is part of the seed, so a fallback hash differs from an SMBIOS-based one
            // built on the same values.
            parts.Add(("fallback", "1"));
            AddIfUseful(parts, "cpu", processorId());
            AddIfUseful(parts, "machine", machineGuid());
        }

        var sb = new StringBuilder(Version);
        foreach (var (name, value) in parts)
        {
            // Example seed: "RALLAFEN-HWID-v1|uuid=U|board=B". A rejected board serial simply drops
            // its segment.
            sb.Append('|').Append(name).Append('=').Append(value);
        }
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
        // The marker feeds the hash but is left out of the reported sources.
        return new HardwareId(hash, parts.Select(p => p.Name).Where(n => n != "fallback").ToList());
    }

    private static void AddIfUseful(List<(string Name, string Value)> parts, string name, string? value)
    {
        var normalized = Normalize(value);
        if (normalized is not null)
        {
            parts.Add((name, normalized));
        }
    }

    internal static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Values are upper-cased, so differences in case alone give the same hash.
        var n = value.Trim().ToUpperInvariant();
        var significant = n.Where(char.IsLetterOrDigit).ToArray();
        // Only letters and digits count. Example: "0000-0000" has 8 significant characters, all
        // '0', and is rejected; "A-1" has 2 and is rejected.
        if (significant.Length < 4 || significant.All(c => c == significant[0]))
        {
            return null;
        }
        // The exact check compares the trimmed, upper-cased value with its punctuation kept.
        if (JunkExact.Contains(n) || JunkFragments.Any(n.Contains))
        {
            return null;
        }
        return n;
    }

    // Lecture brute de la table SMBIOS via kernel32.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint bufferSize);

    private static byte[] ReadSmbiosTable()
    {
        // With a null buffer the first call returns the size the table needs; zero means the table
        // is unavailable.
        var size = GetSystemFirmwareTable(RsmbSignature, 0, null, 0);
        if (size == 0)
        {
            return [];
        }
        var buffer = new byte[size];
        // If the second call does not return the same size, the result is treated as no table.
        return GetSystemFirmwareTable(RsmbSignature, 0, buffer, size) == size ? buffer : [];
    }

    // CPUID EAX=1 -> EDX puis EAX en hexadécimal ("%08X%08X").
    // CPUID indisponible -> null.
    private static string? ReadProcessorId()
    {
        if (!X86Base.IsSupported)
        {
            return null;
        }
        // CPUID leaf 1 gives the processor signature (EAX) and feature flags (EDX). These identify
        // the CPU model, so identical models give the same value.
        var (eax, _, _, edx) = X86Base.CpuId(1, 0);
        return $"{edx:X8}{eax:X8}";
    }

    // MachineGuid lu dans la vue 64 bits du registre.
    private static string? ReadMachineGuid()
    {
        // The explicit 64-bit view stops a 32-bit process from being redirected to the WOW6432Node
        // branch.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Null if the key or value is missing or the value is not a string.
        return key?.GetValue("MachineGuid") as string;
    }
}
