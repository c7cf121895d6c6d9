using System.Diagnostics;
using System.Text;

namespace ValteFen.Core.Apps;

/// <summary>
/// Exécution PowerShell de production : -EncodedCommand (jamais de -Command avec le
/// script en argument : les guillemets et le multi-ligne cassent).
/// </summary>
public sealed class WindowsPowerShellRunner : IPowerShellRunner
{
    public async Task<(int ExitCode, string Output, string Error)> RunAsync(
        string script, CancellationToken ct = default)
    {
        // UTF-16 LE obligatoire pour l'encodage -EncodedCommand ; le préfixe force la lecture stdout en UTF-8.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script));
        // Windows PowerShell is run by its full system path, not by whatever comes first on PATH.
        string exe = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

        using Process process = Process.Start(new ProcessStartInfo(
            exe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        }) ?? throw new InvalidOperationException("PowerShell n'a pas pu démarrer");

        // Cancelling kills the whole process tree, which disposing the process would not do. A
        // process that has already exited is ignored.
        using var registration = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        });

        // Both streams are drained before waiting: waiting first could block for good once a
        // redirected pipe buffer fills.
        Task<string> output = process.StandardOutput.ReadToEndAsync(ct);
        Task<string> error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        // ExitCode is only valid once the process has exited.
        return (process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }
}
