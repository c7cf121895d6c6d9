namespace ValteFen.Core.Startup;

/// <summary>An entry of the expert view : a scheduled task or a Windows service.</summary>
public sealed record ExpertStartupItem(
    ExpertItemKind Kind,
    string Id,
    string DisplayName,
    string? Executable,
    string When,
    bool Enabled,
    StartupVerdict Verdict,
    string Reason,
    bool ChangedByApp)
{
    /// <summary>The journal id of the tweak handling this entry.</summary>
    public string TweakId => ExpertStartup.TweakIdFor(Kind, Id);
}
