/*
 * Reads a service's start type from its registry key and changes it by running sc.exe config.
 * GetStartType maps Start values 2, 3 and 4 to automatic, manual and disabled, telling delayed
 * automatic apart by DelayedAutostart equal to 1; a missing key, a non-integer Start or any other
 * value gives null. SetStartType maps each start type to its sc.exe keyword and turns a non-zero
 * exit code into an InvalidOperationException.
 */
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

/// <summary>
/// Implémentation de IServiceConfig : start type lu dans le registre et écrit via sc.exe.
/// Un accès refusé est remonté tel quel à l'interface, pas masqué.
/// </summary>
public sealed class WindowsServiceConfig : IServiceConfig
{
    public ServiceStartType? GetStartType(string service)
    {
        // The 64-bit registry view is requested explicitly whatever the bitness of the process.
        using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{service}");
        if (key?.GetValue("Start") is not int start) return null;
        return start switch
        {
            2 => key.GetValue("DelayedAutostart") is int d && d == 1
                ? ServiceStartType.AutomaticDelayed
                : ServiceStartType.Automatic,
            3 => ServiceStartType.Manual,
            4 => ServiceStartType.Disabled,
            _ => null // pilote ou inconnu
        };
    }

    public void SetStartType(string service, ServiceStartType startType)
    {
        var arg = startType switch
        {
            ServiceStartType.Automatic => "auto",
            ServiceStartType.AutomaticDelayed => "delayed-auto",
            ServiceStartType.Manual => "demand",
            ServiceStartType.Disabled => "disabled",
            _ => throw new ArgumentOutOfRangeException(nameof(startType))
        };

        var info = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "sc.exe"),
            new[] { "config", service, "start=", arg })
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = System.Diagnostics.Process.Start(info)
            ?? throw new InvalidOperationException("sc.exe n'a pas pu démarrer");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Exit code 5 is reported as access denied; any other failure carries the exit code and
        // sc.exe's combined output.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(process.ExitCode == 5
                ? "accès refusé (droits administrateur requis)"
                : $"sc.exe a échoué ({process.ExitCode}) : {output.Trim()}");
    }
}
