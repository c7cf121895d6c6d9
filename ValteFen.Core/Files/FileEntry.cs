namespace ValteFen.Core.Files;

/// <summary>A file Windows knows about, without having to open it.</summary>
public sealed record FileEntry(string Path, long Size, DateTime LastWriteUtc)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// A root path has no parent folder, so this yields an empty string.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}

/// <summary>Files that are byte-for-byte the same, so any one of them can be removed.</summary>
public sealed record DuplicateGroup(long Size, IReadOnlyList<FileEntry> Files)
{
    /// <summary>
    /// One copy must stay, so three 10 MB copies waste 20 MB.
    /// </summary>
    public long WastedBytes => Size * (Files.Count - 1);
}

public sealed record ScanRoot(string Label, IReadOnlyList<string> Paths);

public sealed record ScanProgress(ScanPhase Phase, long Done, long Total,
    IReadOnlyList<DuplicateGroup>? Found = null);

public sealed record FileListing(IReadOnlyList<FileEntry> Files, long TotalBytes);
