/*
 * A view model for a WPF startup page that splits Windows startup entries into enabled and
 * disabled lists and changes them only when the user clicks. It also loads scheduled tasks and
 * auto-start services into an expert section. Every change goes through a confirmation step where
 * needed, then a change call, then an activity log entry and a status message. The lists are
 * reloaded after each change. A shared IsBusy flag, together with the license state, gates both
 * the commands and the CanModify binding.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ValteFen.Core.Actions;
using ValteFen.Core.Reports;
using ValteFen.Core.Startup;
using ValteFen.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Page « Démarrage » : liste les programmes qui se lancent avec Windows,
/// avec un verdict par programme, et permet d'en activer/désactiver un (ou plusieurs).
/// Aucune exécution automatique : le clic est le consentement.
/// </summary>
public sealed partial class StartupViewModel : ObservableObject
{
    private readonly StartupManager _startup;
    private readonly LicenseManager _license;
    private readonly ActivityLog _activity;
    private readonly ExpertStartup _expert;

    /// <summary>
    /// RefreshAsync fills these two lists, placing each entry by its Item.Enabled flag.
    /// </summary>
    public ObservableCollection<StartupRow> EnabledRows { get; } = [];
    public ObservableCollection<StartupRow> DisabledRows { get; } = [];

    /// <summary>
    /// These expert lists are filled by RefreshExpertAsync, and only when the expert section is
    /// first shown.
    /// </summary>
    public ObservableCollection<ExpertRow> ExpertTasks { get; } = [];
    public ObservableCollection<ExpertRow> ExpertServices { get; } = [];

    public StartupViewModel(StartupManager startup, LicenseManager license, ActivityLog activity, ExpertStartup expert)
    {
        _startup = startup;
        _license = license;
        _activity = activity;
        _expert = expert;
        // The license event is handled through the application dispatcher so that bindings and
        // command states update there. If Application.Current is null, the notification is
        // dropped.
        license.StateChanged += (_, _) => Application.Current?.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(CanModify));
            DisableRecommendedCommand.NotifyCanExecuteChanged();
        });
    }

    public bool IsLicensed => _license.IsLicensed;

    /// <summary>
    /// Setting IsBusy re-evaluates CanModify and the CanExecute of the refresh and
    /// disable-recommended commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanModify))]
    [NotifyCanExecuteChangedFor(nameof(DisableRecommendedCommand), nameof(RefreshCommand))]
    private bool isBusy;

    [ObservableProperty] private string? message;
    [ObservableProperty] private InfoBarSeverity messageSeverity = InfoBarSeverity.Informational;

    /// <summary>
    /// Setting RecommendedCount refreshes the banner texts and the disable-recommended command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryText), nameof(RecommendedText), nameof(HasRecommended))]
    [NotifyCanExecuteChangedFor(nameof(DisableRecommendedCommand))]
    private int recommendedCount;

    /// <summary>Phrase de bilan affichée en bas de page (pluriel formaté en français).</summary>
    public string SummaryText
    {
        get
        {
            // The count is read when the property is read. Changes to the collection do not raise
            // SummaryText, so RefreshAsync raises it explicitly.
            var count = EnabledRows.Count;
            return count switch
            {
                0 => "Aucun programme ne se lance avec Windows.",
                1 => "1 programme se lance avec Windows.",
                _ => $"{count} programmes se lancent avec Windows.",
            };
        }
    }

    /// <summary>Bannière d'alerte : phrase du nombre recommandé à la désactivation (formatée en français).</summary>
    public string RecommendedText
    {
        get
        {
            var count = RecommendedCount;
            return count switch
            {
                0 => "Aucun programme inutile détecté au démarrage.",
                1 => "1 programme peut être désactivé sans risque.",
                _ => $"{count} programmes peuvent être désactivés sans risque.",
            };
        }
    }

    public bool HasRecommended => RecommendedCount > 0;

    /// <summary>
    /// The toggle commands have no CanExecute, so each of them checks CanModify itself.
    /// </summary>
    public bool CanModify => IsLicensed && !IsBusy;

    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // The listing runs on the thread pool. The collections are only modified after the
            // await, back on the caller's context.
            var list = await Task.Run(_startup.List);
            EnabledRows.Clear();
            DisabledRows.Clear();
            foreach (var entry in list)
            {
                (entry.Item.Enabled ? EnabledRows : DisabledRows).Add(new StartupRow(entry));
            }
            // Only enabled rows are counted. For example, with 3 enabled rows of which 2 are
            // recommended, the count is 2 and the banner says "2 programmes peuvent être
            // désactivés sans risque."
            RecommendedCount = EnabledRows.Count(r => r.IsRecommendedToDisable);
            OnPropertyChanged(nameof(SummaryText));
        }
        finally
        {
            // IsBusy is reset even if listing throws, and the exception still propagates to the
            // caller.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleAsync(StartupRow row)
    {
        if (!CanModify) return;

        var enable = !row.IsEnabled;
        // Confirmation is asked only when disabling an entry whose verdict is Keep. Enabling an
        // entry, or disabling one with any other verdict, goes straight to ApplyAsync.
        if (!enable && row.Entry.Verdict == StartupVerdict.Keep)
        {
            var confirm = new Wpf.Ui.Controls.MessageBox
            {
                Title = $"Désactiver {row.Name} ?",
                Content = $"Ce programme est recommandé à garder.\n{row.Reason}\n\nVous pourrez le réactiver à tout moment.",
                PrimaryButtonText = "Désactiver quand même",
                CloseButtonText = "Annuler",
            };
            if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                await RefreshAsync(); // resynchroniser l'interrupteur de l'UI
                return;
            }
        }

        // A single row is wrapped in a list so that it shares the batch path, including logging,
        // messages and the reload.
        await ApplyAsync([row], enable);
    }

    private bool CanDisableRecommended => CanModify && RecommendedCount > 0;

    [RelayCommand(CanExecute = nameof(CanDisableRecommended))]
    private async Task DisableRecommendedAsync()
    {
        // The rows are captured before the dialog, so the names shown are exactly the rows passed
        // to ApplyAsync.
        var rows = EnabledRows.Where(r => r.IsRecommendedToDisable).ToList();
        var confirm = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Désactiver les programmes recommandés ?",
            Content = "Ces programmes ne se lanceront plus avec Windows (ils restent installés et utilisables) :\n\n• "
                      + string.Join("\n• ", rows.Select(r => r.Name)) + "\n\nVous pourrez les réactiver à tout moment.",
            PrimaryButtonText = $"Désactiver ({rows.Count})",
            CloseButtonText = "Annuler",
        };
        if (await confirm.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            await ApplyAsync(rows, false);
        }
    }

    // ---- Section expert : tâches planifiées + services à démarrage automatique ----

    [ObservableProperty] private bool showExpert;

    [ObservableProperty] private bool isExpertLoading;
    [ObservableProperty] private string? expertError;

    /// <summary>
    /// Première ouverture de la section expert : charger les listes paresseusement.
    /// </summary>
    async partial void OnShowExpertChanged(bool value)
    {
        // The lists load only when both are empty. A section that loaded empty lists, or whose
        // load failed, reloads each time it is reopened.
        if (value && ExpertTasks.Count == 0 && ExpertServices.Count == 0)
        {
            await RefreshExpertAsync();
        }
    }

    public async Task RefreshExpertAsync()
    {
        IsExpertLoading = true;
        ExpertError = null;
        try
        {
            // Tasks are awaited directly, while services are listed on the thread pool. Both
            // collections are cleared only after both calls succeed, so a failure leaves the
            // previous rows in place.
            var tasks = await _expert.ListTasksAsync();
            var services = await Task.Run(_expert.ListServices);

            ExpertTasks.Clear();
            foreach (var item in tasks)
                ExpertTasks.Add(new ExpertRow(item));

            ExpertServices.Clear();
            foreach (var item in services)
                ExpertServices.Add(new ExpertRow(item));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException
                                       or System.ComponentModel.Win32Exception)
        {
            // Only the three listed exception types become ExpertError. Any other exception
            // propagates after IsExpertLoading is reset.
            ExpertError = ex.Message;
        }
        finally
        {
            IsExpertLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleExpertAsync(ExpertRow row)
    {
        if (!CanModify) return;

        var item = row.Item;
        var enable = !item.Enabled;

        if (!enable)
        {
            // Désactivation d'un élément de la section expert → confirmation lisible
            // (même esprit que « Recommandé à garder » sur la page principale).
            var what = item.Kind == ExpertItemKind.Task
                ? "La tâche ne se lancera plus toute seule. Le logiciel reste installé et utilisable."
                : "Le service ne démarrera plus avec Windows (démarrage manuel) : le logiciel pourra toujours le lancer s'il en a besoin. Effet au prochain redémarrage.";
            // Keep and Unknown verdicts get a warning prefix that names the verdict. Any other
            // verdict shows only the reason.
            var risk = item.Verdict is StartupVerdict.Keep or StartupVerdict.Unknown
                ? $"\n\n⚠ {(item.Verdict == StartupVerdict.Keep ? "Recommandé à garder" : "Élément non référencé")} : {item.Reason}"
                : $"\n\n{item.Reason}";
            var confirm = new Wpf.Ui.Controls.MessageBox
            {
                Title = $"Désactiver « {item.DisplayName} » ?",
                Content = what + risk + "\n\nVous pourrez le réactiver à tout moment depuis cette page.",
                PrimaryButtonText = "Désactiver",
                CloseButtonText = "Annuler",
            };
            if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                // Reloading on cancel puts the row's switch back to its real state.
                await RefreshExpertAsync();
                return;
            }
        }

        IsBusy = true;
        Message = null;
        try
        {
            string? error;
            // Re-enabling an item the app changed restores its saved state. A task is enabled or
            // disabled directly. Disabling a service sets it to manual. Re-enabling a service the
            // app did not change calls nothing and reports an error.
            if (enable && item.ChangedByApp)
            {
                // Réactivation d'un élément désactivé par l'app → restaurer l'état sauvegardé.
                var r = _expert.Restore(item);
                error = r.Errors.Count > 0 ? string.Join("\n", r.Errors) : null;
            }
            else if (item.Kind == ExpertItemKind.Task)
            {
                var r = await _expert.SetTasksEnabledAsync([item], enable);
                // Only the first failed outcome is reported.
                error = r.Outcomes.FirstOrDefault(o => !o.Success)?.Error;
            }
            else if (!enable)
            {
                var r = await _expert.SetServicesManualAsync([item]);
                error = r.Outcomes.FirstOrDefault(o => !o.Success)?.Error;
            }
            else
            {
                error = "Ce service n'a pas été modifié par ValteFen : réactivez-le depuis la console Services de Windows.";
            }

            // The activity log receives an entry only on success.
            if (error is null)
            {
                var kind = item.Kind == ExpertItemKind.Task ? "Tâche planifiée" : "Service";
                _activity.Append(ActivityCategory.Startup,
                    enable ? $"{kind} réactivé(e)" : $"{kind} désactivé(e) au démarrage", item.DisplayName);
                MessageSeverity = InfoBarSeverity.Success;
                Message = enable ? $"« {item.DisplayName} » est réactivé." : $"« {item.DisplayName} » ne se lancera plus tout seul.";
            }
            else
            {
                MessageSeverity = InfoBarSeverity.Error;
                Message = $"{item.DisplayName} : {error}";
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs after IsBusy is reset, whether the change succeeded or failed. It is
        // skipped if an exception escaped the try block.
        await RefreshExpertAsync();
    }

    /// <summary>
    /// ApplyAsync applies one enable state to all rows in a single call, logs the rows that
    /// succeeded, and sets the status message. It then reloads the main lists.
    /// </summary>
    private async Task ApplyAsync(IReadOnlyList<StartupRow> rows, bool enable)
    {
        IsBusy = true;
        Message = null;
        try
        {
            var result = await _startup.SetEnabledAsync(rows.Select(r => r.Entry.Item).ToList(), enable);
            var failures = result.Outcomes.Where(o => !o.Success).ToList();
            // Failures are matched to rows by the outcome Title against Item.Name, but the log
            // lists each row's Name. For example, with rows A and B and a failure titled with B's
            // item name, only A's Name is logged.
            var changed = rows
                .Where(r => !failures.Any(f => f.Title == r.Entry.Item.Name))
                .Select(r => r.Name)
                .ToList();
            // Nothing is logged when every row failed.
            if (changed.Count > 0)
            {
                _activity.Append(ActivityCategory.Startup,
                    enable ? "Programmes réactivés au démarrage" : "Programmes retirés du démarrage",
                    string.Join(", ", changed));
            }

            if (failures.Count == 0)
            {
                MessageSeverity = InfoBarSeverity.Success;
                // A single row gets a sentence with its name, while several rows get a count. A
                // partial failure shows only the error lines, not the successes.
                Message = rows.Count == 1
                    ? $"{rows[0].Name} {(enable ? "se lancera de nouveau" : "ne se lancera plus")} avec Windows."
                    : $"{rows.Count} programmes {(enable ? "réactivés" : "désactivés")} au démarrage.";
            } else
            {
                MessageSeverity = InfoBarSeverity.Error;
                Message = string.Join("\n", failures.Select(f => $"{f.Title} : {f.Error}"));
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The reload happens outside the finally block, so the toggle switches reflect the real
        // state after the change.
        await RefreshAsync();
    }
}
