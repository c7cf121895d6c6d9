namespace ValteFen.Core.Software;
/// <summary>
/// Where a program is installed.
/// </summary>
public enum ProgramScope
{
    /// <summary>An HKLM uninstall key - installed for the whole machine.</summary>
    Machine,
    /// <summary>An HKCU uninstall key - installed for the current user.</summary>
    User,
}
/// <summary>Why a program is considered unwanted.</summary>
public enum UnwantedKind
{
    /// <summary>
    /// Adware is zero, so a kind that is never set reads as Adware.
    /// </summary>
    Adware,
    Scareware,
    Bundled,
    Redundant,
}
/// <summary>
/// What a winget upgrade or uninstall did.
/// </summary>
public enum WingetOutcome
{
    /// <summary>
    /// Success is zero, so an outcome that is never set reads as Success. RebootRequired and
    /// AlreadyUpToDate are kept apart from it.
    /// </summary>
    Success,
    /// <summary>Worked, but Windows cannot finish until the computer restarts.</summary>
    RebootRequired,
    /// <summary>Nothing to do - already on the newest version.</summary>
    AlreadyUpToDate,
    /// <summary>Anything else.</summary>
    Failed,
}
/// <summary>
/// What kind of leftover a program left behind.
/// </summary>
public enum LeftoverKind
{
    /// <summary>The program is gone but its install folder is still there.</summary>
    InstallFolder,
    /// <summary>A folder of application data left behind.</summary>
    AppData,
}
