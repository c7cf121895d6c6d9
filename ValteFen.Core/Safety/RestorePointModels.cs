namespace ValteFen.Core.Safety;
/// <summary>
/// Whether System Restore is on, and whether the user may turn it on themselves.
/// </summary>
public enum ProtectionStatus
{
    /// <summary>Not checked yet.</summary>
    Unknown,
    /// <summary>Restore points can be taken.</summary>
    Enabled,
    /// <summary>Off, and the user can turn it on.</summary>
    Disabled,
    /// <summary>Off, and a group policy (set by the organisation, not the user) forbids turning it on.</summary>
    DisabledByPolicy,
}
/// <summary>Takes a restore point.</summary>
public interface IRestorePointService
{
    /// <summary>
    /// Callers learn the outcome from the RestorePointResult it returns. The description labels the
    /// point that is taken.
    /// </summary>
    Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default);
}
