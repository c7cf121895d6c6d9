namespace ValteFen.Core.Reports;

/// <summary>One action ValteFen carried out on Madame's behalf.</summary>
public sealed record ActivityEntry(
    DateTimeOffset Date,
    ActivityCategory Kind,
    string Title,
    string? Detail = null,
    long BytesFreed = 0);
