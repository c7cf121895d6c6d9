/*
 * Hosts the restore point manager, binding to RestorePointsViewModel and asking it to load its
 * data when the page loads.
 */
using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Restauration : gestionnaire des points de restauration Windows.</summary>
public partial class RestorePointsPage : Page
{
    private readonly RestorePointsViewModel _viewModel;

    public RestorePointsPage(RestorePointsViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Event handlers must return void, so the handler is async void and awaits the view model's
    /// load.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.EnsureLoadedAsync();
}
