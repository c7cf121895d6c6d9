/*
 * Turns one DiskDetails into fixed display values for a disk list entry: model, subtitle, verdict
 * label, advice text, verdict colour and icon, metrics and per-volume usage rows. Every value is
 * computed once in the constructor and exposed through get-only properties, so a row never changes
 * after it is created. Text formatting is delegated to InventoryReport, and the verdict brushes
 * are frozen statics shared by every row.
 */
using System.Windows.Media;
using ValteFen.App.Services;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.SystemInfo;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
namespace ValteFen.App.ViewModels;
/// <summary>
/// Text is the formatted volume line from InventoryReport, and UsedPercent is the share of the
/// volume in use, from 0 to 100 whenever free space does not exceed total.
/// </summary>
public sealed record VolumeRow(string Text, double UsedPercent);
public sealed class DiskRow
{
    private static readonly Brush Green = Frozen(0x2E, 0x9E, 0x4F);
    private static readonly Brush Orange = Frozen(0xD9, 0x77, 0x06);
    private static readonly Brush Red = Frozen(0xD1, 0x34, 0x38);
    private static readonly Brush Grey = Frozen(0x8A, 0x8A, 0x8A);
    public DiskRow(DiskDetails disk)
    {
        DiskAssessment assessment = disk.Assessment;
        Model = disk.Model;
        Subtitle = InventoryReport.DiskSubtitle(disk);
        VerdictLabel = assessment.Label;
        // With reasons, the advice becomes the reasons joined by commas with the first letter
        // capitalised, then the assessment advice; for example, reasons "high temperature" and
        // "bad sectors" with advice "Back up." give "High temperature, bad sectors. Back up."
        Advice = assessment.Reasons.Count == 0
            ? assessment.Advice
            : $"{char.ToUpperInvariant(assessment.Reasons[0][0])}{string.Join(", ", assessment.Reasons)[1..]}. {assessment.Advice}";
        (VerdictBrush, VerdictIcon) = assessment.Verdict switch
        {
            DiskVerdict.Good => (Green, SymbolRegular.CheckmarkCircle24),
            DiskVerdict.Watch => (Orange, SymbolRegular.Warning24),
            DiskVerdict.Replace => (Red, SymbolRegular.Warning24),
            _ => (Grey, SymbolRegular.Question24),
        };
        Metrics = InventoryReport.DiskMetrics(disk);
        Volumes = disk.Volumes
            .Select(v => new VolumeRow(InventoryReport.VolumeText(v),
                v.TotalBytes == 0 ? 0 : 100.0 * (v.TotalBytes - v.FreeBytes) / v.TotalBytes))
            .ToList();
    }
    public SymbolRegular Icon => SymbolRegular.HardDrive24;
    public string Model { get; }
    public string Subtitle { get; }
    public string VerdictLabel { get; }
    public string Advice { get; }
    public Brush VerdictBrush { get; }
    public SymbolRegular VerdictIcon { get; }
    public IReadOnlyList<InfoItem> Metrics { get; }
    public IReadOnlyList<VolumeRow> Volumes { get; }
    public bool HasMetrics => Metrics.Count > 0;
    /// <summary>
    /// Freezing makes the brush immutable, which lets a single static instance be shared by every
    /// row and read from any thread.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
/// <summary>
/// Builds frozen brushes the same way as DiskRow.Frozen, but parses each colour from a hex string
/// with BrushConverter.
/// </summary>
internal static class Palette
{
    private static Brush Frozen(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
    public static readonly Brush Red = Frozen("#DC2626");
    public static readonly Brush Orange = Frozen("#EA580C");
    public static readonly Brush Blue = Frozen("#2563EB");
    public static readonly Brush Green = Frozen("#16A34A");
    public static readonly Brush Grey = Frozen("#6B7280");
}
