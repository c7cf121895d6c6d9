using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteFen.Core.Diagnostics;

/// <summary>Une constatation diagnostique (problème ou point positif sans action).</summary>
public sealed record Finding(
    string Id,
    FindingCategory Category,
    Severity Severity,
    string Title,
    string Detail,
    string? Recommendation = null,
    FindingTarget Target = FindingTarget.None);

/// <summary>Rapport de diagnostic en lecture seule (aucune action sur la machine).</summary>
public sealed record DiagnosticReport(
    DateTimeOffset CreatedAt,
    MachineSnapshot Snapshot,
    IReadOnlyList<Finding> Findings,
    int Score)
{
    /// <summary>Note lisible dérivée du score.</summary>
    public string Grade => Score switch
    {
        >= 85 => "Excellent",
        >= 70 => "Bon",
        >= 50 => "À améliorer",
        _ => "Critique",
    };

    /// <summary>
    /// Anything not Ok counts as a problem. They are sorted by the Severity enum's numeric value,
    /// highest first, and the stable sort keeps input order within one severity.
    /// </summary>
    public IEnumerable<Finding> Problems =>
        Findings.Where(f => f.Severity != Severity.Ok).OrderByDescending(f => f.Severity);

    /// <summary>
    /// Only Ok findings land here, so no finding appears in both lists.
    /// </summary>
    public IEnumerable<Finding> Strengths => Findings.Where(f => f.Severity == Severity.Ok);

    /// <summary>
    /// Calcule la note : on retire des points selon la gravité (critique -25, attention -10,
    /// info -3, OK 0) sur 100. Une constatation « critique » est garantie d'empêcher la note
    /// d'atteindre le seuil « Bon », afin qu'elle soit bien mise en avant.
    /// </summary>
    public static int ComputeScore(IEnumerable<Finding> findings)
    {
        var all = findings.ToList();
        // Deductions have no per-category limit. Two warnings and one info give 100 - 23 = 77
        // ("Bon"). One critical alone gives 75, which the cap below lowers to 59.
        var score = 100 - all.Sum(f => f.Severity switch
        {
            Severity.Critical => 25,
            Severity.Warning => 10,
            Severity.Info => 3,
            _ => 0,
        });
        // Five criticals give -25. No deduction is negative, so only the lower bound can ever
        // apply.
        score = Math.Clamp(score, 0, 100);

        // Garantit qu'un problème critique est bien visible dans la note.
        if (all.Any(f => f.Severity == Severity.Critical))
            score = Math.Min(score, 59);

        return score;
    }
}
