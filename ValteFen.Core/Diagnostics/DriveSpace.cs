namespace ValteFen.Core.Diagnostics;

/// <summary>Free and total space on one logical drive.</summary>
/// <param name="Letter">Drive letter.</param>
/// <param name="TotalBytes">Total capacity of the drive in bytes.</param>
/// <param name="FreeBytes">Free bytes (the user-visible "free space" value).</param>
public sealed record DriveSpace(string Letter, ulong TotalBytes, ulong FreeBytes);
