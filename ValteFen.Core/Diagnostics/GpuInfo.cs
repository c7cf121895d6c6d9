using System;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// One display adapter — name and installed driver.
/// </summary>
/// <param name="Name">Display adapter name as the OS reports it.</param>
/// <param name="DriverVersion">Driver version string, e.g. "31.0.15.3623".</param>
/// <param name="DriverDate">Driver release date; null when unreported or unparseable.</param>
public sealed record GpuInfo(string Name, string DriverVersion, DateTime? DriverDate);
