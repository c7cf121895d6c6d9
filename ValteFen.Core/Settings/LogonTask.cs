/*
 * Registers, queries and removes a scheduled task that starts the given executable with the tray
 * argument at logon. It does this by running schtasks.exe from the system directory and reading
 * its exit code and combined output. Register and Unregister report failures as a message, and
 * access-denied output in French or English is mapped to a short rights message.
 */
using System.Diagnostics;
using System.IO;

namespace ValteFen.Core.Settings;

/// <summary>
/// Lancement à l'ouverture de session via une tâche planifiée (schtasks), exécutée avec les
/// privilèges les plus élevés et en mode barre des tâches.
/// </summary>
public sealed class LogonTask(string executablePath)
{
    public const string TaskName = "ValteFen";
    public const string TrayArgument = "--tray";

    public static LogonTask ForCurrentExecutable() =>
        new(Environment.ProcessPath ?? throw new InvalidOperationException("Chemin de l'application inconnu"));

    /// <summary>
    /// Any nonzero exit code from the query counts as not registered, not only a missing task.
    /// </summary>
    public bool IsRegistered() => RunSchtasks(QueryArguments()).ExitCode == 0;

    public (bool Ok, string? Message) Register()
    {
        var (exitCode, output) = RunSchtasks(CreateArguments(executablePath));
        return exitCode == 0 ? (true, null) : (false, Describe(output));
    }

    public (bool Ok, string? Message) Unregister()
    {
        // An absent task counts as already removed, so deleting it is not reported as a failure.
        if (!IsRegistered())
            return (true, null);
        var (exitCode, output) = RunSchtasks(DeleteArguments());
        return exitCode == 0 ? (true, null) : (false, Describe(output));
    }

    /// <summary>
    /// The executable path is quoted inside the /TR value so that paths with spaces work:
    /// C:\Program Files\V\V.exe gives /TR "\"C:\Program Files\V\V.exe\" --tray". The /F switch
    /// replaces an existing task of the same name.
    /// </summary>
    internal static string CreateArguments(string exe) =>
        $"/Create /TN \"{TaskName}\" /TR \"\\\"{exe}\\\" {TrayArgument}\" /SC ONLOGON /RL HIGHEST /F";

    internal static string QueryArguments() => $"/Query /TN \"{TaskName}\"";

    internal static string DeleteArguments() => $"/Delete /TN \"{TaskName}\" /F";

    static string Describe(string output) =>
        output.Contains("Accès refusé", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            ? "Droits administrateur requis."
            : output.Trim();

    static (int ExitCode, string Output) RunSchtasks(string arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException("schtasks n'a pas pu démarrer");
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
