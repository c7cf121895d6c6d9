using System.Windows;

using ValteFen.Core.Legal;

namespace ValteFen.App.Views;

/// <summary>Le contrat de licence : à accepter au premier lancement, ou seulement à relire.</summary>
public partial class EulaWindow : Window
{
    /// <summary>
    /// With viewOnly, the text is only shown and Close is the one button; otherwise Accept and
    /// Refuse give the dialog result.
    /// </summary>
    public EulaWindow(bool viewOnly)
    {
        InitializeComponent();
        EulaText.Text = LegalTexts.Eula();
        if (viewOnly)
        {
            AcceptButton.Visibility = Visibility.Collapsed;
            RefuseButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
        }
    }

    private void OnAccept(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnRefuse(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
