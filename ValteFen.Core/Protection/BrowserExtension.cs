using System.Text.Json;
using ValteFen.Core.Actions;

namespace ValteFen.Core.Protection;

/// <summary>
/// An extension found in a browser profile.
/// </summary>
public sealed record BrowserExtension(
    string Browser,
    string Profile,
    string Id,
    string Name,
    string Version,
    ExtensionOrigin Origin,
    bool? Enabled)
{
    /// <summary>
    /// An extension a person did not install themselves is suspicious
    /// unless it is known to be disabled.
    /// </summary>
    public bool IsSuspicious =>
        Origin != ExtensionOrigin.OfficialStore && Enabled != false;
}
