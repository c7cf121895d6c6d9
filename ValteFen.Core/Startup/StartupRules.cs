/*
 * Loads startup recommendations from an embedded JSON resource and matches startup entries against
 * them. Each rule's name patterns are compiled once as case-insensitive regexes with a 50 ms
 * timeout. Its file names go into a case-insensitive set. Match walks the rules in order and
 * returns the first one that fits.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Startup;

public sealed record StartupRule(
    [property: JsonPropertyName("verdict")] StartupVerdict Verdict,
    [property: JsonPropertyName("names")] IReadOnlyList<string> Names,
    [property: JsonPropertyName("files")] IReadOnlyList<string> Files,
    [property: JsonPropertyName("reason")] string Reason);

public sealed class StartupRules
{
    private readonly List<(StartupRule rule, Regex[] names, HashSet<string> files)> _rules;

    /// <summary>
    /// An invalid pattern throws here, at construction, rather than later during matching.
    /// </summary>
    public StartupRules(IEnumerable<StartupRule> rules) => _rules = rules.Select(r => (
        r,
        r.Names.Select(n => new Regex(n, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))).ToArray(),
        new HashSet<string>(r.Files, StringComparer.OrdinalIgnoreCase))).ToList();

    public static StartupRules LoadEmbedded()
    {
        using var stream = typeof(StartupRules).Assembly
            .GetManifestResourceStream("ValteFen.Core.Startup.startup-rules.json")
            ?? throw new InvalidOperationException("Recommandations de démarrage introuvables");
        var options = new JsonSerializerOptions();
        // Lets the verdict be read from its enum member name written as a string.
        options.Converters.Add(new JsonStringEnumConverter());
        return new StartupRules(JsonSerializer.Deserialize<List<StartupRule>>(stream, options)
            ?? throw new InvalidOperationException("Recommandations de démarrage illisibles"));
    }

    public StartupRule? Match(string entryName, string? executablePath, string? fileDescription = null)
    {
        var file = executablePath is null ? null : Path.GetFileName(executablePath);
        foreach (var (rule, names, files) in _rules)
        {
            // Rule order decides. An earlier rule matched by name wins over a later rule matched
            // by file name.
            if (file is not null && files.Contains(file)) return rule;
            // A pattern that runs past 50 ms throws RegexMatchTimeoutException, which is not
            // caught here.
            if (names.Any(n => n.IsMatch(entryName) || (fileDescription is not null && n.IsMatch(fileDescription))))
                return rule;
        }
        return null;
    }
}
