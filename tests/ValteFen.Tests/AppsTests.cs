/*
 * Checks the preinstalled-app manager against a scripted PowerShell runner and the embedded app
 * rules. Listing parses the JSON the runner returns for a Get-AppxPackage script. It keeps only
 * the packages the rules judge, with removable ones first. Removal sends one script for the
 * allowed packages and reads a per-package JSON result back. Protected packages are refused before
 * any script is built, and a failing run turns its error text into the result. Rule matching by
 * glob and the embedded licence text are also checked directly.
 */
using ValteFen.Core.Apps;
using ValteFen.Core.Legal;
using Xunit;

namespace ValteFen.Tests;

public sealed class AppsTests
{
    /// <summary>Hands back the listing for Get-AppxPackage and a success per package for a removal script.</summary>
    private sealed class AppsFakePowerShell : IPowerShellRunner
    {
        /// <summary>
        /// Holds every script passed to RunAsync, in call order, so a test can read the last
        /// removal script and count how often PowerShell was started.
        /// </summary>
        public List<string> Scripts { get; } = [];

        /// <summary>
        /// Chooses the reply by how the script starts. A listing gets four packages: one removable,
        /// one optional, one protected and one that no rule matches. Any other script counts as a
        /// removal, and its reply says that only the BingNews package succeeded.
        /// </summary>
        public Task<(int ExitCode, string Output, string Error)> RunAsync(string script, CancellationToken ct = default)
        {
            Scripts.Add(script);
            // The comparison is ordinal, so the script must begin with the cmdlet name in exactly
            // this casing to be treated as a listing.
            if (script.StartsWith("Get-AppxPackage", StringComparison.Ordinal))
                return Task.FromResult((0, """
                    [{"Name":"Microsoft.BingWeather","PackageFullName":"Microsoft.BingWeather_4.53_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft"},
                     {"Name":"Microsoft.WindowsStore","PackageFullName":"Microsoft.WindowsStore_22401_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft"},
                     {"Name":"Contoso.Unknown","PackageFullName":"Contoso.Unknown_1.0_x64__abc","Publisher":"CN=Contoso"},
                     {"Name":"Microsoft.BingNews","PackageFullName":"Microsoft.BingNews_4.55_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft"}]
                    """, ""));
            return Task.FromResult((0, """[{"PackageFullName":"Microsoft.BingNews_4.55_x64__8wekyb3d8bbwe","Success":true,"Error":null}]""", ""));
        }
    }

    [Fact]
    public async Task Windows_apps_are_listed_by_the_rules_and_removed_but_a_protected_app_never()
    {
        var powerShell = new AppsFakePowerShell();
        var manager = new AppxManager(powerShell, AppxRules.LoadEmbedded(), () => true);

        // Listing runs exactly one script, which the count of two at the end of this test relies
        // on.
        var apps = await manager.ListAsync();
        // Protected and unknown packages are left out; removable ones come first.
        Assert.Equal(new[] { ("Microsoft.BingNews", AppVerdict.Remove), ("Microsoft.BingWeather", AppVerdict.Optional) },
            apps.Select(a => (a.Package.Name, a.Rule.Verdict)));

        // Gives the protected Store package the removable BingNews rule, so a refusal must come
        // from the package name and not from the verdict attached to it.
        var store = new PreinstalledApp(
            new InstalledPackage("Microsoft.WindowsStore", "Microsoft.WindowsStore_22401_x64__8wekyb3d8bbwe", "CN=Microsoft"),
            apps[0].Rule);
        // Results follow input order: the Store comes back first as a failure without ever
        // reaching PowerShell.
        var results = await manager.RemoveAsync([store, apps[0]]);

        Assert.Equal(new[] { (store.Package.PackageFullName, false), (apps[0].Package.PackageFullName, true) },
            results.Select(r => (r.PackageFullName, r.Success)));
        // The last script is the removal. It must remove BingNews for all users and also its
        // provisioned copy, and it must not name the Store anywhere.
        var script = powerShell.Scripts[^1];
        Assert.Contains("Remove-AppxPackage -Package 'Microsoft.BingNews_4.55_x64__8wekyb3d8bbwe' -AllUsers", script);
        Assert.Contains("Remove-AppxProvisionedPackage", script);
        Assert.DoesNotContain("WindowsStore", script);

        // Nothing allowed: PowerShell is not started at all.
        Assert.Single(await manager.RemoveAsync([store]));
        // Two scripts in total, one listing and one removal: the call with only the refused
        // package still returns a failed result but starts no script.
        Assert.Equal(2, powerShell.Scripts.Count);
    }

    [Fact]
    public async Task A_removal_whose_output_cannot_be_read_fails_with_the_error_text()
    {
        // The runner here fails with a message that ends in a newline.
        var manager = new AppxManager(new FakePowerShell(1, "Accès refusé\n"), AppxRules.LoadEmbedded(), () => false);
        var news = new PreinstalledApp(new InstalledPackage("Microsoft.BingNews", "Microsoft.BingNews_1_x64__8wekyb3d8bbwe", "CN=Microsoft"),
            AppxRules.LoadEmbedded().Match("Microsoft.BingNews")!);

        var result = Assert.Single(await manager.RemoveAsync([news]));
        // The result carries the runner's message with the trailing newline trimmed.
        Assert.Equal((false, "Accès refusé"), (result.Success, result.Error));
        // Listing throws instead of returning an empty list when the run fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.ListAsync());
    }

    /// <summary>
    /// Protection ignores case, as the lowercase Store name shows, and a protected package gets no
    /// verdict. BingWeatherPlus shares a rule's prefix but matches nothing, so a glob does not
    /// match by prefix alone.
    /// </summary>
    [Theory]
    [InlineData("Microsoft.VCLibs.140.00.UWPDesktop", true, null)]
    [InlineData("microsoft.windowsstore", true, null)]
    [InlineData("king.com.CandyCrushSaga", false, AppVerdict.Remove)]
    [InlineData("Microsoft.BingWeather", false, AppVerdict.Optional)]
    [InlineData("Microsoft.BingWeatherPlus", false, null)]
    public void Embedded_app_rules_protect_and_judge_by_glob(string package, bool isProtected, AppVerdict? verdict)
    {
        var rules = AppxRules.LoadEmbedded();
        Assert.Equal(isProtected, rules.IsProtected(package));
        Assert.Equal(verdict, rules.Match(package)?.Verdict);
    }

    [Fact]
    public void The_embedded_licence_agreement_is_readable_french_text() =>
        Assert.StartsWith("CONTRAT DE LICENCE D'UTILISATEUR FINAL", LegalTexts.Eula());
}
