using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>A health row: an icon, a color, a title and a detail line.</summary>
public sealed record StabilityRow(SymbolRegular Icon, System.Windows.Media.Brush Color, string Title, string Detail);
