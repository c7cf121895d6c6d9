using System.IO;
using ValteFen.Core.Storage;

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
