using ValteFen.Core.Actions;
using Microsoft.Win32;

namespace ValteFen.Core.Diagnostics;

/// <param name="TrimDisabled">TRIM coupé ? <c>true</c> coupé, <c>false</c> actif (le défaut Windows), <c>null</c> illisible</param>
/// <param name="ScheduledOptimizationEnabled">Optimisation planifiée des disques activée ? <c>null</c> illisible</param>
public sealed record DiskMaintenanceStatus(bool? TrimDisabled, bool? ScheduledOptimizationEnabled);

/// <summary>
/// Comment Windows entretient les volumes
/// </summary>
public static class DiskMaintenanceReader
{
    public static readonly RegistryLocation TrimSetting = new(
        Actions.RegistryHive.HKLM, @"SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification");

    /// <summary>La tâche qui lance l'optimisation planifiée des disques</summary>
    public const string OptimizationTask = @"\Microsoft\Windows\Defrag\ScheduledDefrag";

    /// <summary>
    /// Each setting is read in its own try, so one failure leaves the other intact.
    /// </summary>
    public static DiskMaintenanceStatus Read(IScheduledTasks tasks)
    {
        bool? trimDisabled;
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(TrimSetting.Key);
            // Only a DWORD equal to 1 means disabled; a missing key or value reads as false, not
            // null.
            trimDisabled = key?.GetValue(TrimSetting.Name) is int value && value == 1;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException)
        {
            // Null only for access or I/O errors; any other exception propagates.
            trimDisabled = null;
        }

        bool? scheduled;
        try
        {
            scheduled = tasks.IsEnabled(OptimizationTask);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception or System.Xml.XmlException)
        {
            // Only these three exception types become null; others propagate.
            scheduled = null;
        }

        return new(trimDisabled, scheduled);
    }
}
