/*
 * Hosts the software page, binding to SoftwareViewModel and asking it to load its data when the
 * page loads.
 */
using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Logiciels.</summary>
public partial class SoftwarePage : Page
{
    private readonly SoftwareViewModel _viewModel;

    public SoftwarePage(SoftwareViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Loaded can fire on every visit, and the load call runs each time.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.EnsureLoadedAsync();
}
