/*
 * Turns the license manager's state into what the license page shows, and runs key activation,
 * recheck and transfer. LicenseStatus.From picks a badge, title, message, severity and colour
 * brush from the manager. The view model builds that status in its constructor and again in
 * Refresh. Refresh also masks the stored key and re-raises change notices that depend on license
 * state. It runs after each server action, and whenever the manager raises StateChanged, on the UI
 * dispatcher. Each server action clears the previous result message and holds IsBusy for its
 * duration, which disables the commands.
 */
using System.Windows;
using System.Windows.Media;
using ValteFen.Core.Settings;
using ValteFen.Core.Support;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Statut d'affichage de la licence (badge + message explicatif).</summary>
public sealed record LicenseStatus(
    string Badge,
    string Title,
    string Message,
    InfoBarSeverity Severity,
    System.Windows.Media.Brush BadgeBrush)
{
    /// <summary>
    /// These brushes are static and shared by every status instance; Hex freezes each one, so it is
    /// read-only and usable from any thread.
    /// </summary>
    private static readonly System.Windows.Media.Brush Grey =
        Hex("#6B7280");
    private static readonly System.Windows.Media.Brush Orange =
        Hex("#C2410C");
    private static readonly System.Windows.Media.Brush Green =
        Hex("#15803D");
    private static readonly System.Windows.Media.Brush Red =
        Hex("#B91C1C");

    private static System.Windows.Media.Brush Hex(string hex)
    {
        // A "#RRGGBB" string converts to a SolidColorBrush, which is what the cast expects.
        var brush = (System.Windows.Media.SolidColorBrush)
            new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    public static LicenseStatus From(LicenseManager manager)
    {
        // The licensed flag is checked before State, so a licensed manager shows the active badge
        // whatever its State value.
        if (manager.IsLicensed)
        {
            return new LicenseStatus(
                "Licence active",
                "Licence active",
                "Toutes les optimisations sont débloquées sur ce PC.",
                InfoBarSeverity.Success, Green);
        }

        // The default arm covers Free and any other state not listed.
        return manager.State switch
        {
            LicenseState.Checking => new LicenseStatus(
                "Vérification…", "Vérification de la licence…",
                "Connexion au serveur de licences en cours.",
                InfoBarSeverity.Informational, Grey),
            LicenseState.Denied => new LicenseStatus(
                "Licence refusée", "Licence refusée",
                LicenseManager.DescribeDenial(manager.LastServerStatus),
                InfoBarSeverity.Error, Red),
            LicenseState.Unreachable => new LicenseStatus(
                "Hors ligne", "Serveur de licences injoignable",
                "Vérifiez la connexion Internet. Les optimisations restent verrouillées jusqu'à la prochaine vérification.",
                InfoBarSeverity.Warning, Orange),
            _ => new LicenseStatus(
                "Version gratuite", "Version gratuite",
                "Le diagnostic est disponible. Activez une licence pour appliquer les optimisations.",
                InfoBarSeverity.Informational, Orange),
        };
    }
}

public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _license;
    private readonly SettingsStore _settings;

    public LicenseViewModel(LicenseManager license, SettingsStore settings)
    {
        _license = license;
        _settings = settings;
        // Refresh runs before the subscription so Status, declared with null!, is set before any
        // binding reads it.
        Refresh();
        // StateChanged may be raised off the UI thread, so Refresh is marshalled through the
        // dispatcher with a synchronous Invoke. When Application.Current is null, the refresh is
        // skipped.
        license.StateChanged += (_, _) =>
            Application.Current?.Dispatcher.Invoke(Refresh);
    }

    /// <summary>Formulation exacte de l'accord de renonciation au rétractation
    /// (art. 16 m du Code de la consommation), acceptée à l'activation.</summary>
    public string WithdrawalWaiverText =>
        "Je demande l'accès immédiat à la version complète et je renonce " +
        "expressément à mon droit de rétractation de 14 jours dès " +
        "l'activation de la licence.";

    /// <summary>Résumé de confidentialité affiché sous la saisie.</summary>
    public string PrivacySummary =>
        "Pour vérifier la licence, seuls la clé et un identifiant irréversible de ce PC sont " +
        "envoyés au serveur. Aucune statistique, aucun fichier ni historique ne quitte " +
        "l'ordinateur : le diagnostic, les journaux et les rapports restent ici.";

    /// <summary>URL de la politique de confidentialité (liens cliquables).</summary>
    public string PrivacyUrl => "https://editeur-logiciel.example/confidentialite";

    /// <summary>URL des conditions générales de vente.</summary>
    public string TermsOfSaleUrl => "https://editeur-logiciel.example/cgv";

    /// <summary>Accord de renonciation au droit de rétractation, requis pour
    /// activer une clé.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    public partial bool WithdrawalWaived { get; set; }

    /// <summary>
    /// Opens the agreement read-only as a modal owned by the main window; ShowDialog blocks until
    /// it closes.
    /// </summary>
    [RelayCommand]
    private static void ShowEula()
    {
        var window = new Views.EulaWindow(viewOnly: true)
        {
            Owner = Application.Current?.MainWindow,
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Starts as null! and is assigned by the Refresh call in the constructor.
    /// </summary>
    [ObservableProperty]
    public partial LicenseStatus Status { get; set; } = null!;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    public partial string KeyInput { get; set; } = "";

    /// <summary>
    /// Every CanExecute predicate tests IsBusy, so all three commands are re-evaluated when it
    /// flips.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand), nameof(RecheckCommand), nameof(TransferCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ResultMessage { get; set; }

    /// <summary>
    /// Only activation and transfer set this. A recheck leaves the previous severity in place while
    /// its message stays null.
    /// </summary>
    [ObservableProperty]
    public partial InfoBarSeverity ResultSeverity { get; set; } = InfoBarSeverity.Informational;

    /// <summary>Clé enregistrée, masquée (le milieu reste caché).</summary>
    [ObservableProperty]
    public partial string? MaskedStoredKey { get; set; }

    /// <summary>Identifiant court affiché pour le contact support.</summary>
    public string HardwareIdDisplay => _license.HardwareId.ShortDisplay;

    /// <summary>Ingrédients matériels de l'identifiant, en français.</summary>
    public string HardwareIdSources => string.Join(", ",
        _license.HardwareId.Sources.Select(s => s switch
        {
            "uuid" => "UUID de la carte mère",
            "board" => "n° de série de la carte mère",
            "system" => "n° de série du PC",
            "cpu" => "processeur",
            "machine" => "installation de Windows",
            _ => s,
        }));

    public string VersionText =>
        $"ValteFen {Services.AppInfo.Version} · © Welberex Welnovex";

    /// <summary>La saisie de clé n'est proposée qu'aux PC non licenciés.</summary>
    public bool CanEnterKey => !_license.IsLicensed;

    /// <summary>Les coordonnées de vente ne s'affichent qu'en version gratuite.</summary>
    public bool ShowOffer => _license.State == LicenseState.Free;

    /// <summary>Texte de la proposition commerciale.</summary>
    public string OfferText =>
        "Licence à vie pour ce PC : 30 € (TVA non applicable, art. 293 B du CGI), mises à jour comprises. " +
        "Contactez Welberex Welnovex au 01 23 45 67 89 ou par e-mail : la clé figure sur la facture.";

    /// <summary>Ouvre un nouveau message prérempli adressé au support.</summary>
    [RelayCommand]
    private static void RequestLicense()
        => Services.Shell.TryOpen(SupportContact.LicenseRequestLink());

    /// <summary>
    /// The key is trimmed only for this test, so a whitespace-only entry such as "   " gives length
    /// 0 and keeps the command disabled. ActivateAsync still receives KeyInput untrimmed.
    /// </summary>
    private bool CanActivate =>
        !IsBusy && KeyInput.Trim().Length > 0 && WithdrawalWaived;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        IsBusy = true;
        // Clears the previous result so it is not shown during the new server call.
        ResultMessage = null;
        try
        {
            var result = await _license.ActivateAsync(KeyInput);
            ResultSeverity = result.Success
                ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            ResultMessage = result.Message;
            if (result.Success)
            {
                // The key is cleared only on success, so after a failure the user can correct it.
                // In the settings update below, ?? keeps any earlier waiver timestamp, so a later
                // activation does not overwrite the first one.
                KeyInput = "";
                // Accord recueilli à l'activation (art. 16 m du Code de la
                // consommation) : horodaté ici.
                _settings.Update(s => s with
                {
                    WithdrawalWaivedAt = s.WithdrawalWaivedAt ?? DateTimeOffset.Now,
                });
            }
        }
        finally
        {
            // The finally block clears the busy state and refreshes the view even if the
            // activation call throws; the exception still propagates.
            IsBusy = false;
            Refresh();
        }
    }

    /// <summary>Vrai si une clé est enregistrée (condition des actions serveur).</summary>
    private bool CanUseStoredKey => !IsBusy && MaskedStoredKey is not null;

    /// <summary>Re-vérifie la licence enregistrée.
    /// Disponible aussi quand la clé est déjà valide, pour tester sans rien libérer.</summary>
    [RelayCommand(CanExecute = nameof(CanUseStoredKey))]
    private async Task RecheckAsync()
    {
        IsBusy = true;
        ResultMessage = null;
        try
        {
            // The returned outcome is not read. The result reaches the view only through Status,
            // rebuilt by Refresh below.
            await _license.RefreshAsync();
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    /// <summary>Libère la clé de ce PC après confirmation.
    /// Disponible aussi quand la licence est valide.</summary>
    [RelayCommand(CanExecute = nameof(CanUseStoredKey))]
    private async Task TransferAsync()
    {
        var confirm = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Transférer la licence vers un autre PC ?",
            Content = "La clé sera libérée : ce PC repassera en version gratuite, " +
                      "et vous pourrez saisir la même clé dans ValteFen sur le " +
                      "nouveau PC.\n\n" +
                      "Les optimisations déjà faites sur ce PC restent en place. " +
                      "Une clé peut changer de PC 3 fois par an.",
            PrimaryButtonText = "Transférer",
            CloseButtonText = "Annuler",
        };
        // Cancelling or closing the dialog returns here, before IsBusy or ResultMessage change, so
        // nothing is released.
        if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            return;

        IsBusy = true;
        ResultMessage = null;
        try
        {
            // The release result feeds the message bar the same way activation does. Refresh in
            // the finally block then picks up the new state and stored key.
            var result = await _license.ReleaseAsync();
            ResultSeverity = result.Success
                ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            ResultMessage = result.Message;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    /// <summary>
    /// Re-derives everything that depends on the manager's state; it runs on the UI thread after
    /// every action and state change.
    /// </summary>
    private void Refresh()
    {
        Status = LicenseStatus.From(_license);
        var key = _license.StoredKey;
        // Keeps the first 10 and last 5 characters around a fixed mask. For a 22-character key,
        // characters 0–9 and 17–21 stay visible. The key must have at least 10 characters for both
        // ranges to be valid.
        MaskedStoredKey = key is null
            ? null
            : key[..10] + "-•••••-•••••-" + key[^5..];
        // CanEnterKey and ShowOffer are computed, not observable, so their change notices are
        // raised here.
        OnPropertyChanged(nameof(CanEnterKey));
        OnPropertyChanged(nameof(ShowOffer));
        // Recheck and Transfer depend on MaskedStoredKey, which has no NotifyCanExecuteChangedFor
        // attribute, so they are re-evaluated here. ActivateCommand's inputs already notify it.
        RecheckCommand.NotifyCanExecuteChanged();
        TransferCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>Option d'intervalle de la surveillance de fond.</summary>
public sealed record IntervalOption(string Label, int Days);
