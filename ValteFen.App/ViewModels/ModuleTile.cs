using System;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>View-model for a single module tile rendered on the dashboard.</summary>
public sealed record ModuleTile(
    string Name,
    string Description,
    SymbolRegular Icon,
    Type PageType,
    bool ForClient = false);
