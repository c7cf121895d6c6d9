/*
 * Hosts the system tweaks, binding to TweaksViewModel and calling LoadAsync when the page loads.
 */
using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Astuces : réglages système.</summary>
public partial class TweaksPage : Page
{
    private readonly TweaksViewModel _viewModel;

    public TweaksPage(TweaksViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// LoadAsync is called on every Loaded event, including repeat visits.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.LoadAsync();
}
