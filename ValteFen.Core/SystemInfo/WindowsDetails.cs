/*
 * Immutable records that hold summary values for the Windows installation and the processor.
 */
using System.Management;

namespace ValteFen.Core.SystemInfo;

/// <summary>
/// Activation defaults to null, so callers may omit it.
/// </summary>
public sealed record WindowsDetails(
    string Name, string DisplayVersion, int Build, int Revision,
    string ComputerName, TimeSpan Uptime, FirmwareMode Firmware,
    bool? SecureBoot, string? TpmVersion,
    Diagnostics.ActivationStatus? Activation = null);

public sealed record ProcessorDetails(
    string Name, string Socket, int Cores, int Threads,
    uint MaxSpeedMhz, uint L1CacheKb, uint L2CacheKb,
    uint L3CacheKb, bool? VirtualizationEnabled);
