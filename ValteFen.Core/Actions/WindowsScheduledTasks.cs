using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace ValteFen.Core.Actions;

/// <summary>
/// Implémentation de <see cref="IScheduledTasks"/> via schtasks.exe intégré à Windows —
/// pas de librairie tierce, et pas de P/Invoke non plus : on s'appuie sur l'outil que
/// Microsoft maintient.
/// </summary>
public sealed class WindowsScheduledTasks : IScheduledTasks
{
    /// <summary>
    /// Null whenever schtasks exits non-zero, including for an unknown task path; otherwise the
    /// Enabled flag parsed from the task XML.
    /// </summary>
    public bool? IsEnabled(string path)
    {
        var (exit, output) = Run("/Query", "/TN", path, "/XML");
        return exit == 0 ? ParseEnabled(output) : null;
    }

    /// <summary>
    /// Lit l'élément Enabled du XML de la tâche. L'absence d'élément signifie « activée »
    /// par définition du schéma — false uniquement pour une valeur explicitement "false".
    /// </summary>
    internal static bool ParseEnabled(string xml)
    {
        // Elements are matched by LocalName so the lookup works whatever namespace the task XML
        // declares.
        var enabled = XDocument.Parse(xml).Root?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "Settings")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "Enabled");
        return enabled is null || !string.Equals(enabled.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The access-denied check matches both French and English schtasks output, since the message
    /// language follows the system.
    /// </summary>
    public void SetEnabled(string path, bool enabled)
    {
        var (exit, output) = Run("/Change", "/TN", path, enabled ? "/ENABLE" : "/DISABLE");
        if (exit != 0)
            throw new InvalidOperationException(output.Contains("Accès refusé", StringComparison.OrdinalIgnoreCase)
                || output.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
                    ? "accès refusé (tâche protégée par Windows ou droits administrateur requis)"
                    : $"schtasks a échoué ({exit}) : {output.Trim()}");
    }

    private static (int exit, string output) Run(params string[] arguments)
    {
        // Full path under the system directory, so no other schtasks.exe on PATH or in the working
        // directory is run.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("schtasks n'a pas pu démarrer");
        // Stderr is appended after stdout so that error text also reaches the exception message.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
