using System.Buffers.Binary;
using System.Text;
using ValteFen.Licensing.Hardware;

namespace ValteFen.Licensing.Hardware;

/// <summary>Stable machine identifiers from the SMBIOS string table (type 1 UUID + serial, type 2 board serial).</summary>
public sealed record SmbiosIdentifiers(string? SystemUuid, string? SystemSerial, string? BoardSerial);

/// <summary>
/// Pure SMBIOS string-table walker: RawSMBIOSData = 8-byte header followed by the structure table.
/// Each structure is a formatted area whose first two bytes are the type and total length, followed
/// by the strings area (1-based indices, double-NUL terminated).
/// </summary>
public static class SmbiosParser
{
    private const int RawHeaderSize = 8;
    private const byte TypeSystem = 1;        // UUID at +0x08 (16 bytes), serial string at +0x07
    private const byte TypeBaseboard = 2;     // serial string at +0x07
    private const byte TypeEndOfTable = 127;

    /// <summary>Parses the raw table. Missing structures or out-of-range indices yield null fields.</summary>
    public static SmbiosIdentifiers Parse(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < RawHeaderSize) return new SmbiosIdentifiers(null, null, null);

        // The table length is the header's Size field (bytes [4..8)), clamped to the available data.
        var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(raw[4..8]), raw.Length - RawHeaderSize);
        // Size is clamped above, so this slice stays in range even when the header overstates it.
        var table = raw.Slice(RawHeaderSize, size);

        string? uuid = null, sysSerial = null, boardSerial = null;
        bool gotSystem = false, gotBoard = false;

        int pos = 0;
        while (pos + 4 <= table.Length)
        {
            byte type = table[pos];
            byte length = table[pos + 1];
            // Every formatted area holds at least the 4-byte type, length and handle header.
            if (length < 4 || pos + length > table.Length) break; // corrupt structure
            var formatted = table.Slice(pos, length);
            int stringsPos = pos + length;
            int stringsEnd = FindDoubleNull(table, stringsPos);
            if (stringsEnd < 0) break; // malformed: no terminator
            var strings = table[stringsPos..stringsEnd];

            // Only the first type 1 and type 2 structures count; later ones are ignored.
            if (type == TypeSystem && !gotSystem)
            {
                // GUID layout is byte-swapped per DMI 2.6+ -> "D" form equals Win32_ComputerSystemProduct.UUID.
                gotSystem = true;
                if (length > 7) sysSerial = GetString(strings, formatted[7]);
                // 0x18 is offset 8 plus the 16 UUID bytes.
                if (length >= 0x18) uuid = new Guid(formatted.Slice(8, 16)).ToString("D").ToUpperInvariant();
            }
            else if (type == TypeBaseboard && !gotBoard)
            {
                gotBoard = true;
                if (length > 7) boardSerial = GetString(strings, formatted[7]);
            }
            else if (type == TypeEndOfTable)
            {
                break;
            }

            // stringsEnd is the first of the two terminating NULs, so adding 2 lands on the next
            // structure. For example, length 0x1B at pos 0 with no strings gives stringsEnd 0x1B
            // and next pos 0x1D.
            pos = stringsEnd + 2;
        }

        return new SmbiosIdentifiers(uuid, sysSerial, boardSerial);
    }

    private static int FindDoubleNull(ReadOnlySpan<byte> table, int start)
    {
        for (int i = start; i + 1 < table.Length; i++)
            if (table[i] == 0 && table[i + 1] == 0) return i;
        return -1;
    }

    /// <summary>Fetches the 1-based string at <paramref name="index"/>; null if absent.</summary>
    private static string? GetString(ReadOnlySpan<byte> strings, byte index)
    {
        // Index 0 means the field has no string.
        if (index == 0) return null;
        int current = 1;
        int start = 0;
        for (int i = 0; i <= strings.Length; i++)
        {
            // The slice stops before the double NUL, so reaching its end closes the last string.
            if (i != strings.Length && strings[i] != 0) continue;
            if (current == index)
            {
                // Latin-1 is the SMBIOS string encoding; decoding UTF-8 would mangle 0x80-0xFF bytes.
                return Encoding.Latin1.GetString(strings.Slice(start, i - start)).Trim();
            }
            current++;
            start = i + 1;
        }
        return null; // index beyond the string count
    }
}
