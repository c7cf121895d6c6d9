using ValteFen.Core.Software;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Un paquet du « Choix des mises à jour » (section outils) : même principe
/// que <see cref="RepairRow"/>, une ligne cochable par paquet, prévenu
/// immédiatement (et pas seulement au clic sur « Tout sélectionner » /
/// « Tout désélectionner ») quand la case change d'état toute seule, pour que
/// <see cref="SoftwareUpdatesViewModel.SelectedCount"/> reste juste en temps
/// réel.
/// </summary>
public sealed partial class SoftwareUpdateRow : ObservableObject
{
    private readonly Action _selectionChanged;
    public SoftwareUpdateRow(SoftwareUpdate update, Action selectionChanged)
    {
        // Assigned first, because setting IsSelected below already calls it.
        _selectionChanged = selectionChanged;
        Update = update;
        // Rows start checked. This assignment already fires the callback, before the row is in any
        // list.
        IsSelected = true;
    }

    public SoftwareUpdate Update { get; }

    public string Name => Update.Name;

    public string Details => $"{Update.InstalledVersion} → {Update.AvailableVersion}";

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }
    [ObservableProperty]
    public partial Brush? StatusBrush { get; set; }

    /// <summary>
    /// Fires on every change, including one made from code, so the count stays in step.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}
