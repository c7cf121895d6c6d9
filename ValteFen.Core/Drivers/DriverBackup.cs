/*
 * Backs up installed third-party drivers to a folder and reinstalls them from one by running
 * pnputil.exe through the injected command runner. Both operations first validate the folder and
 * embed it, quoted, in the pnputil arguments. While pnputil runs, they count progress from its
 * output lines. Afterwards they map pnputil's exit code to a DriverBackupResult with a French
 * message. Export also measures the folder's total size on disk; import always reports a size of
 * 0.
 */
namespace ValteFen.Core.Drivers;

using System.Text.RegularExpressions;

using ValteFen.Core.Repair;

/// <summary>
///     Sauvegarde et réinstallation des pilotes, pour reconstruire un PC avant réinitialisation Windows :
///     on sauvegarde les pilotes eux-mêmes pour pouvoir les réinstaller à l'identique.
/// </summary>
public sealed partial class DriverBackup
{
    /// <summary>
    /// Shared by both operations; every pnputil call goes through this runner, which feeds each
    /// output line to a callback.
    /// </summary>
    private readonly ICommandRunner _commands;

    /// <summary>
    /// Checked in the ImportAsync switch: this code still counts as success but sets
    /// RebootRequired.
    /// </summary>
    private const int RebootRequired = 3010;
    private const int NothingToInstall = 259;

    public DriverBackup(ICommandRunner commands) => _commands = commands;

    /// <summary>Un fichier .inf OEM dans la sortie << pnputil >>.</summary>
    [GeneratedRegex(@"\boem\d+\.inf\b", RegexOptions.IgnoreCase)]
    private static partial Regex OemInf();

    /// <summary>
    /// Runs before anything touches the disk, so an invalid folder throws ArgumentException and no
    /// directory is created.
    /// </summary>
    private static void EnsureUsable(string folder)
    {
        // The folder is placed inside double quotes on the command line, so a quote in the path
        // would end the argument early; relative paths are rejected too.
        if (!Path.IsPathFullyQualified(folder) || folder.Contains('"'))
        {
            throw new ArgumentException("Dossier invalide : " + folder);
        }
    }

    /// <summary>Exporte tous les pilotes tiers installés dans le dossier donné (droits admin requis).</summary>
    public async Task<DriverBackupResult> ExportAsync(string folder, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        EnsureUsable(folder);
        Directory.CreateDirectory(folder);

        // Case-insensitive, so OEM12.INF and oem12.inf in the output count as one driver.
        HashSet<string> exported = new(StringComparer.OrdinalIgnoreCase);

        CommandResult result = await _commands.RunAsync(
            "pnputil.exe",
            $"/export-driver * \"{folder.TrimEnd('\\')}\"",
            line =>
            {
                Match match = OemInf().Match(line);
                if (match.Success && exported.Add(match.Value))
                    progress?.Report($"Sauvegarde des pilotes… {exported.Count} copiés");
            },
            ct).ConfigureAwait(false);

        long size = SizeOf(folder);
        // Takes the larger of the names seen and the subfolders present; for example, 3 names in
        // output but 5 subfolders gives 5.
        int count = Math.Max(exported.Count, Directory.Exists(folder) ? Directory.GetDirectories(folder).Length : 0);

        // Codes 5 and 740 are the Windows access-denied and elevation-required errors.
        return result.ExitCode switch
        {
            0 => new DriverBackupResult(true, count, size, $"{count} pilote{(count > 1 ? "s" : "")} sauvegardé{(count > 1 ? "s" : "")} dans {folder}."),
            5 or 740 => new DriverBackupResult(false, 0, 0, "La sauvegarde des pilotes demande les droits administrateur."),
            _ when count > 0 => new DriverBackupResult(true, count, size, $"{count} pilotes sauvegardés dans {folder} ; certains n'ont pas pu être copiés."),
            _ => new DriverBackupResult(false, 0, 0, $"La sauvegarde a échoué (code {result.ExitCode}).")
        };
    }

    /// <summary>Réinstalle les pilotes d'un dossier de sauvegarde (sous-dossiers compris).</summary>
    public async Task<DriverBackupResult> ImportAsync(string folder, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        EnsureUsable(folder);

        // An empty or missing folder fails here without ever calling pnputil.
        if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories).Any())
            return new DriverBackupResult(false, 0, 0, "Ce dossier ne contient aucun pilote (fichiers .inf).");

        int added = 0;

        CommandResult result = await _commands.RunAsync(
            "pnputil.exe",
            $"/add-driver \"{Path.Combine(folder.TrimEnd('\\'), "*.inf")}\" /subdirs /install",
            line =>
            {
                // Every output line that mentions .inf counts, with no deduplication as in export.
                if (line.Contains(".inf", StringComparison.OrdinalIgnoreCase))
                {
                    added++;
                    progress?.Report($"Réinstallation des pilotes… {added} traités");
                }
            },
            ct).ConfigureAwait(false);

        return result.ExitCode switch
        {
            0 => new DriverBackupResult(true, added, 0, "Les pilotes de la sauvegarde sont installés."),
            RebootRequired => new DriverBackupResult(true, added, 0, "Les pilotes de la sauvegarde sont installés. Redémarrez le PC pour terminer.", RebootRequired: true),
            NothingToInstall => new DriverBackupResult(true, added, 0, "Aucun pilote à installer : ceux de la sauvegarde sont déjà en place ou ne correspondent à aucun appareil de ce PC."),
            5 or 740 => new DriverBackupResult(false, 0, 0, "La réinstallation des pilotes demande les droits administrateur."),
            _ => new DriverBackupResult(false, added, 0, $"Certains pilotes n'ont pas pu être installés (code {result.ExitCode}) : ils ne correspondent peut-être pas à ce PC.")
        };
    }

    private static long SizeOf(string folder)
    {
        try
        {
            // IgnoreInaccessible skips unreadable entries; any IO or access error on the root
            // yields 0 instead of failing the export.
            return new DirectoryInfo(folder)
                .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
