// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: navigation
// done with a plain WPF Frame that the main window hands over.
using System.Windows.Controls;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui;

/// <summary>
/// Shows in the navigation frame the page that the page provider gives for a type. A request made
/// before the frame is set is kept and carried out when it is set.
/// </summary>
public class NavigationService(INavigationViewPageProvider pageProvider) : INavigationService
{
    private Frame? _frame;
    private Type? _pending;

    public void SetNavigationControl(Frame frame)
    {
        _frame = frame;
        if (_pending is { } pending)
        {
            _pending = null;
            Navigate(pending);
        }
    }

    public bool Navigate(Type pageType)
    {
        if (_frame is null)
        {
            _pending = pageType;
            return false;
        }

        if (pageProvider.GetPage(pageType) is not { } page)
        {
            return false;
        }

        return _frame.Navigate(page);
    }
}
