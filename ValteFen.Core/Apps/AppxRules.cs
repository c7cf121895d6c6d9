using System.IO.Enumeration;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteFen.Core.Apps;

/// <summary>
/// Règles des applications : motifs de protection glob (insensibles à la casse)
/// et règle (libellé, verdict) par application.
/// </summary>
public sealed class AppxRules
{
    public AppxRules(IReadOnlyList<string> protectedPatterns, IReadOnlyList<AppxRule> rules)
    {
        ProtectedPatterns = protectedPatterns;
        Rules = rules;
    }

    public IReadOnlyList<string> ProtectedPatterns { get; }

    public IReadOnlyList<AppxRule> Rules { get; }

    /// <summary>Charge les règles embarquées dans l'assembly.</summary>
    public static AppxRules LoadEmbedded()
    {
        using Stream stream = typeof(AppxRules).Assembly
            .GetManifestResourceStream("ValteFen.Core.Apps.appx-rules.json")
            ?? throw new InvalidOperationException("Règles des applications introuvables");
        // Verdicts are read by their names through the enum converter. A document that is a JSON
        // null fails here instead of later.
        RulesFile file = JsonSerializer.Deserialize<RulesFile>(
            stream,
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })
            ?? throw new InvalidOperationException("Règles des applications illisibles");

        return new AppxRules(file.Protected, file.Rules);
    }

    /// <summary>Protection globale : une application protégée n'est ni listée ni supprimée.</summary>
    public bool IsProtected(string packageName) => ProtectedPatterns.Any(p =>
        FileSystemName.MatchesSimpleExpression(p, packageName, ignoreCase: true));

    /// <summary>Règle applicable à un paquet (la première qui correspond) ; null = protégé ou inconnu.</summary>
    public AppxRule? Match(string packageName)
    {
        // Protection wins over every rule: a protected name never gets a rule, so it is neither
        // listed nor removable.
        if (IsProtected(packageName))
        {
            return null;
        }

        // The first matching pattern wins, so narrower patterns must come before broader ones.
        // Patterns take * and ? wildcards.
        return Rules.FirstOrDefault(r =>
            FileSystemName.MatchesSimpleExpression(r.Pattern, packageName, ignoreCase: true));
    }

    private sealed record RulesFile(
        [property: JsonPropertyName("protected")] IReadOnlyList<string> Protected,
        [property: JsonPropertyName("rules")] IReadOnlyList<AppxRule> Rules);
}
