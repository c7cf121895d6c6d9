using System.Diagnostics;
using ValteFen.Core.Diagnostics;
using Microsoft.Win32;

namespace ValteFen.Core.Safety;

/// <summary>One System Restore point.</summary>
public sealed record RestorePointInfo(uint SequenceNumber, string Description, DateTime Created, uint Type)
{
    /// <summary>The <c>RestorePointType</c> classification, in words Madame can act on.</summary>
    public string Origin => Type switch
    {
        0 => "Installation d'un programme",
        1 => "Désinstallation d'un programme",
        6 => "Avant une restauration",
        7 => "Point automatique de Windows",
        10 => "Installation d'un pilote",
        12 => "Modification des réglages",
        13 => "Opération annulée",
        17 or 18 => "Mise à jour de Windows",
        _ => "Point de restauration",
    };
}

/// <summary>Whether the machine can take System Restore points at all.</summary>
public sealed record ProtectionState(ProtectionStatus Status, string Drive,
                                     IReadOnlyList<RestorePointInfo> Points, string? Error = null);

/// <summary>
/// Protection du système (System Restore) : lecture de l'état et des points existants,
/// activation à la demande sur le disque de Windows, ouverture de l'outil de Windows.
/// </summary>
public sealed class SystemProtection
{
    /// <summary>
    /// Each value under this key is a MultiSz listing the volumes one client protects.
    /// </summary>
    private const string ClientsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
    /// <summary>
    /// This is the value name whose MultiSz lists the volumes System Restore covers.
    /// </summary>
    private const string SystemRestoreClient = "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}";
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore";

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint,
                                                                char[] volumeName, int length);

    /// <summary>The drive this product protects: the one Windows is installed on.</summary>
    public static string SystemDrive =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";

    /// <summary>Current state and recent points. Cheap: one WMI query, one registry read.</summary>
    public Task<ProtectionState> ReadAsync(CancellationToken ct = default) =>
        Task.Run(Read, ct);

    public static ProtectionState Read()
    {
        string drive = SystemDrive;
        IReadOnlyList<RestorePointInfo> points = Array.Empty<RestorePointInfo>();
        string? error = null;

        try
        {
            // Points are sorted newest first. A missing description becomes "" and a missing date
            // becomes DateTime.MinValue, which places that point last.
            points = [.. Wmi.Query(@"root\default",
                                   "SELECT SequenceNumber, Description, CreationTime, RestorePointType FROM SystemRestore")
                          .Select(r => new RestorePointInfo(
                              Wmi.UInt(r, "SequenceNumber"),
                              Wmi.Str(r, "Description") ?? "",
                              Wmi.Date(r, "CreationTime") ?? DateTime.MinValue,
                              Wmi.UInt(r, "RestorePointType")))
                          .OrderByDescending(p => p.Created)];
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                       or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException)
        {
            // Only the message is set here. The status is still computed from the registry, with a
            // point count of zero.
            error = "Impossible de lire les points de restauration (droits administrateur requis).";
        }

        return new ProtectionState(ReadStatus(drive, points.Count), drive, points, error);
    }

    private static ProtectionStatus ReadStatus(string drive, int pointCount)
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            // Policy is checked before the point count, so a policy that turns protection off
            // reports DisabledByPolicy even while old points remain.
            if (IsDisabledByPolicy(hklm))
            {
                return ProtectionStatus.DisabledByPolicy;
            }

            // Any existing point means protection is on.
            if (pointCount > 0)
            {
                return ProtectionStatus.Enabled;
            }

            using RegistryKey? clients = hklm.OpenSubKey(ClientsKey);
            if (clients is null)
            {
                // No client table: nothing is protected.
                return ProtectionStatus.Disabled;
            }

            // A missing client value gives null entries, which reads as Disabled.
            return IsProtected(clients.GetValue(SystemRestoreClient) as string[],
                               VolumeGuidPath(drive), drive)
                ? ProtectionStatus.Enabled
                : ProtectionStatus.Disabled;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // A refused registry read reports Unknown, so it is never mistaken for Disabled.
            return ProtectionStatus.Unknown;
        }
    }

    private static bool IsDisabledByPolicy(RegistryKey hklm)
    {
        using RegistryKey? policy = hklm.OpenSubKey(PolicyKey);
        // Only an integer 1 (a DWORD) counts. A string "1", any other number, or a missing value
        // reads as not disabled.
        return policy?.GetValue("DisableSR") is 1;
    }

    /// <summary>
    /// Interprets the client's MultiSz: true when an entry names the drive, either by its
    /// volume GUID path or by its encoded letter.
    /// </summary>
    internal static bool IsProtected(string[]? entries, string? volumeGuidPath, string drive)
    {
        if (entries is null)
        {
            return false;
        }

        // An entry is the drive's when it starts with its volume GUID path
        // or ends with its encoded letter, e.g. "(C%3A)".
        string letter = $"({char.ToUpperInvariant(drive[0])}%3A)";
        return entries.Any(e => (volumeGuidPath != null && e.StartsWith(volumeGuidPath, StringComparison.OrdinalIgnoreCase))
                                || e.EndsWith(letter, StringComparison.OrdinalIgnoreCase));
    }

    private static string? VolumeGuidPath(string drive)
    {
        // A volume GUID path such as "\\?\Volume{…}\" is 49 characters plus the terminator, so 64
        // is enough.
        char[] buffer = new char[64];
        // The unused tail of the buffer is NUL-filled and trimmed off. On failure the result is
        // null, and IsProtected then matches by drive letter only.
        return GetVolumeNameForVolumeMountPoint(drive, buffer, buffer.Length)
            ? new string(buffer).TrimEnd('\0')
            : null;
    }

    /// <summary>
    /// Turns System Restore on for the system drive. A refusal is reported with
    /// Windows' return code.
    /// </summary>
    public Task<RestorePointResult> EnableAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        try
        {
            using System.Management.ManagementClass sr = new(new System.Management.ManagementScope(@"\\.\root\default"),
                                                             new System.Management.ManagementPath("SystemRestore"), null);
            using System.Management.ManagementBaseObject args = sr.GetMethodParameters("Enable");
            // SystemDrive keeps its trailing backslash, as in "C:\", the form Enable takes.
            args["Drive"] = SystemDrive;

            using System.Management.ManagementBaseObject result = sr.InvokeMethod("Enable", args, null);
            // Only 0 means success. Any other code is passed on to the user unchanged.
            uint code = Convert.ToUInt32(result["ReturnValue"]);

            return code switch
            {
                0 => RestorePointResult.Ok,
                _ => new RestorePointResult(false, $"Windows a refusé d'activer la protection du système (code {code})."),
            };
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                       or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException)
        {
            // Every caught failure here is reported as a lack of administrator rights.
            return new RestorePointResult(false, "Droits administrateur requis pour activer la protection du système.");
        }
    }, ct);

    /// <summary>
    /// Opens Windows' own System Restore wizard, where Madame restores the system herself.
    /// </summary>
    public static void OpenSystemRestore() =>
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rstrui.exe"))
        {
            UseShellExecute = true,
        })?.Dispose();
}
