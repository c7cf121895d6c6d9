using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Mémoire.</summary>
public partial class RamPage : Page
{
    private readonly RamViewModel _viewModel;

    public RamPage(RamViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every visit, so the settings and the process list are read afresh.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.LoadAsync();
}
