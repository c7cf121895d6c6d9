// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: navigation
// done with a plain WPF Frame that the main window hands over.
using System.Windows.Controls;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui;

/// <summary>Shows in the navigation frame the page that the page provider gives for a type.</summary>
public class NavigationService(INavigationViewPageProvider pageProvider) : INavigationService
{
    private Frame? _frame;

    public void SetNavigationControl(Frame frame) => _frame = frame;

    /// <summary>False while the main window has not set its frame.</summary>
    public bool Navigate(Type pageType) =>
        _frame is not null && pageProvider.GetPage(pageType) is { } page && _frame.Navigate(page);
}
