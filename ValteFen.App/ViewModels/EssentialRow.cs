using ValteFen.Core.Software;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Un logiciel du catalogue « Logiciels essentiels » (section outils) : une
/// ligne cochable par logiciel. Une ligne déjà présente sur le poste ne peut
/// pas être cochée (déjà installée) : <c>CanSelect</c> suit <c>IsInstalled</c>.
/// </summary>
public sealed partial class EssentialRow : ObservableObject
{
    private readonly Action _selectionChanged;
    public EssentialRow(EssentialSoftware software, Action selectionChanged)
    {
        // Assigned first so the callback exists before any change to IsSelected.
        _selectionChanged = selectionChanged;
        Software = software;
    }

    public EssentialSoftware Software { get; }

    public string Name => Software.Name;

    public string Description => Software.Description;

    public string Category => Software.Category;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelect))]
    public partial bool IsInstalled { get; set; }

    /// <summary>Pas coché d'office : rien n'est installé sans demande explicite.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }
    [ObservableProperty]
    public partial Brush? StatusBrush { get; set; }

    public bool CanSelect => !IsInstalled;

    /// <summary>
    /// Fires on every change, including one made from code. The caller's count therefore follows
    /// each checkbox.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}
