/*
 * Turns a restore point into display strings, replacing a blank description or an unset date with
 * fixed French text.
 */
using System;
using ValteFen.Core.Safety;
using CommunityToolkit.Mvvm.Input;

namespace ValteFen.App.ViewModels;

/// <summary>Une ligne de la liste des points de restauration.</summary>
public sealed class RestorePointRow(RestorePointInfo point)
{
    public string Description => string.IsNullOrWhiteSpace(point.Description) ? "Sans description" : point.Description;
    /// <summary>
    /// DateTime.MinValue is treated as "no date", which gives "Date inconnue".
    /// </summary>
    public string DateText => point.Created == DateTime.MinValue ? "Date inconnue" : point.Created.ToString("'le' dd/MM/yyyy 'à' HH:mm");
    public string Origin => point.Origin;
}
