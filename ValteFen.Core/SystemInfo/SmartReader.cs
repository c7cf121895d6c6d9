/*
 * Reads drive health data by opening a physical disk and sending device I/O control requests to
 * it. Read skips USB disks and then picks a path by bus: the NVMe health log for NVMe, ATA SMART
 * for SATA, and for any other bus NVMe first with ATA as the fallback on the same handle. The NVMe
 * path sends a protocol-specific storage property query. The ATA path reads SMART data and then
 * thresholds, each through ATA pass-through and, if that fails, SMART receive. Parsing is left to
 * NvmeHealthLog and AtaSmart, and any failure gives null.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.SystemInfo;

internal static class SmartReader
{
    /// <summary>
    /// The query starts with an 8-byte header of two ints (property id, query type), followed by a
    /// 40-byte protocol data descriptor.
    /// </summary>
    const int QueryHeaderSize = 8, ProtocolDataSize = 40;
    const int StorageAdapterProtocolSpecificProperty = 49, StorageDeviceProtocolSpecificProperty = 50;
    const int ProtocolTypeNvme = 3, NvmeDataTypeLogPage = 2, NvmeLogPageHealthInfo = 2;
    const byte SmartReadData = 0xd0, SmartReadThresholds = 0xd1;
    const int AtaPassThroughSize = 48;
    const uint GenericRead = 0x80000000u, GenericWrite = 0x40000000u;
    const uint IoctlStorageQueryProperty = 0x002d1400u;
    const uint IoctlAtaPassThrough = 0x0004d02cu;
    const uint SmartRcvDriveData = 0x0007c088u;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, FileShare share,
        nint security, FileMode mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code,
        byte[] input, int inputSize, byte[] output, int outputSize,
        out int returned, nint overlapped);

    /// <summary>
    /// Returns null for USB disks, for a disk that cannot be opened with read and write access, or
    /// when every reader fails.
    /// </summary>
    public static DiskReliability? Read(uint diskNumber, DiskBus bus, DiskMedia media, string model)
    {
        if (bus == DiskBus.Usb)
            return null;
        using var disk = CreateFile(
            $"\\\\.\\PhysicalDrive{diskNumber}",
            GenericRead | GenericWrite,
            FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
        if (disk.IsInvalid)
            return null;
        return bus switch
        {
            DiskBus.Sata => ReadAta(disk, media, model),
            DiskBus.Nvme => ReadNvme(disk)?.ToReliability(),
            _ => ReadNvme(disk)?.ToReliability() ?? ReadAta(disk, media, model),
        };
    }

    static NvmeHealthLog? ReadNvme(SafeFileHandle disk)
    {
        // Layout: 8-byte query header, 40-byte descriptor, then room for one health log.
        var buffer = new byte[QueryHeaderSize + ProtocolDataSize + NvmeHealthLog.Size];
        // The device-level property is tried first and the adapter-level one second.
        foreach (int property in new[]
                 { StorageDeviceProtocolSpecificProperty, StorageAdapterProtocolSpecificProperty })
        {
            // The previous attempt used this buffer for output, so it is cleared before the next
            // request is written.
            Array.Clear(buffer);
            var span = buffer.AsSpan();
            BinaryPrimitives.WriteInt32LittleEndian(span, property);
            var data = span[QueryHeaderSize..];
            BinaryPrimitives.WriteInt32LittleEndian(data, ProtocolTypeNvme);
            BinaryPrimitives.WriteInt32LittleEndian(data[4..], NvmeDataTypeLogPage);
            BinaryPrimitives.WriteInt32LittleEndian(data[8..], NvmeLogPageHealthInfo);
            // This offset is relative to the descriptor start, so 40 puts the log right after it
            // at byte 48.
            BinaryPrimitives.WriteInt32LittleEndian(data[16..], ProtocolDataSize);
            BinaryPrimitives.WriteInt32LittleEndian(data[20..], NvmeHealthLog.Size);
            if (!DeviceIoControl(disk, IoctlStorageQueryProperty, buffer, buffer.Length,
                    buffer, buffer.Length, out _, IntPtr.Zero))
                continue;
            // The driver writes the actual offset and length back into the descriptor (span 24 and
            // 28 are data 16 and 20). With offset 40, the log spans from 48 to 48 + Size, which
            // equals buffer.Length, so the check passes.
            int dataOffset = BinaryPrimitives.ReadInt32LittleEndian(span[24..]);
            int dataLength = BinaryPrimitives.ReadInt32LittleEndian(span[28..]);
            if (dataOffset >= ProtocolDataSize && dataLength >= NvmeHealthLog.Size &&
                QueryHeaderSize + dataOffset + NvmeHealthLog.Size <= buffer.Length)
                return NvmeHealthLog.Parse(span.Slice(QueryHeaderSize + dataOffset, NvmeHealthLog.Size));
        }
        return null;
    }

    static DiskReliability? ReadAta(SafeFileHandle disk, DiskMedia media, string model)
    {
        var data = AtaSmartCommand(disk, SmartReadData);
        if (data is null)
            return null;
        // Thresholds are optional, and an empty array stands in when they cannot be read.
        var thresholds = AtaSmartCommand(disk, SmartReadThresholds) ?? [];
        var attributes = AtaSmart.Parse(data, thresholds);
        return attributes.Count == 0 ? null : AtaSmart.ToReliability(attributes, media, model);
    }

    static byte[]? AtaSmartCommand(SafeFileHandle disk, byte feature) =>
        AtaPassThrough(disk, feature) ?? SmartReceive(disk, feature);

    static byte[]? AtaPassThrough(SafeFileHandle disk, byte feature)
    {
        // 48-byte pass-through header followed by one 512-byte sector; the offset written at byte
        // 24 puts the data straight after the header.
        var buffer = new byte[AtaPassThroughSize + 512];
        var span = buffer.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(span, AtaPassThroughSize);
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 0x0003); // data in
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], 512);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], 5); // seconds
        BinaryPrimitives.WriteUInt64LittleEndian(span[24..], AtaPassThroughSize);
        // The register block sits at byte 40 of the header.
        WriteSmartRegisters(span.Slice(ProtocolDataSize, 8), feature);
        // A short transfer is rejected. So is a set bit 0 (error) in register 6, which holds the
        // status after the command runs.
        if (!DeviceIoControl(disk, IoctlAtaPassThrough, buffer, buffer.Length,
                buffer, buffer.Length, out int returned, IntPtr.Zero) ||
            returned < AtaPassThroughSize + 512 || (buffer[ProtocolDataSize + 6] & 0x01) != 0)
            return null;
        return buffer[AtaPassThroughSize..];
    }

    static byte[]? SmartReceive(SafeFileHandle disk, byte feature)
    {
        // 4-byte buffer size, then 8 registers; the remaining bytes stay zero.
        var input = new byte[33];
        BinaryPrimitives.WriteUInt32LittleEndian(input, 512);
        WriteSmartRegisters(input.AsSpan(4, 8), feature); // IDEREGS
        var output = new byte[16 + 512];
        // The output has a 16-byte header before the sector, and a nonzero byte at offset 4 is
        // rejected.
        if (!DeviceIoControl(disk, SmartRcvDriveData, input, input.Length,
                output, output.Length, out int returned, IntPtr.Zero) ||
            returned < output.Length || output[4] != 0)
            return null;
        return output[16..];
    }

    /// <summary>
    /// Register order is feature, sector count, sector number, cylinder low, cylinder high,
    /// drive/head, command.
    /// </summary>
    static void WriteSmartRegisters(Span<byte> registers, byte feature)
    {
        registers[0] = feature;
        registers[1] = 1; // one sector
        registers[2] = 1; // attribute sector
        registers[3] = 0x4f;
        registers[4] = 0xc2;
        registers[5] = 0xa0;
        registers[6] = 0xb0; // SMART command
    }
}
