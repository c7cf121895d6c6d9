/*
 * Runs the winget executable through an ICommandRunner to list available upgrades, check which
 * package ids are installed, and upgrade or install one package at a time. Listing calls hand the
 * command output to WingetParser, while package calls turn only the exit code into a WingetResult
 * through WingetParser.Describe. The executable path is asked of the locate function on every use,
 * so a missing winget shows up as an InvalidOperationException at call time.
 */
using ValteFen.Core.Repair;

namespace ValteFen.Core.Software;

public sealed class WingetClient
{
    private readonly ICommandRunner _commands;
    private readonly Func<string?> _locate;

    public WingetClient(ICommandRunner commands, Func<string?> locate)
    {
        _commands = commands;
        _locate = locate;
    }

    public static WingetClient ForThisPc(ICommandRunner commands) =>
        new(commands, WingetLocator.Find);

    public bool IsAvailable => _locate() is not null;

    private string Executable => _locate()
        ?? throw new InvalidOperationException(
            "winget (Programme d'installation d'application) n'est pas installé : installez-le depuis le Microsoft Store.");

    /// <summary>
    /// Appended to every command line built in this class.
    /// </summary>
    private const string Common = "--accept-source-agreements --disable-interactivity";

    public async Task<IReadOnlyList<SoftwareUpdate>> ListUpgradesAsync(
        CancellationToken ct = default)
    {
        var result = await _commands.RunAsync(Executable,
            $"upgrade {Common}", null, ct).ConfigureAwait(false);
        return WingetParser.ParseUpgrades(result.Output);
    }

    public async Task<IReadOnlySet<string>> InstalledAmongAsync(
        IEnumerable<string> ids, CancellationToken ct = default)
    {
        var result = await _commands.RunAsync(Executable,
            $"list {Common}", null, ct).ConfigureAwait(false);
        return WingetParser.InstalledIds(result.Output, ids);
    }

    public Task<WingetResult> UpgradeAsync(string id, CancellationToken ct = default) =>
        RunForPackageAsync("upgrade", id, extra: "", ct);

    /// <summary>
    /// Installe un logiciel absent, depuis la source winget.
    /// </summary>
    public Task<WingetResult> InstallAsync(string id, CancellationToken ct = default) =>
        RunForPackageAsync("install", id, extra: "--source winget", ct);

    private async Task<WingetResult> RunForPackageAsync(string verb, string id,
        string extra, CancellationToken ct)
    {
        // The id is limited to letters, digits and . + _ - so it stays a single argument in the
        // command line built below.
        if (!WingetParser.ValidId().IsMatch(id))
            throw new ArgumentException($"Identifiant winget invalide : {id}");

        // For example UpgradeAsync("Foo.Bar") runs "upgrade --id Foo.Bar --exact --silent
        // --accept-package-agreements --accept-source-agreements --disable-interactivity"; TrimEnd
        // drops the trailing space left by the empty extra. The output is not read here.
        var result = await _commands.RunAsync(Executable,
            $"{verb} --id {id} --exact --silent --accept-package-agreements {Common} {extra}".TrimEnd(),
            onLine: null, ct).ConfigureAwait(false);
        var (outcome, message) = WingetParser.Describe(result.ExitCode);
        return new(id, outcome, message);
    }
}
