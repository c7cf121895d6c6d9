// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: only the
// members ValteFen.App calls.
namespace Wpf.Ui.Controls;

/// <summary>Button that closed a <see cref="MessageBox"/>.</summary>
public enum MessageBoxResult
{
    /// <summary>Close button, or the window closed without a choice.</summary>
    None,
    Primary,
}
