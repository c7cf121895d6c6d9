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
    /// The int is the exit code. The two strings are unnamed, so callers read them by position.
    /// </summary>
    Task<(int, string, string)> RunAsync(string script, CancellationToken ct = default);
}
