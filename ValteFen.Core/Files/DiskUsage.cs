/*
 * Holds the result of a disk-usage scan as a tree of folder nodes with parent links. Each node
 * carries totals and a list of large files, and the result adds drive-level figures and progress
 * counts. Child and file lists are internal and may stay null; the public views turn null into an
 * empty list.
 */
using System.Collections.Concurrent;

namespace ValteFen.Core.Files;

public sealed record FileUsage(string Name, long Bytes);

public sealed class FolderUsage
{
    internal FolderUsage(string name, FolderUsage? parent)
    {
        Name = name;
        Parent = parent;
    }

    public string Name { get; }

    public FolderUsage? Parent { get; }

    /// <summary>
    /// Rebuilt on every call by walking parent links up to the root.
    /// </summary>
    public string Path => Parent is null ? Name : System.IO.Path.Combine(Parent.Path, Name);

    public long Bytes { get; internal set; }

    public long FileBytes { get; internal set; }

    public long FileCount { get; internal set; }

    public bool Unreadable { get; internal set; }

    internal List<FolderUsage>? ChildList;

    public IReadOnlyList<FolderUsage> Children => (IReadOnlyList<FolderUsage>?)ChildList ?? [];

    public int SmallFolderCount { get; internal set; }

    public long SmallFolderBytes { get; internal set; }

    internal List<FileUsage>? LargeFileList;

    public IReadOnlyList<FileUsage> LargeFiles => (IReadOnlyList<FileUsage>?)LargeFileList ?? [];
}

public sealed record DiskUsageResult(
    FolderUsage Root,
    long? DriveUsedBytes,
    long? DriveTotalBytes,
    TimeSpan Duration)
{
    /// <summary>
    /// Space the drive reports as used that the scan did not count, e.g. 500 GB used and 420 GB
    /// counted gives 80 GB; an unknown used size gives 0.
    /// </summary>
    public long HiddenBytes => Math.Max(0, (DriveUsedBytes ?? 0) - Root.Bytes);
}

public sealed record DiskUsageProgress(long Files, long Bytes, int Folders);
