namespace ValteFen.Core.SystemInfo;

internal static class SmartMath
{
    // Sature au lieu de déborder quand un compteur brut est converti dans son unité.
    public static ulong Multiply(ulong value, ulong factor)
    {
        // UInt128 holds any product of two ulongs exactly, so overflow is caught rather than
        // wrapped.
        var product = (UInt128)value * factor;
        return product > ulong.MaxValue ? ulong.MaxValue : (ulong)product;
    }
}
