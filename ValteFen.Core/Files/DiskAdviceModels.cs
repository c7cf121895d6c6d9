using ValteFen.Core.Diagnostics;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Files;

public sealed record DiskAdvice(
    string Label,
    string Text,
    DiskAdviceTarget Target = DiskAdviceTarget.None,
    bool KeepIt = false);

/// <summary>
/// Les grands emplacements système du disque, pour situer un dossier inspecté.
/// </summary>
public sealed record DiskLocations(
    string SystemDrive,
    string Windows,
    string ProgramData,
    string ProgramFiles,
    string ProgramFilesX86,
    string Users)
{
    /// <summary>
    /// Le dossier des profils vient du profil de l'utilisateur de la session
    /// (SessionUser), pas du compte élevé qui exécute ValteFen : sous un compte
    /// administrateur distinct, les dossiers spéciaux du jeton élevé désigneraient
    /// un autre profil.
    /// </summary>
    public static DiskLocations Current { get; } = FromEnvironment();

    /// <summary>
    /// This runs once, on the first access to Current. Folder or session changes made later are not
    /// picked up.
    /// </summary>
    private static DiskLocations FromEnvironment()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var profile = SessionUser.Current.ProfilePath;
        // Example: "C:\Windows" → root "C:\" → "C:". The Users fallback applies when the profile
        // path has no parent, such as a bare root.
        return new DiskLocations(
            (Path.GetPathRoot(windows) ?? @"C:\").TrimEnd('\\'),
            windows,
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.GetDirectoryName(profile) ?? @"C:\Users");
    }
}
