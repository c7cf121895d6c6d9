/*
 * Manages startup entries and expert entries through StartupViewModel, refreshing the list
 * whenever the page loads. The two toggle handlers turn switch clicks on rows into the view
 * model's toggle commands, passing the clicked row.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Démarrage (programmes au démarrage + Expert) : gestionnaire de démarrage.</summary>
public partial class StartupAppsPage : System.Windows.Controls.Page
{
    private readonly StartupViewModel _viewModel;

    public StartupAppsPage(StartupViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Refreshes unconditionally, so each visit reloads the startup entries.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.RefreshAsync();

    private async void OnToggleChanged(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not toggles bound to a StartupRow.
        if (sender is not ToggleButton { DataContext: StartupRow row } toggle)
        {
            return;
        }

        // A null IsChecked counts as false. The command runs only when the toggle differs from the
        // row's IsEnabled, so an event raised when both already match does not toggle again.
        if (toggle.IsChecked.GetValueOrDefault() != row.IsEnabled)
        {
            await _viewModel.ToggleCommand.ExecuteAsync(row);
        }
    }

    private async void OnExpertToggleChanged(object sender, RoutedEventArgs e)
    {
        // Same pattern as OnToggleChanged, applied to ExpertRow and the expert command.
        if (sender is not ToggleButton { DataContext: ExpertRow row } toggle)
        {
            return;
        }

        if (toggle.IsChecked.GetValueOrDefault() != row.IsEnabled)
        {
            await _viewModel.ToggleExpertCommand.ExecuteAsync(row);
        }
    }
}
