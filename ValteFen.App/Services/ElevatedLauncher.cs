using System.ComponentModel;
using System.Diagnostics;
using ValteFen.Core.Safety;

namespace ValteFen.App.Services;

/// <summary>
/// Starts a fresh, elevated copy of the application. Two instances must never
/// share the settings file: whichever wrote last would silently win.
/// </summary>
public static class ElevatedLauncher
{
    /// <returns>
    /// <c>false</c> when the client declined the administrator prompt (or Windows
    /// refused the request) — the current, still usable, session carries on.
    /// </returns>
    public static bool TryStart(IEnumerable<string> arguments)
    {
        try
        {
            // The runas verb needs UseShellExecute to raise the administrator prompt. ProcessPath
            // relaunches this same executable.
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = RelaunchArguments.ToCommandLine(arguments),
            });
            // True means only that the copy started. This instance is still running at this point.
            return true;
        }
        catch (Win32Exception)
        {
            // ERROR_CANCELLED (decline) or an acquisition failure: not our process.
            return false;
        }
    }

    /// <summary>Waits for the previous instance to exit, so the new one is the only one running.</summary>
    public static void WaitForPreviousInstance(IReadOnlyList<string> arguments)
    {
        // Without a previous-instance argument this is a first launch with nothing to wait for.
        if (RelaunchArguments.PreviousInstance(arguments) is not { } pid) return;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id.
            using var previous = Process.GetProcessById(pid);
            // Waits at most 15 seconds, then carries on even if the previous instance is still
            // running.
            previous.WaitForExit(TimeSpan.FromSeconds(15));
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }
}
