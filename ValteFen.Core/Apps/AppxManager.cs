/*
 * Lists and removes preinstalled Windows app packages through a PowerShell runner, using AppxRules
 * to decide which packages may appear or be removed. ListAsync asks PowerShell for non-framework,
 * removable, non-system packages as JSON, parses them with ParsePackages, keeps only those a rule
 * matches, and sorts them by verdict then label. RemoveAsync screens each requested app again,
 * sends the accepted ones in a single script from BuildRemovalScript, and turns that script's JSON
 * output into per-package results with ParseRemovalResults. Refusals come first in the returned
 * list, followed by the script's results.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Apps;

/// <summary>
/// Moteur des applications préinstallées : inventaire filtré par les règles,
/// suppression effective.
/// </summary>
public sealed partial class AppxManager
{
    private readonly IPowerShellRunner _powerShell;
    private readonly AppxRules _rules;
    /// <summary>
    /// Called on every RemoveAsync rather than once here, so the admin state is read at removal
    /// time.
    /// </summary>
    private readonly Func<bool> _isAdmin;

    public AppxManager(IPowerShellRunner powerShell, AppxRules rules, Func<bool> isAdmin)
    {
        _powerShell = powerShell;
        _rules = rules;
        _isAdmin = isAdmin;
    }

    /// <summary>Inventaire : paquets non protégés, renseignés par les règles.</summary>
    public async Task<IReadOnlyList<PreinstalledApp>> ListAsync(CancellationToken ct = default)
    {
        (int exit, string output, string error) = await _powerShell.RunAsync(
            "Get-AppxPackage |\n" +
            "  Where-Object { -not $_.IsFramework -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } |\n" +
            "  Select-Object Name, PackageFullName, Publisher |\n" +
            "  ConvertTo-Json -Compress",
            ct).ConfigureAwait(false);
        // Only a non-zero exit code is treated as failure, and the message uses the trimmed
        // standard error.
        if (exit != 0)
        {
            throw new InvalidOperationException("Liste des applications impossible : " + error.Trim());
        }

        return ParsePackages(output)
            .Select(package =>
            {
                // Match returns null for protected or unmatched names, and OfType then drops those
                // entries, so the inventory never includes them.
                AppxRule? rule = _rules.Match(package.Name);
                return rule is null ? null : new PreinstalledApp(package, rule);
            })
            .OfType<PreinstalledApp>()
            .OrderBy(a => a.Rule.Verdict)
            .ThenBy(a => a.Rule.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Suppression : refus des paquets protégés, inconnus ou aux noms invalides,
    /// puis un seul script PowerShell pour les autres (en administrateur : tous les
    /// utilisateurs et paquet provisionné).
    /// </summary>
    public async Task<IReadOnlyList<RemovalResult>> RemoveAsync(
        IReadOnlyList<PreinstalledApp> apps,
        CancellationToken ct = default)
    {
        var results = new List<RemovalResult>();
        var allowed = new List<PreinstalledApp>();
        foreach (PreinstalledApp app in apps)
        {
            // Every app passed in is checked against the rules again, whatever list it came from.
            // An unknown package gets the same refusal message as a protected one.
            if (_rules.IsProtected(app.Package.Name) || _rules.Match(app.Package.Name) is null)
            {
                results.Add(new RemovalResult(app.Package.PackageFullName, false,
                    "Application protégée : suppression refusée."));
            }
            else if (!SafePackageName().IsMatch(app.Package.PackageFullName) ||
                     !SafePackageName().IsMatch(app.Package.Name))
            {
                // Both names are interpolated into single-quoted PowerShell strings. The regex
                // admits no quote or space, so a name cannot close the string early.
                results.Add(new RemovalResult(app.Package.PackageFullName, false,
                    "Nom de paquet invalide."));
            }
            else
            {
                allowed.Add(app);
            }
        }

        // With nothing accepted, no PowerShell process is started.
        if (allowed.Count == 0)
        {
            return results;
        }

        (int _, string output, string error) = await _powerShell
            .RunAsync(BuildRemovalScript(allowed, _isAdmin()), ct).ConfigureAwait(false);
        // The exit code is ignored here, because success for each package comes from the JSON the
        // script prints.
        results.AddRange(ParseRemovalResults(output, allowed, error));
        return results;
    }

    /// <summary>Script : par paquet, suppression standard puis provisionné ; JSON en sortie.</summary>
    internal static string BuildRemovalScript(IReadOnlyList<PreinstalledApp> apps, bool admin)
    {
        var script = new System.Text.StringBuilder();
        script.AppendLine("$results = @()");
        foreach (PreinstalledApp app in apps)
        {
            string full = app.Package.PackageFullName;
            string name = app.Package.Name;
            script.AppendLine("try {");
            script.AppendLine(admin
                ? $"  Remove-AppxPackage -Package '{full}' -AllUsers -ErrorAction Stop"
                : $"  Remove-AppxPackage -Package '{full}' -ErrorAction Stop");
            // Only an administrator also removes the provisioned copy, matched by DisplayName
            // against the short name.
            if (admin)
            {
                // Provisionné après suppression standard : rien ne réapparaît aux
                // nouveaux profils. Non bloquant s'il n'était pas provisionné.
                script.AppendLine($"  Get-AppxProvisionedPackage -Online | Where-Object {{ $_.DisplayName -eq '{name}' }} | Remove-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue | Out-Null");
            }
            // This line runs only if Remove-AppxPackage did not throw. With -ErrorAction Stop, a
            // failure jumps to the catch for that package alone, and the loop continues with the
            // next one.
            script.AppendLine($"  $results += [pscustomobject]@{{ PackageFullName = '{full}'; Success = $true; Error = $null }}");
            script.AppendLine("} catch {");
            script.AppendLine($"  $results += [pscustomobject]@{{ PackageFullName = '{full}'; Success = $false; Error = $_.Exception.Message }}");
            script.AppendLine("}");
        }
        // Wrapping in @() with -InputObject keeps the output a JSON array even when there is only
        // one result.
        script.AppendLine("ConvertTo-Json -InputObject @($results) -Compress");
        return script.ToString();
    }

    /// <summary>Tolère un paquet seul (objet) ou une liste : un résultat unique est sérialisé sans tableau.</summary>
    internal static IReadOnlyList<InstalledPackage> ParsePackages(string json)
    {
        json = json.Trim();
        if (json.Length == 0)
        {
            return [];
        }

        // PowerShell writes one package as an object such as {"Name":…} and two or more as an
        // array, so the first character picks the shape to deserialize.
        return json.StartsWith('[')
            ? JsonSerializer.Deserialize<List<InstalledPackage>>(json) ?? []
            : [JsonSerializer.Deserialize<InstalledPackage>(json)!];
    }

    private static IEnumerable<RemovalResult> ParseRemovalResults(
        string output, IReadOnlyList<PreinstalledApp> requested, string error)
    {
        try
        {
            List<RemovalResult>? parsed = JsonSerializer.Deserialize<List<RemovalResult>>(output.Trim());
            // Null or an empty array falls through to the fallback below, as unparseable output
            // does. Parsed results keep the names PowerShell reported.
            if (parsed is { Count: > 0 })
            {
                return parsed;
            }
        }
        catch (JsonException)
        {
            // Sortie illisible : tout est en échec.
        }

        // In the fallback, every accepted app is marked failed with the same message: standard
        // error if present, otherwise a generic one.
        string message = string.IsNullOrWhiteSpace(error) ? "Résultat de PowerShell illisible." : error.Trim();
        return requested.Select(a => new RemovalResult(a.Package.PackageFullName, false, message));
    }

    // 200 : borne de sécurité (PowerShell interpole le nom).
    [GeneratedRegex(@"^[A-Za-z0-9._\-]{1,200}$")]
    private static partial Regex SafePackageName();
}
