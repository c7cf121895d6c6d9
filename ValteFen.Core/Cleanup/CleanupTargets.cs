/*
 * Cleanup targets that each report through Scan what could be removed and, through Clean, remove
 * it and count the outcome. FolderContentsTarget walks a directory tree with an explicit stack and
 * yields files that match a name pattern and are older than a minimum age. Its Clean takes that
 * whole list before deleting anything, then prunes emptied subdirectories. SingleFileTarget and
 * RecycleBinTarget call their own Scan inside Clean and return an empty result when it finds
 * nothing. ServiceStoppedTarget wraps another target: it stops the named services around that
 * target's Clean and restarts only the ones it stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace ValteFen.Core.Cleanup;

/// <summary>
/// A null minAge means zero, so any file not dated after the current time qualifies. utcNow
/// defaults to the system UTC clock and sets the age cutoff for both files and directories.
/// </summary>
public sealed class FolderContentsTarget(
    string root,
    string pattern = "*",
    TimeSpan? minAge = null,
    bool recursive = true,
    Func<DateTime>? utcNow = null) : ICleanupTarget
{
    /// <summary>
    /// Recursion is off because EligibleFiles and RemoveEmptyDirectories descend one level at a
    /// time themselves. Entries with the ReparsePoint attribute are skipped, so links and junctions
    /// are neither counted nor followed.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false
    };

    private readonly string _root = root;
    private readonly string _pattern = pattern;
    private readonly TimeSpan _minAge = minAge ?? TimeSpan.Zero;
    private readonly bool _recursive = recursive;
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);

    public string Root => _root;

    /// <summary>
    /// Sums the sizes of the same files that Clean would delete. The size is always reported as
    /// known.
    /// </summary>
    public ScanResult Scan(CancellationToken ct)
    {
        long bytes = 0;
        int files = 0;
        foreach (var file in EligibleFiles(ct))
        {
            bytes += file.Length;
            files++;
        }
        return new ScanResult(bytes, files, false);
    }

    public CleanResult Clean(CancellationToken ct)
    {
        long freed = 0;
        int deleted = 0, failed = 0;
        // The full eligible list is built before the first delete, so deletions start only after
        // the whole tree has been walked.
        foreach (var file in EligibleFiles(ct).ToList())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Length is read before Delete so the freed total uses the file's size. A file
                // that vanished since it was listed throws here and is counted as failed.
                long size = file.Length;
                // On Windows, deleting a read-only file throws UnauthorizedAccessException, so the
                // attribute is cleared first.
                if (file.IsReadOnly)
                {
                    file.IsReadOnly = false;
                }
                file.Delete();
                freed += size;
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked, missing or denied file is counted and skipped. Other exceptions,
                // including cancellation, propagate.
                failed++;
            }
        }
        // Without recursion, no files below the root were candidates, so no directories are
        // pruned.
        if (_recursive && PathGuard.IsSafeRoot(_root))
        {
            // The root itself is always kept. Only subdirectories left empty under a safe root can
            // be removed.
            RemoveEmptyDirectories(new DirectoryInfo(_root), isRoot: true);
        }
        return new CleanResult(freed, deleted, failed);
    }

    /// <summary>
    /// A C# iterator cannot yield inside a try that has a catch. Each directory's listing is
    /// therefore fully read inside the try first, so an error on one directory skips only that
    /// directory.
    /// </summary>
    private IEnumerable<FileInfo> EligibleFiles(CancellationToken ct)
    {
        if (!PathGuard.IsSafeRoot(_root) || !Directory.Exists(_root))
        {
            yield break;
        }
        // The cutoff is computed once per walk. With a minAge of 7 days, a file written 2 days ago
        // is after the limit and skipped. A file written and created 8 days ago is yielded.
        DateTime limit = _utcNow() - _minAge;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(_root));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = dir.EnumerateFileSystemInfos("*", Options).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo subdir)
                {
                    if (_recursive)
                    {
                        pending.Push(subdir);
                    }
                    continue;
                }
                if (entry is not FileInfo file)
                {
                    continue;
                }
                // The match is case-insensitive and supports * and ? wildcards; the default "*"
                // matches every name.
                if (!FileSystemName.MatchesSimpleExpression(_pattern.AsSpan(), file.Name.AsSpan(), ignoreCase: true))
                {
                    continue;
                }
                // Un fichier récemment touché par un autre processus n'est jamais candidat.
                if (file.LastWriteTimeUtc > limit || file.CreationTimeUtc > limit)
                {
                    continue;
                }
                yield return file;
            }
        }
    }

    /// <summary>
    /// Works depth first, handling children before their parent, so a parent emptied by removing
    /// its subdirectories can go in the same pass. An IO or access error stops work only within
    /// that directory; the caller's loop carries on with the siblings.
    /// </summary>
    private void RemoveEmptyDirectories(DirectoryInfo dir, bool isRoot)
    {
        try
        {
            foreach (var sub in dir.EnumerateDirectories("*", Options))
            {
                RemoveEmptyDirectories(sub, isRoot: false);
            }
            // The emptiness check lists every entry, reparse points included, so any remaining
            // entry keeps the directory. The directory must also be no newer than the age cutoff.
            if (!isRoot && !dir.EnumerateFileSystemInfos().Any() && dir.LastWriteTimeUtc <= _utcNow() - _minAge)
            {
                dir.Delete();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// A reparse point at the path is treated as absent, so a link is neither counted nor deleted.
/// </summary>
public sealed class SingleFileTarget(string path) : ICleanupTarget
{
    public string Path { get; } = path;

    public ScanResult Scan(CancellationToken ct)
    {
        var file = new FileInfo(Path);
        if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return ScanResult.Empty;
        }
        return new ScanResult(file.Length, 1, false);
    }

    public CleanResult Clean(CancellationToken ct)
    {
        // Clean rescans first, so the reported size reflects the file as it is now.
        var found = Scan(ct);
        if (found.Files == 0)
        {
            return CleanResult.Empty;
        }
        try
        {
            File.Delete(Path);
            return new CleanResult(found.Bytes, 1, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed delete reports one failed file and no bytes freed.
            return new CleanResult(0, 0, 1);
        }
    }
}

/// <summary>
/// Queries and empties the recycle bin through shell32. A null root path covers the bins of all
/// drives. Emptying runs with no confirmation, progress window or sound.
/// </summary>
public sealed class RecycleBinTarget : ICleanupTarget
{
    private const uint NoConfirmation = 0x1;
    private const uint NoProgressUi = 0x2;
    private const uint NoSound = 0x4;

    /// <summary>
    /// The shell requires Size to hold the marshalled size of the struct before the query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShQueryRbInfo
    {
        public int Size;
        public long SizeBytes;
        public long NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref ShQueryRbInfo pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    public ScanResult Scan(CancellationToken ct)
    {
        var info = new ShQueryRbInfo { Size = Marshal.SizeOf<ShQueryRbInfo>() };
        // Any nonzero HRESULT is treated as an empty bin.
        if (SHQueryRecycleBin(null, ref info) != 0)
        {
            return ScanResult.Empty;
        }
        // The item count is clamped because ScanResult holds an int.
        return new ScanResult(info.SizeBytes, (int)Math.Min(info.NumItems, int.MaxValue), false);
    }

    public CleanResult Clean(CancellationToken ct)
    {
        var found = Scan(ct);
        if (found.Files == 0)
        {
            return CleanResult.Empty;
        }
        // On success, the scan's figures are reported as freed without measuring again.
        int hr = SHEmptyRecycleBin(nint.Zero, null, NoConfirmation | NoProgressUi | NoSound);
        if (hr != 0)
        {
            // On failure, every scanned item counts as failed and nothing counts as freed.
            return new CleanResult(0, 0, found.Files);
        }
        return new CleanResult(found.Bytes, found.Files, 0);
    }
}

/// <summary>
/// Scan is delegated unchanged; only Clean touches the services.
/// </summary>
public sealed class ServiceStoppedTarget(IReadOnlyList<string> services, ICleanupTarget inner) : ICleanupTarget
{
    private readonly IReadOnlyList<string> _services = services;
    private readonly ICleanupTarget _inner = inner;

    public ScanResult Scan(CancellationToken ct) => _inner.Scan(ct);

    public CleanResult Clean(CancellationToken ct)
    {
        var stopped = new List<ServiceController>();
        try
        {
            foreach (var name in _services)
            {
                // A service that does not exist makes Status throw InvalidOperationException. It
                // is disposed and skipped, and the inner cleanup still runs.
                var svc = new ServiceController(name);
                try
                {
                    var status = svc.Status;
                    if (status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused)
                    {
                        svc.Stop();
                        // A service that does not reach Stopped within 30 seconds throws here. It
                        // is disposed and is not added to the restart list.
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        stopped.Add(svc);
                    }
                    else
                    {
                        svc.Dispose();
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
                {
                    svc.Dispose();
                }
            }
            // The inner cleanup runs even when some services could not be stopped.
            return _inner.Clean(ct);
        }
        finally
        {
            // Runs on success, failure or cancellation, so every service this call stopped gets a
            // Start request. Start errors are ignored, and the code does not wait for the service
            // to reach Running.
            foreach (var svc in stopped)
            {
                try
                {
                    svc.Start();
                }
                catch (InvalidOperationException)
                {
                }
                svc.Dispose();
            }
        }
    }
}
