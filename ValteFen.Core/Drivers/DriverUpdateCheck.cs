using System.Text.Json;

namespace ValteFen.Core.Drivers;

/// <summary>Driver update proposed by Windows Update.</summary>
public sealed record OfferedDriverUpdate(
    string UpdateId,
    string Title,
    string Model,
    string Provider,
    string ClassName,
    DateTime? Date,
    string HardwareId,
    long SizeBytes);

/// <summary>Offered update and the driver it would replace — the driver sheet's element.</summary>
public sealed record DriverUpdateCandidate(
    OfferedDriverUpdate Update,
    InstalledDriver Installed);
