using System.Windows.Media;
using ValteFen.Core.Drivers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValteFen.App.ViewModels;

/// <summary>A problem device: its name, an explanation and how to fix it.</summary>
public sealed record ProblemDeviceRow(string Name, string Explanation, string Advice, bool IsDisabled)
{
    /// <summary>A badge telling whether the device is in error or deliberately turned off.</summary>
    public string Badge => IsDisabled ? "Désactivé" : "En erreur";

    /// <summary>The badge's color — grey when the device was only turned off, on purpose.</summary>
    public Brush BadgeBrush => IsDisabled ? Palette.Grey : Palette.Red;
}

/// <summary>A row in the driver list, with a reassuring explanation for most of them.</summary>
public sealed record DriverRow(string Name, string Details, string StatusLabel, Brush StatusBrush, string Reason);

/// <summary>An optional driver update, selected by default.</summary>
public sealed partial class DriverUpdateRow : ObservableObject
{
    /// <summary>
    /// Called after every change of IsSelected, including the user's own toggles, so the owning
    /// view-model can react to the new selection.
    /// </summary>
    private readonly Action selectionChanged;

    /// <summary>Builds the row for a candidate update, selected by default.</summary>
    public DriverUpdateRow(DriverUpdateCandidate candidate, Action selectionChanged)
    {
        this.selectionChanged = selectionChanged;
        Candidate = candidate;
        // Assigns the backing field rather than IsSelected, so neither the change callback nor
        // PropertyChanged fires while the view-model is still building its list of rows. Every
        // update therefore starts out selected without any notification.
        isSelected = true;
    }

    /// <summary>The update driver it describes.</summary>
    public DriverUpdateCandidate Candidate { get; }

    /// <summary>The name of the installed driver it would replace.</summary>
    public string Name => Candidate.Installed.DeviceName;

    /// <summary>The provider and the dates of both drivers, with the size when it is known.</summary>
    public string Details =>
        $"{Candidate.Update.Provider} · version du {Candidate.Update.Date:dd/MM/yyyy} (installée : {Candidate.Installed.Date:dd/MM/yyyy})" +
        (Candidate.Update.SizeBytes > 0 ? " · " + Bytes.Format(Candidate.Update.SizeBytes) : "");

    /// <summary>Whether the update is included when the user asks to install the selection.</summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>Signals the view-model that the selection has changed.</summary>
    partial void OnIsSelectedChanged(bool value) => selectionChanged();
}
