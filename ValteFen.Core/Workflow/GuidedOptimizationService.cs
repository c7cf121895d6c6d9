/*
 * Runs a fixed sequence of existing services as one guided pass: a first health diagnostic, a
 * restore point, optional cleanup, app removal, startup pruning, safe-profile tweaks and
 * maintenance scheduling, then a second diagnostic. Each step goes through one local wrapper that
 * reports progress, turns a thrown exception into a failed step and lets the next step run.
 * Cancellation is not caught and ends the whole run. The result gathers every finished step's
 * state and text, both diagnostic reports and the bytes freed by cleanup.
 */
using ValteFen.Core.Actions;
using ValteFen.Core.Apps;
using ValteFen.Core.Cleanup;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Maintenance;
using ValteFen.Core.Reports;
using ValteFen.Core.Safety;
using ValteFen.Core.Startup;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Workflow;

/// <summary>
/// Orchestration of the guided optimisation (licensed version). It does not invent any
/// operation of its own: each step is a service that already exists, already used from
/// its own screen. This class only decides the order — measure, act, measure again —
/// and reports progress.
/// </summary>
public sealed class GuidedOptimizationService
{
    private readonly DiagnosticService diagnostic;
    private readonly IRestorePointService restorePoints;
    private readonly CleanupService cleanup;
    private readonly AppxManager apps;
    private readonly StartupManager startup;
    private readonly ActionEngine engine;
    private readonly ITweakSource catalog;
    private readonly ActivityLog activity;
    private readonly InterventionStore intervention;
    /// <summary>
    /// Checked once at the start of RunAsync, before any step or progress report.
    /// </summary>
    private readonly Func<bool> isLicensed;
    /// <summary>
    /// Optional; when null the Maintenance step is reported as skipped even if the options ask for
    /// it.
    /// </summary>
    private readonly Func<(bool Done, string Message)> scheduleMaintenance;

    public GuidedOptimizationService(DiagnosticService diagnostic, IRestorePointService restorePoints,
        CleanupService cleanup, AppxManager apps, StartupManager startup, ActionEngine engine,
        ITweakSource catalog, ActivityLog activity, InterventionStore intervention,
        Func<bool> isLicensed, Func<(bool Done, string Message)> scheduleMaintenance = null)
    {
        this.diagnostic = diagnostic;
        this.restorePoints = restorePoints;
        this.cleanup = cleanup;
        this.apps = apps;
        this.startup = startup;
        this.engine = engine;
        this.catalog = catalog;
        this.activity = activity;
        this.intervention = intervention;
        this.isLicensed = isLicensed;
        this.scheduleMaintenance = scheduleMaintenance;
    }

    /// <summary>Fixed wording of the steps.</summary>
    public static string Title(GuidedStep step) => step switch
    {
        GuidedStep.Diagnostic => "État du PC avant intervention",
        GuidedStep.RestorePoint => "Point de restauration",
        GuidedStep.Cleanup => "Nettoyage des fichiers inutiles",
        GuidedStep.Apps => "Applications imposées par le fabricant et Microsoft",
        GuidedStep.Startup => "Programmes au démarrage",
        GuidedStep.Tweaks => "Optimisations du profil Sûr",
        GuidedStep.Maintenance => "Maintenance automatique",
        GuidedStep.FinalDiagnostic => "État du PC après intervention",
        _ => step.ToString(),
    };

    /// <summary>
    /// Runs the chosen steps in order. Each one is guarded on its own: a failure in one
    /// is recorded and the next one still runs. The diagnostics and the restore point
    /// always run — the diagnostics are what makes the result readable.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the function has not been activated.</exception>
    public async Task<GuidedResult> RunAsync(GuidedOptions options,
        IProgress<GuidedProgress> progress = null, CancellationToken ct = default)
    {
        // Throws before any progress is reported, so an unlicensed call leaves no partial result.
        if (!isLicensed())
            throw new InvalidOperationException("L'optimisation guidée est réservée à la version avec licence.");

        // Holds only terminal states (Done, Warning, Failed, Skipped); the Running notices go to
        // the progress sink alone.
        var steps = new List<GuidedStepResult>();
        DiagnosticReport before = null, after = null;
        // Stays 0 when cleanup is skipped, finds nothing, or fails before its sum is assigned.
        long freed = 0;

        void Report(GuidedStep step, StepState state, string text)
        {
            progress?.Report(new GuidedProgress(step, state, text));
            // Each step adds at most one entry here, because only its final report is kept.
            if (state != StepState.Running) steps.Add(new GuidedStepResult(step, state, text));
        }

        async Task Guarded(GuidedStep step, bool enabled, string runningText,
            Func<Task<(StepState, string)>> work)
        {
            // Checked before every step, including those not enabled. A cancelled token therefore
            // stops the run with an exception instead of returning a partial GuidedResult.
            ct.ThrowIfCancellationRequested();
            // Skipped steps are still listed, so the result shows every step in its fixed order.
            if (!enabled) { Report(step, StepState.Skipped, "Étape non demandée."); return; }
            Report(step, StepState.Running, runningText);
            try
            {
                var (state, text) = await work();
                Report(step, state, text);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any error except cancellation marks only this step as failed. An
                // OperationCanceledException raised inside the work also passes through this
                // filter and ends the run.
                Report(step, StepState.Failed, ex.Message);
            }
        }

        // The enabled flag is fixed to true, and the report taken here is the reference for the
        // closing comparison.
        await Guarded(GuidedStep.Diagnostic, true, "Analyse du PC…", async () =>
        {
            before = await diagnostic.RunAsync(ct);
            // The baseline is stored before anything is changed, so it reflects the machine as it
            // was found.
            intervention.SaveBaseline(HealthSnapshot.From(before));
            var problems = before.Problems.Count();
            return (StepState.Done,
                $"Score {before.Score}/100 ({before.Grade}), {problems} point{(problems > 1 ? "s" : "")} à améliorer.");
        });

        await Guarded(GuidedStep.RestorePoint, true, "Création du point de restauration…", async () =>
        {
            // Its own failure or unsuccessful result never stops the later steps.
            var result = await restorePoints.CreateAsync("Avant optimisation guidée (ValteFen)", ct);
            if (result.Success)
            {
                activity.Append(ActivityCategory.RestorePoint, "Point de restauration créé", "Avant : optimisation guidée");
                return (StepState.Done, "Retour en arrière possible à tout moment.");
            }
            // Not an error: the intervention goes on with a warning.
            return (StepState.Warning,
                (result.Error ?? "Windows n'a pas pu créer de point de restauration.") +
                " L'intervention continue : chaque modification reste annulable depuis ValteFen.");
        });

        await Guarded(GuidedStep.Cleanup, options.Cleanup, "Recherche des fichiers inutiles…", async () =>
        {
            // Only the categories the maintenance planner selects for automatic cleanup are
            // cleaned, never everything the scan found.
            var safe = MaintenancePlanner.AutomaticCleanup(await cleanup.ScanAsync(ct));
            if (safe.Count == 0) return (StepState.Done, "Rien à nettoyer.");
            var results = await cleanup.CleanAsync(safe, null, ct);
            // Writes the outer total, which is the sum over all cleaned categories, including
            // those that freed nothing.
            freed = results.Sum(r => r.Result.FreedBytes);
            if (freed > 0)
                activity.Append(ActivityCategory.Cleanup, "Optimisation guidée : nettoyage",
                    string.Join(", ", results.Where(r => r.Result.FreedBytes > 0).Select(r => r.Category.Title)),
                    freed);
            // A category that reports an error turns the step into a warning but does not discard
            // the bytes freed by the others.
            var failed = results.Count(r => r.Error != null);
            return (failed == 0 ? StepState.Done : StepState.Warning,
                InventoryReport.Size((ulong)freed) + " libérés" +
                (failed > 0 ? $", {failed} catégorie(s) en erreur." : "."));
        });

        await Guarded(GuidedStep.Apps, options.Apps, "Recherche des applications imposées…", async () =>
        {
            var installed = await apps.ListAsync(ct);
            // Only apps whose rule verdict is Remove are targeted; other verdicts are left
            // installed.
            var removable = installed.Where(a => a.Rule.Verdict == AppVerdict.Remove).ToList();
            if (removable.Count == 0)
                return (StepState.Done, "Aucune application imposée à retirer.");

            var results = await apps.RemoveAsync(removable, ct);
            var removed = results.Count(r => r.Success);
            if (removed > 0)
                activity.Append(ActivityCategory.Apps, "Optimisation guidée : applications retirées",
                    string.Join(", ", removable.Where(a => results.Any(r => r.Success && r.PackageFullName == a.Package.PackageFullName)).Select(a => a.Rule.Label)));
            // Done only when every removal succeeded. For example, 3 of 4 gives "3 applications
            // retirées, 1 impossible(s) à retirer."
            return (removed == results.Count ? StepState.Done : StepState.Warning,
                $"{removed} application{(removed > 1 ? "s" : "")} retirée{(removed > 1 ? "s" : "")}" +
                (removed < results.Count ? $", {results.Count - removed} impossible(s) à retirer." : "."));
        });

        await Guarded(GuidedStep.Startup, options.Startup, "Analyse des programmes au démarrage…", async () =>
        {
            // Keeps only entries that are currently enabled and whose verdict is Disable or
            // Broken.
            var unneeded = startup.List()
                .Where(e => e.Item.Enabled && e.Verdict is StartupVerdict.Disable or StartupVerdict.Broken)
                .ToList();
            if (unneeded.Count == 0)
                return (StepState.Done, "Aucun programme inutile au démarrage.");

            var outcome = await startup.SetEnabledAsync(unneeded.Select(e => e.Item).ToList(), false, ct);
            var disabled = outcome.Outcomes.Count(o => o.Success);
            if (disabled > 0)
                activity.Append(ActivityCategory.Startup, "Optimisation guidée : programmes au démarrage désactivés",
                    string.Join(", ", unneeded.Zip(outcome.Outcomes).Where(p => p.Second.Success).Select(p => p.First.DisplayName)));
            return (disabled == unneeded.Count ? StepState.Done : StepState.Warning,
                $"{disabled} programme{(disabled > 1 ? "s" : "")} désactivé{(disabled > 1 ? "s" : "")} au démarrage.");
        });

        await Guarded(GuidedStep.Tweaks, options.Tweaks, "Application des optimisations sûres…", async () =>
        {
            // Refreshes at most once. A catalogue still incomplete afterwards ends the step with a
            // warning and applies nothing.
            if (!catalog.IsFullCatalog)
                await catalog.RefreshAsync();
            if (!catalog.IsFullCatalog)
                return (StepState.Warning,
                    "Catalogue des optimisations indisponible (connexion Internet ?).");

            // The current build narrows the safe profile to tweaks that fit this Windows version.
            var build = WindowsVersion.CurrentBuild();
            var pending = TweakCatalog.For(catalog.Tweaks, TweakProfile.Safe, build)
                .Where(t => t.Recommended && engine.IsSupported(t) && engine.GetState(t) != TweakState.Applied)
                .ToList();
            if (pending.Count == 0) return (StepState.Done, "Optimisations déjà en place.");

            var result = await engine.ApplyAsync("Optimisation guidée : profil Sûr", pending,
                RestorePointPolicy.None, ct);
            var applied = result.Outcomes.Count(o => o.Success);
            if (applied > 0)
                activity.Append(ActivityCategory.Tweaks, "Optimisation guidée : profil Sûr",
                    string.Join(", ", result.Outcomes.Where(o => o.Success).Select(o => o.Title)));
            // For example, 5 pending with 4 successes gives "4 optimisations appliquées, 1 en
            // échec."
            return (applied == pending.Count ? StepState.Done : StepState.Warning,
                $"{applied} optimisation{(applied > 1 ? "s" : "")} appliquée{(applied > 1 ? "s" : "")}" +
                (applied < pending.Count ? $", {pending.Count - applied} en échec." : "."));
        });

        // Both the option and the delegate are needed for this step to run.
        await Guarded(GuidedStep.Maintenance, options.Maintenance && scheduleMaintenance != null,
            "Programmation de la maintenance automatique…", () =>
        {
            var (done, message) = scheduleMaintenance();
            // The delegate is synchronous, so its result is wrapped in a completed task to fit the
            // wrapper.
            return Task.FromResult((done ? StepState.Done : StepState.Warning, message));
        });

        // Closing measure: the same diagnostic, to compare with the first one.
        await Guarded(GuidedStep.FinalDiagnostic, true, "Nouvelle analyse du PC…", async () =>
        {
            after = await diagnostic.RunAsync(ct);
            // Signed difference: the closing diagnostic can find a lower score, and the
            // wording must not display "de mieux" in that case.
            var better = before != null ? after.Score - before.Score : 0;
            return (StepState.Done, $"Score {after.Score}/100 ({after.Grade})" +
                (better > 0 ? $", soit {better} point{(better > 1 ? "s" : "")} de mieux." : "."));
        });

        // A diagnostic that failed leaves its report null here, and freed is 0 unless cleanup ran.
        return new GuidedResult(steps, before, after, freed);
    }
}
