/*
 * Drives the restore-points page. RefreshAsync reads the protection state through
 * SystemProtection, rebuilds Points from it, and then stores it in State, whose change recomputes
 * the status title, text, severity and empty-state flag. Create and Enable each set IsBusy, call
 * their service, log a success to the activity log and show the outcome in Message. After clearing
 * IsBusy, each then calls RefreshAsync so the list and status match the new situation. IsBusy
 * gates Refresh, Create and Enable, and the license also gates Create and Enable. Opening the
 * native dialog is the only command with no CanExecute condition.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ValteFen.Core.Reports;
using ValteFen.Core.Safety;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>
/// « Points de restauration » : état de la protection (activée / désactivée),
/// liste des points, création d'un point et activation de la protection.
/// Un bouton « Ouvrir restauration du système » ouvre la boîte de dialogue
/// native pour parcourir les points ou restaurer.
/// </summary>
public sealed partial class RestorePointsViewModel : ObservableObject
{
    private readonly SystemProtection _protection;
    private readonly IRestorePointService _restorePoints;
    private readonly LicenseManager _license;
    private readonly ActivityLog _activity;

    public RestorePointsViewModel(SystemProtection protection, IRestorePointService restorePoints, LicenseManager license, ActivityLog activity)
    {
        _protection = protection;
        _restorePoints = restorePoints;
        _license = license;
        _activity = activity;
        // License changes are posted through the WPF dispatcher rather than raised directly, and
        // they re-evaluate both licensed commands. With no current Application, the
        // null-conditional skips the notification.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            CreateCommand.NotifyCanExecuteChanged();
            EnableCommand.NotifyCanExecuteChanged();
        });
    }

    public bool IsLicensed => _license.IsLicensed;

    public ObservableCollection<RestorePointRow> Points { get; } = [];

    /// <summary>
    /// State stays null until the first read completes. While it is null, the title reads "Lecture
    /// en cours…", and both IsEnabled and CanBeEnabled are false, so Create and Enable stay
    /// disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnabled), nameof(CanBeEnabled), nameof(StatusTitle), nameof(StatusText), nameof(StatusSeverity), nameof(ShowEmpty))]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(EnableCommand))]
    public partial ProtectionState? State { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(EnableCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Vrai seulement une fois l'inventaire terminé sans erreur et sans point
    /// trouvé : <c>Points</c> commence par se vider le temps de la lecture,
    /// sans ce garde-fou la section « aucun point » aurait flashé avant même
    /// d'avoir lu l'état de la protection.
    /// </summary>
    public bool ShowEmpty => !IsBusy && State is { Error: null } && Points.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    public partial string NewPointDescription { get; set; } = "Point créé avec ValteFen";

    [ObservableProperty]
    public partial string? Message { get; set; }

    [ObservableProperty]
    public partial InfoBarSeverity MessageSeverity { get; set; }

    public bool IsEnabled => State?.Status == ProtectionStatus.Enabled;
    public bool CanBeEnabled => State?.Status == ProtectionStatus.Disabled;

    /// <summary>
    /// Removes the trailing backslash, so "C:\" becomes "C:". Before any state has been read, it
    /// falls back to "C:".
    /// </summary>
    private string DriveLabel => State?.Drive.TrimEnd('\\') ?? "C:";

    public string StatusTitle => State?.Status switch
    {
        null => "Lecture en cours…",
        ProtectionStatus.Enabled => $"Protection du système activée sur {DriveLabel}",
        ProtectionStatus.Disabled => $"Protection du système désactivée sur {DriveLabel}",
        ProtectionStatus.DisabledByPolicy => "Protection du système bloquée par une stratégie",
        _ => "État de la protection inconnu",
    };

    /// <summary>
    /// The Enabled arm counts Points, but it is only re-notified when State changes. Because
    /// RefreshAsync fills Points before assigning State, the count is already current at that
    /// moment, so three points give "3 points de restauration disponibles.". The default arm shows
    /// State.Error when one exists.
    /// </summary>
    public string StatusText => State?.Status switch
    {
        null => "",
        ProtectionStatus.Enabled => Points.Count switch
        {
            0 => "Aucun point de restauration pour l'instant.",
            1 => "1 point de restauration disponible.",
            var n => $"{n} points de restauration disponibles.",
        },
        ProtectionStatus.Disabled => "Windows ne crée aucun point de restauration : impossible de revenir en arrière après une mise à jour ou une installation qui tourne mal. Activer la protection réserve quelques Go sur le disque (Windows supprime les points les plus anciens quand la place manque).",
        ProtectionStatus.DisabledByPolicy => "Une stratégie de groupe (souvent sur les PC d'entreprise) empêche les points de restauration. Voir avec l'administrateur du PC.",
        _ => State?.Error ?? "Windows n'a pas répondu. Réessayez avec « Actualiser ».",
    };

    public InfoBarSeverity StatusSeverity => State?.Status switch
    {
        ProtectionStatus.Enabled => InfoBarSeverity.Success,
        ProtectionStatus.Disabled => InfoBarSeverity.Warning,
        _ => InfoBarSeverity.Informational,
    };

    /// <summary>
    /// Reads only once. Nothing happens if a state is already loaded or a read is running. If
    /// ReadAsync throws, State stays null, so a later call tries again.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (State is null && !IsBusy)
        {
            await RefreshAsync();
        }
    }

    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var state = await _protection.ReadAsync();
            // Points is cleared only after the await, so the old list stays visible during the
            // read. State is assigned last so that ShowEmpty and StatusText see the rebuilt list.
            // If ReadAsync throws, Points and State keep their old values, and the finally block
            // still clears IsBusy.
            Points.Clear();
            foreach (var point in state.Points)
            {
                Points.Add(new RestorePointRow(point));
            }
            State = state;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Creating requires a license, no operation in progress, enabled protection and a non-blank
    /// description. Edits to NewPointDescription re-evaluate this through its attribute.
    /// </summary>
    private bool CanCreate => IsLicensed && !IsBusy && IsEnabled && !string.IsNullOrWhiteSpace(NewPointDescription);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        IsBusy = true;
        Message = null;
        try
        {
            // The description is trimmed, so "  Avant pilote " is sent and logged as "Avant
            // pilote".
            var result = await _restorePoints.CreateAsync(NewPointDescription.Trim());
            if (result.Success)
            {
                _activity.Append(ActivityCategory.Repair, "Point de restauration créé", NewPointDescription.Trim());
            }

            MessageSeverity = result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            Message = result.Success ? "Point de restauration créé." : result.Error;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs only when the creation call did not throw. It re-reads the state so the new point
        // appears in the list. RefreshAsync leaves Message untouched, so the result message stays
        // visible.
        await RefreshAsync();
    }

    private bool CanEnable => IsLicensed && !IsBusy && CanBeEnabled;

    [RelayCommand(CanExecute = nameof(CanEnable))]
    private async Task EnableAsync()
    {
        IsBusy = true;
        Message = null;
        try
        {
            var result = await _protection.EnableAsync();
            if (result.Success)
            {
                _activity.Append(ActivityCategory.Repair, "Protection du système activée", $"Points de restauration possibles sur {DriveLabel}");
            }

            MessageSeverity = result.Success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            Message = result.Success ? "Protection du système activée. Vous pouvez créer un premier point de restauration dès maintenant." : result.Error;
        }
        finally
        {
            IsBusy = false;
        }

        // Re-reading after enabling switches the status from Disabled to Enabled. That change
        // makes CanBeEnabled false and lets CreateCommand become available.
        await RefreshAsync();
    }

    [RelayCommand]
    private void OpenSystemRestore()
    {
        try
        {
            // Only a Win32Exception is caught and shown in Message with Error severity. Any other
            // exception propagates.
            SystemProtection.OpenSystemRestore();
        }
        catch (Win32Exception ex)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = $"Impossible d'ouvrir la restauration du système : {ex.Message}";
        }
    }
}
