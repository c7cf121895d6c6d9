/*
 * Backs the support page: it shows contact details, opens the mail client, the phone handler and
 * Quick Assist, and copies a diagnostic report to the clipboard. Each command reports its outcome
 * through Message and MessageSeverity, using InfoBar severities. The copy command gathers the PC
 * inventory through IInventoryCollector and recent errors from ErrorJournal, and IsBusy stops it
 * from running twice at once. Open is the shared launcher: it starts a URI or file through the
 * shell and, when nothing handles it, tries a fallback or shows a warning.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using ValteFen.App.Services;
using ValteFen.Core.Support;
using ValteFen.Core.SystemInfo;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
namespace ValteFen.App.ViewModels;
public sealed partial class SupportViewModel : ObservableObject
{
    private readonly IInventoryCollector _inventory;
    private readonly ErrorJournal _journal;
    public SupportViewModel(IInventoryCollector inventory, ErrorJournal journal)
    {
        _inventory = inventory;
        _journal = journal;
    }
    public string TechnicianName => "Jean Dupont";
    public string Email => "contact@jean-dupont.example";
    public string Phone => "01 23 45 67 89";
    public SymbolRegular MailIcon => SymbolRegular.Mail24;
    public SymbolRegular PhoneIcon => SymbolRegular.Call24;
    public SymbolRegular RemoteIcon => SymbolRegular.DesktopArrowRight24;
    public SymbolRegular CopyIcon => SymbolRegular.Copy24;
    [ObservableProperty]
    public partial string? Message { get; set; }
    [ObservableProperty]
    public partial InfoBarSeverity MessageSeverity { get; set; } = InfoBarSeverity.Informational;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyForSupportCommand))]
    public partial bool IsBusy { get; set; }
    /// <summary>
    /// Recomputed on every read from the journal entries of the last 30 days; a count of 1 keeps
    /// the words singular, while 3 adds the plural s to both.
    /// </summary>
    public string JournalText
    {
        get
        {
            int count = _journal.CountSince(DateTime.Now.AddDays(-30));
            return count == 0
                ? "Aucune erreur enregistrée ces 30 derniers jours."
                : $"{count} erreur{(count > 1 ? "s" : "")} enregistrée{(count > 1 ? "s" : "")} ces 30 derniers jours : elles sont jointes aux informations copiées.";
        }
    }
    /// <summary>
    /// JournalText raises no notification of its own, so a binding only sees a new count after
    /// Refresh is called.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(JournalText));
    [RelayCommand]
    private void WriteEmail()
    {
        string body = $"Bonjour Jean,\n\n" +
                      $"[Décrivez votre problème ici]\n\n" +
                      $"---\nValteFen {AppInfo.Version} · {Environment.OSVersion.VersionString}\n" +
                      $"Les informations détaillées du PC peuvent être collées sous ce message " +
                      $"(bouton « Copier les informations pour le support »).";
        // If no mail handler is registered, the warning asks the user to write from their usual
        // mail program instead.
        Open(SupportContact.MailtoLink("ValteFen : demande d'assistance", body),
            "Aucun logiciel de messagerie n'est configuré : écrivez à contact@jean-dupont.example depuis votre messagerie habituelle.");
    }
    [RelayCommand]
    private void Call()
        => Open("tel:+33123456789",
            "Composez le 01 23 45 67 89 depuis votre téléphone.");
    [RelayCommand]
    private void CopyPhone()
    {
        System.Windows.Clipboard.SetText("01 23 45 67 89");
        MessageSeverity = InfoBarSeverity.Success;
        Message = "Numéro copié.";
    }
    [RelayCommand]
    private void StartQuickAssist()
    {
        const string target = "ms-quick-assist:";
        string fallback = Path.Combine(Environment.SystemDirectory, "quickassist.exe");
        // The Quick Assist URI is tried first, and the executable in the system directory is used
        // only if it exists. The failure message is null, and the informational text set right
        // after replaces anything Open wrote.
        Open(target, null, File.Exists(fallback) ? fallback : null);
        MessageSeverity = InfoBarSeverity.Informational;
        Message = "Appelez Jean Dupont au 01 23 45 67 89 : " +
                  "il vous donnera un code à 6 chiffres à saisir dans « Obtenir de l'aide ». " +
                  "Vous gardez la main et pouvez arrêter à tout moment.";
    }
    /// <summary>
    /// IsBusy notifies the copy command when it changes, so the command turns off while a copy runs
    /// and turns back on when the finally block clears the flag.
    /// </summary>
    private bool CanCopy => !IsBusy;
    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyForSupportAsync()
    {
        // The flag is set before the first await, so a second click cannot start a parallel copy.
        IsBusy = true;
        try
        {
            var text = new StringBuilder();
            text.AppendLine($"ValteFen {AppInfo.Version} — informations pour l'assistance ({DateTime.Now:dd/MM/yyyy HH:mm})");
            text.AppendLine();
            try
            {
                var inventory = await _inventory.CollectAsync();
                text.AppendLine(InventoryReport.ToText(inventory));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Management.ManagementException or UnauthorizedAccessException)
            {
                text.AppendLine($"Inventaire du PC indisponible : {ex.Message}");
            }
            string? journal = _journal.ReadRecent(8000);
            text.AppendLine();
            text.AppendLine("=== Journal des erreurs d'ValteFen ===");
            // A null or empty journal yields the placeholder instead of an empty section.
            text.AppendLine(journal is { Length: > 0 } ? journal : "(aucune erreur)");
            System.Windows.Clipboard.SetText(text.ToString());
            MessageSeverity = InfoBarSeverity.Success;
            Message = "Informations copiées : collez-les (Ctrl+V) dans votre e-mail à Jean. " +
                      "Aucun mot de passe ni document personnel n'y figure.";
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// A fallback, when given, is used instead of failureMessage. A null failureMessage sets
    /// Message to null alongside the Warning severity.
    /// </summary>
    private void Open(string target, string? failureMessage, string? fallback = null)
    {
        try
        {
            // The link is opened through its own handler, so a scheme with none throws a
            // Win32Exception, which leads to the fallback or the warning; other exceptions
            // propagate.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            if (fallback is not null)
            {
                Process.Start(new ProcessStartInfo(fallback) { UseShellExecute = true });
            }
            else
            {
                MessageSeverity = InfoBarSeverity.Warning;
                Message = failureMessage;
            }
        }
    }
}
