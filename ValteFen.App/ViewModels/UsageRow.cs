using System.Windows;
using System.Windows.Media;
using ValteFen.Core.Files;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>A fixed drive a user can pick to analyse.</summary>
public sealed record DriveOption(string Label, string Root);

/// <summary>One row of the disk view.</summary>
public sealed record UsageRow(
    string Name, long Size, double Percent, SymbolRegular Icon,
    FolderUsage? Folder, string? FilePath = null, DiskAdvice? Advice = null,
    string? Note = null)
{
    public string SizeText => Bytes.Format(Size);
    /// <summary>
    /// Written as a negation so that NaN, such as 0/0 from an empty total, and negative values also
    /// show "&lt; 0,1 %" rather than a number.
    /// </summary>
    public string PercentText => !(Percent >= 0.1) ? "< 0,1 %" : $"{Percent:0.0} %";

    /// <summary>A folder row can be entered to reveal what fills it.</summary>
    public bool CanOpen =>
        Folder is not null && (Folder.Children?.Count > 0 || Folder.LargeFiles?.Count > 0);

    /// <summary>Rows that name a folder or a file can be shown in Explorer.</summary>
    public bool CanShowInExplorer =>
        Folder is not null || FilePath is not null;

    /// <summary>Advice attached to this row, or null for the plain size rows.</summary>
    public string? AdviceTitle => Advice?.Label;
    /// <summary>
    /// The note shows only when there is no advice or the advice has no text.
    /// </summary>
    public string? Detail => Advice?.Text ?? Note;
    /// <summary>
    /// Rows without advice are never marked as to keep.
    /// </summary>
    public bool KeepIt => Advice?.KeepIt ?? false;
    /// <summary>
    /// No advice or an unlisted target gives a null label.
    /// </summary>
    public string? ActionLabel => Advice?.Target switch
    {
        DiskAdviceTarget.Cleanup => "Ouvrir Nettoyage",
        DiskAdviceTarget.Tweaks => "Ouvrir Optimisations",
        DiskAdviceTarget.RestorePoints => "Ouvrir Restauration",
        DiskAdviceTarget.Software => "Ouvrir Logiciels",
        DiskAdviceTarget.Files => "Gros fichiers et doublons",
        _ => null,
    };

    /// <summary>Green for what cleanup can free, grey for what should be kept.</summary>
    public Brush? BarBrush =>
        Advice is null ? Palette.Blue
        : Advice.Target == DiskAdviceTarget.Cleanup ? Palette.Green
        : Advice.KeepIt ? Palette.Grey
        : Palette.Blue;
}
