using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Espace disque.</summary>
public partial class DiskUsagePage : Page
{
    private readonly DiskUsageViewModel _viewModel;

    public DiskUsagePage(DiskUsageViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// The first visit starts the scan of the system drive; later visits keep the result.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel.EnsureStarted();
}
