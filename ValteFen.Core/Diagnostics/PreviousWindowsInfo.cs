using System;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Characterization of a Windows install preserved in Windows.old — its date and,
/// when it could be measured, its size. Bytes is null when sizing failed.
/// </summary>
/// <param name="Date">Date of the previous installation.</param>
/// <param name="Bytes">Total file bytes; null when sizing failed.</param>
public sealed record PreviousWindowsInfo(DateTime Date, long? Bytes);
