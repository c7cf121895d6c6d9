namespace ValteFen.Core.Apps;
/// <summary>What the review thinks of one installed app.</summary>
public enum AppVerdict
{
    Remove,
    Optional,
}
/// <summary>Runs a PowerShell script and hands back its exit code and output.</summary>
public interface IPowerShellRunner
{
    /// <summary>
    /// The exit code, then what the script wrote to its output and error streams.
    /// </summary>
    Task<(int ExitCode, string Output, string Error)> RunAsync(string script, CancellationToken ct = default);
}
