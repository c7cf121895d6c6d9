/*
 * Backs the intervention report screen. Refresh turns the saved starting state and the activity
 * log since then into display text and rows. NewInterventionAsync runs a diagnostic and saves it
 * as the new starting state. GenerateAsync runs a fresh diagnostic and an inventory, combines them
 * with that state, the log and the maintenance settings, and writes a PDF. IsBusy is shared by
 * both long-running commands so that neither can start while the other is running.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ValteFen.Core.SystemInfo;
using ValteFen.Licensing;
using System.Windows;
using ValteFen.Core.Safety;
using ValteFen.Core.Settings;
using System.Linq;
using System.Threading.Tasks;
using ValteFen.Core.Maintenance;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Génération du « rapport d'intervention » — état de départ, actions, état après, espace récupéré, recommandations — et enregistrement en PDF.</summary>
public sealed partial class ReportViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly InterventionStore _store;
    private readonly ActivityLog _activity;
    private readonly DiagnosticService _diagnostic;
    private readonly IInventoryCollector _inventory;
    private readonly LicenseManager _license;

    public ReportViewModel(InterventionStore store, ActivityLog activity, DiagnosticService diagnostic, IInventoryCollector inventory, LicenseManager license, SettingsStore settings)
    {
        _settings = settings;
        _store = store;
        _activity = activity;
        _diagnostic = diagnostic;
        _inventory = inventory;
        _license = license;
        // Refresh is queued on the UI dispatcher, so Activities and the text properties are only
        // changed on the UI thread whichever thread raises Changed; without a current Application
        // nothing runs.
        store.Changed += (_, _) => Application.Current?.Dispatcher.BeginInvoke(Refresh);
        // IsLicensed only reads the license manager and raises no notification of its own, so a
        // license change must re-raise it and re-evaluate GenerateCommand, whose CanGenerate
        // depends on it.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            GenerateCommand.NotifyCanExecuteChanged();
        });
    }

    public bool IsLicensed => _license.IsLicensed;

    [ObservableProperty] private string baselineText = "";
    [ObservableProperty] private string activitiesSummary = "";
    public ObservableCollection<ActivityRow> Activities { get; } = [];

    /// <summary>
    /// Toggling IsBusy re-evaluates the new-intervention and generate commands; the open-report and
    /// open-folder commands are not gated by it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand), nameof(NewInterventionCommand))]
    private bool isBusy;
    [ObservableProperty] private string? progressText;
    [ObservableProperty] private string? message;
    [ObservableProperty] private InfoBarSeverity messageSeverity = InfoBarSeverity.Informational;
    [ObservableProperty] private string? lastReportPath;

    /// <summary>Recharge « où vous en étiez » (état de départ) et l'historique des actions.</summary>
    public void Refresh()
    {
        var baseline = _store.LoadBaseline();
        if (baseline is null)
        {
            BaselineText = "Aucun état de départ enregistré : il le sera au prochain diagnostic du tableau de bord, ou maintenant avec « Nouvelle intervention ».";
        }
        else
        {
            // The plural "s" is added only when the count exceeds one: 1 startup item gives "1
            // programme", 3 give "3 programmes".
            var parts = $"Enregistré le {baseline.Date:dd/MM/yyyy 'à' HH:mm} · score {baseline.Score}/100 ({baseline.Grade})";
            // If no drive letter was recorded, the text falls back to "C:".
            if (baseline.SystemDriveFreeBytes is { } free) parts += " · " + InventoryReport.Size(free) + " libres sur " + (baseline.SystemDriveLetter ?? "C:");
            if (baseline.StartupItems is { } startup) parts += $" · {startup} programme{(startup > 1 ? "s" : "")} au démarrage";
            BaselineText = parts;
        }

        // With no starting state, the cutoff is DateTimeOffset.MinValue, so every logged action is
        // included.
        var entries = _activity.ReadSince(baseline?.Date ?? DateTimeOffset.MinValue);
        Activities.Clear();
        // Rows are added in the reverse of the order ReadSince returns them.
        foreach (var entry in entries.Reverse())
            Activities.Add(new ActivityRow(entry.Date.ToLocalTime().ToString("dd/MM 'à' HH:mm"), entry.Title, entry.Detail));
        // The "libérés" part appears only when the total is positive, so the cast to ulong never
        // sees a negative value.
        var freed = entries.Sum(e => e.BytesFreed);
        ActivitiesSummary = entries.Count == 0
            ? "Aucune action enregistrée depuis l'état de départ."
            : $"{entries.Count} action{(entries.Count > 1 ? "s" : "")} enregistrée{(entries.Count > 1 ? "s" : "")}" + (freed > 0 ? " · " + InventoryReport.Size((ulong)freed) + " libérés par le nettoyage" : "");
    }

    private bool CanStart => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task NewInterventionAsync()
    {
        var confirm = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Commencer une nouvelle intervention ?",
            Content = "L'état actuel du PC devient le point de départ du prochain rapport. Les actions déjà faites n'y figureront plus (elles restent annulables dans chaque module).",
            PrimaryButtonText = "Enregistrer l'état actuel",
            CloseButtonText = "Annuler",
        };
        // Any result other than the primary button, including closing the dialog, returns before
        // any state changes.
        if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary) return;

        IsBusy = true;
        Message = null;
        ProgressText = "Analyse du PC…";
        try
        {
            // CancellationToken.None means this analysis cannot be cancelled once started.
            var report = await _diagnostic.RunAsync(CancellationToken.None);
            // The saved snapshot becomes the starting state whose date is the ReadSince cutoff for
            // both the screen and the PDF.
            _store.SaveBaseline(HealthSnapshot.From(report));
            MessageSeverity = InfoBarSeverity.Success;
            Message = $"État de départ enregistré (score {report.Score}/100). Vous pouvez commencer les optimisations.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = "Impossible d'enregistrer l'état de départ : " + exception.Message;
        }
        finally { ProgressText = null; IsBusy = false; }
    }

    // ------------------------------------------------------------------
    // Générer le rapport en PDF
    // ------------------------------------------------------------------

    private bool CanGenerate => IsLicensed && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        // Characters that are invalid in file names are removed from the machine name so that the
        // suggested file name stays usable.
        var computer = new string(Environment.MachineName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        var dialog = new SaveFileDialog
        {
            Title = "Enregistrer le rapport d'intervention",
            Filter = "Document PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = $"Rapport ValteFen - {computer} - {DateTime.Now:yyyy-MM-dd}.pdf",
            InitialDirectory = SessionUser.Current.Documents,
        };
        // ShowDialog returns a nullable bool; anything other than an explicit true, meaning cancel
        // or close, stops here before IsBusy is set.
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true) return;

        // The finally block of this try also calls Refresh, so the screen is reloaded after every
        // attempt, whether it succeeds or fails.
        IsBusy = true;
        Message = null;
        LastReportPath = null;
        try
        {
            ProgressText = "Analyse du PC (état après intervention)…";
            // Both tasks are started before either is awaited, so the diagnostic and the inventory
            // run at the same time.
            var diagnosticTask = _diagnostic.RunAsync(CancellationToken.None);
            var inventoryTask = _inventory.CollectAsync(CancellationToken.None);
            var diagnosticReport = await diagnosticTask;
            var after = HealthSnapshot.From(diagnosticReport);
            var inventory = await inventoryTask;

            ProgressText = "Création du PDF…";
            // The starting state may be null; it is passed to the builder as is, and the log is
            // then read from MinValue.
            var baseline = _store.LoadBaseline();
            var entries = _activity.ReadSince(baseline?.Date ?? DateTimeOffset.MinValue);
            var settings = _settings.Load();
            // The maintenance sentence is added only when scheduled maintenance is enabled;
            // otherwise the builder receives null.
            string? careNote = settings.MaintenanceEnabled
                ? "programmé " + CareSummary.Interval(settings.MaintenanceIntervalDays) + ", quand le PC n'est pas utilisé (nettoyage, contrôle de santé, optimisations remises en place)."
                : null;
            var report = InterventionReportBuilder.Build(baseline, after, entries, inventory, DateTimeOffset.Now, careNote);
            var logo = ReadLogo();

            // PDF rendering runs on the thread pool so that the UI thread stays responsive while
            // the bytes are produced.
            var pdf = await Task.Run(() => PdfReportWriter.Render(report, logo));
            await File.WriteAllBytesAsync(dialog.FileName, pdf);
            LastReportPath = dialog.FileName;
            MessageSeverity = InfoBarSeverity.Success;
            Message = "Rapport enregistré : " + Path.GetFileName(dialog.FileName);
            // This is called after LastReportPath is set, so the new PDF opens right away.
            OpenReport();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageSeverity = InfoBarSeverity.Error;
            Message = "Impossible d'enregistrer le rapport : " + exception.Message;
        }
        finally { ProgressText = null; IsBusy = false; Refresh(); }
    }

    [RelayCommand]
    private void OpenReport()
    {
        // The existence check skips the launch if the file has been moved or deleted since it was
        // written.
        if (LastReportPath is not null && File.Exists(LastReportPath))
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LastReportPath + "\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // The /select, switch opens Explorer on the containing folder with the report highlighted.
        if (LastReportPath is not null && File.Exists(LastReportPath))
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + LastReportPath + "\"") { UseShellExecute = true });
    }

    private static byte[]? ReadLogo()
    {
        System.Windows.Resources.StreamResourceInfo? resource;
        // With no logo resource, WPF returns null or throws IOException; either way the report is
        // built without a logo.
        try { resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo.png")); }
        catch (IOException) { return null; }
        if (resource is null) return null;
        // Disposing the resource stream and the buffer here means the returned array is the only
        // thing that outlives the method.
        using var source = resource.Stream;
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        return memory.ToArray();
    }
}
