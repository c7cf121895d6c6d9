/*
 * Finds superseded driver packages in a store reached through IDriverStore and removes them.
 * FindObsolete groups packages by original name, provider and class, ignoring case. In each group
 * it keeps the highest version, with the newest date breaking ties, and drops single-package
 * groups. It then filters out boot-critical packages, packages in use, and names that are not
 * oemN.inf. Scan and Clean each recompute this list from the store: Scan sums folder sizes, and
 * Clean deletes by published name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValteFen.Core.Cleanup;

/// <summary>
/// Versions plus anciennes d’un même pilote. La seule version utile est la dernière pour chaque matériel ; les
/// autres ne servent qu’à rendre la main en arrière, et remplissent le disque.
/// </summary>
public sealed record DriverPackage(
    string PublishedName,
    string OriginalName,
    string Provider,
    string ClassName,
    Version Version,
    DateTime Date,
    string Folder,
    bool BootCritical);

public sealed partial class DuplicateDriversTarget : ICleanupTarget
{
    private readonly IDriverStore _store;

    public DuplicateDriversTarget(IDriverStore store) { _store = store; }

    /// <summary>
    /// Seuls les noms publiés de la forme oemN.inf peuvent être supprimés.
    /// </summary>
    [GeneratedRegex(@"^oem\d{1,5}\.inf$", RegexOptions.IgnoreCase)]
    internal static partial Regex ValidPublishedName();

    /// <summary>
    /// Example: one group holds versions 2.0 (newer date), 2.0 (older date) and 1.0. The first 2.0
    /// is skipped and the other two are returned if they pass the filters. The filters run after
    /// the newest is set aside, so an older package that is in use stays.
    /// </summary>
    public static IReadOnlyList<DriverPackage> FindObsolete(
        IReadOnlyList<DriverPackage> packages,
        IReadOnlySet<string> inUse)
    {
        return packages
            .GroupBy(p => (p.OriginalName.ToLowerInvariant(), p.Provider.ToLowerInvariant(), p.ClassName.ToLowerInvariant()))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.OrderByDescending(p => p.Version).ThenByDescending(p => p.Date).Skip(1))
            .Where(p => !p.BootCritical && !inUse.Contains(p.PublishedName) && ValidPublishedName().IsMatch(p.PublishedName))
            .OrderBy(p => p.OriginalName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public ScanResult Scan(CancellationToken ct)
    {
        try
        {
            var obsolete = FindObsolete(_store.List(), _store.InUse());
            // Folder sizes are read before anything is deleted, so the total reflects what Clean
            // would free.
            long bytes = obsolete.Sum(p => _store.FolderSize(p.Folder));
            // SizeUnknown stays false even when nothing is obsolete.
            return new ScanResult(bytes, obsolete.Count, SizeUnknown: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or ManagementException or COMException)
        {
            // Store errors of these kinds become an unknown-size result. Clean has no such catch,
            // so the same errors propagate from it.
            return new ScanResult(0, 0, SizeUnknown: true);
        }
    }

    public CleanResult Clean(CancellationToken ct)
    {
        var obsolete = FindObsolete(_store.List(), _store.InUse());
        long freed = 0;
        int deleted = 0, failed = 0;
        foreach (var package in obsolete)
        {
            ct.ThrowIfCancellationRequested();
            // The size is taken before the folder is deleted.
            long size = _store.FolderSize(package.Folder);
            try
            {
                _store.Delete(package.PublishedName);
                freed += size;
                deleted++;
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException from Delete counts as a failure; any other
                // exception ends the loop.
                failed++;
            }
        }
        return new CleanResult(freed, deleted, failed);
    }
}
