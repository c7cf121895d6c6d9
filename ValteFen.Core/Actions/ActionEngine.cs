using ValteFen.Core.Safety;

namespace ValteFen.Core.Actions;

/// <summary>
/// Applique les réglages opération par opération : point de restauration selon la politique,
/// état capturé puis application, chaque opération notée dans le journal pour être annulée.
/// </summary>
public sealed class ActionEngine
{
    private readonly IReadOnlyList<IOperationHandler> _handlers;
    private readonly UndoJournal _journal;
    private readonly IRestorePointService _restorePoints;

    public ActionEngine(IEnumerable<IOperationHandler> handlers, UndoJournal journal, IRestorePointService restorePoints)
    {
        _handlers = handlers.ToList();
        _journal = journal;
        _restorePoints = restorePoints;
    }

    public async Task<ApplyResult> ApplyAsync(string title, IReadOnlyList<TweakDefinition> tweaks,
        RestorePointPolicy policy = RestorePointPolicy.Required, CancellationToken ct = default)
    {
        RestorePointResult? point = policy == RestorePointPolicy.None
            ? null
            : await _restorePoints.CreateAsync("ValteFen : " + title, ct);
        // A required restore point that fails stops everything before the first change.
        if (policy == RestorePointPolicy.Required && point is { Success: false })
            return new ApplyResult(false, point.Error, null, false, []);

        var session = _journal.Begin(title, point?.Success == true, point is { Success: false } ? point.Error : null);
        var outcomes = new List<TweakOutcome>();
        foreach (var tweak in tweaks)
        {
            ct.ThrowIfCancellationRequested();
            outcomes.Add(Apply(session, tweak));
        }
        return new ApplyResult(true, null, session.Id, session.RestorePointCreated, outcomes);
    }

    /// <summary>
    /// A tweak is applied whole or not at all: when one operation fails, those already applied
    /// are put back in reverse order.
    /// </summary>
    private TweakOutcome Apply(JournalSession session, TweakDefinition tweak)
    {
        if (!IsSupported(tweak))
            return new TweakOutcome(tweak.Id, tweak.Title, false, "Non pris en charge sur ce PC.");

        var done = new List<JournalEntry>();
        foreach (var operation in tweak.Operations)
        {
            var handler = HandlerFor(operation)!;
            JournalEntry? entry = null;
            try
            {
                entry = new JournalEntry
                {
                    TweakId = tweak.Id,
                    TweakTitle = tweak.Title,
                    Operation = operation,
                    Before = handler.Capture(operation),
                    Status = handler.IsApplied(operation) ? EntryStatus.AlreadyDone : EntryStatus.Pending,
                };
                session.Entries.Add(entry);
                if (entry.Status == EntryStatus.AlreadyDone)
                    continue;
                // Saved as Pending first, so a change cut short still appears in the journal.
                _journal.Save(session);
                handler.Apply(operation);
                entry.Status = EntryStatus.Applied;
                done.Add(entry);
            }
            catch (Exception ex)
            {
                if (entry is not null)
                {
                    entry.Status = EntryStatus.Failed;
                    entry.Error = ex.Message;
                }
                Restore(Enumerable.Reverse(done), new List<string>());
                _journal.Save(session);
                return new TweakOutcome(tweak.Id, tweak.Title, false, ex.Message);
            }
        }
        _journal.Save(session);
        return new TweakOutcome(tweak.Id, tweak.Title, true, null);
    }

    public TweakState GetState(TweakDefinition tweak)
    {
        int applied = tweak.Operations.Count(o => HandlerFor(o)?.IsApplied(o) == true);
        return applied == 0 ? TweakState.NotApplied
            : applied == tweak.Operations.Count ? TweakState.Applied
            : TweakState.Partial;
    }

    /// <summary>Every operation of the tweak has a handler that supports it on this PC.</summary>
    public bool IsSupported(TweakDefinition tweak)
        => tweak.Operations.All(o => HandlerFor(o)?.IsSupported(o) == true);

    /// <summary>Sessions du plus récent au plus ancien.</summary>
    public IReadOnlyList<JournalSession> History() => _journal.Load();

    /// <summary>Puts back every change of this tweak, newest first, across all sessions.</summary>
    public UndoResult UndoTweak(string tweakId) => Undo(_journal.Load(), e => e.TweakId == tweakId);

    public UndoResult Undo(Guid sessionId) => Undo(_journal.Load().Where(s => s.Id == sessionId), _ => true);

    /// <summary>Toutes les sessions, de la plus récente à la plus ancienne.</summary>
    public UndoResult UndoAll() => Undo(_journal.Load(), _ => true);

    private UndoResult Undo(IEnumerable<JournalSession> sessions, Func<JournalEntry, bool> match)
    {
        int restored = 0;
        var errors = new List<string>();
        foreach (var session in sessions)
        {
            var entries = session.Entries
                .Where(e => e.Status is EntryStatus.Pending or EntryStatus.Applied or EntryStatus.UndoRefused && match(e))
                .Reverse()
                .ToList();
            if (entries.Count == 0)
                continue;
            restored += Restore(entries, errors);
            _journal.Save(session);
        }
        return new UndoResult(restored, errors);
    }

    /// <summary>
    /// Restores each entry from its captured state: Undone on success, UndoRefused when the
    /// restore fails (the change then stays in place and the next undo tries it again).
    /// </summary>
    private int Restore(IEnumerable<JournalEntry> entries, List<string> errors)
    {
        int restored = 0;
        foreach (var entry in entries)
        {
            try
            {
                var handler = HandlerFor(entry.Operation)
                    ?? throw new NotSupportedException("Opération non prise en charge");
                handler.Restore(entry.Operation, entry.Before);
                entry.Status = EntryStatus.Undone;
                restored++;
            }
            catch (Exception ex)
            {
                entry.Status = EntryStatus.UndoRefused;
                entry.Error = ex.Message;
                errors.Add($"{entry.TweakTitle} : {ex.Message}");
            }
        }
        return restored;
    }

    private IOperationHandler? HandlerFor(Operation operation)
        => _handlers.FirstOrDefault(h => h.CanHandle(operation));
}
