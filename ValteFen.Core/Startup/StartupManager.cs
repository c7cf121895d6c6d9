using System.Diagnostics;
using System.Text.Json;
using ValteFen.Core.Actions;
using ValteFen.Core.Protection;
using ValteFen.Core.Safety;
using ValteFen.Core.Software;

namespace ValteFen.Core.Startup;

/// <summary>Un programme lancé à l'ouverture de session : valeur d'une clé Run ou fichier d'un dossier Démarrage.</summary>
public sealed record StartupItem(string Name, string Command, StartupSource Source, bool Enabled);

/// <summary>Un programme au démarrage avec l'avis de ValteFen.</summary>
public sealed record StartupEntry(StartupItem Item, string DisplayName, string Details, string Reason, StartupVerdict Verdict);

/// <summary>
/// The ordinary startup list: the Run keys and the two Startup folders, each entry with its
/// verdict. Entries are switched on and off the way Windows' own Task Manager does it, through the
/// StartupApproved values, so nothing is deleted; each change goes through the action journal and
/// is undone like any other tweak.
/// </summary>
public sealed class StartupManager
{
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private readonly ActionEngine engine;
    private readonly StartupRules rules;
    private readonly IRegistryReader registry;
    private readonly string userFolder;
    private readonly string commonFolder;

    /// <summary>
    /// The registry reader and the two folders default to this PC's: the session user's hive and
    /// Startup folder, and the All Users Startup folder.
    /// </summary>
    public StartupManager(ActionEngine engine, StartupRules rules, IRegistryReader? registry = null,
        string? userStartupFolder = null, string? commonStartupFolder = null)
    {
        this.engine = engine;
        this.rules = rules;
        this.registry = registry ?? new WindowsRegistryReader();
        userFolder = userStartupFolder ?? SessionUser.Current.StartupFolder;
        commonFolder = commonStartupFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
    }

    /// <summary>The journal identifier of a startup entry.</summary>
    private static string TweakIdFor(StartupItem item) => $"startup.{item.Source}.{item.Name}";

    public IReadOnlyList<StartupEntry> List()
    {
        var items = new List<StartupItem>();
        ReadRun(RegistryHive.HKCU, Run, StartupSource.UserRun, items);
        ReadRun(RegistryHive.HKLM, Run, StartupSource.MachineRun, items);
        ReadRun(RegistryHive.HKLM, Run32, StartupSource.MachineRun32, items);
        ReadFolder(userFolder, StartupSource.UserStartupFolder, items);
        ReadFolder(commonFolder, StartupSource.CommonStartupFolder, items);

        return items.Select(Describe)
            .OrderBy(e => e.Verdict).ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void ReadRun(RegistryHive hive, string key, StartupSource source, List<StartupItem> items)
    {
        var approved = ApprovedValues(source);
        // The unnamed default value of a Run key starts nothing.
        foreach (var value in registry.Values(hive, key).Where(v => v.Name.Length > 0 && v.Data.Length > 0))
            items.Add(new StartupItem(value.Name, value.Data, source, IsEnabled(approved, value.Name)));
    }

    private void ReadFolder(string folder, StartupSource source, List<StartupItem> items)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        var approved = ApprovedValues(source);
        foreach (var file in Directory.EnumerateFiles(folder)
                     .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
        {
            var name = Path.GetFileName(file);
            items.Add(new StartupItem(name, file, source, IsEnabled(approved, name)));
        }
    }

    /// <summary>
    /// StartupApproved holds a 12-byte value per entry that was ever switched: an odd first byte
    /// (03) means disabled, an even one (02) enabled. No value means enabled.
    /// </summary>
    private Dictionary<string, string> ApprovedValues(StartupSource source)
    {
        var (hive, key) = ApprovedKey(source);
        return registry.Values(hive, key)
            .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Data, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsEnabled(Dictionary<string, string> approved, string name) =>
        !approved.TryGetValue(name, out var hex) || hex.Length < 2
        || (Convert.ToByte(hex[..2], 16) & 1) == 0;

    private static (RegistryHive Hive, string Key) ApprovedKey(StartupSource source) => source switch
    {
        StartupSource.UserRun => (RegistryHive.HKCU, Approved + "Run"),
        StartupSource.MachineRun => (RegistryHive.HKLM, Approved + "Run"),
        StartupSource.MachineRun32 => (RegistryHive.HKLM, Approved + "Run32"),
        StartupSource.UserStartupFolder => (RegistryHive.HKCU, Approved + "StartupFolder"),
        _ => (RegistryHive.HKLM, Approved + "StartupFolder"),
    };

    private StartupEntry Describe(StartupItem item)
    {
        var isFolder = item.Source is StartupSource.UserStartupFolder or StartupSource.CommonStartupFolder;
        var displayName = isFolder ? Path.GetFileNameWithoutExtension(item.Name) : item.Name;
        // A Run value is a command line; its program is checked on disk. A shortcut in a Startup
        // folder exists by definition and its target is not resolved.
        var executable = isFolder
            ? item.Command
            : ProgramInventory.ParseCommand(Environment.ExpandEnvironmentVariables(item.Command), Environment.SystemDirectory).FileName;
        var missing = !isFolder && !File.Exists(executable);
        var description = missing ? null : FileDescription(executable);

        var details = description ?? item.Source switch
        {
            StartupSource.UserRun => "Lancé par le registre, pour cet utilisateur.",
            StartupSource.MachineRun => "Lancé par le registre, pour tous les utilisateurs.",
            StartupSource.MachineRun32 => "Lancé par le registre (programme 32 bits), pour tous les utilisateurs.",
            StartupSource.UserStartupFolder => "Raccourci du dossier Démarrage de cet utilisateur.",
            _ => "Raccourci du dossier Démarrage commun à tous les utilisateurs.",
        };

        if (missing)
            return new StartupEntry(item, displayName, details,
                "Le programme qu'il lance n'existe plus : l'entrée ne sert plus à rien.", StartupVerdict.Broken);

        var rule = rules.Match(displayName, executable, description);
        return new StartupEntry(item, displayName, details,
            rule?.Reason ?? "Programme non référencé : vérifiez de quoi il s'agit avant de le désactiver.",
            rule?.Verdict ?? StartupVerdict.Unknown);
    }

    /// <summary>The file's own description ("Microsoft OneDrive"), when it has one.</summary>
    private static string? FileDescription(string path)
    {
        try
        {
            var description = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
            return string.IsNullOrEmpty(description) ? null : description;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the StartupApproved value of each item: 02 and zeros to enable, 03 and the time of
    /// the change to disable, as Task Manager does. No restore point is taken; each entry is undone
    /// through its own journal entry.
    /// </summary>
    public Task<ApplyResult> SetEnabledAsync(IReadOnlyList<StartupItem> items, bool enabled, CancellationToken ct = default)
    {
        var data = new byte[12];
        data[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled)
            BitConverter.TryWriteBytes(data.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        var value = JsonSerializer.SerializeToElement(Convert.ToBase64String(data));

        var definitions = items.Select(item =>
        {
            var (hive, key) = ApprovedKey(item.Source);
            return new TweakDefinition(
                TweakIdFor(item),
                item.Name,
                enabled ? "Réactivation d'un programme au démarrage" : "Désactivation d'un programme au démarrage",
                TweakProfile.Safe,
                TweakRisk.Low,
                RestartRequirement.None,
                0,
                null,
                [new RegistrySetValue(new RegistryLocation(hive, key, item.Name), Microsoft.Win32.RegistryValueKind.Binary, value)]);
        }).ToList();

        var label = items.Count == 1
            ? $"Démarrage : {(enabled ? "réactivation" : "désactivation")} de {items[0].Name}"
            : $"Démarrage : {(enabled ? "réactivation" : "désactivation")} de {items.Count} programmes";
        return engine.ApplyAsync(label, definitions, RestorePointPolicy.None, ct);
    }
}
