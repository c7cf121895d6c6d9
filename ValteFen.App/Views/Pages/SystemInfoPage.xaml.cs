/*
 * Shows system information, binding to SystemInfoViewModel and asking it to load its data when the
 * page loads.
 */
using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Système.</summary>
public partial class SystemInfoPage : Page
{
    private readonly SystemInfoViewModel _viewModel;

    public SystemInfoPage(SystemInfoViewModel viewModel)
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
