using System.Text.Json.Serialization;

namespace ValteFen.Core.Apps;

/// <summary>
/// Regle issue du catalogue embarque : un motif, une etiquette en
/// francais clair, le verdict par defaut et la justification affichee a
/// l'utilisateur
/// </summary>
public sealed record AppxRule(
    [property: JsonPropertyName("pattern")] string Pattern,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("verdict")] AppVerdict Verdict,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// Package reel renvoye par Get-AppxPackage
/// </summary>
public sealed record InstalledPackage(
    [property: JsonPropertyName("Name")] string Name,
    [property: JsonPropertyName("PackageFullName")] string PackageFullName,
    [property: JsonPropertyName("Publisher")] string Publisher);

/// <summary>
/// Package reel rapproche de la regle qui le designe
/// </summary>
public sealed record PreinstalledApp(InstalledPackage Package, AppxRule Rule);
