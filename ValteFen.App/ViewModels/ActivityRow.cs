using ValteFen.App.ViewModels;
using ValteFen.Core.Reports;
using Wpf.Ui.Controls;

namespace ValteFen.App.ViewModels;

/// <summary>Une ligne du journal d'activité.</summary>
public sealed record ActivityRow(string DateText, string Title, string Detail);
