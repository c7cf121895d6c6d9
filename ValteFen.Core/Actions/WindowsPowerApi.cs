/*
 * Implements IPowerApi with powrprof.dll calls, always passing a zero root power key. Check turns
 * any non-zero result into a Win32Exception. SchemeExists and ReadAcValue instead report absence
 * as false or null, which lets the handler test support without catching exceptions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ValteFen.Core.Actions;

/// <summary>
/// Implémentation réelle de IPowerApi (powrprof.dll + kernel32.dll).
/// </summary>
public sealed class WindowsPowerApi : IPowerApi
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234; // buffer trop petit -> le plan existe quand même

    [DllImport("powrprof.dll", EntryPoint = "PowerGetActiveScheme")]
    private static extern uint PowerGetActiveScheme(nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerSetActiveScheme")]
    private static extern uint PowerSetActiveScheme(nint userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll", EntryPoint = "PowerReadFriendlyName")]
    private static extern uint PowerReadFriendlyName(
        nint rootPowerKey,
        ref Guid schemeGuid,
        nint subGroup,
        nint powerSetting,
        nint buffer,
        ref uint bufferSize);

    [DllImport("powrprof.dll", EntryPoint = "PowerReadACValueIndex")]
    private static extern uint PowerReadACValueIndex(
        nint rootPowerKey,
        ref Guid schemeGuid,
        ref Guid subGroup,
        ref Guid powerSetting,
        out uint acValueIndex);

    [DllImport("powrprof.dll", EntryPoint = "PowerWriteACValueIndex")]
    private static extern uint PowerWriteACValueIndex(
        nint rootPowerKey,
        ref Guid schemeGuid,
        ref Guid subGroup,
        ref Guid powerSetting,
        uint acValueIndex);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint memory);

    public Guid GetActiveScheme()
    {
        // PowerGetActiveScheme returns a GUID buffer allocated by the system. It is copied into a
        // managed Guid and then released with LocalFree in the finally block, so it is freed even
        // if the copy throws.
        Check(PowerGetActiveScheme(nint.Zero, out nint pointer));
        try
        {
            return Marshal.PtrToStructure<Guid>(pointer);
        }
        finally
        {
            LocalFree(pointer);
        }
    }

    public void SetActiveScheme(Guid scheme)
    {
        Check(PowerSetActiveScheme(nint.Zero, ref scheme));
    }

    public bool SchemeExists(Guid scheme)
    {
        uint size = 0;
        // With no buffer and a size of 0, the call only asks for the length of the name. Success
        // or more-data means the scheme is present, and any other code is read as absent.
        uint code = PowerReadFriendlyName(nint.Zero, ref scheme, nint.Zero, nint.Zero, nint.Zero, ref size);
        return code == ErrorSuccess || code == ErrorMoreData;
    }

    public uint? ReadAcValue(Guid scheme, Guid subgroup, Guid setting)
    {
        uint code = PowerReadACValueIndex(nint.Zero, ref scheme, ref subgroup, ref setting, out uint value);
        // Any failure code, such as a setting the scheme lacks, becomes null and the out value is
        // discarded.
        return code == ErrorSuccess ? value : null;
    }

    public void WriteAcValue(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        Check(PowerWriteACValueIndex(nint.Zero, ref scheme, ref subgroup, ref setting, value));
    }

    /// <summary>
    /// Only zero counts as success; Win32Exception then takes its message from the system error
    /// text for that code.
    /// </summary>
    private static void Check(uint code)
    {
        if (code != ErrorSuccess)
        {
            throw new Win32Exception((int)code);
        }
    }
}
