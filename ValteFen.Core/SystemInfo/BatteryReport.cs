/*
 * Builds a dated default path for a battery report, then asks powercfg to write the HTML report
 * there and returns the path only when that succeeds.
 */
using ValteFen.Core.Repair;

namespace ValteFen.Core.SystemInfo;

public static class BatteryReport
{
    public static string DefaultPath(string documents, DateTime today)
        => Path.Combine(documents, $"Rapport de batterie {today:yyyy-MM-dd}.html");

    public static async Task<string?> GenerateAsync(ICommandRunner commands, string outputPath, CancellationToken ct = default)
    {
        // A quote would end the quoted /output argument early, so such paths are refused before
        // powercfg runs.
        if (outputPath.Contains('"') || !Path.IsPathFullyQualified(outputPath))
        {
            throw new ArgumentException("Chemin invalide : " + outputPath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var result = await commands.RunAsync("powercfg.exe", "/batteryreport /output \"" + outputPath + "\"", ct: ct).ConfigureAwait(false);
        return result.ExitCode == 0 && File.Exists(outputPath) ? outputPath : null;
    }
}
