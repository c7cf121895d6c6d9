using System.Text.RegularExpressions;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Vérification de la compatibilité Windows 11 de la machine : processeur
/// d'après les listes de Microsoft, mémoire, disque système, TPM 2.0 actif et
/// démarrage UEFI.
/// </summary>
public static partial class Windows11
{
    // Seuils en GiB, avec une marge sous les planchers annoncés.
    private const ulong GiB = 1_073_741_824UL;

    /// <summary>Intel Core Ultra, désignation récente. Pas du Core i.</summary>
    [GeneratedRegex(@"Core\s*\(?TM\)?\s*Ultra|Core\s*(\(TM\))?\s*[357]\s+\d{3}[A-Z]?\b|Intel\(R\)\s*Processor\s+N\d{2,3}\b|Intel\s+Processor\s+N\d{2,3}\b", RegexOptions.IgnoreCase)]
    private static partial Regex IntelRecent();

    /// <summary>Core i, numéros de modèle sur quatre ou cinq chiffres.</summary>
    [GeneratedRegex(@"Core\(TM\)\s*i[3579]-(\d{4,5})|Core\s+i[3579]-(\d{4,5})", RegexOptions.IgnoreCase)]
    private static partial Regex IntelCore();

    /// <summary>Pentium et Celeron G, N ou J suivis de quatre chiffres.</summary>
    [GeneratedRegex(@"(Pentium|Celeron)[^\d]*\b([GNJ])(\d{4})", RegexOptions.IgnoreCase)]
    private static partial Regex IntelEntry();

    /// <summary>Modèle Ryzen : le chiffre du millier donne la génération, suivi du suffixe.</summary>
    [GeneratedRegex(@"Ryzen\s+(PRO\s+)?\d\s+(PRO\s+)?(\d{4})([A-Z]*)", RegexOptions.IgnoreCase)]
    private static partial Regex Ryzen();

    /// <summary>Ryzen Threadripper : le chiffre du millier donne la génération.</summary>
    [GeneratedRegex(@"Threadripper\s+(PRO\s+)?(\d)(\d{3})", RegexOptions.IgnoreCase)]
    private static partial Regex Threadripper();

    /// <summary>
    /// Indique si le processeur figure parmi ceux que Windows 11 accepte.
    /// <see langword="null"/> quand le nom n'est reconnu par aucun motif.
    /// </summary>
    public static bool? IsSupportedProcessor(string name)
    {
        // Core Ultra, Intel Processor N, Ryzen AI et Snapdragon : toujours acceptés.
        if (IntelRecent().IsMatch(name)
            || name.Contains("Ryzen AI", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Snapdragon", StringComparison.OrdinalIgnoreCase))
            return true;

        // The regex has two alternatives, so the model number sits in group 1 or group 2 depending
        // on which one matched.
        var intel = IntelCore().Match(name);
        if (intel.Success)
        {
            // Génération sur deux chiffres pour les modèles à cinq chiffres et ceux commençant par 1.
            var gen = intel.Groups[1].Success ? intel.Groups[1].Value : intel.Groups[2].Value;
            // Five-digit models and four-digit ones starting with 1 take two digits as the
            // generation; others take one. For example, i7-10700 gives 10 and i9-12900 gives 12,
            // both accepted; i5-8400 gives 8, accepted; i7-7700 gives 7, refused.
            return(gen.Length == 5 || gen[0] == '1' ? int.Parse(gen[..2]) : gen[0] - '0') >= 8;
        }

        var entry = IntelEntry().Match(name);
        if (entry.Success)
        {
            // G models need at least 4900 and N or J models at least 4000. For example, G5400 is
            // accepted, G4560 refused and N4020 accepted.
            var n = int.Parse(entry.Groups[3].Value);
            return entry.Groups[2].Value.ToUpperInvariant() == "G" ? n >= 4900 : n >= 4000;
        }
        var thr = Threadripper().Match(name);
        // Only the thousands digit counts: 1950X is refused and 2950X accepted.
        if (thr.Success) return thr.Groups[2].Value[0] >= '2';
        var ryzen = Ryzen().Match(name);
        if (ryzen.Success)
        {
            // The first of the four digits is the generation: 2600 gives 2 with an empty suffix,
            // accepted; 2400G is refused; 5800X gives 5, accepted.
            var gen = ryzen.Groups[3].Value[0] - '0';
            var suf = ryzen.Groups[4].Value.ToUpperInvariant();
            return gen switch
            {
                1 => false,
                // 2000 : les suffixes G, U et H sont refusés.
                2 => !suf.StartsWith('G') && !suf.StartsWith('U') && !suf.StartsWith('H'),
                _ => true,
            };
        }

        // Athlon Gold ou Silver 3000 et Athlon 3000G.
        if (System.Text.RegularExpressions.Regex.IsMatch(name,
                @"Athlon\s+(Gold|Silver)\s+3\d{3}|Athlon\s+3000G",
                RegexOptions.IgnoreCase))
            return true;

        // Familles anciennes, hors liste.
        if (System.Text.RegularExpressions.Regex.IsMatch(name,
                @"\bAMD\s+(A\d{1,2}|FX|E\d|Phenom|Sempron)\b|Core\(TM\)2|Core 2|Core\(TM\)\s*i[3579]\s+CPU|\bAtom\b|Pentium\(R\) (Dual|4|D)\b",
                RegexOptions.IgnoreCase))
            return false;
        // Unknown names become an unverified point in Evaluate, not a failure.
        return null;
    }

    /// <summary>
    /// Le verdict : incompatible dès qu'un critère bloquant échoue ; un critère
    /// non lisible laisse le verdict à vérifier ; TPM désactivé et démarrage
    /// BIOS sont corrigeables.
    /// </summary>
    public static Win11Compatibility Evaluate(string? processor, ulong memoryBytes,
        ulong systemDiskBytes, FirmwareMode firmware, string? tpmVersion)
    {
        var fails = new List<string>();
        var fixes = new List<string>();
        var unverified = new List<string>();

        // A missing name is never guessed at; it goes straight to unverified.
        var verdict = processor is null ? null : IsSupportedProcessor(processor);
        if (verdict is true) { }
        else if (verdict is false) fails.Add("processeur trop ancien");
        else unverified.Add("processeur");

        // Zero means the value could not be read, and it adds nothing to any list. 15 GiB / 4 is
        // 4,026,531,840 bytes (3.75 GiB); the multiplication comes first, so no precision is lost.
        if (memoryBytes is > 0 and < 15ul * GiB / 4) fails.Add("moins de 4 Go de mémoire");
        // 63 GiB is 67,645,734,912 bytes; zero is skipped as above.
        if (systemDiskBytes is > 0 and < 63ul * GiB)
            fails.Add("disque de moins de 64 Go");

        switch (tpmVersion)
        {
            // An empty string is fixable, null is unverified, and any version not starting with 2
            // (for example "1.2") fails.
            case null: unverified.Add("puce TPM (lisible en administrateur)"); break;
            case "": fixes.Add("activer la puce TPM (fTPM ou PTT)"); break;
            default:
                if (!tpmVersion.StartsWith('2'))
                    fails.Add($"puce TPM {tpmVersion} au lieu de 2.0");
                break;
        }

        switch (firmware)
        {
            case FirmwareMode.Unknown: unverified.Add("mode de démarrage"); break;
            // UEFI adds nothing.
            case FirmwareMode.Bios: fixes.Add("passer en démarrage UEFI"); break;
        }

        // Precedence is fail, then unverified, then fixable, so one unreadable point hides a
        // fixable one.
        return new Win11Compatibility(
            fails.Count > 0 ? Win11Verdict.Incompatible
            : unverified.Count > 0 ? Win11Verdict.Unknown
            : fixes.Count > 0 ? Win11Verdict.AfterBiosSettings : Win11Verdict.Compatible,
            fails, fixes, unverified);
    }

    /// <summary>Fin des mises à jour de sécurité étendues de Windows 10.</summary>
    public static readonly DateTime Windows10EsuEnd = new(2026, 10, 13);
}
