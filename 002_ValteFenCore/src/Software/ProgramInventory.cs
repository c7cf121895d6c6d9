using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ValteFen.Core.Software;

/// <summary>Programme installé lu dans le registre Windows, avec sa config de désinstallation.</summary>
public sealed record InstalledProgram(
    string Name, string? Publisher, string? Version, DateTime? InstallDate, long SizeBytes,
    string UninstallCommand, bool IsMsi, string KeyName, ProgramScope Scope,
    bool Wow64 = false, string? InstallLocation = null)
{
    /// <summary>Raison d'épargner ce logiciel (null s'il peut être retiré).</summary>
    public string? KeepReason => ProgramInventory.KeepReason(Name);
    /// <summary>
    /// Recomputed from Name on every read and not stored, so it never takes part in record
    /// equality.
    /// </summary>
    public UnwantedMatch? Unwanted => UnwantedSoftwareRules.Default.Match(Name);
}

public sealed record CommandLine(string FileName, string Arguments);
