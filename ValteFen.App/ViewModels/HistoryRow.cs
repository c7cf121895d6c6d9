/*
 * Immutable row for one history entry: identifier, title, details and undo flag.
 */
namespace ValteFen.App.ViewModels;

public sealed record HistoryRow(
    Guid Id,
    string Title,
    string Details,
    bool CanUndo);
