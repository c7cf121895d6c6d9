namespace ValteFen.Core.Diagnostics;

/// <summary>Verdict de compatibilité Windows 11, avec les blocages, les réglages du BIOS
/// à faire et les points restant à vérifier.</summary>
public sealed record Win11Compatibility(
    Win11Verdict Verdict,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> BiosSettings,
    IReadOnlyList<string> Unknowns)
{
    /// <summary>
    /// Any verdict other than the three named ones takes the last arm. An empty list shows as empty
    /// parentheses.
    /// </summary>
    public string Label => Verdict switch
    {
        Win11Verdict.Compatible => "Compatible : mise à niveau gratuite",
        Win11Verdict.AfterBiosSettings => $"Compatible après réglage du BIOS ({string.Join(", ", BiosSettings)})",
        Win11Verdict.Incompatible => $"Non compatible ({string.Join(", ", Blockers)})",
        _ => $"À vérifier ({string.Join(", ", Unknowns)})"
    };
}
