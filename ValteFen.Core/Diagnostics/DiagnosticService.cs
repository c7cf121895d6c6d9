using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Orchestre le diagnostic : collecte un instantané de la machine puis l'analyse.
/// N'effectue <b>aucune action</b> sur la machine — c'est une lecture pure, sans risque.
/// </summary>
public sealed class DiagnosticService
{
    private readonly ISnapshotCollector _collector;

    public DiagnosticService(ISnapshotCollector collector)
    {
        _collector = collector;
    }

    public async Task<DiagnosticReport> RunAsync(CancellationToken ct = default)
    {
        // The token reaches only the collector. Analysis and scoring below cannot observe it.
        var snapshot = await _collector.CollectAsync(ct).ConfigureAwait(false);
        // The reference date is passed in, and CreatedAt is read separately just after.
        var findings = DiagnosticAnalyzer.Analyze(snapshot, DateTime.Today);
        return new DiagnosticReport(
            DateTimeOffset.Now,
            snapshot,
            findings,
            DiagnosticReport.ComputeScore(findings));
    }
}
