/*
 * Collects a system inventory through the injected collector and turns it into observable disk
 * rows and titled section cards with icons, plus a collection timestamp and a notice when the app
 * lacks administrator rights. The last inventory is kept so the copy command can render it as text
 * to the clipboard, and so the battery card and battery-report command know whether a battery
 * exists. One IsBusy flag disables the refresh, copy and battery-report commands while any of them
 * runs. Each command reports its outcome through Message. EnsureLoadedAsync starts the first
 * refresh on demand.
 */
using System.Collections.ObjectModel;
using ValteFen.Core.Repair;
using ValteFen.Core.Safety;
using ValteFen.Core.SystemInfo;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Le relevé du PC, présenté trié par sujet.
/// </summary>
public sealed partial class SystemInfoViewModel : ObservableObject
{
    private readonly IInventoryCollector _collector;
    /// <summary>
    /// Stays null until a collection succeeds, and keeps the previous inventory if a later one
    /// throws; CanCopy and HasBattery both read it.
    /// </summary>
    private SystemInventory? _inventory;

    public SystemInfoViewModel(IInventoryCollector collector)
    {
        _collector = collector;
        Sections = new ObservableCollection<InfoSectionRow>();
        Disks = new ObservableCollection<DiskRow>();
    }

    public ObservableCollection<InfoSectionRow> Sections { get; }
    public ObservableCollection<DiskRow> Disks { get; }

    /// <summary>
    /// Changing IsBusy re-evaluates CanExecute on all three commands, so their buttons are disabled
    /// while any operation runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(CopyCommand), nameof(BatteryReportCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string? collectedText;

    /// <summary>Encadré d'information, si l'appli n'est pas administrateur.</summary>
    [ObservableProperty]
    private string? adminNote;

    [ObservableProperty]
    private string? message;

    public async Task EnsureLoadedAsync()
    {
        // Loads at most once: skipped when an inventory already exists or a load is in progress;
        // after a failed load _inventory is still null, so the next call retries.
        if (_inventory is null && !IsBusy) await RefreshAsync();
    }

    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // Set before the await so the commands are disabled during collection; there is no catch,
        // so a collector exception reaches the caller after finally clears IsBusy.
        IsBusy = true;
        Message = null;
        try
        {
            var inventory = await _collector.CollectAsync();
            _inventory = inventory;

            // Cleared before refilling so a refresh replaces the rows instead of appending to
            // them.
            Disks.Clear();
            foreach (var disk in inventory.Disks) Disks.Add(new DiskRow(disk));

            Sections.Clear();
            foreach (InfoSection section in InventoryReport.Sections(inventory))
                Sections.Add(new InfoSectionRow(section.Title, Icon(section.Kind), section.Items));

            // Day/month/year then 24-hour hours:minutes; the quoted à is literal text inside the
            // format.
            CollectedText = $"Relevé du {inventory.CollectedAt:dd/MM/yyyy 'à' HH:mm}";
            // La carte « Batterie » n'apparaît que si le PC en a une.
            OnPropertyChanged(nameof(HasBattery));
            AdminNote = inventory.IsAdministrator
                ? null
                : "ValteFen n'a pas les droits administrateur : la température, l'usure des "
                + "disques et la puce TPM ne peuvent pas être lues.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The null-forgiving use of _inventory in Copy relies on this guard.
    /// </summary>
    private bool CanCopy => !IsBusy && _inventory is not null;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void Copy()
    {
        try
        {
            System.Windows.Clipboard.SetText(InventoryReport.ToText(_inventory!));
            Message = "Informations copiées : collez-les dans un e-mail, un devis ou une demande d'assistance.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, so
            // the user is asked to retry rather than the app failing.
            Message = "Le presse-papiers est occupé par une autre application. Réessayez.";
        }
    }

    /// <summary>Le PC a une batterie (PC portable) : la carte apparaît.</summary>
    public bool HasBattery => _inventory?.Battery is not null;
    public SymbolRegular BatteryIcon => SymbolRegular.Battery024;

    private bool CanBatteryReport => !IsBusy && HasBattery;

    /// <summary>
    /// Fait créer par Windows le rapport de batterie dans les Documents de
    /// l'utilisateur, puis l'ouvre.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBatteryReport))]
    private async Task BatteryReportAsync()
    {
        IsBusy = true;
        Message = "Création du rapport de batterie…";
        try
        {
            // The file name is derived from today's date, inside the session user's Documents
            // folder; GenerateAsync returns null when Windows did not write the report.
            string path = BatteryReport.DefaultPath(SessionUser.Current.Documents, DateTime.Today);
            string? written = await BatteryReport.GenerateAsync(new WindowsCommandRunner(), path);

            if (written is null)
            {
                Message = "Windows n'a pas pu créer le rapport de batterie.";
                return;
            }

            Message = $"Rapport enregistré dans vos Documents : {System.IO.Path.GetFileName(written)}.";
            // The path is wrapped in quotes so spaces in the Documents path do not split the
            // argument passed to explorer.exe.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{written}\"")
                    { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException
                                        or UnauthorizedAccessException
                                        or System.ComponentModel.Win32Exception)
        {
            // Only these four exception types become a message; any other exception propagates,
            // and finally still clears IsBusy.
            Message = "Le rapport de batterie n'a pas pu être créé : " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Kinds not listed here, such as disks, fall back to the generic Info24 icon.
    /// </summary>
    private static SymbolRegular Icon(InfoSectionKind kind) => kind switch
    {
        InfoSectionKind.Windows => SymbolRegular.Desktop24,
        InfoSectionKind.Processor => SymbolRegular.Chip24,
        InfoSectionKind.Memory => SymbolRegular.MemoryArrowCircle24,
        InfoSectionKind.Battery => SymbolRegular.Battery024,
        InfoSectionKind.Network => SymbolRegular.ArrowSwap24,
        InfoSectionKind.Temperatures => SymbolRegular.Temperature24,
        _ => SymbolRegular.Info24
    };
}

/// <summary>Une carte d'inventaire.</summary>
public sealed record InfoSectionRow(string Title, SymbolRegular Icon, IReadOnlyList<InfoItem> Items);
