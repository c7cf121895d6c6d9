/*
 * Targets that hand removal to Windows tools and measure the gain as the change in the drive's
 * free space. PreviousWindowsTarget counts the files in a folder and runs an
 * IPreviousWindowsCleaner, by default DiskCleanupTool. It judges success by whether the folder is
 * gone afterwards. DiskCleanupTool marks a fixed set of Disk Cleanup handlers in the registry
 * under a profile number, runs cleanmgr /sagerun with that profile, and removes its marks
 * afterwards. ComponentStoreTarget runs DISM component cleanup and measures free space the same
 * way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace ValteFen.Core.Cleanup;

/// <summary>Ancienne installation de Windows.</summary>
public sealed class PreviousWindowsTarget(string folder, IPreviousWindowsCleaner? cleaner = null) : ICleanupTarget
{
    /// <summary>
    /// Unlike the folder target's options, these recurse in a single call; reparse points are still
    /// skipped.
    /// </summary>
    private static readonly System.IO.EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false
    };

    private readonly IPreviousWindowsCleaner _cleaner = cleaner ?? new DiskCleanupTool();

    public string Folder { get; } = folder;

    public ScanResult Scan(CancellationToken ct)
    {
        if (!Directory.Exists(Folder))
        {
            return ScanResult.Empty;
        }
        long bytes = 0;
        int files = 0;
        // An IO or access error stops the count partway and keeps what was counted. Cancellation
        // is not caught.
        try
        {
            var info = new DirectoryInfo(Folder);
            foreach (var file in info.EnumerateFiles("*", Options))
            {
                ct.ThrowIfCancellationRequested();
                bytes += file.Length;
                files++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // An unreadable folder also counts as of unknown size.
        return new ScanResult(bytes, files, SizeUnknown: files == 0);
    }

    public CleanResult Clean(CancellationToken ct)
    {
        // The scan runs first only to know how many files the folder held.
        var before = Scan(ct);
        if (!Directory.Exists(Folder))
        {
            return CleanResult.Empty;
        }
        // Freed space is the volume-wide change, so other writes to the volume during the run
        // affect it; it is floored at zero. Example: 50 GB free before and 70 GB after gives 20 GB
        // freed.
        var drive = new DriveInfo(Path.GetPathRoot(Folder)!);
        long freeBefore = drive.AvailableFreeSpace;
        _cleaner.RemovePreviousInstallation(ct);
        long freed = Math.Max(0, new DriveInfo(drive.Name).AvailableFreeSpace - freeBefore);
        if (Directory.Exists(Folder))
        {
            // If the folder remains, nothing counts as deleted. The failures equal the scanned
            // count, or 1 if the scan found none, while any freed space is still reported.
            return new CleanResult(freed, 0, Math.Max(1, before.Files));
        }
        return new CleanResult(freed, before.Files, 0);
    }
}

/// <summary>cleanmgr.exe /sagerun, l’outil que Windows propose lui-même.</summary>
public sealed class DiskCleanupTool : IPreviousWindowsCleaner
{
    private const string VolumeCaches = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
    /// <summary>
    /// The profile number is passed to /sagerun and appended to the StateFlags value name that
    /// marks the handlers.
    /// </summary>
    private const int Profile = 4242;
    private static readonly string[] Handlers = ["Previous Installations", "Upgrade Discarded Files", "Windows Upgrade Log Files"];

    public void RemovePreviousInstallation(CancellationToken ct)
    {
        string flag = $"StateFlags{Profile}";
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // A missing VolumeCaches key throws before any registry value is written.
        using var caches = key.OpenSubKey(VolumeCaches, writable: true)
            ?? throw new InvalidOperationException("Nettoyage de disque de Windows absent");
        var previous = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var name in Handlers)
            {
                using var handler = caches.OpenSubKey(name, writable: true);
                if (handler is null)
                {
                    continue;
                }
                // Only handlers present on this machine are marked. Each one marked is recorded so
                // the finally block can remove exactly those values.
                handler.SetValue(flag, 2, RegistryValueKind.DWord);
                previous.Add(name);
            }
            // If no handler exists, this throws and cleanmgr never starts; the finally block then
            // has nothing to undo.
            if (previous.Count == 0)
            {
                throw new InvalidOperationException("Le nettoyage de disque de Windows ne gère pas les anciennes installations sur ce PC");
            }
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cleanmgr.exe"), $"/sagerun:{Profile}")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Le nettoyage de disque de Windows n'a pas pu démarrer");
            // Cancellation kills cleanmgr together with any processes it started; the registration
            // is disposed once the wait ends.
            using var registration = ct.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            });
            // The wait's result is not checked. The caller decides success by whether the folder
            // still exists.
            process.WaitForExit((int)TimeSpan.FromMinutes(45).TotalMilliseconds);
        }
        finally
        {
            // Runs even on failure or cancellation, deleting only the values this call wrote.
            foreach (var name in previous)
            {
                using var handler = caches.OpenSubKey(name, writable: true);
                handler?.DeleteValue(flag, throwOnMissingValue: false);
            }
        }
    }
}

/// <summary>Nettoie le magasin de composants avec DISM.</summary>
public sealed class ComponentStoreTarget : ICleanupTarget
{
    /// <summary>
    /// The gain cannot be known before DISM runs, so the scan always reports an unknown size.
    /// </summary>
    public ScanResult Scan(CancellationToken ct) => new(0, 0, SizeUnknown: true);

    /// <summary>
    /// Freed space is measured on the system drive, before DISM starts and after it exits.
    /// </summary>
    public CleanResult Clean(CancellationToken ct)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        long freeBefore = drive.AvailableFreeSpace;
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dism.exe"), "/Online /Cleanup-Image /StartComponentCleanup /NoRestart")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("DISM n'a pas pu démarrer");
        using var registration = ct.Register(() =>
        {
            try { process.Kill(); }
            catch (InvalidOperationException) { }
        });
        // The wait has no time limit; cancellation ends it only by killing DISM.
        process.WaitForExit();
        long freed = Math.Max(0, new DriveInfo(drive.Name).AvailableFreeSpace - freeBefore);
        // A killed or failing DISM leaves a nonzero exit code. It is reported as one failure, with
        // any measured gain, rather than as a cancellation exception.
        return new CleanResult(freed, 0, process.ExitCode == 0 ? 0 : 1);
    }
}
