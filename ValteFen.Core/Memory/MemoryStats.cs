namespace ValteFen.Core.Memory;

/// <summary>État de la mémoire physique à un instant donné.</summary>
public sealed record MemoryStats(ulong TotalBytes, ulong AvailableBytes, uint LoadPercent, ulong? StandbyBytes, ulong? FreeBytes)
{
    public ulong UsedBytes => TotalBytes - AvailableBytes;

    /// <summary>
    /// Zero total reports 100%, so the threshold check never triggers.
    /// </summary>
    public double AvailablePercent => TotalBytes != 0 ? 100d * AvailableBytes / TotalBytes : 100d;
}
