using System;

namespace ValteFen.Core.Diagnostics;

/// <summary>Explication d'un code d'arrêt (Blue Screen of Death).</summary>
/// <param name="Explanation">Texte complet, accents compris.</param>
/// <param name="Advice">Piste de remédiation courte.</param>
public sealed record BugCheckInfo(string Name, string Explanation, string Advice, CrashCause Cause);

/// <summary>
/// Info is looked up again on every access.
/// </summary>
public sealed record BlueScreen(DateTime Date, uint Code)
{
    /// <summary>Description tirée de la base locale des codes d'arrêt.</summary>
    public BugCheckInfo Info => BugChecks.Describe(Code);

    /// <summary>
    /// Always eight uppercase hex digits, so code 0x7E shows as 0x0000007E.
    /// </summary>
    public string CodeText => $"0x{Code:X8}";
}
