/*
 * Creates a System Restore point through the WMI SystemRestore class on a thread-pool thread, so
 * callers can await it. The registry frequency value is forced to zero around the WMI call and put
 * back in a finally block. Access and WMI failures come back as a RestorePointResult with a French
 * message rather than as exceptions.
 */
using Microsoft.Win32;

namespace ValteFen.Core.Safety;

public sealed record RestorePointResult(bool Success, string? Error)
{
    /// <summary>Point de restauration créé.</summary>
    public static RestorePointResult Ok { get; } = new(true, null);
}

/// <summary>
/// Restore point of type MODIFY_SETTINGS. Windows caps automatic points to one per 24 h; the
/// SystemRestorePointCreationFrequency override is applied only for this call and restored
/// afterwards.
/// </summary>
public sealed class WindowsRestorePointService : IRestorePointService
{
    const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    const string FrequencyValue = "SystemRestorePointCreationFrequency";
    const int ModifySettings = 12;
    const int BeginSystemChange = 100;

    /// <summary>
    /// The token is only observed before Task.Run starts the work; once Create is running it is not
    /// cancelled.
    /// </summary>
    public Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default) =>
        Task.Run(() => Create(description), ct);

    static RestorePointResult Create(string description)
    {
        object? previous = null;
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The key is opened in the 64-bit view and created if absent; when the process cannot
            // write under HKLM, the resulting UnauthorizedAccessException is reported as missing
            // administrator rights.
            using var key = machine.CreateSubKey(SystemRestoreKey, writable: true)!;
            previous = key.GetValue(FrequencyValue);
            key.SetValue(FrequencyValue, 0, RegistryValueKind.DWord);
            try
            {
                using var cls = new System.Management.ManagementClass(
                    new System.Management.ManagementScope(@"\\.\root\default"),
                    new System.Management.ManagementPath("SystemRestore"), null);
                using var parameters = cls.GetMethodParameters("CreateRestorePoint");
                // Descriptions longer than 64 characters are cut to their first 64, so a
                // 70-character text loses its last 6.
                parameters["Description"] = description.Length > 64
                    ? description[..64] : description;
                parameters["RestorePointType"] = ModifySettings;
                parameters["EventType"] = BeginSystemChange;
                using var result = cls.InvokeMethod("CreateRestorePoint", parameters, null);
                // A ReturnValue of zero means the point was created; any other code is turned into
                // a message by Describe.
                uint code = Convert.ToUInt32(result["ReturnValue"]);
                return code == 0 ? RestorePointResult.Ok : new RestorePointResult(false, Describe(code));
            }
            finally
            {
                // When no value existed before, it is deleted with throwOnMissingValue false,
                // which leaves the key as it was found.
                if (previous is null) key.DeleteValue(FrequencyValue, false);
                else key.SetValue(FrequencyValue, previous, RegistryValueKind.DWord);
            }
        }
        catch (UnauthorizedAccessException)
        {
            return new RestorePointResult(false, "Droits administrateur requis pour créer un point de restauration.");
        }
        catch (System.Management.ManagementException ex)
        {
            return new RestorePointResult(false, $"Service de restauration indisponible ({ex.ErrorCode}).");
        }
    }

    static string Describe(uint code) => code switch
    {
        // ERROR_SERVICE_DISABLED, as a Win32 code or as an HRESULT.
        1058 or 0x80070422 =>
            "Le service de restauration du système est désactivé.",
        _ => $"La protection du système semble désactivée sur le disque de Windows (code {code}). Activez-la depuis l'écran Points de restauration."
    };
}
