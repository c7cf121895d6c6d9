// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: only the
// members ValteFen.App calls.
namespace Wpf.Ui;

/// <summary>Navigates the main window to a page, by page type.</summary>
public interface INavigationService
{
    bool Navigate(Type pageType);
}
