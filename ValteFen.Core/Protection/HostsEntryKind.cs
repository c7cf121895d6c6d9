namespace ValteFen.Core.Protection;
/// <summary>How a hosts line relates to the protection layers.</summary>
public enum HostsEntryKind
{
    /// <summary>Local development (localhost, *.local, ...) - shown
    /// as a finding only, never a preset.</summary>
    Local,
    /// <summary>Any other blocking line.</summary>
    Block,
    /// <summary>Blocks a name the protection relies on.</summary>
    BlocksProtection,
    /// <summary>Sends a name somewhere other than 0.0.0.0/127.0.0.1.</summary>
    Redirect,
}
