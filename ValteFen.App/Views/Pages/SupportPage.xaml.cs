/*
 * Hosts the support page, binding to SupportViewModel and calling its synchronous Refresh when the
 * page loads.
 */
using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Assistance.</summary>
public partial class SupportPage : Page
{
    private readonly SupportViewModel _viewModel;

    public SupportPage(SupportViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Loaded fires again on each visit, so Refresh reruns every time.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel.Refresh();
}
