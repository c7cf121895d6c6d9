/*
 * Builds raw SMBIOS tables by hand, parses them, and checks the hardware id computed from the
 * parsed fields together with CPU and machine values supplied by delegates. The CPU and machine
 * defaults are fixed, so the hash depends only on the identifiers passed: equal inputs must give
 * equal hashes. Sources shows which inputs were kept.
 */
using System.Text;
using ValteFen.Licensing.Hardware;
using Xunit;

namespace ValteFen.Tests;

public sealed class HardwareIdTests
{
    static HardwareId Compute(SmbiosIdentifiers smbios, string? cpu = "BFEBFBFF000906EA", string? machine = "6c1f7a52-0d1e-4f0b-9a43-2d5e8c7b1a90")
        => HardwareId.Compute(smbios, () => cpu, () => machine);

    // One structure: type, formatted area (length includes the 4-byte header), then strings.
    static byte[] Structure(byte type, byte[] formattedTail, params string[] strings)
    {
        // The length byte counts the 4-byte header plus the formatted tail; the last two header
        // bytes form the handle.
        var head = new byte[] { type, (byte)(4 + formattedTail.Length), 0x00, 0x01 };
        // Strings are joined by single zero bytes and end with two. A structure with no strings
        // still ends with a double zero.
        var text = strings.Length == 0 ? [0, 0] : Encoding.Latin1.GetBytes(string.Join('\0', strings) + "\0\0");
        return [.. head, .. formattedTail, .. text];
    }

    static byte[] RawTable(params byte[][] structures)
    {
        var table = structures.SelectMany(s => s).ToArray();
        // The table length follows as four bytes in machine byte order, then the structures
        // themselves.
        return [0, 3, 4, 0, .. BitConverter.GetBytes((uint)table.Length), .. table];
    }

    [Fact]
    public void Smbios_fields_are_read_and_give_a_stable_hardware_id()
    {
        byte[] uuid = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF];
        var raw = RawTable(
            Structure(0, [1, 2, 0, 3, 0, 0], "Vendor", "1.0", "01/01/2024"),
            // Type 1: manufacturer 1, product 2, version 0, serial 3, UUID, wake-up type.
            Structure(1, [1, 2, 0, 3, .. uuid, 6], "Maker", "Model X", " SYS-12345 "),
            Structure(2, [1, 0, 0, 2], "Board Inc", "BRD-67890"),
            Structure(2, [1, 0, 0, 2], "Second", "IGNORED-1"),
            Structure(127, []));

        var ids = SmbiosParser.Parse(raw);

        // The serial loses its surrounding spaces. In the UUID string the first three groups
        // appear byte-reversed against the raw bytes, while the last two keep their order.
        Assert.Equal(new SmbiosIdentifiers("33221100-5544-7766-8899-AABBCCDDEEFF", "SYS-12345", "BRD-67890"), ids);
        var first = Compute(ids);
        Assert.Equal(first.Hash, Compute(SmbiosParser.Parse(raw)).Hash);
        // When the three SMBIOS values are usable, cpu and machine are not listed as sources.
        Assert.Equal(["uuid", "board", "system"], first.Sources);
        // The hash is 64 lowercase hex characters, the size of a 256-bit digest.
        Assert.Matches("^[0-9a-f]{64}$", first.Hash);
    }

    [Fact]
    public void Generic_values_are_dropped_and_case_does_not_change_the_id()
    {
        // All three SMBIOS values are dropped as generic, which leaves only the cpu and machine
        // sources.
        var generic = Compute(new SmbiosIdentifiers("03000200-0400-0500-0006-000700080009", "To Be Filled By O.E.M.", "00000000"));
        Assert.Equal(["cpu", "machine"], generic.Sources);

        // "Default string" and a null board give the same hash, and neither case nor surrounding
        // spaces in the serial change it.
        Assert.Equal(
            Compute(new SmbiosIdentifiers(null, "abc-123", "Default string")).Hash,
            Compute(new SmbiosIdentifiers(null, " ABC-123 ", null)).Hash);
    }
}
