using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Navigateurs.</summary>
public partial class BrowsersPage : Page
{
    private readonly BrowsersViewModel _viewModel;

    public BrowsersPage(BrowsersViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// The browsers are scanned on the first visit only; Actualiser scans them again.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.EnsureLoadedAsync();
}
