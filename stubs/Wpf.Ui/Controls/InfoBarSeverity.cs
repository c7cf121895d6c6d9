// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: only the
// members ValteFen.App calls.
namespace Wpf.Ui.Controls;

/// <summary>Severity of a message bar; the default is Informational.</summary>
public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}
