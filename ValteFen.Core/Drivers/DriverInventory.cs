/*
 * Reads device and driver state through WMI queries, and searches for and installs driver updates
 * through the Windows Update Agent COM objects, which are driven late-bound via dynamic. Each
 * public async method wraps synchronous work in Task.Run. The token given to Task.Run only
 * prevents the work from starting, so the loops check it themselves between items. Installation
 * finds each offer again by its identifier, validated by SafeId. It then downloads and installs
 * that update on its own, so a COM failure becomes a result entry instead of stopping the batch.
 */
using System.Linq;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Drivers;

/// <summary>
/// Lecture et mise à jour des pilotes avec le service Windows Update local :
/// aucun programme du fabricant, aucune supposition sur le constructeur.
/// </summary>
public sealed class DriverInventory
{
    /// <summary>
    /// Value given to the agent's ServerSelection property; in the Windows Update Agent API, 2
    /// selects the Windows Update server.
    /// </summary>
    private const int WindowsUpdateServer = 2;

    /// <summary>
    /// Runs ReadProblemDevices, which sorts on a bool, so enabled devices (false) come before
    /// disabled ones, then by name case-insensitively; missing Name or PNPClass values are
    /// replaced, so every WMI row yields a device.
    /// </summary>
    public Task<IReadOnlyList<ProblemDevice>> ProblemDevicesAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyList<ProblemDevice>>(ReadProblemDevices, ct);

    /// <summary>
    /// Périphériques dont Windows signale un code d'erreur (pilote manquant ou défaillant),
    /// y compris ceux que Windows a explicitement désactivés, placés en fin de liste.
    /// </summary>
    public static IReadOnlyList<ProblemDevice> ReadProblemDevices()
        => Wmi.Query("root\\cimv2",
                "SELECT Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE ConfigManagerErrorCode <> 0")
            .Select(r => new ProblemDevice(
                Wmi.Str(r, "Name") ?? "Périphérique inconnu",
                Wmi.Str(r, "PNPClass") ?? "",
                Wmi.UInt(r, "ConfigManagerErrorCode")))
            .OrderBy(d => d.IsDisabled)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public Task<IReadOnlyList<InstalledDriver>> InstalledDriversAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyList<InstalledDriver>>(() =>
            Wmi.Query("root\\cimv2",
                    "SELECT DeviceName, DeviceClass, DriverProviderName, DriverVersion, " +
                    "DriverDate, HardWareID, IsSigned FROM Win32_PnPSignedDriver")
                .Where(r => !string.IsNullOrEmpty(Wmi.Str(r, "DeviceName")))
                .Select(r =>
                {
                    // The null-forgiving operator relies on the Where filter above; trimming comes
                    // after that check, so a name made only of spaces ends up as an empty string.
                    string name = Wmi.Str(r, "DeviceName")!.Trim();
                    // Only a boolean false marks a driver unsigned: a missing property, null or
                    // non-bool value all give true.
                    bool signed = !r.TryGetValue("IsSigned", out object? s) || s is not bool b || b;
                    return new InstalledDriver(
                        name,
                        Wmi.Str(r, "DeviceClass") ?? "",
                        Wmi.Str(r, "DriverProviderName")?.Trim() ?? "",
                        Wmi.Str(r, "DriverVersion") ?? "",
                        Wmi.Date(r, "DriverDate"),
                        Wmi.Str(r, "HardWareID") ?? "",
                        signed);
                })
                .ToList(), ct);

    /// <summary>Offres pilotes visibles par le service Windows Update local (hors service Microsoft Update tiers).</summary>
    public Task<IReadOnlyList<OfferedDriverUpdate>> SearchWindowsUpdateAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyList<OfferedDriverUpdate>>(() =>
        {
            try
            {
                dynamic searcher = Searcher();
                // Keeps only driver updates that are neither installed nor hidden.
                dynamic results = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
                var found = new List<OfferedDriverUpdate>();
                // The cast lets foreach enumerate the COM collection at runtime.
                foreach (dynamic update in (System.Collections.IEnumerable)results.Updates)
                {
                    // The OperationCanceledException is not caught below, so the updates collected
                    // so far are discarded.
                    ct.ThrowIfCancellationRequested();
                    found.Add(new OfferedDriverUpdate(
                        (string)update.Identity.UpdateID,
                        (string)update.Title,
                        (string)(update.DriverModel ?? ""),
                        (string)(update.DriverProvider ?? ""),
                        (string)(update.DriverClass ?? ""),
                        (DateTime?)(update.DriverVerDate is DateTime d ? d : null),
                        (string)(update.DriverHardwareID ?? ""),
                        Convert.ToInt64(update.MaxDownloadSize)));
                }
                return found;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM failures are translated; the HRESULT is shown as eight hex digits.
                throw new InvalidOperationException(
                    $"Windows Update ne répond pas (0x{ex.HResult:X8}). Vérifiez la connexion Internet.", ex);
            }
        }, ct);

    /// <summary>Télécharge et installe les pilotes retenus. Nécessite les droits administrateur.</summary>
    public Task<IReadOnlyList<DriverInstallResult>> InstallAsync(
        IReadOnlyList<OfferedDriverUpdate> updates, IProgress<string>? progress = null, CancellationToken ct = default)
        => Task.Run<IReadOnlyList<DriverInstallResult>>(() =>
        {
            dynamic session = Session();
            dynamic searcher = session.CreateUpdateSearcher();
            // Same selection as Searcher(); this one session also creates the downloader and
            // installer for every offer.
            searcher.ServerSelection = WindowsUpdateServer;

            var results = new List<DriverInstallResult>();
            foreach (OfferedDriverUpdate offer in updates)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    progress?.Report("Téléchargement : " + offer.Title);
                    // The offers hold no COM object, so each one is looked up again by its
                    // identifier.
                    dynamic found = searcher.Search("UpdateID='" + SafeId(offer.UpdateId) + "'");
                    if (found.Updates.Count == 0)
                    {
                        // An offer that has disappeared is reported as not installed instead of
                        // throwing.
                        results.Add(new DriverInstallResult(offer.Title, false, false, "n'est plus proposé par Windows Update"));
                        continue;
                    }
                    dynamic update = found.Updates.Item(0);
                    if (!update.EulaAccepted) update.AcceptEula();

                    // A one-item collection, so each update is downloaded and installed
                    // separately.
                    dynamic wanted = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
                    wanted.Add(update);

                    dynamic downloader = session.CreateUpdateDownloader();
                    downloader.Updates = wanted;
                    // The download outcome is not checked; only the installation result code
                    // decides success.
                    downloader.Download();

                    progress?.Report("Installation : " + offer.Title);
                    dynamic installer = session.CreateUpdateInstaller();
                    installer.Updates = wanted;
                    dynamic result = installer.Install();
                    // In the agent's OperationResultCode, 2 is succeeded and 3 succeeded with
                    // errors; both count as success, while for example 4 yields "échec de
                    // l'installation (code 4)".
                    int code = (int)result.ResultCode;
                    results.Add(new DriverInstallResult(
                        offer.Title,
                        code == 2 || code == 3,
                        (bool)result.RebootRequired,
                        code == 2 || code == 3 ? null : $"échec de l'installation (code {code})"));
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // The code maps this HRESULT to the administrator-rights message; other COM
                    // errors keep their hex code, and the loop moves on to the next offer.
                    results.Add(new DriverInstallResult(offer.Title, false, false,
                        ex.HResult == unchecked((int)0x80240044)
                            ? "droits administrateur requis"
                            : $"erreur Windows Update 0x{ex.HResult:X8}"));
                }
            }
            return results;
        }, ct);

    private static dynamic Session()
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, which turns into the
        // "indisponible" exception.
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update est indisponible sur ce PC."))!;
        session.ClientApplicationID = "ValteFen";
        return session;
    }

    private static dynamic Searcher()
    {
        // Each call creates a fresh session.
        dynamic searcher = Session().CreateUpdateSearcher();
        searcher.ServerSelection = WindowsUpdateServer;
        return searcher;
    }

    internal static string SafeId(string id)
    {
        // Parsing and reformatting means only hex digits and hyphens reach the search criterion,
        // e.g. "{ABCD…}" becomes the lowercase hyphenated form. The ArgumentException is not a
        // COMException, so inside InstallAsync it ends the whole call.
        if (!Guid.TryParse(id, out Guid guid))
            throw new ArgumentException("Identifiant de mise à jour invalide : " + id);
        return guid.ToString();
    }
}
