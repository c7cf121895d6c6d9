namespace ValteFen.Core.Actions;
/// <summary>Which registry root a setting lives under.</summary>
public enum RegistryHive
{
    /// <summary>
    /// HKLM is the first member, so default(RegistryHive) is HKLM.
    /// </summary>
    HKLM,
    HKCU,
}
/// <summary>What has to restart before a change takes effect. <see cref="None"/> covers
/// tweaks that work right away.</summary>
public enum RestartRequirement
{
    /// <summary>
    /// None is zero, so a requirement that is never set means no restart.
    /// </summary>
    None,
    Explorer,
    SignOut,
    Reboot,
}
/// <summary>Whether a restore point must be taken before a change runs.</summary>
public enum RestorePointPolicy
{
    /// <summary>
    /// Required is zero, so an unset policy demands a restore point.
    /// </summary>
    Required,
    BestEffort,
    None,
}
/// <summary>How a Windows service starts.</summary>
public enum ServiceStartType
{
    Automatic,
    AutomaticDelayed,
    Manual,
    Disabled,
}
/// <summary>Which set of tweaks is offered.</summary>
public enum TweakProfile
{
    Safe,
    Performance,
    Expert,
    Customize,
}
/// <summary>How risky a tweak is.</summary>
public enum TweakRisk
{
    Low,
    Medium,
    High,
}
/// <summary>Whether a tweak is in effect on this machine.</summary>
public enum TweakState
{
    NotApplied,
    Applied,
    Partial,
}
