/*
 * Builds client-facing French text about device problems and installed drivers. It turns problem
 * codes into a meaning and advice, picks the drivers worth showing, rates each driver's age from
 * its date, and keeps the Windows Update offers that are newer than a matching installed driver.
 * `KeyClasses` and `ClassOrder` give the report its order: display first, then network, audio and
 * system. `IsRealGraphicsCard` feeds both `StatusOf` and `Describe`, so `Describe` should get the
 * same driver that was rated. `GraphicsVendorSite` maps a provider string to a vendor's download
 * page.
 */
namespace ValteFen.Core.Drivers;

/// <summary>Un périphérique en erreur remonté par Gestionnaire de périphériques.</summary>
public sealed record ProblemDevice(string Name, string ClassName, uint ErrorCode)
{
    /// <summary>
    /// Only the exact code 22 counts as disabled. Every other nonzero code is a fault that
    /// `Explain` describes.
    /// </summary>
    public bool IsDisabled => ErrorCode == 22; // CM_PROB_DISABLED
    /// <summary>
    /// `Explain` runs again on each read. Codes it does not list get a generic sentence that
    /// includes the number, so this is never empty.
    /// </summary>
    public string Explanation => DriverAnalysis.Explain(ErrorCode).Meaning;
    /// <summary>
    /// Comes from the same `Explain` tuple as `Explanation`, so the advice always matches the
    /// meaning for that code.
    /// </summary>
    public string Advice => DriverAnalysis.Explain(ErrorCode).Advice;
}

/// <summary>Un pilote installé avec sa signature.</summary>
public sealed record InstalledDriver(
    string? DeviceName, string ClassName, string Provider, string Version, DateTime? Date,
    string HardwareId, bool IsSigned);

/// <summary>Driver analysis for the client's report.</summary>
/// <remarks>
/// A driver's age is computed from its date, never from its version string:
/// the version is set locally and doesn't follow the vendor's own numbering.
/// </remarks>
public static class DriverAnalysis
{
    /// <summary>The device classes worth surfacing.</summary>
    private static readonly HashSet<string> KeyClasses =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "DISPLAY", "NET", "MEDIA", "BLUETOOTH", "SYSTEM", "HDC", "SCSIADAPTER", "CAMERA", "IMAGE",
            "BIOMETRIC",
        };

    /// <summary>Real graphics card (not an RDP/virtual display adapter).</summary>
    public static bool IsRealGraphicsCard(InstalledDriver driver) =>
        driver.ClassName.Equals("DISPLAY", StringComparison.OrdinalIgnoreCase) &&
        !(new[] { "Virtual", "Remote", "Parsec", "Indirect", "Mirror", "Basic Display" })
            .Any(h => driver.DeviceName?.Contains(h, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Turns a device Problem Code into words a client understands.
    /// Reference: Windows Problem Codes (Microsoft).
    /// </summary>
    public static (string Meaning, string Advice) Explain(uint code) => code switch
    {
        1 => ("Le périphérique n'est pas configuré correctement.",
              "Réinstaller son pilote depuis le site du fabricant."),
        3 => ("Le pilote est peut-être endommagé, ou la mémoire vient à manquer.",
              "Redémarrer le PC, puis réinstaller le pilote si le problème revient."),
        10 => ("Le périphérique ne peut pas démarrer.", "Mettre à jour ou réinstaller son pilote ; vérifier le branchement."),
        12 => ("Le périphérique ne trouve pas assez de ressources libres (conflit).",
               "Débrancher les périphériques récemment ajoutés, puis redémarrer."),
        14 => ("Le périphérique a besoin d'un redémarrage pour fonctionner.", "Redémarrer le PC."),
        18 or 39 => ("Le pilote est absent ou endommagé.",
                     "Réinstaller le pilote depuis le site du fabricant ou Windows Update."),
        19 => ("Les informations de configuration de ce périphérique sont endommagées.",
               "Désinstaller le périphérique dans le Gestionnaire de périphériques, puis redémarrer."),
        22 => ("Le périphérique a été désactivé.", "Le réactiver dans le Gestionnaire de périphériques s'il est utile."),
        24 => ("Le périphérique n'est pas présent ou ne fonctionne pas correctement.",
               "Vérifier le branchement, puis réinstaller le pilote."),
        28 => ("Aucun pilote n'est installé pour ce périphérique.",
               "Rechercher le pilote sur le site du fabricant ou dans les mises à jour facultatives de Windows Update."),
        29 => ("Le périphérique est désactivé dans le BIOS.", "L'activer dans le BIOS (technicien)."),
        31 => ("Windows ne parvient pas à charger le pilote de ce périphérique.",
               "Mettre à jour ou réinstaller le pilote."),
        32 => ("Le service du pilote est désactivé.", "Réinstaller le pilote pour rétablir son service."),
        37 => ("Le pilote n'a pas réussi à s'initialiser.", "Réinstaller le pilote, puis redémarrer."),
        43 => ("Windows a arrêté ce périphérique après une erreur signalée par le matériel.",
               "Débrancher et rebrancher le périphérique ; pour une carte graphique, réinstaller le pilote. " +
               "Si le problème persiste, le matériel peut être défaillant."),
        48 => ("Le pilote est bloqué car il pose des problèmes connus avec Windows.",
               "Installer une version plus récente du pilote depuis le site du fabricant."),
        52 => ("Windows ne peut pas vérifier la signature numérique du pilote.",
               "Installer un pilote signé depuis le site du fabricant."),
        _ => ($"Windows signale un problème (code {code}).",
              "Mettre à jour ou réinstaller le pilote de ce périphérique."),
    };

    /// <summary>
    /// The drivers worth showing to a client: network, chipset, audio,
    /// storage, display — without duplicates and without Microsoft-only
    /// drivers.
    /// </summary>
    public static IReadOnlyList<InstalledDriver> KeyDrivers(IEnumerable<InstalledDriver> drivers) =>
        drivers
            .Where(d => KeyClasses.Contains(d.ClassName) &&
                        d.Provider.Length > 0 &&
                        !d.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(d => (d.DeviceName?.ToLowerInvariant(), d.Version))
            .OrderBy(d => ClassOrder(d.ClassName))
            .ThenBy(d => d.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Upper-casing keeps the ranking case-insensitive, like the `OrdinalIgnoreCase` set. All
    /// classes not named here share rank 4, including `BLUETOOTH`, `HDC` and `CAMERA`. `KeyDrivers`
    /// then breaks ties by device name.
    /// </summary>
    private static int ClassOrder(string className) => className.ToUpperInvariant() switch
    {
        "DISPLAY" => 0,
        "NET" => 1,
        "MEDIA" => 2,
        "SYSTEM" => 3,
        _ => 4,
    };

    /// <summary>A driver's age, judged from its date (never from its version number).</summary>
    public static DriverStatus StatusOf(InstalledDriver driver, DateTime today)
    {
        // Signature is checked before age, so an unsigned driver is reported as `Unsigned` however
        // recent its date is.
        if (!driver.IsSigned)
        {
            // This status gets the most urgent text in `Describe`: replace the driver with a
            // signed one or uninstall it.
            return DriverStatus.Unsigned;
        }
        // Without a date there is no basis for an age, so the driver is treated as current. The
        // version string is never used as a fallback.
        if (driver.Date is not { } date)
        {
            // An undated but signed driver is therefore never flagged as old.
            return DriverStatus.UpToDate;
        }
        // `TotalDays` is fractional and can be negative for a date after `today`. A negative age
        // falls through to `UpToDate` in both branches below.
        var age = (today - date).TotalDays;
        // Graphics drivers get much shorter limits than other drivers and are the only ones that
        // can be rated `Outdated`.
        if (IsRealGraphicsCard(driver))
        {
            // The comparisons are strict. For example, an age of 600 days gives `VeryOld`, 200
            // days gives `Outdated`, and exactly 180 days gives `UpToDate`.
            if (age > 548)
            {
                // `Describe` turns this into the graphics-specific "old driver" text, because
                // `IsRealGraphicsCard` is true here.
                return DriverStatus.VeryOld;
            }
            // This covers ages from just over 180 days up to 548 days.
            return age > 180 ? DriverStatus.Outdated : DriverStatus.UpToDate;
        }
        // 365 × 6 = 2190 days. A non-graphics driver is either `VeryOld` or `UpToDate`, never
        // `Outdated`.
        return age > 365 * 6 ? DriverStatus.VeryOld : DriverStatus.UpToDate;
    }

    /// <summary>
    /// The text depends on both arguments. `VeryOld` picks graphics wording or chipset wording by
    /// re-checking the driver. The default branch covers `UpToDate` and any other value.
    /// </summary>
    public static string Describe(DriverStatus status, InstalledDriver driver) => status switch
    {
        DriverStatus.Unsigned => "Pilote non signé : il peut rendre Windows instable et empêche " +
                                 "l'intégrité de la mémoire. À remplacer par une version signée ou " +
                                 "à désinstaller s'il n'est plus utilisé.",
        DriverStatus.VeryOld => IsRealGraphicsCard(driver)
            ? "Pilote graphique ancien : les versions récentes améliorent les performances en jeu et la stabilité."
            : "Pilote ancien : vérifier s'il existe une version plus récente chez le fabricant " +
              "(souvent le pilote du chipset de la carte mère).",
        DriverStatus.Outdated => "Une version plus récente est probablement disponible chez le fabricant.",
        _ => "Pilote récent.",
    };

    /// <summary>
    /// Updates OFFERED by Windows Update, kept only when they concern a device
    /// actually installed here and are NEWER than its current driver (when that
    /// driver's date is known) — the newest offer per device.
    /// </summary>
    public static IReadOnlyList<DriverUpdateCandidate> UsefulUpdates(
        IEnumerable<OfferedDriverUpdate> offers, IReadOnlyList<InstalledDriver> installed) =>
        offers
            .SelectMany(offer =>
            {
                // An offer matches by hardware ID or by device name. Each test is skipped when the
                // offer's field is empty, so empty strings never match. The first installed driver
                // in list order wins.
                var device = installed.FirstOrDefault(d =>
                    (offer.HardwareId.Length > 0 &&
                     d.HardwareId.Equals(offer.HardwareId, StringComparison.OrdinalIgnoreCase)) ||
                    (offer.Model.Length > 0 &&
                     d.DeviceName?.Equals(offer.Model, StringComparison.OrdinalIgnoreCase) == true));
                // An offer is dropped when no device matches or the offer has no date. It is also
                // dropped when it is not strictly newer by calendar day, so a same-day offer does
                // not count. A device with no date accepts any dated offer.
                if (device is null ||
                    offer.Date is not { } offered ||
                    (device.Date is { } current && offered.Date <= current.Date))
                {
                    // Returning zero or one candidate makes `SelectMany` act as filter and map in
                    // one pass.
                    return Array.Empty<DriverUpdateCandidate>();
                }
                // Candidates are then grouped by device name. Only the offer with the latest date
                // is kept for each device, and the result is ordered by the same class ranking as
                // `KeyDrivers`.
                return new[] { new DriverUpdateCandidate(offer, device) };
            })
            .GroupBy(c => c.Installed.DeviceName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(c => c.Update.Date).First())
            .OrderBy(c => ClassOrder(c.Installed.ClassName))
            .ToList();

    /// <summary>
    /// The official site to call for the driver of the <b>graphics card</b>.
    /// Returns null for any other provider.
    /// </summary>
    public static (string Name, string Url)? GraphicsVendorSite(string provider) =>
        provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            ? ("Application NVIDIA", "https://www.nvidia.com/fr-fr/software/nvidia-app/")
            : provider.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ||
              provider.StartsWith("AMD", StringComparison.OrdinalIgnoreCase)
                ? ("Pilotes AMD", "https://www.amd.com/fr/support/download/drivers.html")
                : provider.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                    ? ("Assistant Intel", "https://www.intel.fr/content/www/fr/fr/support/detect.html")
                    : null;
}
