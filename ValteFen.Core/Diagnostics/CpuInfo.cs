/*
 * Processor description: name, core and thread counts, cache sizes in kilobytes.
 */
namespace ValteFen.Core.Diagnostics;

public sealed record CpuInfo(
    string Name,
    int Cores,
    int Threads,
    uint L2CacheKb,
    uint L3CacheKb);
