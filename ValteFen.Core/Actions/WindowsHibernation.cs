using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ValteFen.Core.Actions;

/// <summary>
/// Hibernation read from the power capabilities (powrprof.dll) and switched with
/// <c>powercfg /hibernate on|off</c>.
/// </summary>
public sealed class WindowsHibernation : IHibernation
{
    // SYSTEM_POWER_CAPABILITIES starts with one-byte BOOLEAN fields: SystemS4 is the 7th and
    // HiberFilePresent the 9th. The buffer is larger than the whole structure.
    private const int SystemS4 = 6;
    private const int HiberFilePresent = 8;

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities([Out] byte[] capabilities);

    public bool IsSupported => Capability(SystemS4);

    public bool IsEnabled => Capability(HiberFilePresent);

    public void SetEnabled(bool enabled)
    {
        var info = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "powercfg.exe"),
            new[] { "/hibernate", enabled ? "on" : "off" })
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("powercfg.exe n'a pas pu démarrer");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"powercfg a échoué ({process.ExitCode}) : {output.Trim()}");
    }

    private static bool Capability(int offset)
    {
        var buffer = new byte[128];
        return GetPwrCapabilities(buffer) && buffer[offset] != 0;
    }
}
