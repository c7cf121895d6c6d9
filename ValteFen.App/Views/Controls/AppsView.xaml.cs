using System.Windows.Controls;

namespace ValteFen.App.Views.Controls;

/// <summary>La vue des applications préinstallées.</summary>
public partial class AppsView : UserControl
{
    /// <summary>
    /// The code-behind only loads the markup; this view has no handlers here.
    /// </summary>
    public AppsView()
    {
        InitializeComponent();
    }
}
