namespace ValteFen.Core.Software;

/// <summary>Un logiciel gratuit proposé à l'installation par winget.</summary>
public sealed record EssentialSoftware(string Id, string Name, string Description, string Category);

/// <summary>
/// Le catalogue des « Logiciels essentiels » : des logiciels gratuits et connus,
/// installés depuis la source winget.
/// </summary>
public static class SoftwareCatalog
{
    public static IReadOnlyList<EssentialSoftware> Essentials { get; } =
    [
        new("Mozilla.Firefox", "Firefox", "Navigateur Internet libre.", "Internet"),
        new("Mozilla.Thunderbird", "Thunderbird", "Logiciel de messagerie libre.", "Internet"),
        new("TheDocumentFoundation.LibreOffice", "LibreOffice", "Suite bureautique : texte, tableur, présentation.", "Bureautique"),
        new("SumatraPDF.SumatraPDF", "SumatraPDF", "Lecteur de PDF léger.", "Bureautique"),
        new("VideoLAN.VLC", "VLC", "Lit tous les formats de vidéo et de musique.", "Multimédia"),
        new("7zip.7zip", "7-Zip", "Ouvre et crée les archives ZIP, 7z, RAR.", "Utilitaires"),
        new("Notepad++.Notepad++", "Notepad++", "Éditeur de texte.", "Utilitaires"),
    ];

    /// <summary>
    /// Déjà présent : winget connaît son identifiant, ou un programme installé porte son nom
    /// (« Mozilla Firefox (x64 fr) » pour Firefox).
    /// </summary>
    public static bool IsInstalled(EssentialSoftware software, IReadOnlySet<string> wingetIds, IEnumerable<string> names) =>
        wingetIds.Contains(software.Id)
        || names.Any(n => n.Contains(software.Name, StringComparison.OrdinalIgnoreCase));
}
