using System.IO;
using System.Runtime.InteropServices;

namespace ValteFen.Core.Files;

/// <summary>Resultat d'un envoi vers la corbeille.</summary>
public sealed record RecycleResult(int Moved, long MovedBytes, IReadOnlyList<string> Skipped, bool Aborted);

/// <summary>Envoi vers la Corbeille Windows : chaque element reste recuperable.</summary>
public static class RecycleBin
{
    // SHFileOperation : equivalent de Move-Item vers la Corbeille, via shell32.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOpStruct operation);

    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    /// <summary>
    /// FOF_ALLOWUNDO is what sends items to the Recycle Bin instead of deleting them for good, so
    /// it must stay in both flag sets.
    /// </summary>
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofWantNukeWarning = 0x4000;

    /// <summary>
    /// Envoie les fichiers a la Corbeille une fois leur identite reverifiee.
    /// </summary>
    public static RecycleResult Send(IReadOnlyList<FileEntry> files)
    {
        var skipped = new List<string>();

        // Tour de garde : un fichier absent, recree ou protege
        // n'est jamais envoye a la Corbeille.
        var verified = new List<FileEntry>();
        // Paths that differ only in case count once, so the same file is never checked twice or
        // listed twice in the buffer.
        foreach (var entry in files.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(entry.Path);
            // A size different from the scan means the file was replaced. System files and reparse
            // points such as links and junctions are never passed on.
            if (!info.Exists || info.Length != entry.Size
                || info.Attributes.HasFlag(FileAttributes.System)
                || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                skipped.Add($"{entry.Name} : modifié ou supprimé depuis l'analyse");
                continue;
            }
            verified.Add(entry);
        }

        // With nothing verified, shell32 is never called.
        if (verified.Count == 0)
        {
            return new RecycleResult(0, 0, skipped, false);
        }

        var operation = new ShFileOpStruct
        {
            Func = FoDelete,
            // FOF_SILENT + FOF_NOCONFIRMATION + FOF_WANTNUKEWARNING (sans jamais l'option
            // de fichiers permanents).
            // Chemins separes par \0, double \0 final.
            From = string.Join('\0', verified.Select(f => f.Path)) + '\0' + '\0',
            Flags = (ushort)(FofAllowUndo | FofSilent | FofNoConfirmation | FofWantNukeWarning),
        };

        // The return value alone is not used to count moves. Each path is checked again
        // afterwards.
        var result = SHFileOperation(ref operation);
        // Verification empirique plutot que quota : un fichier encore present
        // n'a PAS ete envoye a la Corbeille (ouvert par un autre programme,
        // confirmation refusee, erreur) - il n'est jamais compte comme traite.
        var removed = verified.Where(f => !File.Exists(f.Path)).ToList();
        foreach (var entry in verified.Where(f => File.Exists(f.Path)))
        {
            skipped.Add($"{entry.Name} : non déplacé (fichier ouvert ou opération annulée)");
        }
        // Aborted is true on a nonzero return or a reported cancellation, even when some items did
        // move. MovedBytes adds the scanned sizes, not the sizes on disk.
        return new RecycleResult(removed.Count, removed.Sum(f => f.Size), skipped, result != 0 || operation.AnyOperationsAborted);
    }

    // La struct doit reproduire le layout canonique SHFILEOPSTRUCT pour que
    // SHFileOperation puisse la marshaler sainement.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        /// <summary>
        /// Flags is 16 bits, like FILEOP_FLAGS. Changing a field's order or width shifts every
        /// field after it.
        /// </summary>
        public IntPtr Hwnd;
        public uint Func;
        [MarshalAs(UnmanagedType.LPWStr)] public string From;
        [MarshalAs(UnmanagedType.LPWStr)] public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ProgressTitle;
    }

    /// <summary>Envoie vers la Corbeille les dossiers temporaires videables.</summary>
    public static RecycleResult SendFolders(IReadOnlyList<(string Path, long Size)> folders)
    {
        var skipped = new List<string>();

        // Même tour de garde que Send : un dossier absent ou protégé n'est jamais
        // envoyé à la Corbeille.
        var verified = new List<(string Path, long Size)>();
        foreach (var folder in folders.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Folders must also pass Cleanup.PathGuard.IsSafeRoot. A junction is refused, so its
            // target is never recycled through it.
            if (!Directory.Exists(folder.Path) || !Cleanup.PathGuard.IsSafeRoot(folder.Path)
                || new DirectoryInfo(folder.Path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                skipped.Add($"{folder.Path} : absent ou protégé");
                continue;
            }
            verified.Add(folder);
        }

        if (verified.Count == 0)
        {
            return new RecycleResult(0, 0, skipped, false);
        }

        var operation = new ShFileOpStruct
        {
            Func = FoDelete,
            From = string.Join('\0', verified.Select(f => f.Path)) + '\0' + '\0',
            Flags = (ushort)(FofAllowUndo | FofSilent | FofNoConfirmation | FofWantNukeWarning),
        };

        var result = SHFileOperation(ref operation);
        // A folder counts as moved only if its path is gone. Its whole scanned size is then added.
        var removed = verified.Where(f => !Directory.Exists(f.Path)).ToList();
        skipped.AddRange(verified.Where(f => Directory.Exists(f.Path)).Select(f => $"{f.Path} : fichiers encore utilisés"));
        return new RecycleResult(removed.Count, removed.Sum(f => f.Size), skipped,
            result != 0 || operation.AnyOperationsAborted);
    }
}
