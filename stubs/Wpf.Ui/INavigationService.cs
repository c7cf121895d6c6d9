// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: only the
// members ValteFen.App calls.
using System.Windows.Controls;

namespace Wpf.Ui;

/// <summary>Navigates the main window to a page, by page type.</summary>
public interface INavigationService
{
    /// <summary>The frame that shows the pages (set by the main window).</summary>
    void SetNavigationControl(Frame frame);

    bool Navigate(Type pageType);
}
