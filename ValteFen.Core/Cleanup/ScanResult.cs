/*
 * Sums scan totals: bytes and files add up, and SizeUnknown stays set once any part has it.
 */
namespace ValteFen.Core.Cleanup;

public sealed record ScanResult(long Bytes, int Files, bool SizeUnknown = false)
{
    public static ScanResult Empty { get; } = new(0, 0);

    public static ScanResult operator +(ScanResult a, ScanResult b) =>
        new(a.Bytes + b.Bytes, a.Files + b.Files, a.SizeUnknown || b.SizeUnknown);
}
