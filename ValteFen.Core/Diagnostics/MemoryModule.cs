/*
 * One memory module: byte capacity, rated and configured speeds in MHz, numeric type, locator.
 */
namespace ValteFen.Core.Diagnostics;

public sealed record MemoryModule(
    ulong CapacityBytes,
    uint RatedSpeedMhz,
    uint ConfiguredSpeedMhz,
    uint MemoryType,
    string Locator);
