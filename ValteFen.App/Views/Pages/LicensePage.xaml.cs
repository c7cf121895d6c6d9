using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Licence.</summary>
public partial class LicensePage : Page
{
    /// <summary>
    /// Nothing to load: the view model follows the licence manager itself.
    /// </summary>
    public LicensePage(LicenseViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
