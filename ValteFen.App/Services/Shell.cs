using System.ComponentModel;
using System.Diagnostics;

namespace ValteFen.App.Services;

/// <summary>Opens a file, folder or location through Explorer.</summary>
public static class Shell
{
    /// <summary>Returns false when no program could be given the target, so the caller can tell the client instead of doing nothing.</summary>
    public static bool TryOpen(string target)
    {
        // Process.Start may return null when an already running process takes the request. The
        // using statement accepts null, and the target still counts as opened.
        try
        {
            using var process = Process.Start(new ProcessStartInfo("explorer.exe", target) { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception)
        {
            // Thrown when Explorer itself could not be launched.
            return false;
        }
    }
}
