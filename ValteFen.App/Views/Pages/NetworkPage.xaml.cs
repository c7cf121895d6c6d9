using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Réseau.</summary>
public partial class NetworkPage : Page
{
    private readonly NetworkViewModel _viewModel;

    public NetworkPage(NetworkViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// The connections are read on the first visit only; Actualiser reads them again.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.EnsureLoadedAsync();
}
