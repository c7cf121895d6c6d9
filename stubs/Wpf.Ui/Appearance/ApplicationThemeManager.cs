// Stand-in for the WPF-UI library (Wpf.Ui), which no package registry here serves: follows the
// Windows light/dark setting with plain WPF brushes.
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Wpf.Ui.Appearance;

/// <summary>Applies the Windows app theme (light or dark) to the application resources.</summary>
public static class ApplicationThemeManager
{
    public static void ApplySystemTheme()
    {
        if (Application.Current is not { } app)
        {
            return;
        }

        // 0 = dark apps, 1 or missing = light apps.
        var light = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is not int value || value != 0;

        app.Resources["ApplicationBackgroundBrush"] = new SolidColorBrush(light ? Color.FromRgb(0xF3, 0xF3, 0xF3) : Color.FromRgb(0x20, 0x20, 0x20));
        app.Resources["TextFillColorPrimaryBrush"] = new SolidColorBrush(light ? Color.FromRgb(0x1A, 0x1A, 0x1A) : Colors.White);
    }
}
