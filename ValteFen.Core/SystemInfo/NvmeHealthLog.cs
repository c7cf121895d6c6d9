/*
 * Decodes a 512-byte NVMe health log from fixed little-endian offsets into a record, then maps
 * that record onto a DiskReliability with a list of problem messages. Parse must run first, since
 * ToReliability works only on the parsed fields. Data-unit counters go through SmartMath.Multiply,
 * which saturates at ulong.MaxValue instead of wrapping.
 */
using System.Buffers.Binary;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.SystemInfo;

public sealed record NvmeHealthLog(
    byte CriticalWarning,
    uint TemperatureC,
    byte AvailableSpare,
    byte AvailableSpareThreshold,
    byte PercentageUsed,
    ulong BytesRead,
    ulong BytesWritten,
    ulong PowerCycles,
    ulong PowerOnHours,
    ulong UnsafeShutdowns,
    ulong MediaErrors)
{
    public const int Size = 512;

    // NVMe Base Specification 1.4, Get Log Page 02h: unités de 512 000 octets.
    private const ulong DataUnitBytes = 512_000;

    public static NvmeHealthLog Parse(ReadOnlySpan<byte> log)
    {
        // A shorter span throws; a longer one is accepted, but only its first 512 bytes are read.
        if (log.Length < Size) throw new ArgumentException("Journal de santé NVMe incomplet.", nameof(log));
        // Bytes 1–2 hold kelvin, and 273 is subtracted: 310 gives 37, while any value up to 273
        // gives 0, which ToReliability later turns into null.
        var kelvin = BinaryPrimitives.ReadUInt16LittleEndian(log[1..]);
        return new NvmeHealthLog(
            log[0],
            kelvin > 273 ? (uint)(kelvin - 273) : 0,
            log[3],
            log[4],
            log[5],
            SmartMath.Multiply(Counter(log, 32), DataUnitBytes),
            SmartMath.Multiply(Counter(log, 48), DataUnitBytes),
            Counter(log, 112),
            Counter(log, 128),
            Counter(log, 144),
            Counter(log, 160));
    }

    /// <summary>
    /// Reads eight bytes; the largest offset used, 160, ends at byte 168, inside the 512-byte
    /// minimum.
    /// </summary>
    private static ulong Counter(ReadOnlySpan<byte> log, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(log[offset..]);

    /// <summary>
    /// Le journal officiel NVMe dose l'usure réelle et la réserve de secours :
    /// c'est plus juste qu'un SMART hérité pensé pour les disques mécaniques.
    /// </summary>
    public DiskReliability ToReliability()
    {
        var problems = new List<string>();
        // A threshold of 0 disables the comparison; with spare 5 and threshold 10 the message is
        // added even if bit 0 is clear.
        if ((CriticalWarning & 0x01) != 0 ||
            (AvailableSpareThreshold > 0 && AvailableSpare < AvailableSpareThreshold))
            problems.Add($"réserve de secours épuisée ({AvailableSpare} %, seuil {AvailableSpareThreshold} %)");
        if ((CriticalWarning & 0x04) != 0) problems.Add("le disque signale lui-même une fiabilité dégradée");
        if ((CriticalWarning & 0x08) != 0) problems.Add("le disque est passé en lecture seule pour protéger les données");
        if ((CriticalWarning & 0x10) != 0) problems.Add("la protection de la mémoire cache du disque est en panne");

        // Temperatures outside 1–149 become null; hours and cycles are clamped to uint.MaxValue
        // and zero becomes null, while media errors and spare pass through even when zero.
        return new DiskReliability(
            TemperatureC is > 0 and < 150 ? TemperatureC : null,
            null,
            PercentageUsed,
            PowerOnHours > 0 ? (uint)Math.Min(PowerOnHours, uint.MaxValue) : null,
            MediaErrors,
            null,
            PowerCycles > 0 ? (uint)Math.Min(PowerCycles, uint.MaxValue) : null,
            BytesWritten,
            BytesRead,
            null,
            null,
            null,
            AvailableSpare,
            problems);
    }
}
