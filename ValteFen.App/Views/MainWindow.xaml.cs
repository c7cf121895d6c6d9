using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

using ValteFen.App.Services;
using ValteFen.App.ViewModels;
using ValteFen.App.Views.Pages;
using Wpf.Ui;

namespace ValteFen.App.Views;

/// <summary>La fenêtre principale : la liste des pages, la recherche et la page affichée.</summary>
public partial class MainWindow : Window
{
    /// <summary>One entry of the page list.</summary>
    private sealed record PageItem(string Title, Type Page);

    private static readonly IReadOnlyList<PageItem> AllPages =
    [
        new("Tableau de bord", typeof(DashboardPage)),
        new("Optimisation guidée", typeof(GuidedPage)),
        new("Nettoyage", typeof(CleanupPage)),
        new("Gros fichiers", typeof(FilesPage)),
        new("Espace disque", typeof(DiskUsagePage)),
        new("Démarrage", typeof(StartupAppsPage)),
        new("Mémoire", typeof(RamPage)),
        new("Logiciels", typeof(SoftwarePage)),
        new("Optimisations", typeof(TweaksPage)),
        new("Maintenance", typeof(MaintenancePage)),
        new("Réparation", typeof(RepairPage)),
        new("Pilotes", typeof(DriversPage)),
        new("Réseau", typeof(NetworkPage)),
        new("Navigateurs", typeof(BrowsersPage)),
        new("Restauration", typeof(RestorePointsPage)),
        new("Infos système", typeof(SystemInfoPage)),
        new("Rapport", typeof(ReportPage)),
        new("Assistance", typeof(SupportPage)),
        new("Licence", typeof(LicensePage)),
    ];

    private readonly INavigationService _navigation;
    private readonly DisplayModeService _display;
    private readonly SoftwareViewModel _software;

    public MainWindow(MainWindowViewModel viewModel, INavigationService navigation, DisplayModeService display,
        SoftwareViewModel software)
    {
        _navigation = navigation;
        _display = display;
        _software = software;
        DataContext = viewModel;
        InitializeComponent();

        display.Changed += (_, _) => ShowPageList();
        ShowPageList();
        navigation.SetNavigationControl(RootFrame);
        navigation.Navigate(typeof(DashboardPage));
    }

    /// <summary>
    /// Simple display lists only the client pages, the ones the search offers in that mode; the
    /// page on screen stays selected if listed.
    /// </summary>
    private void ShowPageList()
    {
        PageList.ItemsSource = _display.IsSimple ? AllPages.Where(p => FeatureSearch.ClientPages.Contains(p.Page)).ToList() : AllPages;
        SelectCurrentPage();
    }

    private void OnPageChosen(object sender, SelectionChangedEventArgs e)
    {
        // A selection that only mirrors the page on screen navigates nowhere.
        if (PageList.SelectedItem is PageItem item && RootFrame.Content?.GetType() != item.Page)
        {
            _navigation.Navigate(item.Page);
        }
    }

    /// <summary>Pages also open from the view models and the search, so the list follows the frame.</summary>
    private void OnNavigated(object sender, NavigationEventArgs e) => SelectCurrentPage();

    private void SelectCurrentPage()
    {
        var current = RootFrame.Content?.GetType();
        PageList.SelectedItem = PageList.Items.OfType<PageItem>().FirstOrDefault(p => p.Page == current);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        IReadOnlyList<FeatureEntry> found = string.IsNullOrWhiteSpace(SearchBox.Text)
            ? []
            : FeatureSearch.Find(SearchBox.Text, _display.IsSimple);
        SearchResults.ItemsSource = found;
        SearchResults.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Enter opens the first result.</summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SearchResults.Items.Count > 0)
        {
            Open((FeatureEntry)SearchResults.Items[0]);
        }
    }

    private void OnSearchResultChosen(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResults.SelectedItem is FeatureEntry entry)
        {
            Open(entry);
        }
    }

    /// <summary>
    /// A Logiciels entry opens on its own tab: the tab is chosen before the page shows, so the
    /// page loads that tab rather than the last one shown.
    /// </summary>
    private void Open(FeatureEntry entry)
    {
        if (entry.Tab is { } tab)
        {
            _software.SelectTabCommand.Execute(tab);
        }

        _navigation.Navigate(entry.Page);
        SearchBox.Clear();
    }
}
