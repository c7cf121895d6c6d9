/*
 * Holds one registry policy that locks a browser: its kind, the value shown, the registry value
 * holding it and the companion values removed along with it. KindLabel gives a French label per
 * kind, and any other kind gets the proxy label.
 */
using ValteFen.Core.Actions;

namespace ValteFen.Core.Protection;

public sealed record BrowserPolicy(
    string Browser,
    PolicyKind Kind,
    string Value,
    RegistryLocation Location,
    IReadOnlyList<RegistryLocation> Companions)
{
    public string KindLabel => Kind switch
    {
        PolicyKind.ForcedExtension => "Extension installée d'office",
        PolicyKind.Homepage => "Page d'accueil imposée",
        PolicyKind.StartupPages => "Page imposée au lancement",
        PolicyKind.NewTabPage => "Page « Nouvel onglet » imposée",
        PolicyKind.SearchEngine => "Moteur de recherche imposé",
        _ => "Proxy imposé au navigateur",
    };

    public string? ExtensionName { get; init; }
}
