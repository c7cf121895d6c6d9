/*
 * Drives the Repair page: one RepairToolRow is built for each entry of RepairService.Tools, the
 * Windows stability history is read once into StabilityEvents, and RunCommand executes a chosen
 * tool. Each row holds its own progress and result state for the bindings to observe. The view
 * model holds one shared IsBusy flag, so no other tool can start while one runs. A run confirms
 * with the user when needed, creates a restore point if the tool asks for one, then runs the
 * repair on the thread pool and reports progress back to the row.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ValteFen.App.ViewModels;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Repair;
using ValteFen.Core.Reports;
using ValteFen.Core.Safety;
using ValteFen.Licensing;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Page Réparer.</summary>
public sealed partial class RepairToolRow : ObservableObject
{
    /// <summary>
    /// Elevation is passed in once and never changes for the life of the row.
    /// </summary>
    private readonly bool _isAdministrator;

    public RepairToolRow(RepairTool tool, bool isAdministrator)
    {
        _isAdministrator = isAdministrator;
        Tool = tool;
        // The bar starts as a spinner and shows a percentage only once a progress report carries
        // one.
        IsIndeterminate = true;
    }

    public RepairTool Tool { get; }
    public string Title => Tool.Title;
    public string Description => Tool.Description;
    public string Duration => Tool.Duration;
    public string? Caution => Tool.Caution;
    /// <summary>
    /// True only when the tool needs admin rights and the process is not elevated; CanRun uses this
    /// to disable the row's button.
    /// </summary>
    public bool NeedsAdminRights => Tool.RequiresAdmin && !_isAdministrator;

    /// <summary>
    /// Any id not listed here falls back to the generic play icon.
    /// </summary>
    public SymbolRegular Icon => Tool.Id switch
    {
        RepairToolId.SystemFiles => SymbolRegular.Wrench24,
        RepairToolId.DiskScan => SymbolRegular.HardDriveCheckmark24,
        RepairToolId.DiskOptimize => SymbolRegular.DataTrending24,
        RepairToolId.WindowsUpdate => SymbolRegular.ArrowSync24,
        RepairToolId.DiskRepairAtBoot => SymbolRegular.CalendarClock24,
        _ => SymbolRegular.Play24,
    };

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private bool _isIndeterminate;

    /// <summary>
    /// Setting Result raises change notifications for ResultBrush and ResultIcon, so the view
    /// recomputes both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResultBrush), nameof(ResultIcon))]
    private RepairResult? _result;

    /// <summary>
    /// A null Result gives a null Outcome and falls to the default arm, as Failed does, so both
    /// show red; Warning shows orange.
    /// </summary>
    public Brush ResultBrush => (Result?.Outcome) switch
    {
        RepairOutcome.Success => Palette.Green,
        RepairOutcome.Warning => Palette.Orange,
        _ => Palette.Red,
    };

    public SymbolRegular ResultIcon => (Result?.Outcome) switch
    {
        RepairOutcome.Success => SymbolRegular.CheckmarkCircle24,
        RepairOutcome.Warning => SymbolRegular.Warning24,
        _ => SymbolRegular.ErrorCircle24,
    };
}

/// <summary>Page Réparer : 12 réparations guidées + lecteur de stabilité.</summary>
public sealed partial class RepairViewModel : ObservableObject
{
    private readonly RepairService _repair;
    private readonly IRestorePointService _restorePoints;
    private readonly ActivityLog _activity;
    private readonly LicenseManager _license;

    public ObservableCollection<StabilityRow> StabilityEvents { get; } = new();

    [ObservableProperty] private string _stabilityText = "Lecture de l'historique de Windows…";
    [ObservableProperty] private Brush _stabilityBrush = Palette.Grey;
    [ObservableProperty] private string? _bootText;
    /// <summary>
    /// Guards EnsureLoadedAsync so the history is read only once per view model.
    /// </summary>
    private bool _stabilityLoaded;

    public RepairViewModel(RepairService repair, IRestorePointService restorePoints, ActivityLog activity, LicenseManager license)
    {
        _repair = repair;
        _restorePoints = restorePoints;
        _activity = activity;
        _license = license;

        // Checked once here; every row gets the same value.
        IsAdministrator = Elevation.IsAdministrator();
        Tools = new ObservableCollection<RepairToolRow>(
            RepairService.Tools.Select(t => new RepairToolRow(t, IsAdministrator)));
        // StateChanged may be raised off the UI thread, so the notifications are posted to the
        // dispatcher; if Application.Current is null, nothing is raised.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            RunCommand.NotifyCanExecuteChanged();
        });
    }

    public bool IsLicensed => _license.IsLicensed;
    public bool IsAdministrator { get; }

    public async Task EnsureLoadedAsync()
    {
        if (_stabilityLoaded)
        {
            return;
        }

        // Set before the await, so a second call made while the read is still running returns at
        // once instead of starting a second read.
        _stabilityLoaded = true;

        // The read runs on the thread pool to keep the UI responsive; the 30 matches the "30
        // derniers jours" wording in the texts below.
        StabilityReport report = await Task.Run(() => StabilityReader.Read(30, null));
        StabilityEvents.Clear();

        foreach (BlueScreen screen in report.BlueScreens)
        {
            BugCheckInfo info = screen.Info;
            StabilityEvents.Add(new StabilityRow(
                SymbolRegular.Bug24, Palette.Red,
                $"Écran bleu le {screen.Date:dd/MM/yyyy à HH:mm} : {info.Name} ({screen.CodeText})",
                $"{info.Explanation} {info.Advice}"));
        }

        foreach (DateTime date in report.UnexpectedShutdowns)
        {
            StabilityEvents.Add(new StabilityRow(
                SymbolRegular.DocumentPower24, Palette.Orange,
                $"Arrêt brutal le {date:dd/MM/yyyy à HH:mm}",
                "Coupure de courant, bouton maintenu enfoncé, blocage complet ou surchauffe."));
        }

        // Only the first five application summaries become rows, but the status switch below still
        // counts every one.
        foreach (AppCrashSummary crash in report.AppCrashes.Take(5))
        {
            // Builds the plural-aware parts; for example Crashes=2 and Hangs=1 give "2 plantages
            // et 1 blocage".
            var problems = new System.Collections.Generic.List<string>();
            if (crash.Crashes > 0)
            {
                problems.Add($"{crash.Crashes} plantage{(crash.Crashes > 1 ? "s" : "")}");
            }

            if (crash.Hangs > 0)
            {
                problems.Add($"{crash.Hangs} blocage{(crash.Hangs > 1 ? "s" : "")}");
            }

            StabilityEvents.Add(new StabilityRow(
                SymbolRegular.BroadActivityFeed24, Palette.Grey,
                $"{crash.App} : {string.Join(" et ", problems)}",
                $"Dernier le {crash.Last:dd/MM/yyyy}. Si cela se répète, mettre à jour ou réinstaller ce logiciel."));
        }

        // With no blue screens and no sudden shutdowns the status stays green even if some apps
        // crashed; otherwise it is red when any blue screen occurred, and orange when there were
        // only shutdowns.
        int screens = report.BlueScreens.Count;
        int shutdowns = report.UnexpectedShutdowns.Count;
        (StabilityText, StabilityBrush) = (screens, shutdowns, report.AppCrashes.Count) switch
        {
            (0, 0, 0) => ("Aucun écran bleu, arrêt brutal ni plantage d'application ces 30 derniers jours.", Palette.Green),
            (0, 0, _) => ("Aucun écran bleu ni arrêt brutal ces 30 derniers jours ; quelques applications ont planté.", Palette.Green),
            _ => (Summary(screens, shutdowns), screens > 0 ? Palette.Red : Palette.Orange),
        };

        // BootText stays null when the report has no typical boot duration.
        BootText = report.TypicalBootDuration is { } boot
            ? "Durée habituelle du démarrage de Windows : " + DiagnosticAnalyzer.FormatDuration(boot) + "."
            : null;

        static string Summary(int screens, int shutdowns)
        {
            // For example, screens=1 and shutdowns=2 give "1 écran bleu et 2 arrêts brutaux ces 30
            // derniers jours."; OfType drops the null part when one count is zero.
            string? s1 = screens > 0 ? $"{screens} écran{(screens > 1 ? "s" : "")} bleu{(screens > 1 ? "s" : "")}" : null;
            string? s2 = shutdowns > 0 ? $"{shutdowns} arrêt{(shutdowns > 1 ? "s" : "")} brutal{(shutdowns > 1 ? "aux" : "")}" : null;
            return string.Join(" et ", new[] { s1, s2 }.OfType<string>()) + " ces 30 derniers jours.";
        }
    }

    [RelayCommand]
    private static void OpenReliabilityMonitor()
    {
        // On l'invoque par son chemin absolu : utiliser le nom nu via le PATH est une faille
        // classique de détournement (un perfmon.exe placé en premier dans le répertoire
        // courant ou dans le PATH par l'utilisateur standard est alors lancé sans droits).
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "perfmon.exe"), "/rel") { UseShellExecute = true });
    }

    public ObservableCollection<RepairToolRow> Tools { get; }
    public SymbolRegular RunIcon => SymbolRegular.PlayCircle32;

    /// <summary>
    /// Changing IsBusy re-queries CanExecute for RunCommand, so every row's button is enabled or
    /// disabled together.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _isBusy;

    /// <summary>
    /// A run requires a row, a license, no other run in progress, and the needed rights.
    /// </summary>
    private bool CanRun(RepairToolRow row) => row != null && IsLicensed && !IsBusy && !row.NeedsAdminRights;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync(RepairToolRow row)
    {
        // The command can be invoked with a null parameter.
        if (row == null)
        {
            return;
        }

        RepairTool tool = row.Tool;
        // Asks for confirmation for any tool with a caution, and always for SystemFiles;
        // cancelling returns before any row state changes.
        if (tool.Caution != null || tool.Id == RepairToolId.SystemFiles)
        {
            var confirm = new Wpf.Ui.Controls.MessageBox
            {
                Title = tool.Title + " ?",
                Content = tool.Description
                          + (tool.Caution == null ? "" : "\n\n⚠ " + tool.Caution)
                          + "\n\nDurée : " + tool.Duration + "."
                          + (tool.CreatesRestorePoint ? " Un point de restauration est créé avant." : ""),
                PrimaryButtonText = "Lancer",
                CloseButtonText = "Annuler",
            };
            if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }
        }

        // All state is set before the try block so that the finally block always undoes it.
        IsBusy = true;
        // Clearing Result also resets the brush and icon bindings.
        row.Result = null;
        row.IsRunning = true;
        row.IsIndeterminate = true;
        row.ProgressText = "Préparation…";

        try
        {
            if (tool.CreatesRestorePoint)
            {
                row.ProgressText = "Création du point de restauration…";
                // Awaited before the repair starts; if creation throws one of the caught exception
                // types, the repair never runs and the row shows a failure.
                await _restorePoints.CreateAsync("Avant réparation : " + tool.Title + " (ValteFen)");
            }

            // The Progress object is created on the UI thread and captures its synchronization
            // context, so these callbacks update the row on that thread even though the repair
            // runs in Task.Run.
            var progress = new Progress<RepairProgress>(p =>
            {
                row.ProgressText = p.Text;
                // A null Percent switches the bar back to a spinner and sets its value to 0.
                row.IsIndeterminate = p.Percent == null;
                row.ProgressValue = p.Percent ?? 0;
            });
            var result = await Task.Run(() => _repair.RunAsync(tool.Id, progress));
            row.Result = result;
            // Only outcomes other than Failed are written to the activity log.
            if (result.Outcome != RepairOutcome.Failed)
            {
                _activity.Append(ActivityCategory.Repair, tool.Title, result.Message);
            }
        }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.IO.IOException or System.UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            row.Result = new RepairResult(RepairOutcome.Failed, "La réparation s'est arrêtée : " + ex.Message);
        }
        finally
        {
            // Clears the running state and IsBusy but keeps Result, so the outcome stays visible.
            row.IsRunning = false;
            row.ProgressText = null;
            IsBusy = false;
        }
    }
}
