/*
 * Flags installed programs as unwanted by testing their display names against regex rules, taken
 * from a JSON catalogue embedded in the assembly or from a list passed in. Each rule's names are
 * compiled once into regexes kept next to their rule, and Match walks them in rule order,
 * returning the kind and reason of the first hit. Names for which ProgramInventory.KeepReason
 * returns a value are never flagged.
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Software;

/// <summary>
/// One catalogue entry: every string in Names is used as a case-insensitive regular expression, and
/// a match on any of them yields Kind and Reason.
/// </summary>
public sealed record UnwantedRule(
    [property: JsonPropertyName("kind")] UnwantedKind Kind,
    [property: JsonPropertyName("names")] IReadOnlyList<string> Names,
    [property: JsonPropertyName("reason")] string Reason);

public sealed class UnwantedSoftwareRules
{
    /// <summary>
    /// Built on first access to Default and shared afterwards; calling LoadEmbedded directly builds
    /// a new instance each time.
    /// </summary>
    private static readonly Lazy<UnwantedSoftwareRules> Embedded =
        new(LoadEmbedded);

    private sealed record RulesFile(
        [property: JsonPropertyName("rules")] IReadOnlyList<UnwantedRule> Rules);

    // Règles précompilées UNE fois au chargement : Match tourne sur chaque ligne
    // d'inventaire × chaque règle ; compiler le motif à chaque appel coûtait cher.
    private readonly IReadOnlyList<(System.Text.RegularExpressions.Regex Regex, UnwantedRule Rule)> _patterns;

    public UnwantedSoftwareRules(IReadOnlyList<UnwantedRule> rules)
    {
        Rules = rules;
        // Flattens the rules into one pattern per name, in rule order then name order, so the
        // earliest rule wins when several match; an invalid pattern throws here. Each match is
        // limited to 100 ms.
        _patterns = rules.SelectMany(r => r.Names.Select(n => (
            new System.Text.RegularExpressions.Regex(n,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100)), r))).ToList();
    }

    public IReadOnlyList<UnwantedRule> Rules { get; }

    public static UnwantedSoftwareRules Default => Embedded.Value;

    public static UnwantedSoftwareRules LoadEmbedded()
    {
        using var stream =
            typeof(UnwantedSoftwareRules).Assembly.GetManifestResourceStream(
                "ValteFen.Core.Software.unwanted-software.json")
            ?? throw new InvalidOperationException(
                "Catalogue des logiciels indésirables introuvable");
        // Kind is read through JsonStringEnumConverter; a null result, as from a document that is
        // just null, becomes an InvalidOperationException below.
        var file = System.Text.Json.JsonSerializer.Deserialize<RulesFile>(stream,
            new System.Text.Json.JsonSerializerOptions
            {
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
            });
        return new UnwantedSoftwareRules((file
            ?? throw new InvalidOperationException(
                "Catalogue des logiciels indésirables illisible")).Rules);
    }

    public UnwantedMatch? Match(string displayName)
    {
        if (ProgramInventory.KeepReason(displayName) is not null) return null;
        foreach (var (regex, rule) in _patterns)
        {
            try
            {
                // A pattern that exceeds its 100 ms limit is caught below and counts as no match,
                // so the loop goes on to the next pattern.
                if (regex.IsMatch(displayName.Trim()))
                    return new UnwantedMatch(rule.Kind, rule.Reason);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
            }
        }
        return null;
    }
}

/// <summary>Pourquoi un programme installé est signalé, d'après la règle qui l'a reconnu.</summary>
public sealed record UnwantedMatch(UnwantedKind Kind, string Reason)
{
    /// <summary>L'étiquette courte affichée à côté du programme.</summary>
    public string Label => Kind switch
    {
        UnwantedKind.Adware => "Logiciel publicitaire",
        UnwantedKind.Scareware => "Faux logiciel de réparation",
        UnwantedKind.Bundled => "Installé en bonus",
        _ => "Fait doublon",
    };

    /// <summary>
    /// Adware and scareware are to be removed; bundled and redundant programs are only a
    /// suggestion.
    /// </summary>
    public bool IsSerious => Kind is UnwantedKind.Adware or UnwantedKind.Scareware;
}

public sealed record SoftwareUpdate(
    string Name, string Id, string InstalledVersion,
    string AvailableVersion, string Source);

public sealed record WingetResult(string Id, WingetOutcome Outcome, string Message)
{
    /// <summary>
    /// Reboot-required and already-up-to-date count as success along with plain success.
    /// </summary>
    public bool Succeeded => Outcome is WingetOutcome.Success
        or WingetOutcome.RebootRequired or WingetOutcome.AlreadyUpToDate;
}
