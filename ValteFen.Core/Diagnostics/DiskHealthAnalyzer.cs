namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Synthèse unique de l'état d'un disque
/// </summary>
public static class DiskHealthAnalyzer
{
    /// <summary>Seuil de chaleur d'un disque dur : au-delà, le signaler dans le verdict (le disque s'use plus vite)</summary>
    public const uint HddHotC = 55;

    /// <summary>Même message pour les SSD, à partir d'une température plus élevée</summary>
    public const uint SsdHotC = 70;

    /// <summary>Usure (en % de la durée de vie prévue) à partir de laquelle le disque est à surveiller</summary>
    public const uint WearWatchPercent = 70;

    /// <summary>
    /// Precedence: Replace first, then Watch, then Unknown when reliability is null, then Good.
    /// </summary>
    public static DiskAssessment Assess(DiskHealth health, DiskMedia media,
        DiskReliability? reliability)
    {
        var defective = new List<string>();
        var warnings = new List<string>();
        var hot = false;

        // Verdict Windows, repris tel quel : c'est la conclusion de Windows, pas la nôtre
        if (health == DiskHealth.Unhealthy)
            defective.Add("Windows signale une panne du disque");
        else if (health == DiskHealth.Warning)
            warnings.Add("Windows détecte des signes d'usure ou d'erreurs");

        // Défauts déjà relevés par la lecture de fiabilité
        defective.AddRange(reliability?.Failures ?? []);

        // Usure
        if (reliability?.WearPercent is { } wear)
        {
            // Wear of 100 % or more and wear of 90–99 % are both defects, so a wear of 95 alone
            // yields "À remplacer".
            if (wear >= 100)
                defective.Add(
                    $"usure de {wear} % : durée de vie prévue par le fabricant dépassée (santé restante 0 %)");
            else if (wear >= 90)
                defective.Add($"usure de {wear} % : fin de vie presque atteinte");
            else if (wear >= WearWatchPercent)
                warnings.Add($"usure de {wear} %");
        }

        // Réserve : si un défaut la mentionne déjà, on ne double pas le message
        if (reliability?.AvailableSparePercent is { } spare && spare < 20
            && !defective.Any(r => r.Contains("réserve")))
            warnings.Add($"réserve de secours faible ({spare} %)");

        // Missing counters count as zero; e.g. 2 read errors plus 1 write error give one reason,
        // "3 erreurs …".
        if (((reliability?.ReadErrorsUncorrected ?? 0) + (reliability?.WriteErrorsUncorrected ?? 0)) is > 0 and var errors)
            warnings.Add(errors == 1
                ? "1 erreur de lecture ou d'écriture non corrigée"
                : $"{errors} erreurs de lecture ou d'écriture non corrigées");

        // Les compteurs de secteurs ne sont pris en compte que hors SSD
        if (media != DiskMedia.Ssd)
        {
            AddSectors(warnings, reliability?.ReallocatedSectors, "secteur réalloué", "secteurs réalloués");
            AddSectors(warnings, reliability?.PendingSectors, "secteur instable", "secteurs instables");
            AddSectors(warnings, reliability?.UncorrectableSectors, "secteur illisible", "secteurs illisibles");
        }

        // La chaleur ne condamne pas le disque : elle est notée dans le verdict, pas en tête
        if (reliability?.TemperatureC is { } temperature
            && temperature >= (media == DiskMedia.Hdd ? HddHotC : SsdHotC))
        {
            warnings.Add($"température élevée ({temperature} °C)");
            hot = true;
        }

        // Warnings follow defects in the reasons, so the most serious come first.
        if (defective.Count > 0)
            return new(DiskVerdict.Replace, "À remplacer",
                "Sauvegardez vos données importantes dès maintenant, puis faites remplacer le disque.",
                [.. defective, .. warnings]);

        // Ventilation advice is given only when heat is the sole warning; any other warning gets
        // the generic backup advice.
        if (warnings.Count > 0)
            return new(DiskVerdict.Watch, "À surveiller",
                hot && warnings.Count == 1
                    ? "Vérifiez la ventilation du PC (poussière, ventilateurs) : la chaleur use les disques."
                    : "Sauvegardez régulièrement vos données et surveillez l'évolution.",
                warnings);

        // Nothing was flagged, but reliability was never read, so this is not reported as Good.
        // The advice depends on whether health is still its default value.
        if (reliability is null)
            return new(DiskVerdict.Unknown, "Non vérifié",
                health == default
                    ? "Windows ne fournit pas l'état de ce disque (fréquent avec les disques USB)."
                    : "Windows ne signale pas de panne, mais l'usure et les erreurs du disque n'ont pas pu être lues.",
                []);

        return new(DiskVerdict.Good, "Bon état", "Aucun signe d'usure anormale.", []);
    }

    /// <summary>
    /// Null or zero adds nothing; exactly 1 takes the singular wording.
    /// </summary>
    private static void AddSectors(List<string> reasons, ulong? count, string one, string many)
    {
        if (count is > 0)
            reasons.Add(count == 1 ? $"1 {one}" : $"{count} {many}");
    }
}
