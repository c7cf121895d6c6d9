using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Lit les journaux système pour la stabilité du poste : écrans bleus
/// (1001 BugCheck / bit 41), plantages d'applications (1000), crashs noyau,
/// et durée de démarrage (Diagnostics-Performance 100). Pas de WMI : on lit les
/// .evtx via EventLogReader — quelques centaines d'événements sur 30 jours en
/// moins d'une seconde, au lieu de minutes pour Win32_NTLogEvent.
/// </summary>
public static partial class StabilityReader
{
    [System.Text.RegularExpressions.GeneratedRegex("0x([0-9a-fA-F]{8})")]
    private static partial Regex BugCheckCode();

    /// <summary>
    /// Takes the first "0x" followed by eight hex digits anywhere in the text, e.g. "0x0000009f"
    /// gives 159. Returns null when none appears.
    /// </summary>
    public static uint? ParseBugCheck(string text)
    {
        var match = BugCheckCode().Match(text);
        return match.Success
            ? uint.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)
            : null;
    }

    // EventData des événements Windows : éléments EventData/Data, avec leur attribut Name
    // quand il est là — Value lit par nom, sinon par position connue.
    internal static IReadOnlyList<(string Name, string Value)> EventData(string xml)
    {
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        return XDocument.Parse(xml)
            .Descendants(ns + "Data")
            .Select(d => ((string?)d.Attribute("Name"), d.Value))
            .ToList()!;
    }

    internal static string? Value(IReadOnlyList<(string Name, string Value)> data, string name, int fallbackIndex = -1)
    {
        // With no Data of that name, FirstOrDefault yields a default tuple whose Value is null, so
        // the positional fallback applies; -1 disables it.
        var found = data.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        if (found is null && fallbackIndex >= 0 && fallbackIndex < data.Count)
            found = data[fallbackIndex].Value;
        return found;
    }

    internal static StabilityReport Build(int days, IEnumerable<(DateTime Date, uint Code)> bugChecks,
        IEnumerable<(DateTime Date, uint BugCheck)> kernelPower,
        IEnumerable<(DateTime Date, string App, bool Hang)> appEvents,
        IEnumerable<TimeSpan> bootDurations)
    {
        // 1001 reports are listed first, so a Kernel-Power 41 logged within 30 minutes of one is
        // treated as the same crash and not added again.
        var blue = bugChecks.Select(b => new BlueScreen(b.Date, b.Code)).ToList();
        var unexpected = new List<DateTime>();
        foreach (var (date, bug) in kernelPower)
            // BugCheck 0 chez Kernel-Power = arrêt sale (alim, bouton), pas un écran bleu.
            if (bug == 0) unexpected.Add(date);
            else if (!blue.Any(s => Math.Abs((s.Date - date).TotalMinutes) < 30)) // dé-doublonne avec 1001
                blue.Add(new BlueScreen(date, bug));

        // Grouping ignores case, so "App.exe" and "app.exe" count as one entry.
        var apps = appEvents.GroupBy(e => e.App, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppCrashSummary(g.Key, g.Count(e => !e.Hang), g.Count(e => e.Hang), g.Max(e => e.Date)))
            .OrderByDescending(a => a.Total).ToList();

        // Démarrage : on écarte les durées nulles et celles de 30 min ou plus, médiane.
        var boots = bootDurations.Where(d => d > TimeSpan.Zero && d < TimeSpan.FromMinutes(30)).ToList();
        // With an even count this takes the upper middle: for 4 durations the index is 2.
        var sorted = boots.Order().ToList();

        // Read supplies durations newest first, so boots[0] is the most recent valid boot, not the
        // shortest one.
        return new StabilityReport(days,
            [.. blue.OrderByDescending(s => s.Date)],
            [.. unexpected.OrderByDescending(d => d)],
            apps,
            sorted.Count > 0 ? sorted[sorted.Count / 2] : null,
            boots.Count > 0 ? boots[0] : null);
    }

    public static StabilityReport Read(int days = 30, Action<string>? onError = null)
    {
        // 30 days gives 2,592,000,000 ms. timediff measures from the current time, so the window
        // moves with the clock.
        var ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
        var window = $"TimeCreated[timediff(@SystemTime) <= {ms}]";

        var blue = Query("System", $"*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck'] and (EventID=1001) and {window}]]", onError)
            .Select(e => (
                Date: e.Date,
                Code: ParseBugCheck(string.Join(" ", e.Data.Select(d => d.Value)))))
            .Where(e => e.Code is not null)
            .Select(e => (e.Date, Code: e.Code!.Value))
            .ToList();

        var unexpected = Query("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and {window}]]", onError)
            .Select(e => (e.Date, BugCheck: uint.TryParse(Value(e.Data, "BugcheckCode", 0), out var b) ? b : 0u))
            .ToList();

        // An event without AppName becomes "?", which the .exe filter then drops.
        var apps = Query("Application", $"*[System[Provider[@Name='Application Error'] and (EventID=1000) and {window}]]", onError)
            .Select(e => (e.Date, App: Value(e.Data, "AppName", 0) ?? "?", Hang: false))
            .Concat(Query("Application", $"*[System[Provider[@Name='Application Hang'] and (EventID=1002) and {window}]]", onError)
                .Select(e => (e.Date, App: Value(e.Data, "AppName", 0) ?? "?", Hang: true)))
            // Ne garde que les exécutables (.exe)
            .Where(e => e.App.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // 10 derniers démarrages ; les erreurs de ce journal ne sont pas remontées.
        var boots = Query("Microsoft-Windows-Diagnostics-Performance/Operational", "*[System[(EventID=100)]]", null, 10)
            .Select(e => long.TryParse(Value(e.Data, "BootTime", -1), out var m) ? TimeSpan.FromMilliseconds(m) : TimeSpan.Zero)
            .ToList();

        // A missing BootTime arrives as zero, which Build discards.
        return Build(days, blue, unexpected, apps, boots);
    }

    /// <summary>
    /// Reads newest first and stops after max events, 500 by default. On a log error, the events
    /// already read are still returned.
    /// </summary>
    private static List<(DateTime Date, IReadOnlyList<(string Name, string Value)> Data)> Query(string log, string xpath, Action<string>? onError, int max = 500)
    {
        var rows = new List<(DateTime, IReadOnlyList<(string, string)>)>();
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true });
            for (var e = reader.ReadEvent(); e is not null; e = rows.Count < max ? reader.ReadEvent() : null)
            using (e)
                rows.Add((e.TimeCreated ?? DateTime.MinValue, EventData(e.ToXml())));
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or XmlException)
        {
            // Only these three exception types are reported here; any other exception propagates
            // to the caller.
            onError?.Invoke($"Journal {log} : {ex.Message}");
        }
        return rows;
    }
}
