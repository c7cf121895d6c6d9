using System.Text.Json;
using ValteFen.Core.Apps;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Cleanup;

/// <summary>
/// Magasin de pilotes gere par pnputil et Get-WindowsDriver
/// </summary>
public sealed class WindowsDriverStore : IDriverStore
{
    /// <summary>
    /// Liste via Get-WindowsDriver : la date est convertie en texte au
    /// format fixe avant la serialisation JSON
    /// </summary>
    private const string ListScript =
        "Get-WindowsDriver -Online | ForEach-Object {\n"
        + "  [pscustomobject]@{\n"
        + "    Driver = $_.Driver\n"
        + "    OriginalFileName = $_.OriginalFileName\n"
        + "    ProviderName = $_.ProviderName\n"
        + "    ClassName = $_.ClassName\n"
        + "    Version = [string]$_.Version\n"
        + "    Date = $_.Date.ToString('yyyy-MM-dd')\n"
        + "    BootCritical = [bool]$_.BootCritical\n"
        + "  }\n"
        + "} | ConvertTo-Json -Compress";

    /// <summary>
    /// Forme renvoyee par la requete : la date est deja un texte au format
    /// fixe, Version est une simple copie texte pour ne pas heriter du format
    /// de culture de PowerShell
    /// </summary>
    private sealed record RawDriver(
        string Driver, string OriginalFileName, string ProviderName, string ClassName,
        string Version, string Date, bool BootCritical);

    private readonly IPowerShellRunner _powerShell;

    /// <summary>
    /// powerShell injecte permet de substituer un simulacre
    /// </summary>
    public WindowsDriverStore(IPowerShellRunner powerShell) => _powerShell = powerShell;

    /// <summary>
    /// Pilotes du magasin hote. Le nom de fichier d'origine est reduit au
    /// nom seul, jamais un chemin absolu. Un echec du moteur PowerShell
    /// remonte en exception : remonter une liste vide masquerait un magasin
    /// illisible.
    /// </summary>
    public IReadOnlyList<DriverPackage> List()
    {
        // List is synchronous, so the task from the runner is blocked on here.
        var (exitCode, stdout, stderr) = _powerShell.RunAsync(ListScript).GetAwaiter().GetResult();
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                $"Lecture du magasin de pilotes impossible : {stderr.Trim()}");
        }
        return Parse(stdout);
    }

    /// <summary>
    /// Internal and static so tests can feed captured JSON directly. Empty or whitespace-only
    /// output means no drivers, not an error.
    /// </summary>
    internal static IReadOnlyList<DriverPackage> Parse(string json)
    {
        json = json.Trim();
        if (json.Length == 0)
        {
            return Array.Empty<DriverPackage>();
        }

        // ConvertTo-Json emet un objet scalaire quand le resultat ne contient
        // qu'un element : les deux formes sont acceptees.
        var raw = json.StartsWith('[')
            ? JsonSerializer.Deserialize<List<RawDriver>>(json) ?? []
            : [JsonSerializer.Deserialize<RawDriver>(json)!];

        // Entries without a published name or an original file are dropped. An unreadable version
        // becomes 0.0 and an unreadable date DateTime.MinValue, so one bad field never drops a
        // package. Folder comes from the full original path: "C:\a\b\x.inf" gives OriginalFileName
        // "x.inf" and Folder "C:\a\b".
        return raw
            .Where(d => !string.IsNullOrEmpty(d.Driver) && !string.IsNullOrEmpty(d.OriginalFileName))
            .Select(d => new DriverPackage(
                PublishedName: d.Driver,
                OriginalName: Path.GetFileName(d.OriginalFileName),
                Provider: d.ProviderName ?? "",
                ClassName: d.ClassName ?? "",
                Version: Version.TryParse(d.Version, out var v) ? v : new Version(0, 0),
                Date: DateTime.TryParseExact(d.Date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt) ? dt : DateTime.MinValue,
                Folder: Path.GetDirectoryName(d.OriginalFileName) ?? "",
                BootCritical: d.BootCritical))
            .ToList();
    }

    /// <summary>
    /// Noms de publication encore en service sur ce poste, lus dans la
    /// classe WMI Win32_PnPSignedDriver
    /// </summary>
    public IReadOnlySet<string> InUse() =>
        Wmi.Query("root\\cimv2", "SELECT InfName FROM Win32_PnPSignedDriver")
            .Select(r => Wmi.Str(r, "InfName"))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Taille cumulee des fichiers d'un dossier, 0 si le dossier a disparu
    /// </summary>
    public long FolderSize(string folder)
    {
        // An IO or access error anywhere in the tree yields 0 for the whole folder, not a partial
        // total.
        try
        {
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Suppression via pnputil apres validation du nom de publication
    /// </summary>
    public void Delete(string publishedName)
    {
        // The name is pasted into the pnputil command line, so it must match this pattern before
        // anything is built from it.
        if (!DuplicateDriversTarget.ValidPublishedName().IsMatch(publishedName))
        {
            throw new ArgumentException($"Nom de pilote invalide : {publishedName}");
        }

        // UseShellExecute = false et cible resolue sans le PATH de session :
        // l'argument n'est derive d'une entree qu'apres la validation juste au-dessus
#pragma warning disable CA1416 // pnputil.exe n'est livre qu'avec Windows : l'hote de l'application est Windows (net10.0-windows)
        var startInfo = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
            $"/delete-driver {publishedName}")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = System.Diagnostics.Process.Start(startInfo)
                            ?? throw new InvalidOperationException("pnputil n'a pas pu démarrer");
        // Both redirected streams are read out and discarded: only the exit code decides success.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Any nonzero code is reported as a refusal, with the code in the message.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"pnputil a refusé de supprimer {publishedName} ({process.ExitCode})");
        }
#pragma warning restore CA1416
    }
}
