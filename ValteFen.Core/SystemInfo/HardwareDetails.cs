/*
 * Immutable records carry hardware facts for the board, memory modules, GPUs and volumes. Nullable
 * members hold values that may be absent, and MemoryDetails pairs overall totals with a per-module
 * list.
 */
using System.Management;
using Microsoft.Win32;

namespace ValteFen.Core.SystemInfo;

public sealed record BoardDetails(
    string? SystemManufacturer, string? SystemModel,
    string? BoardManufacturer, string? BoardProduct,
    string? BiosVendor, string? BiosVersion, DateTime? BiosDate);

public sealed record MemoryModuleDetails(
    string? Locator,
    ulong CapacityBytes,
    uint RatedSpeedMhz,
    uint ConfiguredSpeedMhz,
    uint MemoryType,
    string? Manufacturer,
    string? PartNumber);

/// <summary>
/// Slots is nullable while Modules is a list, so the slot count can be null even when modules are
/// listed.
/// </summary>
public sealed record MemoryDetails(
    ulong TotalBytes,
    uint LoadPercent,
    int? Slots,
    IReadOnlyList<MemoryModuleDetails> Modules);

public sealed record GpuDetails(
    string? Name, ulong? MemoryBytes,
    string? DriverVersion, DateTime? DriverDate, string? Display);

public sealed record VolumeDetails(
    string? Letter, string? Label, string? FileSystem,
    ulong TotalBytes, ulong FreeBytes);
