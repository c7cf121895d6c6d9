using System.Text.Json;

namespace ValteFen.Core.Reports;

/// <summary>
/// Journal des actions faites avec ValteFen, une entrée JSON par ligne : c'est ce que le rapport
/// d'intervention et l'écran « Entretien auto » relisent.
/// </summary>
public sealed class ActivityLog
{
    private readonly string _path;
    private readonly Lock _lock = new();

    public ActivityLog(string filePath) => _path = filePath;

    public static ActivityLog Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ValteFen", "activite.json"));

    /// <summary>
    /// An entry that cannot be written is lost rather than failing the action it records.
    /// </summary>
    public void Append(ActivityCategory category, string title, string? detail = null, long bytesFreed = 0)
    {
        var line = JsonSerializer.Serialize(new ActivityEntry(DateTimeOffset.Now, category, title, detail, bytesFreed));
        using var scope = _lock.EnterScope();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Entries dated at or after <paramref name="since"/>, oldest first. A missing or unreadable
    /// file reads as empty, and a damaged line is skipped.
    /// </summary>
    public IReadOnlyList<ActivityEntry> ReadSince(DateTimeOffset since)
    {
        string[] lines;
        using (_lock.EnterScope())
        {
            try
            {
                lines = File.Exists(_path) ? File.ReadAllLines(_path) : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }

        var entries = new List<ActivityEntry>();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                if (JsonSerializer.Deserialize<ActivityEntry>(line) is { } entry && entry.Date >= since)
                    entries.Add(entry);
            }
            catch (JsonException)
            {
            }
        }
        return entries.OrderBy(e => e.Date).ToList();
    }
}
