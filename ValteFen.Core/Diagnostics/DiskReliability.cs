using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Données de fiabilité propres à un disque physique, surtout utiles pour le flash
/// (NVMe / SSD). Une valeur inconnue ou non exposée par le matériel est simplement
/// <see langword="null"/>.
/// </summary>
public sealed record DiskReliability(
    uint? TemperatureC,
    uint? TemperatureMaxC,
    uint? WearPercent,
    uint? PowerOnHours,
    ulong? ReadErrorsUncorrected,
    ulong? WriteErrorsUncorrected,
    uint? StartStopCycles,
    ulong? BytesWritten = null,
    ulong? BytesRead = null,

    /// <summary>Secteurs réalloués.</summary>
    ulong? ReallocatedSectors = null,
    /// <summary>Secteurs en attente de réallocation.</summary>
    ulong? PendingSectors = null,
    /// <summary>Secteurs illisibles.</summary>
    ulong? UncorrectableSectors = null,

    /// <summary>Réserve de blocs de rechange restante en %.</summary>
    uint? AvailableSparePercent = null,
    /// <summary>États d'échec actifs signalés par le matériel. Null = inconnu.</summary>
    IReadOnlyList<string>? Failures = null)
{
    /// <summary>
    /// Pourcentage de vie restante d'un SSD déduit de son indicateur d'usure (100 moins l'usure).
    /// </summary>
    public uint? LifeRemainingPercent => WearPercent is { } w ? (uint)Math.Max(0, 100 - (int)w) : null;

    /// <summary>
    /// Fusionne deux relevés du même disque physique en un seul. Pour chaque champ, la valeur
    /// de <c>this</c> l'emporte si elle est connue, sinon on utilise la valeur de
    /// <paramref name="other"/> — donc un relevé vide ne détruit jamais une donnée connue.
    /// Les défaillances signalées par les deux sources sont réunies, sans reprendre celles
    /// déjà présentes.
    /// </summary>
    public DiskReliability MergeWith(DiskReliability? other)
    {
        // A null reading returns this same instance, not a copy.
        if (other is null) return this;

        // A known value in this wins, even 0, and other only fills fields this leaves null. The
        // merged Failures is never null, so unknown on both sides becomes an empty list. This's
        // entries come first, repeats kept. Each of other's entries is added once, and only if
        // absent from this.
        return new DiskReliability(
            TemperatureC: TemperatureC ?? other.TemperatureC,
            TemperatureMaxC: TemperatureMaxC ?? other.TemperatureMaxC,
            WearPercent: WearPercent ?? other.WearPercent,
            PowerOnHours: PowerOnHours ?? other.PowerOnHours,
            ReadErrorsUncorrected: ReadErrorsUncorrected ?? other.ReadErrorsUncorrected,
            WriteErrorsUncorrected: WriteErrorsUncorrected ?? other.WriteErrorsUncorrected,
            StartStopCycles: StartStopCycles ?? other.StartStopCycles,
            BytesWritten: BytesWritten ?? other.BytesWritten,
            BytesRead: BytesRead ?? other.BytesRead,
            ReallocatedSectors: ReallocatedSectors ?? other.ReallocatedSectors,
            PendingSectors: PendingSectors ?? other.PendingSectors,
            UncorrectableSectors: UncorrectableSectors ?? other.UncorrectableSectors,
            AvailableSparePercent: AvailableSparePercent ?? other.AvailableSparePercent,
            Failures: [.. Failures ?? [], .. (other.Failures ?? []).Except(Failures ?? [])]);
    }
}
