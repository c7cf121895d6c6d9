// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: only the
// members ValteFen.App calls.
namespace Wpf.Ui.Controls;

/// <summary>Look of a button.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
}
