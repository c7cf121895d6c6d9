/*
 * Holds the outcome of a cleanup as freed bytes, deleted files and failed files, and adds two
 * outcomes field by field.
 */
namespace ValteFen.Core.Cleanup;

public sealed record CleanResult(long FreedBytes, int DeletedFiles, int FailedFiles)
{
    public static CleanResult Empty { get; } = new(0, 0, 0);

    public static CleanResult operator +(CleanResult a, CleanResult b)
        => new(a.FreedBytes + b.FreedBytes, a.DeletedFiles + b.DeletedFiles, a.FailedFiles + b.FailedFiles);
}
