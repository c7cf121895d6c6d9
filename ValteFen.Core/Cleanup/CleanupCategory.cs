namespace ValteFen.Core.Cleanup;

/// <summary>Une catégorie de nettoyage proposée à l'utilisateur, avec ses cibles.</summary>
public sealed record CleanupCategory(
    string Id,
    string Title,
    string Description,
    bool DefaultSelected,
    bool RequiresAdmin,
    IReadOnlyList<string> BlockingProcesses,
    IReadOnlyList<ICleanupTarget> Targets,
    string? Warning = null);
