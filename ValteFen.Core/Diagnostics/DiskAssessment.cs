/*
 * Verdict, label and advice from DiskHealthAnalyzer.Assess; Reasons is empty for Good or Unknown.
 */
namespace ValteFen.Core.Diagnostics;

public sealed record DiskAssessment(
    DiskVerdict Verdict,
    string Label,
    string Advice,
    IReadOnlyList<string> Reasons);
