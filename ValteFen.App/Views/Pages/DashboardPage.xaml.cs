using System.Windows;
using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Tableau de bord.</summary>
public partial class DashboardPage : Page
{
    private readonly DashboardViewModel _viewModel;

    public DashboardPage(DashboardViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// The maintenance card is re-read on each display, since the Maintenance page and the guided
    /// run change it. The diagnostic starts on the first display only; later visits keep the report.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _viewModel.RefreshCare();
        _viewModel.EnsureDiagnosticStarted();
    }
}
