using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Pilotes.</summary>
public partial class DriversPage : Page
{
    private readonly DriversViewModel _viewModel;

    public DriversPage(DriversViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// The inventory is read on the first visit only; Actualiser reads it again.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.EnsureLoadedAsync();
}
