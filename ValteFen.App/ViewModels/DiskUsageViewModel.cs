using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using ValteFen.App.Views.Pages;
using ValteFen.Core.Files;
using ValteFen.Core.Safety;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Visual drill-down over <see cref="DiskUsageResult"/>.</summary>
public sealed partial class DiskUsageViewModel : ObservableObject
{
    /// At most this many rows per folder, everything else is lumped together
    /// (real machines have tens of thousands of entries per folder).
    private const int MaxRows = 60;

    private readonly INavigationService _navigation;
    private CancellationTokenSource? _cts;

    public DiskUsageViewModel(INavigationService navigation)
    {
        _navigation = navigation;
        Drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d =>
            {
                // "C:\" becomes "C:" for display only; Root keeps the full root path.
                var name = d.Name.TrimEnd('\\');
                var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? name : $"{name} ({d.VolumeLabel})";
                // Free and total sizes are read once here and are not refreshed after a scan.
                return new DriveOption($"{label} · {Bytes.Format(d.TotalFreeSpace)} libres sur {Bytes.Format(d.TotalSize)}", d.RootDirectory.FullName);
            })
            .ToList();
    }

    public IReadOnlyList<DriveOption> Drives { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private DriveOption? selectedDrive;

    /// <summary>
    /// UpCommand depends on IsBusy through CanGoUp.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyCanExecuteChangedFor(nameof(UpCommand))]
    private bool isBusy;

    [ObservableProperty] private string? progressText;
    [ObservableProperty] private string? message;

    /// <summary>Null until the first scan completes (or after a cancelled one).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult)), NotifyPropertyChangedFor(nameof(SummaryText))]
    private DiskUsageResult? result;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Rows)), NotifyPropertyChangedFor(nameof(Breadcrumb))]
    [NotifyPropertyChangedFor(nameof(CurrentTitle)), NotifyPropertyChangedFor(nameof(CurrentAdvice))]
    [NotifyCanExecuteChangedFor(nameof(UpCommand))]
    private FolderUsage? current;

    public bool HasResult => Result is not null;

    public string? SummaryText
    {
        get
        {
            var r = Result;
            if (r is null) return null;
            // Uses the drive's own used and total sizes when they are available, otherwise the
            // scanned root total. Durations under one second still show as 1 s.
            return (r.DriveUsedBytes is { } used && r.DriveTotalBytes is { } total
                       ? Bytes.Format(used) + " utilisés sur " + Bytes.Format(total)
                       : Bytes.Format(r.Root.Bytes) + " au total")
                   + $" · {r.Root.FileCount:N0} fichiers analysés en {Math.Max(1, r.Duration.TotalSeconds):0} s";
        }
    }

    public string CurrentTitle => Current is null ? "" : Current.Path + " · " + Bytes.Format(Current.Bytes);

    /// <summary>Advice for the folder shown at the top, recognised by its path.</summary>
    public DiskAdvice? CurrentAdvice => Current is null ? null : DiskAdvisor.Current.For(Current.Path, isFile: false);

    /// <summary>Root first, current folder last.</summary>
    public IReadOnlyList<FolderUsage> Breadcrumb
    {
        get
        {
            var trail = new List<FolderUsage>();
            // Walks up the parent chain and inserts at the front, so the root ends up first.
            for (var folder = Current; folder is not null; folder = folder.Parent) trail.Insert(0, folder);
            return trail;
        }
    }

    /// <summary>The current folder's children, largest first, with every sibling expressed relative to the current folder.</summary>
    public IReadOnlyList<UsageRow> Rows
    {
        get
        {
            if (Current is null || Result is null) return [];
            return BuildRows(Current, Result);
        }
    }

    /// <summary>Entry point from the sidebar: starts a scan of the system drive the first time round.</summary>
    public void EnsureStarted()
    {
        // Only the first call selects a drive and scans. Later visits keep the existing result,
        // even after a cancelled scan.
        if (SelectedDrive is not null) return;
        // Prefers the drive holding Windows, falling back to the first fixed drive. If there is
        // none, SelectedDrive stays null and no scan can start.
        SelectedDrive = Drives.FirstOrDefault(d => d.Root.Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
                       ?? Drives.FirstOrDefault();
        // Checked because a scan may already be running.
        if (ScanCommand.CanExecute(null)) ScanCommand.Execute(null);
    }

    // ---- Scanning ---------------------------------------------------------

    private bool CanScan() => !IsBusy && SelectedDrive is not null;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // Keep our own reference so the finally block never clears a newer scan's state
        // or disposes its token source.
        var cts = _cts = new CancellationTokenSource();
        IsBusy = true;
        Message = null;
        // Cleared up front so the previous tree is hidden while scanning. After a cancellation it
        // stays null.
        Result = null;
        Current = null;
        var progress = new Progress<DiskUsageProgress>(p =>
        {
            // Progress<T> posts reports asynchronously, so a report can arrive after this scan has
            // finished. Checking the token source drops those late reports instead of letting them
            // overwrite the next scan's text.
            if (_cts == cts) ProgressText = $"Analyse de {SelectedDrive?.Root}… {p.Files:N0} fichiers, {Bytes.Format(p.Bytes)}";
        });

        try
        {
            ProgressText = "Analyse de " + SelectedDrive!.Root + "…";
            var result = await DiskUsageScanner.ScanAsync(SelectedDrive.Root, progress, cts.Token);
            Result = result;
            Current = result.Root;
            if (!Elevation.IsAdministrator())
                Message = "Sans les droits administrateur, certains dossiers (autres comptes, parties de Windows) ne sont pas lisibles : leur taille est comptée dans « Espace non visible ».";
        }
        catch (OperationCanceledException)
        {
            Message = "Analyse arrêtée.";
        }
        finally
        {
            ProgressText = null;
            IsBusy = false;
            // After this, Cancel does nothing until another scan starts, so it never reaches the
            // disposed source.
            _cts = null;
            cts.Dispose();
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    // ---- Navigation -------------------------------------------------------

    [RelayCommand]
    private void Open(UsageRow? row)
    {
        // Summary rows carry no Folder, so clicking them does nothing.
        if (row is { CanOpen: true, Folder: { } folder }) Current = folder;
    }

    [RelayCommand]
    private void GoTo(FolderUsage? folder) => Current = folder;

    private bool CanGoUp() => !IsBusy && Current?.Parent is not null;

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private void Up() => Current = Current?.Parent;

    [RelayCommand]
    private void ShowInExplorer(UsageRow? row)
    {
        // A file is opened with /select so Explorer highlights it in its folder. Paths are quoted
        // because they may contain spaces.
        var target = row?.FilePath is { } file ? "/select,\"" + file + "\"" : (row?.Folder is { } folder ? "\"" + folder.Path + "\"" : null);
        if (target is null) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", target) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Explorer missing or blocked: nothing to do from a result list.
        }
    }

    /// <summary>Jump from the folder's advice to where that advice applies; does nothing without a destination.</summary>
    [RelayCommand]
    private void FollowAdvice(UsageRow? row)
    {
        Type? page = row?.Advice?.Target switch
        {
            DiskAdviceTarget.Cleanup => typeof(CleanupPage),
            DiskAdviceTarget.Tweaks => typeof(TweaksPage),
            DiskAdviceTarget.RestorePoints => typeof(RestorePointsPage),
            DiskAdviceTarget.Software => typeof(SoftwarePage),
            DiskAdviceTarget.Files => typeof(FilesPage),
            _ => null,
        };
        // Advice without a matching page leaves navigation unchanged.
        if (page is not null) _navigation.Navigate(page);
    }

    // ---- Presentation -----------------------------------------------------

    [SuppressMessage("Performance", "CA1859:Use concrete types when possible for improved performance")]
    internal static IReadOnlyList<UsageRow> BuildRows(FolderUsage folder, DiskUsageResult result)
    {
        // Only the drive root's result carries the "hidden space" bucket; every deeper level shows
        // only real children. Attributing it to whichever folder happened to be loaded first used
        // to bleed its bar onto the next folder opened and make the numbers disagree with Root.Bytes.
        var hidden = folder.Parent is null ? result.HiddenBytes : 0;
        // Clamped to 1 so an empty folder gives 0 % rows instead of dividing by zero. Example: 900
        // MB of content plus 100 MB hidden gives a total of 1000 MB, so a 250 MB child shows 25 %.
        var total = Math.Max(1L, folder.Bytes + hidden);
        double Pct(long bytes) => bytes * 100.0 / total;
        var advisor = DiskAdvisor.Current;

        var items = new List<UsageRow>(folder.Children.Select(c => new UsageRow(
            c.Name, c.Bytes, Pct(c.Bytes), SymbolRegular.Folder24, Folder: c,
            Advice: advisor.For(c.Path, isFile: false),
            Note: c.Unreadable ? "Accès refusé par Windows : taille inconnue." : null)));
        items.AddRange(folder.LargeFiles.Select(f =>
        {
            var path = System.IO.Path.Combine(folder.Path, f.Name);
            return new UsageRow(f.Name, f.Bytes, Pct(f.Bytes), SymbolRegular.Document24, Folder: null,
                FilePath: path, Advice: advisor.For(path, isFile: true));
        }));

        // The sort is stable, so items of equal size keep folders ahead of files.
        var rows = items.OrderByDescending(r => r.Size).ToList();
        var visible = rows.Take(MaxRows).ToList();
        // Example: 75 items give 60 rows plus one "15 autres éléments" row. The summary rows added
        // below come after the sorted ones and do not count toward MaxRows.
        var rest = rows.Skip(MaxRows).ToList();
        // Bytes of files placed directly in this folder but not listed individually. Example:
        // FileBytes 350 MB minus 300 MB of large files leaves a 50 MB row.
        var looseFiles = folder.FileBytes - folder.LargeFiles.Sum(f => f.Bytes);
        if (rest.Count > 0)
        {
            var restBytes = rest.Sum(r => r.Size);
            visible.Add(new UsageRow($"{rest.Count:N0} autres éléments plus petits", restBytes, Pct(restBytes), SymbolRegular.MoreHorizontal24, null));
        }
        if (folder.SmallFolderCount > 0)
        {
            // No breakdown per subfolder: which of them are empty is irrelevant and the tree
            // below only holds the ones worth opening.
            visible.Add(new UsageRow($"{folder.SmallFolderCount:N0} petit{(folder.SmallFolderCount > 1 ? "s" : "")} dossier{(folder.SmallFolderCount > 1 ? "s" : "")}",
                folder.SmallFolderBytes, Pct(folder.SmallFolderBytes), SymbolRegular.MoreHorizontal24, null,
                Note: "Dossiers de moins de " + Bytes.Format(DiskUsageScanner.DetailThreshold) + " chacun, regroupés ici."));
        }
        if (looseFiles > 0)
        {
            visible.Add(new UsageRow("Autres fichiers de ce dossier", looseFiles, Pct(looseFiles), SymbolRegular.Document16, null,
                Note: "Fichiers de moins de " + Bytes.Format(DiskUsageScanner.LargeFileThreshold) + " placés directement ici."));
        }
        if (hidden > 0)
        {
            visible.Add(new UsageRow("Espace non visible", hidden, Pct(hidden), SymbolRegular.Lightbulb24, null,
                Advice: new DiskAdvice("Géré par Windows", "Points de restauration, fichiers protégés par Windows et dossiers illisibles. L'espace des points de restauration se règle dans Restauration.", DiskAdviceTarget.RestorePoints, true)));
        }
        return visible;
    }
}
