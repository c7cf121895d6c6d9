/*
 * Turns a JSON array of tweak entries into TweakDefinition records and filters them by profile and
 * Windows build. Each array element is deserialized on its own, so a failing entry is dropped
 * while the rest are kept; a root that is not an array throws instead. Enum fields are read by
 * name through the shared JsonOptions. After parsing, entries whose operations field was missing
 * get an empty list, so callers can enumerate Operations without a null check.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record TweakDefinition(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("profile")] TweakProfile Profile,
    [property: JsonPropertyName("risk")] TweakRisk Risk,
    [property: JsonPropertyName("restart")] RestartRequirement Restart,
    [property: JsonPropertyName("minBuild")] int MinBuild,
    [property: JsonPropertyName("maxBuild")] int? MaxBuild,
    [property: JsonPropertyName("operations")] IReadOnlyList<Operation> Operations,
    [property: JsonPropertyName("recommended")] bool Recommended = true,
    [property: JsonPropertyName("note")] string? Note = null,
    [property: JsonPropertyName("badge")] string? Badge = null,
    [property: JsonPropertyName("category")] string? Category = null)
{
    /// <summary>
    /// Both bounds are inclusive and a null MaxBuild means no upper bound: with MinBuild 19041 and
    /// MaxBuild 22000, build 19041 and 22000 apply while 22621 does not.
    /// </summary>
    public bool AppliesTo(int windowsBuild)
        => windowsBuild >= MinBuild && (MaxBuild is null || windowsBuild <= MaxBuild);
}

/// <summary>Parsing tolérant du catalogue de tweaks : une entrée invalide n'annule pas les autres.</summary>
public static class TweakCatalog
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static IReadOnlyList<TweakDefinition> Parse(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        return Parse(doc.RootElement);
    }

    public static IReadOnlyList<TweakDefinition> Parse(JsonElement tweaks)
    {
        if (tweaks.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Catalogue illisible");

        var result = new List<TweakDefinition>();
        foreach (var element in tweaks.EnumerateArray())
        {
            try
            {
                // A JSON null element yields null here and is skipped without an error.
                var def = element.Deserialize<TweakDefinition>(JsonOptions);
                if (def is not null)
                    result.Add(def);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                // Entrée invalide : ignorée seule, jamais le catalogue entier
            }
        }
        return Normalize(result);
    }

    /// <summary>
    /// Profile must match exactly and the build must fall in range; the result is a new list, empty
    /// if nothing matches.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> For(IEnumerable<TweakDefinition> catalog, TweakProfile profile, int windowsBuild)
        => catalog.Where(t => t.Profile == profile && t.AppliesTo(windowsBuild)).ToList();

    /// <summary>Une entrée sans operations reçoit une liste vide.</summary>
    private static IReadOnlyList<TweakDefinition> Normalize(List<TweakDefinition> tweaks)
        => tweaks.Select(t => t.Operations is null ? t with { Operations = Array.Empty<Operation>() } : t).ToList();
}
