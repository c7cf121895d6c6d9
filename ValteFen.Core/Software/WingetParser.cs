/*
 * Turns winget console output into data: rows of the upgrade table become SoftwareUpdate records,
 * an installed check looks for given ids in the listed text, and exit codes map to an outcome and
 * a French message. Both readers first pass output through VisibleLines to keep only what a
 * console would finally show. Upgrade rows are cut at the header's label positions when the header
 * gives exactly five, otherwise split by a regular expression; rows with an invalid id, a source
 * other than winget or msstore, or equal versions are dropped.
 */
using System.Text.RegularExpressions;

namespace ValteFen.Core.Software;

/// <summary>
/// Lit la sortie de <c>winget</c> telle qu'elle apparaît dans une CONSOLE.
/// <para>
/// Le format est en largeur fixe et ASSEMBLÉ PAR ÉTAPES : tampons d'écran,
/// barres de progression (« ▒▒▒ ») et attentes s'intercalent. On en retient
/// donc la dernière version visible de chaque ligne, puis les colonnes sont
/// détectées sur l'en-tête et se comptent DEPUIS LA GAUCHE — deux colonnes
/// possèdent plusieurs mots (« Name » : Java™ 8 Update 412), et depuis la
/// droite toute la fin de ligne décalerait tout.
/// </para>
/// </summary>
public static partial class WingetParser
{
    /// <summary>
    /// Fallback split: the name is lazy so it absorbs extra words, and the installed version may
    /// carry a "&lt; " or "&gt; " prefix, leaving four space-free fields after the name.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+?)\s+(?<id>[^\s]+)\s+(?<version>(?:[<>]\s)?[^\s]+)\s+(?<available>[^\s]+)\s+(?<source>[^\s]+)\s*$")]
    private static partial Regex UpgradeLine();

    [GeneratedRegex(@"^-{20,}\s*$")]
    private static partial Regex Separator();

    /// <summary>
    /// A letter or digit, then 1 to 127 letters, digits, '.', '+', '_' or '-', so ids are 2 to 128
    /// characters; WingetClient checks ids with it before building commands.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9.+_\-]{1,127}$")]
    public static partial Regex ValidId();

    /// <summary>
    /// Splits on '\n', drops a trailing '\r', then keeps the text after the last remaining '\r', as
    /// a console overwrites a line: "▒▒ 40%\rName  Id" becomes "Name  Id".
    /// </summary>
    private static IEnumerable<string> VisibleLines(string output) =>
        output.Split('\n').Select(l => l.TrimEnd('\r'))
            .Select(l => l[(l.LastIndexOf('\r') + 1)..]);

    public static IReadOnlyList<SoftwareUpdate> ParseUpgrades(string output)
    {
        var updates = new List<SoftwareUpdate>();
        // Non-blank lines outside a list replace the header, a dashed separator starts a list and
        // fixes column positions from the latest header, and a blank line ends the list and
        // forgets the header.
        bool inList = false;
        string? header = null;
        int[]? starts = null;
        foreach (var raw in VisibleLines(output))
        {
            if (Separator().IsMatch(raw))
            {
                inList = true;
                starts = header is null ? null : ColumnStarts(header);
                continue;
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                inList = false;
                header = null;
                continue;
            }
            if (!inList)
            {
                header = raw;
                continue;
            }
            // A row shorter than its last column start still gives five fields, the trailing ones
            // empty, and is then dropped by the source check below.
            var fields = starts is { Length: 5 } ? Cut(raw, starts) : FromRight(raw);
            if (fields is not { Length: 5 }) continue;

            var (name, id, version, available, source) =
                (fields[0], fields[1], fields[2], fields[3], fields[4]);
            if (!ValidId().IsMatch(id)) continue;
            if (source is not ("winget" or "msstore")) continue;
            if (version == available) continue;
            updates.Add(new SoftwareUpdate(name, id, version, available, source));
        }
        return updates;
    }

    // Colonnes par l'en-tête : positions des ÉTIQUETTES (« Name », « Id », …).
    private static int[] ColumnStarts(string header) =>
        Enumerable.Range(0, header.Length)
            .Where(i => header[i] != ' ' && (i == 0 || header[i - 1] == ' '))
            .ToArray();

    /// <summary>
    /// Slices the row from each start to the next, clamped to the row length: with starts
    /// [0,30,50,62,74] a 70-character row gives an empty source field.
    /// </summary>
    private static string[] Cut(string line, int[] starts) =>
        starts.Select((start, k) =>
        {
            int end = k + 1 < starts.Length ? Math.Min(starts[k + 1], line.Length) : line.Length;
            return start >= end ? "" : line[start..end].Trim();
        }).ToArray();

    // Droite vers gauche : les trois dernières mailles sont imposées par le
    // format, ce qui sépare exactement nom / id / version / available / source.
    private static string[]? FromRight(string line)
    {
        var m = UpgradeLine().Match(line);
        return m is not { Success: true }
            ? null
            : [m.Groups["name"].Value.Trim(), m.Groups["id"].Value,
               m.Groups["version"].Value, m.Groups["available"].Value,
               m.Groups["source"].Value];
    }

    public static IReadOnlySet<string> InstalledIds(string output,
        IEnumerable<string> ids)
    {
        // An id counts as installed when it appears as a whole space-separated word anywhere in
        // the visible output, compared case-insensitively; the returned set holds the ids as they
        // were passed.
        var seen = VisibleLines(output)
            .SelectMany(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return ids.Where(seen.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The cast reads negative exit codes as their unsigned bits, so -1978335189 matches
    /// 0x8A15002B; codes not listed come back as Failed with the code in eight hex digits.
    /// </summary>
    public static (WingetOutcome Outcome, string Message) Describe(int exitCode) =>
        unchecked((uint)exitCode) switch
        {
            0 => (WingetOutcome.Success, "Terminé."),
            0x8A15002B => (WingetOutcome.AlreadyUpToDate, "Déjà à jour."),
            0x8A150061 or 0x8A15010D => (WingetOutcome.AlreadyUpToDate, "Déjà installé."),
            0x8A15010E => (WingetOutcome.AlreadyUpToDate, "Une version plus récente est déjà installée."),
            0x8A150056 => (WingetOutcome.Failed,
                "Ce logiciel refuse de s'installer en administrateur : installez-le depuis son site, sans ValteFen."),
            0x8A150008 or 0x8A150107 => (WingetOutcome.Failed, "Téléchargement impossible : vérifiez la connexion Internet."),
            0x8A150011 => (WingetOutcome.Failed,
                "Le fichier téléchargé ne correspond pas à celui attendu (sécurité) : réessayez plus tard."),
            0x8A15003A => (WingetOutcome.Failed, "Bloqué par une stratégie de l'organisation."),
            0x8A150014 => (WingetOutcome.Failed, "Logiciel introuvable dans le catalogue de winget."),
            0x8A150101 => (WingetOutcome.Failed, "Le logiciel est ouvert : fermez-le puis réessayez."),
            0x8A150102 => (WingetOutcome.Failed, "Une autre installation est en cours : réessayez dans quelques minutes."),
            0x8A150104 => (WingetOutcome.Failed, "Un composant nécessaire à ce logiciel manque sur le PC."),
            0x8A150105 => (WingetOutcome.Failed, "Plus assez de place sur le disque."),
            0x8A150106 => (WingetOutcome.Failed, "Pas assez de mémoire disponible."),
            0x8A150108 => (WingetOutcome.Failed, "L'installation du logiciel a échoué (erreur de l'éditeur)."),
            0x8A150109 => (WingetOutcome.RebootRequired, "Terminé : redémarrez le PC pour finir."),
            0x8A15010A => (WingetOutcome.Failed, "Redémarrez le PC puis réessayez."),
            0x8A15010C => (WingetOutcome.Failed, "Installation annulée."),
            0x8A150113 => (WingetOutcome.Failed, "Ce logiciel n'est pas compatible avec ce PC."),
            var other => (WingetOutcome.Failed, $"Échec (code 0x{other:X8})."),
        };
}
