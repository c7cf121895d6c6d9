/*
 * Backs the main window by exposing the licence status, the simple or complete display switch and
 * whether the process lacks administrator rights, and by offering a relaunch with elevation. After
 * construction, the only changes come from the licence and display events; the licence status is
 * rebuilt through the UI dispatcher.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using ValteFen.App.Services;
using ValteFen.Core.Safety;
using ValteFen.Licensing;

namespace ValteFen.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly LicenseManager _license;
    private readonly DisplayModeService _display;

    [ObservableProperty]
    private LicenseStatus status;

    public MainWindowViewModel(LicenseManager license, DisplayModeService display)
    {
        _license = license;
        _display = display;
        // The display service holds the mode; this only re-raises IsCompleteDisplay so bindings
        // read it again.
        display.Changed += (_, _) => OnPropertyChanged(nameof(IsCompleteDisplay));
        Status = LicenseStatus.From(license);
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.Invoke(() => Status = LicenseStatus.From(_license));

        IsLimited = !Elevation.IsAdministrator();
        SessionUser current = SessionUser.Current;
        // The note appears only when the process is elevated and its account differs from the
        // session user's.
        OtherAccountText = IsLimited || current.IsProcessUser
            ? null
            : $"ValteFen tourne avec le compte administrateur « {ShortName(SessionUser.ProcessUserName)} » : les réglages, le démarrage et le nettoyage s'appliquent bien à la session de « {ShortName(current.Name)} ».";
    }

    public bool IsCompleteDisplay
    {
        get => !_display.IsSimple;
        set => _display.SetSimple(value == false);
    }

    public bool IsLimited { get; }

    public SymbolRegular LimitedIcon => SymbolRegular.AlertUrgent20;

    public string? OtherAccountText { get; }

    [ObservableProperty]
    private string? relaunchError;

    [RelayCommand]
    private void RelaunchAsAdministrator()
    {
        bool ok = ((App)Application.Current).RelaunchAsAdministrator();
        RelaunchError = ok
            ? null
            : "Windows n'a pas accordé les droits administrateur. Réessayez et choisissez « Oui » dans la fenêtre de Windows.";
    }

    /// <summary>
    /// Keeps the part after the last backslash, so "PC\Admin" gives "Admin"; a name without one is
    /// returned unchanged.
    /// </summary>
    private static string ShortName(string account)
        => account.Contains('\\') ? account[(account.LastIndexOf('\\') + 1)..] : account;
}
