using System.IO;

namespace ValteFen.Core.Software;

/// <summary>A folder a removed programme left behind.</summary>
public sealed record Leftover(string Path, long SizeBytes, LeftoverKind Kind)
{
    /// <summary>
    /// Safe to tick on the person's behalf: an install folder smaller than 2 GB.
    /// Anything like an application-data store or shared content is shown but left for the
    /// person to decide on, because removing it can log Steam out or delete a game's saves.
    /// </summary>
    public bool Preselected => Kind == LeftoverKind.InstallFolder && SizeBytes < LargeFolder;

    /// <summary>
    /// 2 GiB is 2,147,483,648 bytes. The L keeps the product out of int, which would overflow. A
    /// folder of exactly this size is not preselected.
    /// </summary>
    private const long LargeFolder = 2L * 1024 * 1024 * 1024;
}

/// <summary>
/// Where we look for what a removed programme left behind. A value rather than calls to the
/// static <c>Environment</c> folders, so the rule can be tested against a temporary folder
/// instead of the person's real profile.
/// </summary>
public sealed record LeftoverRoots(
    string ProgramFiles,
    string ProgramFilesX86,
    string ProgramData,
    string RoamingAppData,
    string LocalAppData)
{
    /// <summary>The roots of the person the program is running for.</summary>
    public static LeftoverRoots ForSession()
    {
        // Machine-wide folders come from Environment, while the per-person ones come from
        // SessionUser, the same source Read uses for per-user entries.
        var session = Safety.SessionUser.Current;
        return new LeftoverRoots(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            session.RoamingAppData, session.LocalAppData);
    }
}

/// <summary>
/// Finds the folders a removed programme left behind: its install folder and the folders named
/// after it under the program and application-data roots.
/// </summary>
public static partial class LeftoverFinder
{
    /// <summary>
    /// A version, an architecture or a bracketed note at the end of a name: "Foo 2.1 (x64)"
    /// gives "Foo".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(\s+(\(.*\)|v?\d[\d.]*|x64|x86|64-bit|32-bit))+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Suffix();

    /// <summary>
    /// The folders that exist now and would be leftovers once the programme is gone. Read before
    /// uninstalling, because the uninstall entry (and its install folder) goes with it.
    /// </summary>
    public static IReadOnlyList<(string Path, LeftoverKind Kind)> Candidates(InstalledProgram program, LeftoverRoots roots)
    {
        var found = new List<(string Path, LeftoverKind Kind)>();
        string[] programRoots = [roots.ProgramFiles, roots.ProgramFilesX86];
        string[] dataRoots = [roots.ProgramData, roots.RoamingAppData, roots.LocalAppData];

        if (InstallFolder(program, roots) is { } location)
        {
            found.Add((location, LeftoverKind.InstallFolder));
        }

        foreach (var name in FolderNames(program.Name))
        {
            found.AddRange(programRoots.Select(root => (Path.Combine(root, name), LeftoverKind.InstallFolder)));
            found.AddRange(dataRoots.Select(root => (Path.Combine(root, name), LeftoverKind.AppData)));
        }

        return found
            .Where(c => Directory.Exists(c.Path))
            .DistinctBy(c => Path.GetFullPath(c.Path).TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The candidates still on disk after the uninstall, except those a programme still installed
    /// uses: its install folder is the same, inside it, or around it, or its name gives the same
    /// folder.
    /// </summary>
    public static IReadOnlyList<Leftover> Find(IReadOnlyList<(string Path, LeftoverKind Kind)> candidates,
        IReadOnlyList<InstalledProgram> stillInstalled, LeftoverRoots roots)
    {
        var names = stillInstalled.SelectMany(p => FolderNames(p.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folders = stillInstalled.Select(p => InstallFolder(p, roots)).OfType<string>().ToList();
        return candidates
            .Where(c => Directory.Exists(c.Path))
            .Where(c => !names.Contains(Path.GetFileName(c.Path.TrimEnd('\\', '/'))))
            .Where(c => !folders.Any(other => SamePath(other, c.Path) || IsInside(other, c.Path) || IsInside(c.Path, other)))
            .Select(c => new Leftover(c.Path, FolderSize(c.Path), c.Kind))
            .ToList();
    }

    /// <summary>
    /// The recorded install folder, when it lies inside one of the roots, never a root itself: a
    /// wrong entry such as "C:\" or "C:\Program Files" is ignored.
    /// </summary>
    private static string? InstallFolder(InstalledProgram program, LeftoverRoots roots) =>
        program.InstallLocation is { } location
        && new[] { roots.ProgramFiles, roots.ProgramFilesX86, roots.ProgramData, roots.RoamingAppData, roots.LocalAppData }
            .Any(root => IsInside(location, root))
            ? location
            : null;

    /// <summary>The programme's name, and the same without its version or architecture.</summary>
    private static IEnumerable<string> FolderNames(string programName)
    {
        var name = programName.Trim();
        var bare = Suffix().Replace(name, "").Trim();
        // A name made only of characters a folder cannot hold is skipped.
        return new[] { name, bare }
            .Where(n => n.Length > 0 && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && n.IndexOfAny(['\\', '/', ':']) < 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="path"/> is strictly below <paramref name="root"/>.</summary>
    private static bool IsInside(string path, string root)
    {
        var parent = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).TrimEnd('\\', '/').StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every file below the folder; files that cannot be read count as nothing.</summary>
    private static long FolderSize(string path)
    {
        try
        {
            return new DirectoryInfo(path)
                .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
