/*
 * Wraps a leftover for display. Path and Details are read from the wrapped Leftover on each
 * access. IsSelected starts from its Preselected flag and raises change notifications.
 */
using ValteFen.Core.Software;

using CommunityToolkit.Mvvm.ComponentModel;

namespace ValteFen.App.ViewModels;

/// <summary>Reste à supprimer, avec sa case à cocher.</summary>
public sealed partial class LeftoverRow(Leftover leftover) : ObservableObject
{
    public Leftover Leftover { get; } = leftover;

    public string Path => Leftover.Path;
    /// <summary>
    /// Any kind other than InstallFolder gets the settings-or-data label, which advises keeping it
    /// for a reinstall.
    /// </summary>
    public string Details => Bytes.Format(Leftover.SizeBytes) + " · " + (Leftover.Kind == LeftoverKind.InstallFolder
            ? "dossier d'installation"
            : "réglages ou données du logiciel (sauvegardes, profils…) : à garder en cas de réinstallation");

    [ObservableProperty]
    public partial bool IsSelected { get; set; } = leftover.Preselected;
}
