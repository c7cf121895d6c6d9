namespace ValteFen.Core.Drivers;

/// <summary>Result of a driver backup or restoration.</summary>
public sealed record DriverBackupResult(
    bool Success,
    int Drivers,
    long SizeBytes,
    string Message,
    bool RebootRequired = false);
