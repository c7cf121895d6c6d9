using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Describes how the session user is protected against losing their files:
/// which of their personal folders sit in OneDrive, whether File History is set
/// up, and which backup or cloud products are installed.
/// </summary>
public sealed record BackupStatus(
    IReadOnlyList<string> OneDriveFolders,
    bool FileHistory,
    IReadOnlyList<string> Software)
{
    /// <summary>Is the user protected at all?</summary>
    public bool HasAny => OneDriveFolders.Count > 0 || FileHistory || Software.Count > 0;

    /// <summary>What the report says. "None" is a finding, not a default.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // All OneDrive folders share one part, in parentheses, so they read as a single item,
            // and it always comes first.
            if (OneDriveFolders.Count > 0)
                parts.Add($"OneDrive ({string.Join(", ", OneDriveFolders)})");
            if (FileHistory) parts.Add("Historique des fichiers de Windows");
            // Product names arrive already distinct, in the order the caller's program names first
            // matched, and go in after the built-in protections.
            parts.AddRange(Software);
            // Returns "Aucune" exactly when HasAny is false, because each of its three conditions
            // adds a part here. For example, OneDrive folders Documents and Desktop, File History
            // set up and Dropbox give "OneDrive (Documents, Desktop), Historique des fichiers de
            // Windows, Dropbox".
            return parts.Count > 0 ? string.Join(", ", parts) : "Aucune";
        }
    }
}

/// <summary>
/// Reads what BackupStatus means. Most methods take the names as arguments, so
/// they can be exercised on any machine.
/// </summary>
public static class BackupReader
{
    // Installed program names are matched case-insensitively, anchored at the
    // start of the DisplayName.
    private static Regex Name(string pattern)
        => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Several installed programs can map to one product. "MEGAsync" and "MEGA sync" both give
    /// "MEGA", and MatchSoftware's Distinct keeps it once. A name matching more than one pattern
    /// yields every product it matches. Patterns run on the trimmed name, so leading spaces don't
    /// defeat the ^ anchor.
    /// </summary>
    private static readonly (Regex Pattern, string Product)[] KnownSoftware =
    {
        (Name(@"^Acronis (True Image|Cyber Protect)"), "Acronis"),
        (Name(@"^Macrium Reflect"), "Macrium Reflect"),
        (Name(@"^Veeam Agent"), "Veeam Agent"),
        (Name(@"^EaseUS Todo Backup"), "EaseUS Todo Backup"),
        (Name(@"^AOMEI Backupper"), "AOMEI Backupper"),
        (Name(@"^Paragon (Backup|Hard Disk Manager)"), "Paragon Backup"),
        (Name(@"^Backblaze"), "Backblaze"),
        (Name(@"^Carbonite"), "Carbonite"),
        (Name(@"^IDrive"), "IDrive"),
        (Name(@"^Duplicati"), "Duplicati"),
        (Name(@"^Cobian"), "Cobian Backup"),
        (Name(@"^Kopia"), "Kopia"),
        (Name(@"^SyncBack"), "SyncBack"),
        (Name(@"^FreeFileSync"), "FreeFileSync"),
        (Name(@"^Synology (Drive Client|Active Backup)"), "Synology"),
        (Name(@"^(WD|Western Digital) Backup"), "WD Backup"),
        (Name(@"^Google Drive"), "Google Drive"),
        (Name(@"^Dropbox"), "Dropbox"),
        (Name(@"^pCloud"), "pCloud"),
        (Name(@"^iCloud"), "iCloud"),
        (Name(@"^MEGA ?sync"), "MEGA"),
        (Name(@"^Nextcloud"), "Nextcloud"),
        (Name(@"^Tresorit"), "Tresorit"),
        (Name(@"^Proton Drive"), "Proton Drive"),
        (Name(@"^kDrive"), "kDrive"),
    };

    /// <summary>Names the backup products among the installed programs.</summary>
    public static IReadOnlyList<string> MatchSoftware(IEnumerable<string> programNames)
        => programNames
            .SelectMany(name => KnownSoftware.Where(k => k.Pattern.IsMatch(name.Trim())).Select(k => k.Product))
            .Distinct()
            .ToList();

    /// <summary>
    /// The names of the personal folders that live inside OneDrive. "OneDrive" is
    /// the personal account; a business account appears as
    /// "OneDrive - &lt;organisation&gt;" in the path.
    /// </summary>
    public static IReadOnlyList<string> InOneDrive(IEnumerable<string> personalFolders)
        => personalFolders
            // Any segment, not the first one: the OneDrive folder can sit anywhere in the path.
            .Where(f =>
                f.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Any(part =>
                        part.Equals("OneDrive", StringComparison.OrdinalIgnoreCase)
                        || part.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)))
            .Select(f => Path.GetFileName(f.TrimEnd('\\', '/'))!)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Is File History set up for this user? Only the presence of its
    /// configuration file is checked.
    /// </summary>
    public static bool FileHistoryConfigured(string localAppData)
        => File.Exists(Path.Combine(localAppData, @"Microsoft\Windows\FileHistory\Configuration\Config1.xml"));

    /// <summary>
    /// Reads the session user's side of it. Installed program names are passed
    /// in by the caller.
    /// </summary>
    public static BackupStatus Read(IEnumerable<string> programNames)
    {
        var user = SessionUser.Current;
        return new BackupStatus(
            InOneDrive(user.PersonalFolders),
            FileHistoryConfigured(user.LocalAppData),
            MatchSoftware(programNames));
    }
}
