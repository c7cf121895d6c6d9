using System.Windows.Controls;

using ValteFen.App.ViewModels;

namespace ValteFen.App.Views.Pages;

/// <summary>La page Gros fichiers et doublons.</summary>
public partial class FilesPage : Page
{
    /// <summary>
    /// Nothing to load: a search starts only when the user asks for it.
    /// </summary>
    public FilesPage(FilesViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
