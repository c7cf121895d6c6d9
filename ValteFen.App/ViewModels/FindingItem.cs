using System;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>A single finding shown in the scan results, with its recommendation and follow-up action.</summary>
public sealed record FindingItem(
    string Title,
    string Detail,
    string Recommendation,
    SymbolRegular Icon,
    Brush Color,
    string ActionLabel,
    Type PageType,
    bool NeedsTechnician,
    string? WindowsTarget = null,
    SoftwareTab? SoftwareTab = null);
