namespace ValteFen.Core.SystemInfo;

/// <summary>
/// Une ligne d'une fiche : libellé français + valeur déjà formatée, ex : "Freq. actuelle" → "2 100 MHz".
/// </summary>
public sealed record InfoItem(string Label, string Value);

/// <summary>Une fiche : regroupe les items par catégorie (CPU, Mémoire…).</summary>
public sealed record InfoSection(InfoSectionKind Kind, string Title, IReadOnlyList<InfoItem> Items);
