namespace ValteFen.Core.Drivers;

/// <summary>Résultat d'une étape d'installation de pilote.</summary>
public sealed record DriverInstallResult(string Title, bool Success, bool RebootRequired, string? Error);
