/*
 * Wraps protection scan results (browser policies, hosts entries, browser extensions and sessions)
 * in immutable records that turn each domain object into display text and brushes for the view.
 * Each record holds one object and computes its properties on every read, so nothing is stored
 * apart from the wrapped object.
 */
using ValteFen.Core.Protection;
using ValteFen.Core.Support;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ValteFen.App.ViewModels;

/// <summary>Ligne d'affichage d'une politique imposée à un navigateur.</summary>
public sealed record PolicyRow(BrowserPolicy Policy)
{
    public string Title => Policy.Browser + " · " + Policy.KindLabel;
    /// <summary>
    /// For a forced extension with a known name, shows "name (value)"; otherwise shows the raw
    /// value alone.
    /// </summary>
    public string Value => Policy.Kind == PolicyKind.ForcedExtension && Policy.ExtensionName is { } name ? name + " (" + Policy.Value + ")" : Policy.Value;
    /// <summary>
    /// Only an HKCU location counts as this account; any other hive is shown as all accounts.
    /// </summary>
    public string Scope => Policy.Location.Hive == ValteFen.Core.Actions.RegistryHive.HKCU ? "Ce compte uniquement" : "Tous les comptes du PC";
}

/// <summary>Ligne d'affichage d'une entrée du fichier hosts.</summary>
public sealed record HostsRow(HostsEntry Entry)
{
    /// <summary>
    /// Any kind other than Redirect is shown as blocked.
    /// </summary>
    public string Title => Entry.Kind == HostsEntryKind.Redirect ? string.Join(", ", Entry.Hosts) + " → " + Entry.Address : string.Join(", ", Entry.Hosts) + " bloqué";
    /// <summary>
    /// Uses the same split as Title, so any kind other than Redirect gets the blocking text.
    /// </summary>
    public string Detail => Entry.Kind == HostsEntryKind.Redirect ? "Envoyé vers une autre adresse que le vrai site." : "Empêche Windows Update, Microsoft Defender ou l'antivirus de joindre leurs serveurs.";
}

/// <summary>Ligne d'affichage d'une extension de navigateur.</summary>
public sealed record ExtensionRow(BrowserExtension Extension)
{
    public string Name => Extension.Name;
    /// <summary>
    /// The version part is left out when Version is null.
    /// </summary>
    public string Detail => Extension.Browser + " · profil « " + Extension.Profile + " »" + (Extension.Version is null ? "" : " · version " + Extension.Version);
    /// <summary>
    /// Origins with no case here give null, meaning no badge text.
    /// </summary>
    public string? Badge => Extension.Origin switch
    {
        ExtensionOrigin.OutsideStore => "Hors boutique",
        ExtensionOrigin.Unpacked => "Mode développeur",
        ExtensionOrigin.Policy => "Imposée",
        _ => null,
    };
    /// <summary>
    /// A disabled extension gets a grey badge; any other gets orange.
    /// </summary>
    public System.Windows.Media.Brush BadgeBrush => Extension.Enabled == false ? Palette.Grey : Palette.Orange;
    public System.Windows.Media.Brush DisabledBrush => Palette.Grey;
    public bool IsDisabled => Extension.Enabled == false;
}

/// <summary>Ligne d'affichage d'une session connue de Chrome ou Edge.</summary>
public sealed record BrowserSessionRow(Guid Id, string Title, string Detail);
