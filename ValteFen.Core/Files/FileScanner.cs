using ValteFen.Core.Safety;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ValteFen.Core.Files;

/// <summary>Résultat d'une analyse : gros fichiers et doublons ensemble.</summary>
public sealed record FileScanResult(
    IReadOnlyList<FileEntry> LargeFiles,
    IReadOnlyList<DuplicateGroup> Duplicates,
    int FilesScanned,
    long BytesScanned);

/// <summary>
/// Scans the disk for space hogs. Strictly read-only.
///
/// Deliberately skipped: system and service folders (AppData, Windows, Program Files, every
/// managed game library), hidden dot folders, reparse points (which would double-count or loop),
/// and any file whose attributes suggest it is not a plain, locally-present file.
/// </summary>
public sealed class FileScanner
{
    /// <summary>
    /// AttributesToSkip also applies to folders, so reparse-point folders are never descended into.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false, // manual recursion so we can prune whole subtrees
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System | FileAttributes.Offline
                           | RecallOnOpen | RecallOnDataAccess
    };

    // Noms de dossiers écartés où qu'ils se trouvent : dossiers système, paquets d'applications,
    // bibliothèques de jeux et dossiers de développement.
    private static readonly HashSet<string> SkippedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "AppData", // surtout caches de navigateurs/IDE/jeux
        "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent", "Windows.old",
        "PerfLogs", // systèmes/travaux sous Windows
        "WindowsApps", "ModifiableWindowsApps", // paquets UWP — “gros fichiers” qu'on ne peut de toute
                                                // façon pas déplacer
        "XboxGames", "steamapps", "SteamLibrary", "Epic Games", "Riot Games",
        "node_modules", ".git", "OneDriveTemp", "MSOCache", "Config.Msi",
    };

    // Chemins connus (pas des noms seuls) — ne matchent que s'ils sont exactement ce chemin. On les
    // dérive des API système au lieu d'écrire un chemin en dur.
    private static readonly Lazy<string[]> SkippedPaths = new(() =>
        new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData }
        .Select(Environment.GetFolderPath)
        .Where(p => !string.IsNullOrEmpty(p))
        .Select(p => p.TrimEnd(Path.DirectorySeparatorChar))
        .ToArray());

    /// <summary>Les fichiers sous ce seuil ne sont pas cherchés comme doublons.</summary>
    public const long MinDuplicateSize = 1L << 20;

    /// <summary>Dossiers par défaut à analyser : profil utilisateur + chaque disque fixe
    /// entier.</summary>
    public static IReadOnlyList<ScanRoot> DefaultRoots()
    {
        var personal = SessionUser.Current.PersonalFolders;
        var roots = new List<ScanRoot> { new("Mes dossiers personnels", personal) };
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            // A drive named "C:\" becomes "Disque C: en entier".
            roots.Add(new ScanRoot($"Disque {drive.Name.TrimEnd('\\')} en entier", new[] { drive.RootDirectory.FullName }));
        }
        return roots;
    }

    /// <param name="root">Dossier racine à analyser.</param>
    /// <param name="largeFileThreshold">Taille à partir de laquelle un fichier unique est signalé.</param>
    /// <param name="minDuplicateSize">Les fichiers sous ce seuil ne sont pas comptés comme
    /// doublons.</param>
    public async Task<FileScanResult> ScanAsync(string root, long largeFileThreshold,
        long minDuplicateSize = MinDuplicateSize, int maxLargeFiles = 200,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var listing = await ListAsync([root], progress, ct);
        var duplicates = await FindDuplicatesAsync(listing.Files, minDuplicateSize, progress, ct);
        return new FileScanResult(LargeFiles(listing, largeFileThreshold, maxLargeFiles),
            duplicates, listing.Files.Count, listing.TotalBytes);
    }

    /// <summary>Enumerate the selected folders (merged, deduplicated, reparse points skipped).</summary>
    public Task<FileListing> ListAsync(IReadOnlyList<string> roots, IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
        => Task.Run(() =>
        {
            var files = new List<FileEntry>();
            long bytes = 0;
            // Deux dossiers choisis qui se recouvrent listeraient deux fois chaque fichier du
            // recouvrement : on ne garde chaque chemin qu'une fois.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // seen.Add returns false for a path already returned, compared case-insensitively.
            // Overlapping roots therefore count each file once.
            var unique = roots
                .SelectMany(r => Enumerate(r, ct))
                .Where(f => seen.Add(f.Path));
            foreach (var file in unique)
            {
                files.Add(file); bytes += file.Size;
                // Progress is reported every 1000 files with a total of 0, since the count is
                // unknown while listing.
                if (files.Count % 1000 == 0) progress?.Report(new ScanProgress(ScanPhase.Listing, files.Count, 0));
            }
            return new FileListing(files, bytes);
        }, ct);

    public static IReadOnlyList<FileEntry> LargeFiles(FileListing listing, long threshold, int max = 200)
        => listing.Files.Where(f => f.Size >= threshold).OrderByDescending(f => f.Size).Take(max).ToList();

    // -- Détection des doublons -----------------------------------------------
    //
    //   1. Par taille d'abord : un fichier unique n'a pas de jumeau possible. Seule cette
    //      lecture de métadonnées est systématique.
    //   2. Hash des bords du fichier (premier + dernier 64 Ko) : les bords départagent les
    //      candidats d'une même taille avant toute lecture complète.
    //   3. Seuls les gagnants du bord sont hashés à nouveau : en entier jusqu'à FullHashLimit,
    //      au-delà par échantillons répartis dans tout le fichier.
    /// <summary>Groups of files of at least <paramref name="minSize"/> bytes in the given listing
    /// whose content hashes match, biggest waste first.</summary>
    public Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(
        IReadOnlyList<FileEntry> files, long minSize = MinDuplicateSize,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var candidates = files.Where(f => f.Size >= minSize).ToList();
            // plusieurs lectures à la fois gagnent sur les SSD mais perdent sur un disque mécanique
            var solidState = candidates.Select(f => Path.GetPathRoot(f.Path) ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase).All(StorageKind.IsSolidState);
            // Reads run in parallel only when every root is on a solid-state drive; a single
            // mechanical disk forces one reader. Workers are half the processors, clamped to 1–4:
            // 16 processors give 4, and 2 give 1.
            return FindDuplicates(candidates, ct, progress, FullHashLimit,
                solidState ? Math.Clamp(Environment.ProcessorCount / 2, 1, 4) : 1);
        }, ct);

    /// <summary>
    /// Names match at any depth, and names starting with a dot are always skipped. Known paths
    /// match only that exact folder, after a trailing backslash is dropped; not pushing it prunes
    /// its whole subtree.
    /// </summary>
    internal static bool IsSkippedDirectory(string fullPath, string name)
        => SkippedFolderNames.Contains(name) || name.StartsWith('.')
           || SkippedPaths.Value.Any(p => fullPath.TrimEnd('\\').Equals(p, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<FileEntry> Enumerate(string root, CancellationToken ct)
    {
        // A root that does not exist yields nothing instead of failing.
        if (!Directory.Exists(root)) yield break;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            List<FileSystemInfo> entries;
            // The entries are materialised inside the try because an iterator cannot yield from a
            // try block that has a catch. An unreadable folder is skipped whole instead of ending
            // the scan.
            try { entries = dir.EnumerateFileSystemInfos("*", Options).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Empty files are never returned, so they can never form a duplicate group.
            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo sub)
                {
                    if (!IsSkippedDirectory(sub.FullName, sub.Name)) pending.Push(sub);
                }
                else if (entry is FileInfo file && file.Length > 0)
                    yield return new FileEntry(file.FullName, file.Length, file.LastWriteTimeUtc);
            }
        }
    }

    // Au-delà de cette taille, le contenu est comparé par échantillons plutôt que lu en entier.
    internal const long FullHashLimit = 64L << 20;
    private const int PartialHashBytes = 64 << 10;
    /// <summary>
    /// FileAttributes has no named members for these, so they are given by value. Options skips any
    /// entry that carries them.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000, RecallOnDataAccess = (FileAttributes)0x400000;
    /// Nombre d'échantillons lus dans un fichier trop gros pour le hash complet.
    private const int SampleCount = 32;
    /// Taille de chaque échantillon.
    private const int SampleBytes = 1 << 20;

    internal static IReadOnlyList<DuplicateGroup> FindDuplicates(
        IEnumerable<FileEntry> files, CancellationToken ct, IProgress<ScanProgress>? progress = null,
        long fullHashLimit = FullHashLimit, int parallelism = 1)
    {
        // Only a size shared by at least two files can hold duplicates.
        var candidates = files.GroupBy(f => f.Size).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
        // Each candidate weighs 1 MiB for its edge pass, plus its own size when hashed in full or
        // a flat 64 MiB when sampled. A 200 MiB file therefore weighs 1 + 64 = 65 MiB.
        var reporter = new Reporter(progress, candidates.Sum(f => Cost(f, HashMode.Edges) + Cost(f, f.Size > fullHashLimit ? HashMode.Samples : HashMode.Full)));
        var found = new List<DuplicateGroup>();

        // Les paliers de taille sont traités un par un, les plus gros d'abord.
        foreach (var tier in candidates.GroupBy(static f => Tier(f.Size)).OrderByDescending(static t => t.Key))
        {
            // Les bords de tous les fichiers du palier sont hashés d'abord.
            var edges = HashAll(tier.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase),
                                static _ => HashMode.Edges, parallelism, reporter, ct);
            // Size stays in the key because a tier mixes sizes. A null edge hash means the file
            // could not be read, so it is dropped. Groups come biggest waste first: three 10 MiB
            // copies waste 20 MiB.
            var groups = tier.GroupBy(f => (f.Size, Edge: edges[f])).Where(static g =>
                    g.Key.Edge is not null && g.Count() > 1).OrderByDescending(static g => g.Key.Size * (g.Count() - 1))
                .ToList();
            // Les fichiers écartés par les bords ne seront pas relus : leur part de la progression
            // est comptée d'un coup.
            reporter.Tick(tier.Except(groups.SelectMany(static g => g)).Sum(f => Cost(f, f.Size > fullHashLimit
                ? HashMode.Samples : HashMode.Full)));
            // Each batch holds at least 16 files per worker so the parallel hashing has enough
            // work. Groups are never split, so a batch can be larger than that.
            foreach (var batch in Batches(groups, 16 * parallelism))
            {
                var content = HashAll(batch.SelectMany(static g => g), f => f.Size > fullHashLimit
                        ? HashMode.Samples : HashMode.Full, parallelism, reporter, ct);
                foreach (var g in batch)
                    foreach (var same in g.GroupBy(f => content[f]).Where(static s => s.Key is not null && s.Count() > 1))
                        found.Add(new DuplicateGroup(g.Key.Size, same.OrderBy(static f => f.LastWriteUtc).ToList()));
                reporter.Publish(found);
            }
        }
        reporter.Complete(found);
        return found.OrderByDescending(static g => g.WastedBytes).ToList();
    }

    // Poids d'un hash dans la progression.
    private static long Cost(FileEntry file, HashMode mode) => mode switch
    {
        HashMode.Edges => MinDuplicateSize,
        HashMode.Samples => FullHashLimit,
        _ => file.Size,
    };

    /// <summary>
    /// Under 4 MiB gives tier 0, under 16 MiB tier 1, under 64 MiB tier 2, and anything bigger tier
    /// 3. Tiers run from 3 down, so the biggest duplicates show up first.
    /// </summary>
    private static int Tier(long size) => size < (4L << 20) ? 0 : size < (16L << 20)
        ? 1 : size < FullHashLimit ? 2 : 3;

    // Regroupe les groupes de candidats en lots d'au moins minFiles fichiers.
    private static IEnumerable<List<T>> Batches<T>(IEnumerable<T> groups, int minFiles)
        where T : IEnumerable<FileEntry>
    {
        var batch = new List<T>();
        var count = 0;
        foreach (var g in groups)
        {
            batch.Add(g); count += g.Count();
            if (count >= minFiles) { yield return batch; batch = []; count = 0; }
        }
        if (batch.Count > 0) yield return batch;
    }

    private static Dictionary<FileEntry, string?> HashAll(IEnumerable<FileEntry> files,
        Func<FileEntry, HashMode> mode, int parallelism, Reporter reporter, CancellationToken ct)
    {
        if (parallelism <= 1)
        {
            var sequential = new Dictionary<FileEntry, string?>();
            foreach (var f in files) { sequential[f] = TryHash(f, mode(f), ct); reporter.Tick(Cost(f, mode(f))); }
            return sequential;
        }
        var shared = new ConcurrentDictionary<FileEntry, string?>();
        try
        {
            // Cancellation raised inside the loop body arrives wrapped in an AggregateException.
            // It is rethrown as a plain OperationCanceledException, as in the sequential path.
            // Other failures still surface as AggregateException.
            Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
                f => { shared[f] = TryHash(f, mode(f), ct); reporter.Tick(Cost(f, mode(f))); });
        }
        catch (AggregateException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        return new(shared);
    }

    private static string? TryHash(FileEntry file, HashMode mode, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            // Sharing read, write and delete keeps the scan from blocking other programs that use
            // the file. Full reads get the sequential hint and seeking reads get the random-access
            // hint.
            using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, PartialHashBytes,
                mode == HashMode.Full ? FileOptions.SequentialScan : FileOptions.RandomAccess);
            // Full mode is hashed whole, and so is any file of at most 128 KiB, since its two edge
            // blocks would overlap. The length is read from the open stream, not from the listing.
            if (mode == HashMode.Full || stream.Length <= 2 * PartialHashBytes)
                return Convert.ToHexString(SHA256.HashData(stream));
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            int points; int blockBytes;
            if (mode == HashMode.Edges) { points = 2; blockBytes = PartialHashBytes; }
            else { points = SampleCount; blockBytes = SampleBytes; }
            var buffer = new byte[blockBytes];
            for (int p = 0; p < points; p++)
            {
                ct.ThrowIfCancellationRequested();
                // blocs répartis régulièrement du début à la fin du fichier
                stream.Position = (stream.Length - blockBytes) * p / (points - 1);
                stream.ReadExactly(buffer, 0, blockBytes);
                hash.AppendData(buffer);
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return null; }
    }

    private enum HashMode { Edges, Full, Samples }

    // -- Progrès --------------------------------------------------------
    private sealed class Reporter
    {
        private readonly IProgress<ScanProgress>? _progress;
        private readonly long _total;
        private long _done;
        private long _lastReport;
        private static readonly long Interval = Stopwatch.Frequency / 4;   // ~4 rafraîchissements/s
        private volatile IReadOnlyList<DuplicateGroup> _found = [];
        public Reporter(IProgress<ScanProgress>? progress, long total) { _progress = progress; _total = total; }
        public void Tick(long amount)
        {
            var done = Interlocked.Add(ref _done, amount);
            var now = Stopwatch.GetTimestamp();
            var last = Interlocked.Read(ref _lastReport);
            // CompareExchange lets only one thread claim each quarter-second slot. Threads that
            // lose the race skip the report instead of retrying.
            if (_progress is not null && now - last >= Interval
                && Interlocked.CompareExchange(ref _lastReport, now, last) == last)
                _progress.Report(new ScanProgress(ScanPhase.Comparing, done, _total, _found));
        }
        public void Publish(List<DuplicateGroup> groups)
        {
            // A copy is published so the progress consumer never sees the list grow afterwards.
            // The copy is only made when the count has changed.
            if (groups.Count != _found.Count) _found = groups.ToArray();
            Tick(0);   // pulse le timer
        }
        /// <summary>
        /// This final report at 100 % is always sent and bypasses the throttle.
        /// </summary>
        public void Complete(List<DuplicateGroup> groups)
            => _progress?.Report(new ScanProgress(ScanPhase.Comparing, _total, _total, groups.ToArray()));
    }
}
