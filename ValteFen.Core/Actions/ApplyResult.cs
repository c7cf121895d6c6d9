namespace ValteFen.Core.Actions;

/// <summary>Résultat d'un réglage appliqué.</summary>
public sealed record TweakOutcome(string TweakId, string Title, bool Success, string? Error);

/// <summary>Résultat global : refus bloquants (dont point de restauration) ou détail par réglage.</summary>
public sealed record ApplyResult(
    bool Started,
    string? BlockingError,
    Guid? SessionId,
    bool RestorePointCreated,
    IReadOnlyList<TweakOutcome> Outcomes)
{
    /// <summary>Vrai seulement si rien n'a été refusé et tous les réglages ont réussi.</summary>
    public bool AllSucceeded => Started && Outcomes.All(o => o.Success);
}

/// <summary>Résultat d'une annulation : nombre d'opérations remises comme avant et erreurs.</summary>
public sealed record UndoResult(int Restored, IReadOnlyList<string> Errors);
