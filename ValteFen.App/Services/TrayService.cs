using ValteFen.Core.Settings;
using Forms = System.Windows.Forms;

namespace ValteFen.App.Services;

/// <summary>
/// Icône de la zone de notification : rouvre la fenêtre, mène à l'assistance ou quitte, et porte
/// les bulles de la maintenance. Tous les appels se font sur le thread de l'interface.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly SettingsStore _settings;
    private Forms.NotifyIcon? _icon;

    public TrayService(SettingsStore settings) => _settings = settings;

    public event EventHandler? OpenRequested;
    public event EventHandler? SupportRequested;
    public event EventHandler? ExitRequested;

    /// <summary>Fermer la fenêtre la cache seulement : l'outil reste dans la zone de notification.</summary>
    public bool KeepsRunningInBackground => _settings.Load().TrayEnabled;

    /// <summary>
    /// Shows the icon while the tray is enabled, and always while the window is hidden (a
    /// "--tray" start), so a hidden window can still be reopened.
    /// </summary>
    public void Refresh()
    {
        var windowShown = Application.Current?.MainWindow?.IsVisible == true;
        var visible = KeepsRunningInBackground || !windowShown;
        if (_icon is null && !visible)
        {
            return;
        }

        Icon().Visible = visible;
    }

    /// <summary>La première fermeture de la fenêtre explique où l'application est passée.</summary>
    public void ShowBackgroundHintOnce()
    {
        if (_settings.Load().TrayHintShown)
        {
            return;
        }

        ShowBalloon("ValteFen reste actif",
            "ValteFen continue en arrière-plan pour la maintenance. Double-cliquez sur l'icône pour le rouvrir, clic droit pour quitter.",
            important: false);
        _settings.Update(s => s with { TrayHintShown = true });
    }

    /// <summary>A balloon needs the icon on screen; nothing is shown while the tray is off and the window open.</summary>
    public void ShowBalloon(string title, string text, bool important)
    {
        Refresh();
        if (_icon is not { Visible: true } icon)
        {
            return;
        }

        icon.ShowBalloonTip(10_000, title, text, important ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
    }

    private Forms.NotifyIcon Icon()
    {
        if (_icon is not null)
        {
            return _icon;
        }

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Ouvrir ValteFen", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Assistance", null, (_, _) => SupportRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _icon = new Forms.NotifyIcon
        {
            Text = "ValteFen",
            // The executable's own icon; the generic one when it has none.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        // The balloons say "Cliquez pour ouvrir ValteFen".
        _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        return _icon;
    }

    /// <summary>Removes the icon at exit; otherwise it lingers until the mouse passes over it.</summary>
    public void Dispose()
    {
        if (_icon is null)
        {
            return;
        }

        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
