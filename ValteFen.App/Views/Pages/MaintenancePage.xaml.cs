using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Maintenance automatique.</summary>
public partial class MaintenancePage : Page
{
    private readonly MaintenanceViewModel _viewModel;

    public MaintenancePage(MaintenanceViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every visit, so the settings and the last run are read afresh.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.LoadAsync();
}
