namespace ValteFen.App.ViewModels;

/// <summary>Onglets de la page Logiciels ; le premier est celui ouvert par défaut.</summary>
public enum SoftwareTab
{
    Updates,
    Install,
    Programs,
    WindowsApps,
}
