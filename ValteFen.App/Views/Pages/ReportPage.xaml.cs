/*
 * Shows the report: the injected ReportViewModel becomes the data context, and OnLoaded calls its
 * synchronous Refresh.
 */
using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Rapport.</summary>
public partial class ReportPage : Page
{
    private readonly ReportViewModel _viewModel;

    public ReportPage(ReportViewModel viewModel)
    {
        _viewModel = viewModel;
        // Set before InitializeComponent so that bindings in the markup resolve against the view
        // model.
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Loaded fires again whenever the page re-enters the visual tree, so the report refreshes on
    /// each visit.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel.Refresh();
}
