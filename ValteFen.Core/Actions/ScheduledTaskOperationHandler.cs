/*
 * Reads, changes and restores the enabled flag of one scheduled task through IScheduledTasks,
 * where a null from IsEnabled means the task is missing. Capture saves whether the task exists and
 * its flag. Apply calls SetEnabled only when the flag differs. Restore writes the saved flag back
 * only if the task existed at capture and still exists now. Every entry point checks the path
 * first against the same pattern IsSupported uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Actions;

/// <summary>État d'une tâche avant modification.</summary>
public sealed record ScheduledTaskState(
    [property: JsonPropertyName("exists")] bool Exists,
    [property: JsonPropertyName("enabled")] bool Enabled);

/// <summary>Seul ScheduledTaskOperation avec Enabled=false peut désactiver une tâche.</summary>
public sealed partial class ScheduledTaskOperationHandler : IOperationHandler
{
    private readonly IScheduledTasks _tasks;

    public ScheduledTaskOperationHandler(IScheduledTasks tasks) => _tasks = tasks;

    public bool CanHandle(Operation operation) => operation is ScheduledTaskOperation;

    public bool IsSupported(Operation operation)
    {
        // A missing task is supported only when the operation disables it, because Apply then has
        // nothing to do.
        return operation is ScheduledTaskOperation { Enabled: var enabled } t
                   && IsValidPath(t.Task)
                   && (_tasks.IsEnabled(t.Task).HasValue || !enabled);
    }

    public JsonElement Capture(Operation operation)
    {
        var t = (ScheduledTaskOperation)operation;
        EnsureValid(t.Task);
        bool? exists = _tasks.IsEnabled(t.Task);
        // A missing task is saved as exists=false, enabled=false, so Restore later leaves it
        // alone.
        return JsonSerializer.SerializeToElement(new ScheduledTaskState(exists.HasValue, exists ?? false));
    }

    public void Apply(Operation operation)
    {
        var t = (ScheduledTaskOperation)operation;
        EnsureValid(t.Task);
        bool? enabled = _tasks.IsEnabled(t.Task);
        if (enabled == null)
        {
            if (t.Enabled)
            {
                throw new InvalidOperationException("Tâche planifiée « " + t.Task + " » introuvable");
            }

            // Disabling a task that is absent counts as already done rather than as an error.
            return;
        }

        if (enabled != t.Enabled)
        {
            _tasks.SetEnabled(t.Task, t.Enabled);
        }
    }

    public void Restore(Operation operation, JsonElement before)
    {
        var t = (ScheduledTaskOperation)operation;
        EnsureValid(t.Task);
        ScheduledTaskState state = JsonSerializer.Deserialize<ScheduledTaskState>(before)
            ?? throw new InvalidDataException("État illisible");
        if (state.Exists && _tasks.IsEnabled(t.Task) is bool enabled && enabled != state.Enabled)
        {
            _tasks.SetEnabled(t.Task, state.Enabled);
        }
    }

    /// <summary>
    /// A missing task reads as disabled here, so an operation that disables it is reported as
    /// applied.
    /// </summary>
    public bool IsApplied(Operation operation) => operation is ScheduledTaskOperation t
        && _tasks.IsEnabled(t.Task).GetValueOrDefault() == t.Enabled;

    private static void EnsureValid(string path)
    {
        if (!IsValidPath(path))
        {
            throw new ArgumentException("Chemin de tâche planifiée invalide : " + path);
        }
    }

    /// <summary>
    /// The pattern accepts one to eight segments, each a backslash followed by 1 to 160 allowed
    /// characters, so "\A\B" passes. Single dots are allowed, so ".." has to be rejected by the
    /// separate check.
    /// </summary>
    internal static bool IsValidPath(string path) => ValidPath().IsMatch(path) && !path.Contains("..", StringComparison.Ordinal);

    [GeneratedRegex(@"^(\\[\p{L}\p{N} _.\-(){}+,'&@#!]{1,160}){1,8}$")]
    private static partial Regex ValidPath();
}
