namespace ValteFen.Core.Apps;

/// <summary>Résultat de la suppression d'une application (une par demande).</summary>
public sealed record RemovalResult(string PackageFullName, bool Success, string? Error);
