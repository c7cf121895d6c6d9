// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: only the
// members ValteFen.App calls.
namespace Wpf.Ui.Abstractions;

/// <summary>Gives the page instance to show for a page type.</summary>
public interface INavigationViewPageProvider
{
    object? GetPage(Type pageType);
}
