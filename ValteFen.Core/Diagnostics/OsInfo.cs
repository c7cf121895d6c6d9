/*
 * Operating system name, display version and build number; EditionId defaults to an empty string.
 */
namespace ValteFen.Core.Diagnostics;

public sealed record OsInfo(
    string Name,
    string DisplayVersion,
    int Build,
    string EditionId = "");
