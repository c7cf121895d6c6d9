using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Optimisation guidée.</summary>
public partial class GuidedPage : Page
{
    /// <summary>
    /// Nothing to load: the steps are built by the view model and run only on Start.
    /// </summary>
    public GuidedPage(GuidedViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
