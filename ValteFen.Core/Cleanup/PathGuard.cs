using static System.Environment;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Cleanup;

/// <summary>
/// Garde appliquee par tout sweep de nettoyage, aucune exception.
/// Un chemin n'est exploitable que s'il est absolu, ne designe pas une
/// racine de lecteur et n'est ni identique ni superieur a une base
/// protegee : les dossiers de l'utilisateur de session sont pris en
/// compte, pas seulement ceux du processus qui execute.
/// </summary>
public static class PathGuard
{
    /// <summary>
    /// Built once on first use and then reused: environment changes made later are not seen.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> Protected = new(BuildProtectedList);

    /// <summary>
    /// Vrai si le chemin peut recevoir une suppression recursive. Toute forme
    /// inexploitable renvoie false sans lever d'exception.
    /// </summary>
    public static bool IsSafeRoot(string path) => IsSafeRoot(path, Protected.Value);

    /// <summary>
    /// Forme testable : la liste est injectee plutot que derivee du poste
    /// </summary>
    internal static bool IsSafeRoot(string path, IReadOnlyList<string> protectedPaths)
    {
        // Drive-relative or driveless forms such as "C:temp" or "\temp" are not fully qualified
        // and are refused.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return false;
        }

        string full;
        try
        {
            // GetFullPath resolves ".." segments and trailing separators are trimmed, so "C:\"
            // becomes "C:", the same as its trimmed root.
            full = Normalize(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Une racine de lecteur n'est jamais exploitable
        if (Normalize(Path.GetPathRoot(full) ?? "") == full)
        {
            return false;
        }

        // Entries must already be trimmed full paths, as BuildProtectedList produces. Only a base
        // itself or its parents are refused: a folder inside a base, such as a Temp folder under
        // LocalAppData, stays allowed.
        foreach (var entry in protectedPaths)
        {
            if (full.Equals(entry, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Separateur de fin : le chemin doit etre un dossier parent de la
            // base, pas un simple prefixe de chaine
            if (entry.StartsWith(
                    full + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static string Normalize(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Bases interdites derivees de l'etat reel du poste : dossiers systeme,
    /// profil de l'utilisateur, dossiers personnels, OneDrive. Un dossier
    /// connu absent de l'environnement est ignore.
    /// </summary>
    private static IReadOnlyList<string> BuildProtectedList()
    {
        // Folders undefined on this system come back empty and are dropped, since GetFullPath
        // would throw on them later.
        var roots = new[]
            {
                SpecialFolder.UserProfile,
                SpecialFolder.Desktop,
                SpecialFolder.DesktopDirectory,
                SpecialFolder.MyDocuments,
                SpecialFolder.MyPictures,
                SpecialFolder.MyMusic,
                SpecialFolder.MyVideos,
                SpecialFolder.Windows,
                SpecialFolder.System,
                SpecialFolder.SystemX86,
                SpecialFolder.ProgramFiles,
                SpecialFolder.ProgramFilesX86,
                SpecialFolder.CommonApplicationData,
                SpecialFolder.ApplicationData,
                SpecialFolder.LocalApplicationData,
                SpecialFolder.CommonDocuments,
                SpecialFolder.CommonDesktopDirectory,
                SpecialFolder.Favorites,
            }
            .Select(folder => GetFolderPath(folder))
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();

        // Pas de SpecialFolder dedie pour les telechargements
        var userProfile = GetFolderPath(SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            roots.Add(Path.Combine(userProfile, "Downloads"));
        }

        // Utilisateur de session distinct du processus : ses dossiers sont
        // proteges eux aussi
        var sessionUser = SessionUser.Current;
        // GetFolderPath above resolves folders of the account running the process only.
        if (!sessionUser.IsProcessUser)
        {
            roots.Add(sessionUser.ProfilePath);
            roots.Add(sessionUser.LocalAppData);
            roots.Add(sessionUser.RoamingAppData);
            roots.AddRange(sessionUser.PersonalFolders);
        }
        foreach (var variable in new[]
            {
                "OneDrive",
                "OneDriveConsumer",
                "OneDriveCommercial",
            })
        {
            var value = GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(value))
            {
                roots.Add(value);
            }
        }

        // Stored in the same trimmed full form that IsSafeRoot compares against. Duplicates are
        // removed ignoring case.
        return roots
            .Select(p => Normalize(Path.GetFullPath(p)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
