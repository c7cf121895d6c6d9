/*
 * View model for the guided "all at once" page. It shows one row per GuidedStep value, asks for
 * confirmation, then runs GuidedOptimizationService.RunAsync with the checked options. Each
 * progress report updates its matching row and the progress text. Starting needs a license,
 * administrator rights and no run already in progress. A CancellationTokenSource exists only for
 * the length of a run, and each run ends by setting Summary, SummaryBrush and Finished for the
 * page.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Maintenance;
using ValteFen.Core.Workflow;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Une étape de l'intervention, présentée dans la liste.</summary>
public sealed partial class GuidedStepRow : ObservableObject
{
    public GuidedStepRow(GuidedStep step, string title)
    {
        Step = step;
        Title = title;
    }

    public GuidedStep Step { get; }
    public string Title { get; }

    /// <summary>
    /// Icon, Color and IsRunning are derived from State, so a State change raises their
    /// notifications too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Icon), nameof(Color), nameof(IsRunning))]
    public partial StepState State { get; set; }

    [ObservableProperty]
    public partial string? Detail { get; set; }

    public bool IsRunning => State == StepState.Running;

    /// <summary>
    /// Running has no icon of its own and uses the default circle; only Color (blue) tells it apart
    /// from a pending step.
    /// </summary>
    public SymbolRegular Icon => State switch
    {
        StepState.Done => SymbolRegular.CheckmarkCircle24,
        StepState.Skipped => SymbolRegular.SkipForward24,
        StepState.Failed => SymbolRegular.DismissCircle24,
        _ => SymbolRegular.Circle24,
    };

    public Brush Color => State switch
    {
        StepState.Done => Palette.Green,
        StepState.Skipped => Palette.Orange,
        StepState.Failed => Palette.Red,
        StepState.Running => Palette.Blue,
        _ => Palette.Grey,
    };
}

/// <summary>Le bouton &laquo; tout d'un coup &raquo; : analyse + étapes + rapport.</summary>
public sealed partial class GuidedViewModel : ObservableObject
{
    private readonly GuidedOptimizationService _guided;
    private readonly INavigationService _navigation;
    private readonly LicenseManager _license;
    /// <summary>
    /// Not null only from the start of a run until its finally block; Cancel relies on this.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public GuidedViewModel(
        GuidedOptimizationService guided,
        INavigationService navigation,
        LicenseManager license)
    {
        _guided = guided;
        _navigation = navigation;
        _license = license;
        // Checked once at construction and never refreshed, so a change in elevation needs a new
        // instance.
        IsAdministrator = ValteFen.Core.Safety.Elevation.IsAdministrator();

        // Rows are built up front so the list shows every step, in the enum's order, before any
        // run.
        BuildSteps();

        // The work is queued on the application dispatcher so the IsLicensed binding and
        // StartCommand's enabled state update on the UI thread; if there is no current
        // Application, nothing is raised.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            () =>
            {
                OnPropertyChanged(nameof(IsLicensed));
                StartCommand.NotifyCanExecuteChanged();
            });
    }

    public ObservableCollection<GuidedStepRow> Steps { get; } = [];

    public bool IsLicensed => _license.IsLicensed;
    public bool IsAdministrator { get; }
    public SymbolRegular StartIcon => SymbolRegular.Rocket24;

    [ObservableProperty]
    public partial bool DoCleanup { get; set; } = true;

    [ObservableProperty]
    public partial bool DoApps { get; set; } = true;

    [ObservableProperty]
    public partial bool DoStartup { get; set; } = true;

    [ObservableProperty]
    public partial bool DoTweaks { get; set; } = true;

    [ObservableProperty]
    public partial bool DoMaintenance { get; set; } = true;

    /// <summary>
    /// Both commands depend on IsRunning, so toggling it enables one and disables the other.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(CancelCommand))]
    public partial bool IsRunning { get; set; }

    [ObservableProperty]
    public partial string? ProgressText { get; set; }

    [ObservableProperty]
    public partial string? Summary { get; set; }

    [ObservableProperty]
    public partial Brush SummaryBrush { get; set; } = Palette.Green;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFinished))]
    public partial bool Finished { get; set; }

    public bool HasFinished => Finished;

    private void BuildSteps()
    {
        Steps.Clear();
        foreach (var step in Enum.GetValues<GuidedStep>())
        {
            Steps.Add(new GuidedStepRow(step, GuidedOptimizationService.Title(step)));
        }
    }

    /// <summary>
    /// Mirrors the IsLicensed and IsAdministrator checks, so StartCommand stays disabled rather
    /// than failing mid-run.
    /// </summary>
    private bool CanStart => IsLicensed && IsAdministrator && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        var ok = await new Wpf.Ui.Controls.MessageBox
        {
            Title = "Lancer l'optimisation complète ?",
            Content = "ValteFen va analyser le PC, créer un point de restauration, puis appliquer les étapes" +
                      " cochées. Comptez 5 à 15 minutes. Tout reste annulable ensuite, et le rapport" +
                      " d'intervention se remplit tout seul.",
            PrimaryButtonText = "Lancer",
            CloseButtonText = "Annuler",
        }.ShowDialogAsync();

        // Closing the dialog any other way than the primary button leaves the page as it was.
        if (ok != Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            return;
        }

        // Rebuilding resets every row from the previous run back to its default state and empty
        // Detail.
        BuildSteps();
        Finished = false;
        Summary = null;
        IsRunning = true;
        _cancellation = new CancellationTokenSource();

        try
        {
            // A Progress created here raises its callback on the UI context. While a step runs,
            // its text goes to ProgressText and the row's Detail is cleared. Any other state moves
            // the text into Detail and clears ProgressText. For example, Running "Analyse"
            // followed by Done "12 fichiers" leaves Detail = "12 fichiers".
            var progress = new Progress<GuidedProgress>(p =>
            {
                var row = Steps.FirstOrDefault(s => s.Step == p.Step);
                if (row is not null)
                {
                    row.State = p.State;
                    row.Detail = p.State is StepState.Running ? null : p.Text;
                }

                ProgressText = p.State is StepState.Running ? p.Text : null;
            });

            var options = new GuidedOptions(DoCleanup, DoApps, DoStartup, DoTweaks, DoMaintenance);

            // Only OperationCanceledException and InvalidOperationException are turned into a
            // summary; any other exception propagates out of the command after the finally block
            // runs.
            var result = await _guided.RunAsync(options, progress, _cancellation.Token);
            ShowSummary(result);
        }
        catch (OperationCanceledException)
        {
            Summary = "Intervention arrêtée. Les étapes déjà faites restent en place et annulables depuis ValteFen.";
            SummaryBrush = Palette.Orange;
            Finished = true;
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is shown to the user unchanged.
            Summary = ex.Message;
            SummaryBrush = Palette.Red;
            Finished = true;
        }
        finally
        {
            // Runs on every exit path, so the buttons come back and the token source is released
            // even after a failure.
            ProgressText = null;
            IsRunning = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    private void ShowSummary(GuidedResult result)
    {
        var parts = new List<string>();

        // The score line needs a gain value and both snapshots. With Before 54, After 71 and a
        // gain of 17, it reads "score passé de 54 à 71 sur 100". With a gain of 0 or less, only
        // the After score is shown.
        if (result.ScoreGain is { } gain)
        {
            if (result.Before is not null && result.After is not null)
            {
                parts.Add(gain > 0
                    ? $"score passé de {result.Before.Score} à {result.After.Score} sur 100"
                    : $"score de {result.After.Score} sur 100");
            }
        }

        // When nothing was freed, the part is left out.
        if (result.FreedBytes > 0)
        {
            parts.Add($"{Bytes.Format(result.FreedBytes)} libérés");
        }

        var failed = result.Steps.Count(s => s.State == StepState.Failed);
        if (failed > 0)
        {
            // For example, 2 failures give "2 étapes en échec" and 1 failure gives "1 étape en
            // échec".
            parts.Add($"{failed} étape{(failed > 1 ? "s" : "")} en échec");
        }

        // Any failed step turns the summary orange even when the rest succeeded.
        SummaryBrush = failed > 0 ? Palette.Orange : Palette.Green;

        Summary = "Intervention terminée : " + string.Join(", ", parts) + "." +
                  (result.After?.Problems.Any() == true
                      ? " Les points restants sont listés sur le tableau de bord (certains demandent du matériel : SSD, RAM…)."
                      : "") +
                  " Le rapport d'intervention est prêt à être généré pour le client.";
        Finished = true;
    }

    private bool CanCancel => IsRunning;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // This only signals the token. How soon the run stops depends on RunAsync, and later
        // Running reports can still overwrite this text.
        _cancellation?.Cancel();
        ProgressText = "Arrêt après l'étape en cours…";
    }

    [RelayCommand]
    private void OpenReport()
    {
        // Uses the navigation service, so the report page is resolved like any other page.
        _navigation.Navigate(typeof(Views.Pages.ReportPage));
    }

    [RelayCommand]
    private void OpenDashboard()
    {
        _navigation.Navigate(typeof(Views.Pages.DashboardPage));
    }
}
