using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public enum EntryStatus
{
    /// <summary>
    /// Pending, Applied and UndoRefused entries make a session undoable; Failed and Undone do not.
    /// </summary>
    Pending,
    Applied,
    Failed,
    Undone,
    /// <summary>Already in place before the run: nothing was changed, so nothing is undone.</summary>
    AlreadyDone,
    /// <summary>The undo failed: the change is still in place, and the next undo tries it again.</summary>
    UndoRefused
}

/// <summary>Une opération appliquée dans une session, avec l'état capturé avant application.</summary>
public sealed class JournalEntry
{
    public required string TweakId { get; init; }
    public required string TweakTitle { get; init; }
    public required Operation Operation { get; init; }
    /// <summary>
    /// Output of the handler's Capture, passed back to Restore unchanged.
    /// </summary>
    public required JsonElement Before { get; init; }
    public EntryStatus Status { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Une exécution groupée (une ou plusieurs opérations). Persiste l'état avant application
/// pour permettre l'annulation après redémarrage. Le point de restauration n'est pas une
/// garantie : l'annulation par journal en est le mécanisme principal.
/// </summary>
public sealed class JournalSession
{
    public required Guid Id { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required string Title { get; init; }
    public bool RestorePointCreated { get; init; }
    public string? RestorePointError { get; init; }
    public List<JournalEntry> Entries { get; init; } = new();

    /// <summary>
    /// Derived from the entries, so it is not written to the journal file.
    /// </summary>
    [JsonIgnore]
    public bool CanUndo => Entries.Any(e => e.Status is EntryStatus.Pending or EntryStatus.Applied or EntryStatus.UndoRefused);
}

public sealed class UndoJournal
{
    /// <summary>
    /// Enums are stored by name, so journal files keep their meaning if enum members are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _directory;

    public UndoJournal(string directory) => _directory = directory;

    /// <summary>
    /// CommonApplicationData is shared by all accounts, so every user of the machine sees the same
    /// journal.
    /// </summary>
    public static UndoJournal Default()
        => new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ValteFen", "journal"));

    public JournalSession Begin(string title, bool restorePointCreated, string? restorePointError)
    {
        var session = new JournalSession
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTimeOffset.Now,
            Title = title,
            RestorePointCreated = restorePointCreated,
            RestorePointError = restorePointError
        };
        // Saved at once, so the session exists on disk before any operation runs.
        Save(session);
        return session;
    }

    public void Save(JournalSession session)
    {
        Directory.CreateDirectory(_directory);
        var path = PathOf(session);
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous file whole; Load ignores the .tmp file because it does not end in
        // .json.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(session, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Sessions du plus récent au plus ancien (fichiers illisibles ignorés).</summary>
    public IReadOnlyList<JournalSession> Load()
    {
        if (!Directory.Exists(_directory))
            return Array.Empty<JournalSession>();

        var sessions = new List<JournalSession>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
        {
            try
            {
                var session = JsonSerializer.Deserialize<JournalSession>(File.ReadAllText(file), Json);
                if (session is not null)
                    sessions.Add(session);
            }
            catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or UnauthorizedAccessException)
            {
                continue;
            }
        }
        // DateTimeOffset compares the UTC instant, so sessions written under different offsets
        // still sort correctly.
        return sessions.OrderByDescending(s => s.CreatedAt).ToList();
    }

    private string PathOf(JournalSession session)
        => Path.Combine(_directory, $"{session.CreatedAt.UtcDateTime:yyyyMMdd-HHmmss}-{session.Id:N}.json");
}
