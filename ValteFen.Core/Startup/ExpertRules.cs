/*
 * Maps startup entries to embedded expert recommendations. A JSON resource is deserialized into
 * ExpertRule records. At construction, each rule's name patterns are compiled into
 * case-insensitive regexes and its file names go into a case-insensitive set. Match then scans the
 * rules in stored order and returns the first rule of the requested kind whose set holds the
 * executable's file name or whose patterns match the entry's name, display name or executable
 * path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Startup;

/// <summary>Une recommandation embarquée : motif d'identification → avis et raison rédigés pour un non-spécialiste.</summary>
public sealed record ExpertRule(
    [property: JsonPropertyName("kind")] ExpertItemKind Kind,
    [property: JsonPropertyName("verdict")] StartupVerdict Verdict,
    [property: JsonPropertyName("names")] IReadOnlyList<string> Names,
    [property: JsonPropertyName("files")] IReadOnlyList<string> Files,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>Identifie un élément de démarrage à partir de la base embarquée (motifs de noms et noms de fichiers).</summary>
public sealed class ExpertRules
{
    /// <summary>
    /// Each entry keeps the rule with its precompiled patterns and file-name set, so matching does
    /// no parsing per call.
    /// </summary>
    private readonly List<(ExpertRule Rule, Regex[] Patterns, HashSet<string> Files)> _rules;

    public ExpertRules(IEnumerable<ExpertRule> rules)
    {
        _rules = rules.Select(r => (r,
            r.Names.Select(n => new Regex(n, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))).ToArray(),
            new HashSet<string>(r.Files, StringComparer.OrdinalIgnoreCase))).ToList();
    }

    public static ExpertRules LoadEmbedded()
    {
        using var stream = typeof(ExpertRules).Assembly.GetManifestResourceStream("ValteFen.Core.Startup.expert-rules.json")
                           ?? throw new InvalidOperationException("Recommandations du mode Expert introuvables");
        var options = new JsonSerializerOptions();
        // Lets the JSON store kind and verdict as enum member names rather than numbers.
        options.Converters.Add(new JsonStringEnumConverter());
        return new ExpertRules(JsonSerializer.Deserialize<List<ExpertRule>>(stream, options) ?? throw new InvalidOperationException("Recommandations du mode Expert illisibles"));
    }

    /// <summary>Première recommandation qui correspond, dans l'ordre de la base.</summary>
    public ExpertRule? Match(ExpertItemKind kind, string name, string? displayName, string? executable)
    {
        // Surrounding quotes are removed before taking the file name, so a quoted
        // "C:\Tools\app.exe" gives app.exe for the file-set lookup.
        var fileName = executable is null ? null : Path.GetFileName(executable.Trim('"'));
        foreach (var (rule, patterns, files) in _rules)
        {
            if (rule.Kind != kind) continue;
            // Within one rule the exact file name is tested before the patterns. Rule order still
            // wins, though: an earlier rule matching by pattern is returned ahead of a later rule
            // matching by file name.
            if (fileName is not null && files.Contains(fileName)) return rule;
            // Patterns see the untrimmed executable string, quotes included.
            if (patterns.Any(regex => regex.IsMatch(name) || (displayName is not null && regex.IsMatch(displayName)) || (executable is not null && regex.IsMatch(executable))))
            {
                return rule;
            }
        }
        return null;
    }
}
