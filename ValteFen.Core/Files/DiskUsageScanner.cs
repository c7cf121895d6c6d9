using System.IO.Enumeration;

namespace ValteFen.Core.Files;

/// <summary>
/// Parallel directory walker used by the WinDirStat-style disk map. Each folder is
/// enumerated exactly once (directories and files in the same pass), folders fan out
/// in parallel on solid-state drives, and sizes roll up once the walk is complete.
/// </summary>
public static class DiskUsageScanner
{
    /// <summary>Files at least this large are kept exactly, independent of the detail threshold.</summary>
    public const long LargeFileThreshold = 100 * 1024 * 1024;

    /// <summary>Folders below this size are collapsed once the walk is done.</summary>
    public const long DetailThreshold = 1024 * 1024;

    // Evicted-to-cloud OneDrive placeholders. Counting these bytes would download them.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.Offline
                         | RecallOnOpen | RecallOnDataAccess,
    };

    public static Task<DiskUsageResult> ScanAsync(
        string root,
        IProgress<DiskUsageProgress>? progress = null,
        CancellationToken ct = default,
        int? parallelism = null,
        long detailThreshold = DetailThreshold) => Task.Run(() =>
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        root = Path.GetFullPath(root);

        var rootNode = new FolderUsage(root, null);
        // Non-solid-state drives are read one folder at a time. Solid-state drives use the core
        // count clamped to 2..8, so 16 cores give 8 threads and 1 core gives 2.
        int threads = parallelism ?? (StorageKind.IsSolidState(root) ? Math.Clamp(Environment.ProcessorCount, 2, 8) : 1);

        long files = 0, bytes = 0;
        int folders = 0;
        // Parallel workers update these counters, so the 250 ms timer reads them atomically. No
        // timer is created when there is no progress sink.
        using var timerHandle = progress == null ? null : new Timer(_ =>
            progress.Report(new DiskUsageProgress(
                Interlocked.Read(ref files),
                Interlocked.Read(ref bytes),
                Volatile.Read(ref folders))), null, 250, 250);

        // Levels are appended in order, so every folder sits after its parent. The reverse loop
        // below relies on this to finish children first.
        var all = new List<FolderUsage> { rootNode };
        IReadOnlyList<FolderUsage> level = [rootNode];
        while (level.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            level = level.AsParallel().WithDegreeOfParallelism(threads).WithCancellation(ct)
                .SelectMany(folder =>
                {
                    // Read counts only this folder's own files. Subfolders are counted when their
                    // level is read.
                    var (childCount, subtree) = Read(folder);
                    Interlocked.Add(ref files, childCount);
                    Interlocked.Add(ref bytes, subtree);
                    Interlocked.Increment(ref folders);
                    return folder.Children;
                })
                .ToList();
            all.AddRange(level);
        }

        // Roll sizes up and collapse noise, deepest first so a folder is finalized
        // before it contributes to its parent.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            var folder = all[i];
            // At this point Bytes already holds the finished children's totals, and this adds the
            // folder's own files.
            folder.Bytes += folder.FileBytes;
            folder.LargeFileList?.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));

            if (folder.ChildList is { } children)
            {
                // Unreadable folders are never folded away, so they stay visible however small
                // they are. This predicate must match the RemoveAll below, or the summary will
                // disagree with what was removed.
                foreach (var small in children.Where(c => c.Bytes < detailThreshold && !c.Unreadable))
                {
                    folder.SmallFolderCount++;
                    folder.SmallFolderBytes += small.Bytes;
                }
                children.RemoveAll(c => c.Bytes < detailThreshold && !c.Unreadable);
                children.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
                // An emptied child list becomes null, the same state a leaf folder has after Read.
                folder.ChildList = children.Count > 0 ? children : null;
            }

            if (folder.Parent is { } parent)
            {
                parent.Bytes += folder.Bytes;
                parent.FileCount += folder.FileCount;
            }
        }

        // Whole-disk usage, so the map can show the part the user did not ask about.
        long? usedSpace = null, totalSpace = null;
        var drive = Path.GetPathRoot(root);
        // Only a drive root such as C:\ equals its own path root, so subfolders get no drive
        // totals.
        if (drive != null && drive.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            try { var info = new DriveInfo(drive); totalSpace = info.TotalSize; usedSpace = info.TotalSize - info.TotalFreeSpace; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        // The final report carries exact totals, since the timer only samples every 250 ms.
        progress?.Report(new DiskUsageProgress(files, bytes, folders));
        return new DiskUsageResult(rootNode, usedSpace, totalSpace, timer.Elapsed);
    }, ct);

    /// <summary>One pass over a folder; returns its file total so the caller can report.</summary>
    private static (long Files, long Bytes) Read(FolderUsage folder)
    {
        string dir = folder.Path;
        long files = 0, bytes = 0;

        try
        {
            // IgnoreInaccessible is off, so an access error throws here and the folder is marked
            // unreadable.
            var entries = new FileSystemEnumerable<Entry>(dir,
                (ref FileSystemEntry entry) => new Entry(
                    entry.FileName.ToString(),
                    entry.IsDirectory,
                    (entry.Attributes & FileAttributes.ReparsePoint) != 0,
                    entry.Length),
                Options);

            foreach (var e in entries)
            {
                if (e.IsDirectory)
                {
                    // A directory symlink would let the walk escape the volume forever.
                    if (e.IsReparsePoint && IsLink(Path.Combine(dir, e.Name))) continue;
                    (folder.ChildList ??= []).Add(new FolderUsage(e.Name, folder));
                    continue;
                }

                files++;
                bytes += e.Length;
                if (e.Length >= LargeFileThreshold)
                    (folder.LargeFileList ??= []).Add(new FileUsage(e.Name, e.Length));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Files counted before the failure are still stored below.
            folder.Unreadable = true;
        }

        folder.FileBytes = bytes;
        folder.FileCount = files;
        return (files, bytes);
    }

    private static bool IsLink(string directory)
    {
        // If the link target cannot be read, the folder is treated as a link and skipped rather
        // than followed.
        try { return new DirectoryInfo(directory).LinkTarget != null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return true; }
    }

    private readonly record struct Entry(string Name, bool IsDirectory, bool IsReparsePoint, long Length);
}
