namespace ValteFen.Core.Drivers;

/// <summary>Un périphérique en erreur remonté par Gestionnaire de périphériques.</summary>
public sealed record ProblemDevice(string Name, string ClassName, uint ErrorCode)
{
    /// <summary>
    /// Only code 22 counts as disabled. Every other code is an error.
    /// </summary>
    public bool IsDisabled => ErrorCode == 22; // CM_PROB_DISABLED
    /// <summary>
    /// Both properties call Explain on the same code, so they always describe one problem.
    /// </summary>
    public string Explanation => DriverAnalysis.Explain(ErrorCode).Item1;
    public string Advice => DriverAnalysis.Explain(ErrorCode).Item2;
}

/// <summary>Un pilote installé avec sa signature.</summary>
public sealed record InstalledDriver(
    string? DeviceName, string ClassName, string Provider, string Version, DateTime? Date,
    string HardwareId, bool IsSigned);
