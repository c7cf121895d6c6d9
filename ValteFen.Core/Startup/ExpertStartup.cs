/*
 * Builds an advisory list of what starts with Windows from two sources, then applies or undoes
 * changes to it. Scheduled tasks come from a PowerShell script that returns JSON, and auto-start
 * services come from the 64-bit registry. Each entry is matched against ExpertRules for a verdict
 * and a reason. It is flagged when the journal holds an applied or undo-refused tweak for its id,
 * and lists are sorted enabled first, then by verdict, then by name. Changes go through
 * ActionEngine as one batch per call, and the tweak id built by TweakIdFor links each listed item
 * to its journal history.
 */
using ValteFen.Core.Actions;
using ValteFen.Core.Apps;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Startup;

/// <summary>
/// The expert view : everything that runs at boot or at logon, tasks included.
/// Still advisory — every line needs a deliberate action.
/// </summary>
public sealed class ExpertStartup
{
    /// <summary>
    /// Applies and undoes the tweaks, and supplies the journal history that ChangedByApp reads.
    /// </summary>
    private readonly ActionEngine engine;
    private readonly ExpertRules rules;
    private readonly IPowerShellRunner powerShell;

    /// <summary>
    /// Everything outside Microsoft's own tree, plus the Office tasks (which live there).
    /// The ConvertTo-Json at the end keeps the parsing locale-independent.
    /// </summary>
    private const string ListTasksScript = """
        Get-ScheduledTask |
          Where-Object { $_.TaskPath -notlike '\Microsoft\*' -or $_.TaskPath -like '\Microsoft\Office\*' } |
          ForEach-Object {
            $action = $_.Actions | Where-Object { $_.Execute } | Select-Object -First 1
            [pscustomobject]@{
              Path = $_.TaskPath + $_.TaskName
              Name = $_.TaskName
              State = [string]$_.State
              Execute = $action.Execute
              Triggers = @($_.Triggers | ForEach-Object { $_.CimClass.CimClassName })
            }
          } | ConvertTo-Json -Depth 3 -Compress
        """;

    public ExpertStartup(ActionEngine engine, ExpertRules rules, IPowerShellRunner powerShell)
    {
        this.engine = engine;
        this.rules = rules;
        this.powerShell = powerShell;
    }

    /// <summary>The journal identifier of a startup tweak.</summary>
    public static string TweakIdFor(ExpertItemKind kind, string id) =>
        kind == ExpertItemKind.Task ? $"startup.task.{id}" : $"startup.service.{id}";

    /// <summary>Security, update, core system and anti-cheat services : never touched, whatever the rules say.</summary>
    private static readonly HashSet<string> ProtectedServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "MDCoreSvc", "WdNisSvc", "Sense", "SecurityHealthService", "wscsvc", "mpssvc",
        "wuauserv", "UsoSvc", "WaaSMedicSvc", "BITS", "TrustedInstaller", "EventLog", "RpcSs",
        "vgc", "vgk", "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService",
    };

    public async Task<IReadOnlyList<ExpertStartupItem>> ListTasksAsync(CancellationToken ct = default)
    {
        // The runner returns exit code, standard output and standard error; a non-zero exit
        // becomes an exception carrying the trimmed error text.
        var (exit, output, error) = await powerShell.RunAsync(ListTasksScript, ct).ConfigureAwait(false);
        if (exit != 0)
            throw new InvalidOperationException($"Lecture des tâches planifiées impossible : {error.Trim()}");

        // The journal is read once per listing and shared by every parsed task.
        return ParseTasks(output, ChangedByApp());
    }

    /// <summary>Turns the JSON list of scheduled tasks into visible entries.</summary>
    internal IReadOnlyList<ExpertStartupItem> ParseTasks(string json, IReadOnlySet<string> changedByApp)
    {
        // Empty output yields an empty list without calling the JSON parser.
        json = json.Trim();
        if (json.Length == 0) return [];

        // A single task doesn't come back as an array.
        var raws = json.StartsWith('[')
            ? JsonSerializer.Deserialize<List<RawTask>>(json) ?? []
            : [JsonSerializer.Deserialize<RawTask>(json)!];

        // Tasks whose path the scheduled-task handler rejects are dropped before any rule is
        // consulted. Sorting puts enabled items first (0 before 1), then orders by the verdict
        // enum, then by display name.
        return raws
            .Where(t => ScheduledTaskOperationHandler.IsValidPath(t.Path))
            .Select(t =>
            {
                // Stripping quotes gives rules and VendorFolder a bare path; Execute is null when
                // the task has no action with an executable.
                var executable = t.Execute?.Trim('"');
                // With no matching rule the task is still listed, as Unknown with a generic
                // warning. Enabled is any state other than Disabled. ChangedByApp uses the full
                // path, the same value stored as Id.
                var rule = rules.Match(ExpertItemKind.Task, t.Path, t.Name, executable);
                return new ExpertStartupItem(ExpertItemKind.Task, t.Path,
                    FriendlyTaskName(t.Name, executable), executable, DescribeTriggers(t.Triggers),
                    Enabled: !t.State.Equals("Disabled", StringComparison.OrdinalIgnoreCase),
                    Verdict: rule?.Verdict ?? StartupVerdict.Unknown,
                    Reason: rule?.Reason ?? "Tâche d'un logiciel installé : vérifiez de quoi il s'agit avant de la désactiver.",
                    ChangedByApp: changedByApp.Contains(TweakIdFor(ExpertItemKind.Task, t.Path)));
            })
            .OrderBy(i => i.Enabled ? 0 : 1).ThenBy(i => i.Verdict).ThenBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// "AutodeskDesktopAppSessionCleanup S-1-5-21-…" becomes "AutodeskDesktopAppSessionCleanup",
    /// and a name that means nothing out of context keeps the vendor's folder.
    /// </summary>
    internal static string FriendlyTaskName(string name, string? executable = null)
    {
        // Removes, with any spaces, underscores or hyphens before it, a SID beginning S-1-5-21, a
        // braced 36-character GUID or a standalone 16-hex-digit token, then trims separators.
        // "Cleanup S-1-5-21-1-2-3" becomes "Cleanup".
        var friendly = Regex.Replace(name, @"[\s_-]*(S-1-5-21(-\d+)+|\{[0-9A-Fa-f-]{36}\}|\b[0-9A-Fa-f]{16}\b)", "").Trim([' ', '_', '-']);
        if (friendly.EndsWith(".job", StringComparison.OrdinalIgnoreCase)) friendly = friendly[..^4];
        // If stripping left nothing, the raw name is shown rather than an empty label.
        if (friendly.Length == 0) friendly = name;

        if (friendly.Length < 10 && VendorFolder(executable) is { } vendor && !friendly.Contains(vendor, StringComparison.OrdinalIgnoreCase))
            return $"{friendly} ({vendor})";
        return friendly;
    }

    /// <summary>The folder that names the vendor : "Corel" in "C:\Program Files\Corel\CorelDESIGNER\…".</summary>
    private static string? VendorFolder(string? executable)
    {
        if (executable is null) return null;
        // Forward slashes are normalised so either separator splits the path.
        var parts = executable.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var after = Array.FindIndex(parts, p => p.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
                                                || p.Equals("ProgramData", StringComparison.OrdinalIgnoreCase));
        // The folder after "Program Files…" or "ProgramData" counts only if another segment
        // follows it. "C:\Program Files\Corel\CorelDESIGNER\a.exe" gives index 1 and returns
        // "Corel"; "C:\Program Files\app.exe" returns null.
        return after < 0 || after + 2 >= parts.Length ? null : parts[after + 1];
    }

    /// <summary>"MSFT_TaskLogonTrigger" becomes "à l'ouverture de session", several triggers combined.</summary>
    private static string DescribeTriggers(JsonElement triggers)
    {
        // Any JSON value other than an array gets the generic "launched by the software" text.
        if (triggers.ValueKind != JsonValueKind.Array) return "Lancée par le logiciel";

        // Unknown trigger classes map to null and are dropped by OfType. Distinct collapses
        // repeats, so two daily triggers give a single "chaque jour".
        var described = triggers.EnumerateArray().Select(t => t.GetString() switch
        {
            "MSFT_TaskLogonTrigger" => "à l'ouverture de session",
            "MSFT_TaskBootTrigger" => "au démarrage de Windows",
            "MSFT_TaskDailyTrigger" => "chaque jour",
            "MSFT_TaskWeeklyTrigger" => "chaque semaine",
            "MSFT_TaskTimeTrigger" => "à heure fixe",
            "MSFT_TaskIdleTrigger" => "quand le PC est inactif",
            "MSFT_TaskEventTrigger" => "sur un événement de Windows",
            "MSFT_TaskSessionStateChangeTrigger" => "au verrouillage ou déverrouillage",
            "MSFT_TaskRegistrationTrigger" => "à son installation",
            _ => (string?)null,
        }).OfType<string>().Distinct().ToList();

        // A logon trigger plus a daily one gives "Se lance à l'ouverture de session, chaque jour".
        return described.Count == 0 ? "Lancée par le logiciel" : $"Se lance {string.Join(", ", described)}";
    }

    public Task<ApplyResult> SetTasksEnabledAsync(IReadOnlyList<ExpertStartupItem> tasks, bool enabled,
        CancellationToken ct = default)
    {
        // Only task items become definitions, each wrapping one ScheduledTaskOperation on the task
        // path, flagged Medium risk with no restart needed.
        var definitions = tasks.Where(t => t.Kind == ExpertItemKind.Task).Select(t => new TweakDefinition(
            t.TweakId,
            t.DisplayName,
            enabled ? "Réactivation d'une tâche planifiée" : "Désactivation d'une tâche planifiée",
            TweakProfile.Expert,
            TweakRisk.Medium,
            RestartRequirement.None,
            0,
            null,
            [new ScheduledTaskOperation(t.Id, enabled)],
            true,
            null,
            null,
            null)).ToList();

        // The journal label names the task when one item is passed, otherwise it gives the count
        // of the input list.
        var label = tasks.Count == 1
            ? $"Tâche planifiée : {(enabled ? "réactivation" : "désactivation")} de {tasks[0].DisplayName}"
            : $"Tâches planifiées : {(enabled ? "réactivation" : "désactivation")} de {tasks.Count} tâches";
        // The whole batch is applied without a restore point.
        return engine.ApplyAsync(label, definitions, RestorePointPolicy.None, ct);
    }

    /// <summary>
    /// The services that start on their own and aren't protected : candidates for a
    /// switch to manual start (always on-demand, nothing is removed).
    /// </summary>
    public IReadOnlyList<ExpertStartupItem> ListServices()
    {
        var changedByApp = ChangedByApp();
        var items = new List<ExpertStartupItem>();

        // The 64-bit view reads the native services key even from a 32-bit process.
        using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
        using var services = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        // A missing Services key produces an empty list.
        foreach (var name in services?.GetSubKeyNames() ?? [])
        {
            using var key = services!.OpenSubKey(name);
            // Keys without integer Start and Type values are skipped.
            if (key?.GetValue("Start") is not int start || key.GetValue("Type") is not int type) continue;
            // 0x30 covers the own-process (0x10) and shared-process (0x20) service bits; kernel
            // and file-system drivers carry neither.
            if ((type & 0x30) == 0) continue; // drivers stay where the operating system put them

            if (DescribeService(name, key.GetValue("DisplayName") as string, key.GetValue("ImagePath") as string,
                    start, changedByApp) is { } item)
                items.Add(item);
        }

        return items
            .OrderBy(i => i.Enabled ? 0 : 1).ThenBy(i => i.Verdict).ThenBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Turns a registry service into an entry, or nothing if it's not worth showing.</summary>
    internal ExpertStartupItem? DescribeService(string name, string? displayName, string? imagePath, int start,
        IReadOnlySet<string> changedByApp)
    {
        // Protected services and names the service handler rejects are hidden. Non-automatic
        // services (Start other than 2) are also hidden unless the journal shows this app changed
        // them, which keeps a service switched to manual visible for Restore.
        var changed = changedByApp.Contains(TweakIdFor(ExpertItemKind.Service, name));
        if (ProtectedServices.Contains(name)
            || !ServiceOperationHandler.ValidName().IsMatch(name)
            || (start != 2 && !changed))
        {
            return null;
        }

        // A display name starting with '@' is a resource reference, so the key name is shown
        // instead.
        var label = displayName is null || displayName.StartsWith('@') ? name : displayName;
        var rule = rules.Match(ExpertItemKind.Service, name, label, imagePath);
        // Unlike tasks, a service appears only when a rule matches and its verdict is not Keep.
        if (rule is null || rule.Verdict is StartupVerdict.Keep) return null;

        // Enabled means automatic start; a visible service with any other start value is described
        // as changed to manual.
        return new ExpertStartupItem(ExpertItemKind.Service, name, label, ServiceExecutable(imagePath),
            start == 2 ? "Démarre avec Windows" : "Démarrage manuel (modifié par ValteFen)",
            Enabled: start == 2, rule.Verdict, rule.Reason, ChangedByApp: changed);
    }

    /// <summary>The executable of a service, without its arguments.</summary>
    private static string? ServiceExecutable(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        // A path with no ".exe" gets it appended: "C:\Svc\run" gives "C:\Svc\run.exe".
        var path = imagePath.Trim();
        // Quoted paths keep the text inside the quotes. Unquoted ones are cut after the first
        // ".exe", in any case: "C:\Svc\a.exe -k net" gives "C:\Svc\a.exe".
        return path.StartsWith('"') ? path[1..].Split('"')[0]
            : path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is >= 0 and var end ? path[..(end + 4)] : path + ".exe";
    }

    public Task<ApplyResult> SetServicesManualAsync(IReadOnlyList<ExpertStartupItem> services, CancellationToken ct = default)
    {
        // Each service becomes one ServiceStartupOperation to Manual start, marked as needing a
        // reboot to take effect.
        var definitions = services.Where(s => s.Kind == ExpertItemKind.Service).Select(s => new TweakDefinition(
            s.TweakId,
            s.DisplayName,
            "Service passé en démarrage manuel",
            TweakProfile.Expert,
            TweakRisk.Medium,
            RestartRequirement.Reboot,
            0,
            null,
            [new ServiceStartupOperation(s.Id, ServiceStartType.Manual)],
            true,
            null,
            null,
            null)).ToList();

        var label = services.Count == 1
            ? $"Service : {services[0].DisplayName} en démarrage manuel"
            : $"Services : {services.Count} services en démarrage manuel";
        // As with tasks, the batch runs with no restore point.
        return engine.ApplyAsync(label, definitions, RestorePointPolicy.None, ct);
    }

    /// <summary>
    /// Undo goes through the engine's journal by tweak id, so it reverses whatever that tweak
    /// recorded.
    /// </summary>
    public UndoResult Restore(ExpertStartupItem item) => engine.UndoTweak(item.TweakId);

    /// <summary>The tweak ids of the tasks and services already changed.</summary>
    internal IReadOnlySet<string> ListChangedIds() => ChangedByApp();

    /// <summary>
    /// Scans entries from every journal session. Applied and UndoRefused count as changed, and the
    /// prefixes keep out tweaks from other features.
    /// </summary>
    private HashSet<string> ChangedByApp() => engine.History()
        .SelectMany(s => s.Entries)
        .Where(e => e.Status is EntryStatus.Applied or EntryStatus.UndoRefused)
        .Select(e => e.TweakId)
        .Where(id => id.StartsWith("startup.task.", StringComparison.Ordinal) || id.StartsWith("startup.service.", StringComparison.Ordinal))
        .ToHashSet();

    /// <summary>
    /// Mirrors the objects emitted by ListTasksScript; Triggers stays a JsonElement so
    /// DescribeTriggers can handle non-array values.
    /// </summary>
    private sealed record RawTask(string Path, string Name, string State, string? Execute, JsonElement Triggers);
}
