using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ValteFen.Core.Files;

/// <summary>
/// Type de stockage d'un disque : SSD ou HDD, via IOCTL_STORAGE_QUERY_PROPERTY
/// avec seek penalty. Lecture seule.
/// </summary>
public static class StorageKind
{
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7;
    private const int PropertyStandardQuery = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    /// <summary>
    /// IncursSeekPenalty is a single-byte BOOLEAN in the native descriptor, so it must stay a byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        public byte IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share,
        nint security, FileMode mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code,
        ref StoragePropertyQuery input, int inputSize, out SeekPenaltyDescriptor output,
        int outputSize, out int returned, nint overlapped);

    /// <summary>
    /// SSD ? True uniquement si le volume declare explicitement l'absence de
    /// seek penalty ; False sinon, y compris si indeterminable.
    /// </summary>
    public static bool IsSolidState(string path) =>
        Path.GetPathRoot(path) is { Length: >= 2 } root && root[1] == ':'
            && HasSeekPenalty($@"\\.\{root[0]}:") == false;

    /// <summary>Lit le seek penalty du disque physique n (\\.\PhysicalDriveN).</summary>
    public static bool? PhysicalDiskHasSeekPenalty(uint number) =>
        HasSeekPenalty($@"\\.\PhysicalDrive{number}");

    private static bool? HasSeekPenalty(string device)
    {
        // Access 0 requests neither read nor write rights. The handle only serves the property
        // query.
        using var handle = CreateFile(device, 0, FileShare.ReadWrite, 0, FileMode.Open, 0, 0);
        if (handle.IsInvalid)
        {
            // Null means unknown: the device could not be opened. IsSolidState then answers false.
            return null;
        }
        var query = new StoragePropertyQuery
        {
            PropertyId = StorageDeviceSeekPenaltyProperty,
            QueryType = PropertyStandardQuery,
        };
        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, ref query,
                Marshal.SizeOf<StoragePropertyQuery>(), out var descriptor,
                Marshal.SizeOf<SeekPenaltyDescriptor>(), out _, 0))
        {
            // The driver may not report this property, so the result is unknown too, not false.
            return null;
        }
        // Any nonzero byte means a seek penalty, as on a rotating disk.
        return descriptor.IncursSeekPenalty != 0;
    }

    /// <summary>Lit le seek penalty du volume designe par sa lettre.</summary>
    public static bool? VolumeHasSeekPenalty(char letter) =>
        HasSeekPenalty($@"\\.\{letter}:");
}
