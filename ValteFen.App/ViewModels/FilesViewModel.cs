/*
 * A WPF view model that scans a chosen root for large files and duplicate groups, shows them as
 * checkable rows, and sends the checked files to the recycle bin after a confirmation dialog.
 * ScanAsync first lists the files and fills LargeFiles from that listing with the selected
 * threshold, then searches for duplicates. Duplicate groups arrive both as progress previews and
 * as the final result, and ShowFound merges both through the shared _known set so each group is
 * added once. Every FileRow calls OnSelectionChanged when its check changes, which refreshes the
 * recycle button label and command state. After recycling, RemoveMissing trims the rows, the
 * listing and _found to the files still on disk.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValteFen.Core.Files;
using ValteFen.Licensing;
using System.Collections.ObjectModel;
using System.Windows;
using ValteFen.Core;
using ValteFen.Core.Reports;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Une ligne de la liste de résultats.</summary>
public sealed partial class FileRow : ObservableObject
{
    /// <summary>
    /// Called after every change of IsSelected; the view model passes OnSelectionChanged so the
    /// recycle button text and its CanExecute follow the checks.
    /// </summary>
    private readonly Action _selectionChanged;

    public FileRow(FileEntry entry, Action selectionChanged)
    {
        Entry = entry;
        _selectionChanged = selectionChanged;
    }

    public FileEntry Entry { get; }
    public string Name => Entry.Name;
    public string Folder => Entry.Folder;
    public string SizeText => Bytes.Format(Entry.Size);
    /// <summary>
    /// The stored time is UTC, so it is converted to local time before being formatted as
    /// day/month/year.
    /// </summary>
    public string DateText => Entry.LastWriteUtc.ToLocalTime().ToString("dd/MM/yyyy");

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// The generated setter calls this hook only when the value actually changes, so setting the
    /// same check twice does not refresh anything.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}

/// <summary>Un groupe de doublons affiché dans les résultats.</summary>
public sealed class DuplicateGroupRow
{
    public DuplicateGroupRow(DuplicateGroup group, IReadOnlyList<FileRow> files)
    {
        Group = group;
        Files = files;
    }

    public DuplicateGroup Group { get; }
    public IReadOnlyList<FileRow> Files { get; }
    /// <summary>
    /// Reads Files[0], so a row needs at least one file; RemoveMissing drops any group left with
    /// fewer than two.
    /// </summary>
    public string Title => $"{Files.Count} exemplaires de « {Files[0].Name} » · {Bytes.Format(Group.Size)} chacun";
    public string WastedText => Bytes.Format(Group.WastedBytes) + " récupérables";
}

/// <summary>Un seuil du filtre de taille.</summary>
public sealed record ThresholdOption(string Label, long Bytes);

/// <summary>
/// Fichiers volumineux et doublons : un analyseur qui montre et n'efface rien tout seul ; seuls
/// les fichiers cochés par l'utilisateur sont envoyés à la corbeille.
/// </summary>
public sealed partial class FilesViewModel : ObservableObject
{
    /// <summary>Plafond d'affichage des doublons, pour rester fluide.</summary>
    private const int MaxDisplayedGroups = 300;

    private readonly FileScanner _scanner = new();
    private readonly LicenseManager _license;
    private readonly ActivityLog _activity;

    /// <summary>
    /// Non-null only while a scan runs; it is cleared in ScanAsync's finally block, after which
    /// Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>Les fichiers trouvés : les seuils s'appliquent sans relancer l'analyse.</summary>
    private FileListing? _listing;

    /// <summary>Tous les doublons trouvés jusqu'ici, le plus volumineux d'abord. Les seuls affichés
    /// ne représentent que les <see cref="MaxDisplayedGroups"/> plus gros.</summary>
    private List<DuplicateGroup> _found = [];

    /// <summary>Les groupes déjà retenus, partagés entre le résultat final et les aperçus : sans
    /// ça, chaque aperçu ré-afficherait ceux que le résultat final affiche à nouveau.</summary>
    private readonly HashSet<DuplicateGroup> _known = new(ReferenceEqualityComparer.Instance);

    public FilesViewModel(LicenseManager license, ActivityLog activity)
    {
        _license = license;
        _activity = activity;
        // Roots[0] is taken as the default, so DefaultRoots must return at least one root.
        Roots = FileScanner.DefaultRoots();
        SelectedRoot = Roots[0];
        // Property initializers run before the constructor body, so Thresholds already exists
        // here; index 1 makes 500 Mo the default threshold.
        SelectedThreshold = Thresholds[1];
        // The refresh goes through the application dispatcher with BeginInvoke so the notification
        // and CanExecute update run on the UI dispatcher; with no current Application nothing is
        // queued.
        license.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            RecycleCommand.NotifyCanExecuteChanged();
        }));
    }

    /// <summary>
    /// Sizes are binary multiples: 100 Mo is 100 × 1024 × 1024 = 104,857,600 bytes.
    /// </summary>
    public IReadOnlyList<ThresholdOption> Thresholds { get; } =
    [
        new("100 Mo et plus", 100L * 1024 * 1024),
        new("500 Mo et plus", 500L * 1024 * 1024),
        new("1 Go et plus", 1024L * 1024 * 1024),
    ];

    public ObservableCollection<FileRow> LargeFiles { get; } = [];
    public ObservableCollection<DuplicateGroupRow> Duplicates { get; } = [];

    /// <summary>Les dossiers proposés à l'analyse.</summary>
    public IReadOnlyList<ScanRoot> Roots { get; }

    /// <summary>L'envoi à la corbeille est réservé à la version sous licence.</summary>
    public bool IsLicensed => _license.IsLicensed;

    /// <summary>
    /// Non-nullable and assigned in the constructor; ScanAsync passes its Paths to the scanner.
    /// </summary>
    [ObservableProperty]
    private ScanRoot _selectedRoot;

    /// <summary>
    /// A single flag drives both tabs; ShowDuplicates is its inverse and is notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDuplicates))]
    private bool _showLargeFiles = true;

    public bool ShowDuplicates => !ShowLargeFiles;

    [ObservableProperty]
    private ThresholdOption _selectedThreshold;

    /// <summary>
    /// Changing IsBusy also re-raises CanScan and DuplicatesHint and re-evaluates both the scan and
    /// recycle commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScan), nameof(DuplicatesHint))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(RecycleCommand))]
    private bool _isBusy;

    public bool CanScan => !IsBusy;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private string? _listingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DuplicatesHint))]
    private string? _duplicatesText;

    /// <summary>Un empty state explique pourquoi la liste est vide, tant que l'analyse n'a pas tourné.</summary>
    public string? LargeFilesHint
    {
        get
        {
            if (_listing is not null)
            {
                // The label is shortened for the sentence, so "500 Mo et plus" gives "Aucun
                // fichier de 500 Mo ou plus."
                return LargeFiles.Count == 0
                    ? "Aucun fichier de " + SelectedThreshold.Label.Replace(" et plus", "") + " ou plus."
                    : null;
            }

            // No hint while the listing is still running, because the progress text already
            // explains the empty list.
            return IsBusy ? null : "Lancez l'analyse pour afficher les gros fichiers.";
        }
    }

    public string? DuplicatesHint
    {
        get
        {
            // Once a summary exists, from a finished or stopped search or after a recycle, it
            // takes precedence over the waiting messages.
            if (DuplicatesText is { } done)
            {
                return done;
            }

            if (_listing is not null)
            {
                return "Recherche en cours : les doublons apparaissent ici au fur et à mesure, les plus volumineux d'abord.";
            }

            return IsBusy ? null : "Lancez l'analyse pour rechercher les doublons.";
        }
    }

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private InfoBarSeverity _messageSeverity = InfoBarSeverity.Informational;

    // Les libellés d'onglet affichent un compte, recalculé quand les listes changent.
    public string LargeTabText => $"Gros fichiers ({LargeFiles.Count})";
    /// <summary>
    /// Counts every group in _found, not the displayed rows, so the tab can show more than
    /// MaxDisplayedGroups.
    /// </summary>
    public string DuplicatesTabText => $"Doublons ({_found.Count})";

    private IEnumerable<FileRow> AllRows => LargeFiles.Concat(Duplicates.SelectMany(d => d.Files));
    /// <summary>
    /// The same file can appear both in LargeFiles and in a duplicate group, so checked entries are
    /// made distinct by path, ignoring case.
    /// </summary>
    private List<FileEntry> SelectedEntries => [.. AllRows.Where(r => r.IsSelected).Select(r => r.Entry).DistinctBy(e => e.Path, StringComparer.OrdinalIgnoreCase)];

    /// <summary>Le libellé du bouton de suppression donne le nombre de fichiers cochés et le
    /// volume en jeu.</summary>
    public string RecycleButtonText
    {
        get
        {
            // Recomputed on each read from all checked rows; OnSelectionChanged raises the change
            // whenever a check moves.
            var picked = SelectedEntries;
            if (picked.Count == 0)
            {
                return "Envoyer à la corbeille";
            }

            return $"Envoyer à la corbeille ({picked.Count} fichier{Plural(picked.Count)}, {Bytes.Format(picked.Sum(e => e.Size))})";
        }
    }

    private static string Plural(int count) => count > 1 ? "s" : "";

    [RelayCommand]
    private void ShowTab(string tab) => ShowLargeFiles = tab == "large";

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // The local keeps this scan's source, so the progress handler can recognise its own scan
        // and finally disposes the right one.
        var cts = _cts = new CancellationTokenSource();
        IsBusy = true;
        Message = null;
        ListingText = null;
        DuplicatesText = null;
        // Every result of the previous scan is reset before the new one starts, including _known,
        // so groups from an earlier scan are not treated as already seen.
        _listing = null;
        _found = [];
        _known.Clear();
        LargeFiles.Clear();
        Duplicates.Clear();
        RefreshCounts();

        var started = System.Diagnostics.Stopwatch.StartNew();
        // Progress<T> is created on the UI thread here, so its handler runs there and can update
        // the bound collections.
        var progress = new Progress<ScanProgress>(p =>
        {
            // Reports that arrive after this scan ended, or after another scan replaced _cts, are
            // ignored.
            if (!ReferenceEquals(_cts, cts))
            {
                return;
            }

            if (p.Phase == ScanPhase.Listing)
            {
                ProgressText = $"Recherche des fichiers… {p.Done:N0} trouvés";
                return;
            }

            ProgressText = DuplicateProgressText(p, started.Elapsed);
            // During the duplicate phase a report can carry groups found so far, which are shown
            // at once as previews.
            if (p.Found is not null)
            {
                ShowFound(p.Found);
            }
        });

        try
        {
            ProgressText = "Recherche des fichiers…";
            _listing = await _scanner.ListAsync(SelectedRoot.Paths, progress, cts.Token);
            ListingText = $"{_listing.Files.Count:N0} fichiers analysés ({Bytes.Format(_listing.TotalBytes)}).";
            // Large files are shown as soon as the listing ends, before the duplicate search
            // starts.
            ShowLargeFilesFromListing();

            // Compter la recherche de gros fichiers dans le temps de la recherche de doublons
            // aurait rendu l'estimation restante irréaliste.
            started.Restart();
            ProgressText = "Recherche des doublons…";
            // The final result also goes through ShowFound, where groups already shown from
            // previews are filtered out.
            ShowFound(await _scanner.FindDuplicatesAsync(_listing.Files, FileScanner.MinDuplicateSize, progress, cts.Token));
            DuplicatesText = DuplicatesSummary(complete: true);
        }
        catch (OperationCanceledException)
        {
            MessageSeverity = InfoBarSeverity.Informational;
            // Whether the listing finished tells which phase was stopped; only a stopped duplicate
            // search gets a partial summary.
            Message = _listing is null
                ? "Analyse arrêtée."
                : "Recherche des doublons arrêtée : les doublons déjà trouvés restent affichés.";
            if (_listing is not null)
            {
                DuplicatesText = DuplicatesSummary(complete: false);
            }
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
            // Cleared before disposal, so a late Cancel finds null instead of a disposed source.
            _cts = null;
            cts.Dispose();
            RefreshCounts();
        }
    }

    /// <summary>l'ordre de grandeur du reste : assez pour décider d'attendre, sans prétendre à la
    /// seconde près dans un arbre très inégal.</summary>
    private static string DuplicateProgressText(ScanProgress p, TimeSpan elapsed)
    {
        // A zero total reads as 100 %; for example 30 done of 120 gives 30 × 100 / 120 = 25 %.
        var text = $"Recherche des doublons… {(p.Total == 0 ? 100 : p.Done * 100 / p.Total)} %";
        // An estimate is added only after 20 seconds and while work remains, so early, noisy rates
        // are not shown.
        if (elapsed > TimeSpan.FromSeconds(20) && p.Done > 0 && p.Done < p.Total)
        {
            // Linear extrapolation: 40 s elapsed with 25 of 100 done gives 40 × 75 / 25 = 120 s,
            // that is 2 min, shown as "environ 2 min restantes"; 60 s would fall under 1.5 and
            // show "moins de 2 min".
            var remaining = TimeSpan.FromSeconds(elapsed.TotalSeconds * (p.Total - p.Done) / p.Done);
            text += remaining.TotalMinutes >= 1.5
                ? $" · environ {remaining.TotalMinutes:0} min restantes"
                : " · moins de 2 min restantes";
        }

        return text + " · vous pouvez déjà consulter les résultats";
    }

    private string DuplicatesSummary(bool complete)
    {
        if (_found.Count == 0)
        {
            return complete ? "Aucun doublon trouvé." : "Aucun doublon trouvé avant l'arrêt.";
        }

        // _found holds groups, so the count is of distinct duplicated files, each with several
        // copies.
        var total = $"{_found.Count:N0} fichier{Plural(_found.Count)} en plusieurs exemplaires, {Bytes.Format(_found.Sum(g => g.WastedBytes))} récupérables.";

        // Tout est affiché : pas d'explication.
        if (_found.Count <= Duplicates.Count)
        {
            return total;
        }

        // Il y a plus récupérable que ce qui est affiché.
        return $"{total} Les {Duplicates.Count} plus volumineux sont affichés : relancez l'analyse après les avoir traités pour voir la suite.";
    }

    private void ShowLargeFilesFromListing()
    {
        if (_listing is null)
        {
            return;
        }

        // Rows are rebuilt from the stored listing, so checks on large files are lost when the
        // threshold changes.
        LargeFiles.Clear();
        foreach (var entry in FileScanner.LargeFiles(_listing, SelectedThreshold.Bytes, 200))
        {
            LargeFiles.Add(new FileRow(entry, OnSelectionChanged));
        }

        RefreshCounts();
    }

    /// <summary>
    /// _known.Add returns false for a group already seen by reference, so the filter keeps only new
    /// groups and records them in one pass.
    /// </summary>
    private void ShowFound(IReadOnlyList<DuplicateGroup> found)
    {
        // Les groupes déjà reçus par un aperçu ne sont pas repris.
        var fresh = found.Where(_known.Add).ToList();
        if (fresh.Count == 0)
        {
            return;
        }

        _found.AddRange(fresh);

        // Les plus volumineux d'abord : ce sont eux qui remplissent le disque.
        foreach (var group in fresh.OrderByDescending(g => g.WastedBytes))
        {
            var slot = 0;
            // Walks past every row wasting at least as much, so Duplicates stays sorted by wasted
            // bytes, largest first, with ties placed after existing rows.
            while (slot < Duplicates.Count && Duplicates[slot].Group.WastedBytes >= group.WastedBytes)
            {
                slot++;
            }

            // A group that would land beyond the cap is not displayed but stays in _found and in
            // the counts.
            if (slot >= MaxDisplayedGroups)
            {
                continue;
            }

            Duplicates.Insert(slot, new DuplicateGroupRow(group, group.Files.Select(f => new FileRow(f, OnSelectionChanged)).ToList()));

            // Au-delà du plafond, on retire le dernier groupe, sauf si l'un de ses fichiers est
            // coché (on n'efface pas un choix en cours).
            if (Duplicates.Count > MaxDisplayedGroups && !Duplicates[^1].Files.Any(f => f.IsSelected))
            {
                Duplicates.RemoveAt(Duplicates.Count - 1);
            }
        }

        RefreshCounts();
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void SelectCopies(DuplicateGroupRow? group)
    {
        // A null argument applies the action to every displayed group; the list is copied before
        // the loop.
        List<DuplicateGroupRow> groups = group is not null ? [group] : Duplicates.ToList();
        foreach (var g in groups)
        {
            for (var i = 0; i < g.Files.Count; i++)
            {
                // Keeps the first copy unchecked and checks the rest: a group of three becomes
                // unchecked, checked, checked.
                g.Files[i].IsSelected = i > 0;
            }
        }
    }

    [RelayCommand]
    private void OpenLocation(FileRow row)
    {
        // A file that no longer exists opens nothing.
        if (File.Exists(row.Entry.Path))
        {
            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // path is quoted so spaces survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{row.Entry.Path}\"") { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Recycling needs a licence, no running task, and at least one checked row.
    /// </summary>
    private bool CanRecycle => IsLicensed && !IsBusy && AllRows.Any(r => r.IsSelected);

    [RelayCommand(CanExecute = nameof(CanRecycle))]
    private async Task RecycleAsync()
    {
        var selected = SelectedEntries;
        // Counts displayed groups in which every copy is checked, comparing paths without case;
        // for such a group no copy would remain.
        var fullGroups = Duplicates.Count(d => d.Files.All(f => selected.Any(s => s.Path.Equals(f.Entry.Path, StringComparison.OrdinalIgnoreCase))));
        var warning = fullGroups > 0
            ? $"\n\n⚠ Pour {fullGroups} fichier{Plural(fullGroups)} en double, tous les exemplaires sont cochés : il n'en restera aucun sur le disque."
            : "";

        // The body lists at most 12 files: 15 selected gives 12 lines plus "… et 3 autres".
        var dialog = new Wpf.Ui.Controls.MessageBox
        {
            Title = $"Envoyer {selected.Count} fichier{Plural(selected.Count)} à la corbeille ?",
            Content = "• " + string.Join("\n• ", selected.Take(12).Select(e => $"{e.Name} ({Bytes.Format(e.Size)})"))
                + (selected.Count > 12 ? $"\n• … et {selected.Count - 12} autres" : "")
                + "\n\nIls restent récupérables depuis la corbeille tant qu'elle n'est pas vidée."
                + warning,
            PrimaryButtonText = "Envoyer à la corbeille",
            CloseButtonText = "Annuler",
        };

        if (await dialog.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            return;
        }

        // Marks the view busy for the move, which disables both scan and recycle.
        IsBusy = true;
        try
        {
            // The move runs off the UI thread on the list captured before the dialog opened.
            var result = await Task.Run(() => RecycleBin.Send(selected));
            if (result.Moved > 0)
            {
                _activity.Append(ActivityCategory.Files, "Fichiers envoyés à la corbeille", $"{result.Moved} fichier{Plural(result.Moved)} ({Bytes.Format(result.MovedBytes)})");
            }

            // Any skipped file turns the message into a warning, and at most 8 skipped lines are
            // appended.
            MessageSeverity = result.Skipped.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            Message = $"{result.Moved} fichier{Plural(result.Moved)} envoyé{Plural(result.Moved)} à la corbeille ({Bytes.Format(result.MovedBytes)})."
                + (result.Skipped.Count > 0 ? "\n" + string.Join("\n", result.Skipped.Take(8)) : "");

            // Les fichiers qui n'existent plus n'ont plus leur place dans les listes.
            var removed = selected.Where(e => !File.Exists(e.Path)).Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rows are removed by checking the disk rather than by the result, so skipped files
            // that still exist stay listed.
            RemoveMissing(removed);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RemoveMissing(HashSet<string> removed)
    {
        foreach (var row in LargeFiles.Where(r => removed.Contains(r.Entry.Path)).ToList())
        {
            LargeFiles.Remove(row);
        }

        // Walks backward so RemoveAt does not shift the rows still to visit.
        for (var i = Duplicates.Count - 1; i >= 0; i--)
        {
            var group = Duplicates[i];
            var remaining = group.Files.Where(f => !removed.Contains(f.Entry.Path)).ToList();
            if (remaining.Count == group.Files.Count)
            {
                continue;
            }

            // A group with fewer than two remaining files no longer has duplicates and is dropped.
            if (remaining.Count < 2)
            {
                Duplicates.RemoveAt(i);
            }
            else
            {
                // The row is replaced by one built on a copy of the group whose Files holds only
                // the remaining entries.
                Duplicates[i] = new DuplicateGroupRow(group.Group with { Files = [.. remaining.Select(f => f.Entry)] }, remaining);
            }
        }

        // _found and the listing are trimmed the same way, so the tab count, the summary and a
        // later change of threshold match what is left on disk.
        _listing = _listing is null ? null : _listing with { Files = [.. _listing.Files.Where(f => !removed.Contains(f.Path))] };
        _found = [.. _found.Select(g => g.Files.Any(f => removed.Contains(f.Path))
            ? g with { Files = [.. g.Files.Where(f => !removed.Contains(f.Path))] }
            : g)
            .Where(g => g.Files.Count >= 2)];
        // The summary is rebuilt only if one was already shown, so it reflects the trimmed _found.
        if (DuplicatesText is not null)
        {
            DuplicatesText = DuplicatesSummary(complete: true);
        }

        RefreshCounts();
    }

    /// <summary>
    /// The tab labels and hints are computed properties without their own notifications, so each
    /// list change must raise them here.
    /// </summary>
    private void RefreshCounts()
    {
        OnPropertyChanged(nameof(LargeTabText));
        OnPropertyChanged(nameof(DuplicatesTabText));
        OnPropertyChanged(nameof(LargeFilesHint));
        OnPropertyChanged(nameof(DuplicatesHint));
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(RecycleButtonText));
        RecycleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A threshold change rebuilds LargeFiles from the stored listing without rescanning; before
    /// any listing, including during construction, it does nothing.
    /// </summary>
    partial void OnSelectedThresholdChanged(ThresholdOption value) => ShowLargeFilesFromListing();
}
