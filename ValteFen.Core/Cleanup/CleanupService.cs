/*
 * Measures and cleans the categories that a catalog factory supplies. ScanAsync builds the catalog
 * anew and measures every category in parallel, while CleanAsync works through the categories the
 * caller picked one after another, rechecking admin rights and running processes just before
 * cleaning each. Both run on the thread pool, read the admin state once per call and rely on Scan
 * to decide each category's availability.
 */
using ValteFen.Core.Safety;

namespace ValteFen.Core.Cleanup;

public sealed record CategoryScan(
    CleanupCategory Category,
    ScanResult Result,
    CategoryAvailability Availability,
    string? BlockingProcess)
{
    /// <summary>
    /// SizeUnknown alone is enough, e.g. Files 0 with SizeUnknown true still allows cleaning a
    /// Ready category.
    /// </summary>
    public bool CanClean => Availability is CategoryAvailability.Ready && (Result.Files > 0 || Result.SizeUnknown);
}

public sealed record CategoryCleanResult(CleanupCategory Category, CleanResult Result, string? Error);

public sealed class CleanupService(
    Func<IReadOnlyList<CleanupCategory>> catalog,
    Func<bool>? isAdmin = null,
    Func<string, bool>? isProcessRunning = null)
{
    private readonly Func<bool> _isAdmin = isAdmin ?? Elevation.IsAdministrator;
    /// <summary>
    /// By default a name counts as running when at least one process has that name.
    /// </summary>
    private readonly Func<string, bool> _isRunning = isProcessRunning
        ?? (name => System.Diagnostics.Process.GetProcessesByName(name).Length > 0);

    public static CleanupService ForCurrentMachine() => new(CleanupCatalog.ForCurrentMachine);

    /// <summary>Mesure chaque catégorie, en parallèle.</summary>
    public Task<IReadOnlyList<CategoryScan>> ScanAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Read once so every category of one scan is judged against the same admin state.
            bool admin = _isAdmin();
            // AsOrdered keeps results in catalog order despite parallel measuring, and
            // cancellation surfaces as OperationCanceledException.
            return (IReadOnlyList<CategoryScan>)catalog()
                .AsParallel().AsOrdered().WithCancellation(ct)
                .Select(category => Scan(category, admin, ct)).ToList();
        }, ct);

    /// <summary>Nettoie les catégories sélectionnées, en séquentiel.</summary>
    public Task<IReadOnlyList<CategoryCleanResult>> CleanAsync(
        IReadOnlyList<CleanupCategory> selected,
        IProgress<CleanupCategory>? progress = null,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            bool admin = _isAdmin();
            var results = new List<CategoryCleanResult>();

            foreach (var category in selected)
            {
                // Cancellation is checked between categories; within one, each target receives ct
                // itself.
                ct.ThrowIfCancellationRequested();
                progress?.Report(category);

                // With sizeOnly false nothing is measured, only availability is rechecked, since a
                // blocking process may have started after the scan.
                var scan = Scan(category, admin, ct, sizeOnly: false);
                if (scan.Availability is CategoryAvailability.NeedsAdmin)
                    results.Add(new(category, CleanResult.Empty, "Droits administrateur requis."));
                else if (scan.Availability is CategoryAvailability.BlockedByProcess)
                    results.Add(new(category, CleanResult.Empty,
                        $"Fermez {scan.BlockingProcess} puis relancez le nettoyage."));
                else
                {
                    var total = CleanResult.Empty;
                    string? error = null;
                    foreach (var target in category.Targets)
                    {
                        // A failing target doesn't stop the others: the total keeps what the rest
                        // cleaned, error ends up holding only the last failure's message, and
                        // cancellation still propagates.
                        try { total += target.Clean(ct); }
                        catch (Exception ex) when (ex is not OperationCanceledException) { error = ex.Message; }
                    }
                    results.Add(new(category, total, error));
                }
            }
            return (IReadOnlyList<CategoryCleanResult>)results;
        }, ct);

    private CategoryScan Scan(CleanupCategory category, bool admin, CancellationToken ct, bool sizeOnly = true)
    {
        // First running name in list order, calling _isRunning until one matches; e.g. with
        // Discord and Teams both running, Discord is reported.
        string? blockingProcess = category.BlockingProcesses.FirstOrDefault(_isRunning);
        // Missing admin rights take precedence over a blocking process.
        var availability = category.RequiresAdmin && !admin ? CategoryAvailability.NeedsAdmin
            : blockingProcess is not null ? CategoryAvailability.BlockedByProcess
            : CategoryAvailability.Ready;

        if (!sizeOnly)
            return new CategoryScan(category, ScanResult.Empty, availability, blockingProcess);

        var total = ScanResult.Empty;
        foreach (var target in category.Targets)
        {
            // A target whose scan throws adds nothing to the totals.
            try { total += target.Scan(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* cible invisible : ignorée */ }
        }
        return new CategoryScan(category, total, availability, blockingProcess);
    }
}
