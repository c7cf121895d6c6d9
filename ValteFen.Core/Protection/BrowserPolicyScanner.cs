/*
 * Reads browser-locking policies from the registry and turns them into BrowserPolicy findings,
 * then into registry value deletions. Scan walks HKLM then HKCU, and for each hive runs the
 * Chromium-family scan for each key, then the Firefox scan, all appending to one shared list. Each
 * finding has a main location and companion locations. RemovalOperations deletes the main location
 * and every companion, and Distinct keeps a value shared by several findings from being deleted
 * twice. The internal helpers parse forcelist entries, ExtensionSettings JSON and Chromium proxy
 * settings.
 */
using System.Text.Json;
using ValteFen.Core.Actions;

namespace ValteFen.Core.Protection;

/// <summary>
/// Lit, dans le registre, les politiques qui verrouillent un navigateur : page d'accueil,
/// moteur de recherche, proxy, extensions installées d'office. Chrome, Edge, Brave et
/// Chromium partagent la même forme de politiques ; Firefox en a une autre.
/// </summary>
/// <remarks>
/// Nous signalons les politiques relevées et nous les retirons sur demande.
/// </remarks>
public static class BrowserPolicyScanner
{
    /// <summary>
    /// Firefox subkeys Extensions\Install, Homepage and Proxy are read below this key.
    /// </summary>
    private const string FirefoxKey = "SOFTWARE\\Policies\\Mozilla\\Firefox";

    /// <summary>
    /// Every entry is read with the same value names in both hives.
    /// </summary>
    private static readonly (string Browser, string Key)[] Chromium =
    [
        ("Google Chrome", "SOFTWARE\\Policies\\Google\\Chrome"),
        ("Microsoft Edge", "SOFTWARE\\Policies\\Microsoft\\Edge"),
        ("Brave", "SOFTWARE\\Policies\\BraveSoftware\\Brave"),
        ("Chromium", "SOFTWARE\\Policies\\Chromium"),
    ];

    /// <summary>
    /// The order matters: the first of these values that exists becomes the proxy finding's main
    /// location, and the others become companions.
    /// </summary>
    private static readonly string[] ChromiumProxyValues =
        ["ProxyServer", "ProxyPacUrl", "ProxySettings", "ProxyMode", "ProxyBypassList"];

    /// <summary>
    /// Results follow scan order: HKLM before HKCU, and within a hive the Chromium browsers in
    /// array order, then Firefox. The list is empty if nothing is found.
    /// </summary>
    public static IReadOnlyList<BrowserPolicy> Scan(IRegistryReader registry)
    {
        var found = new List<BrowserPolicy>();

        foreach (var hive in (RegistryHive[])[RegistryHive.HKLM, RegistryHive.HKCU])
        {
            foreach (var (browser, key) in Chromium)
                ScanChromium(registry, hive, browser, key, found);

            ScanFirefox(registry, hive, found);
        }

        return found;
    }

    private static void ScanChromium(IRegistryReader registry, RegistryHive hive, string browser, string key, List<BrowserPolicy> found)
    {
        // The browser key's values are read once and reused by the Get, LocationOf and Companions
        // local functions.
        var values = registry.Values(hive, key);

        // ExtensionInstallForcelist — les extensions que le navigateur installe d'office.
        var forced = $@"{key}\ExtensionInstallForcelist";
        // Blank values are skipped, and each remaining value becomes one finding reduced to its
        // identifier, so "abc;update-url" gives "abc".
        foreach (var v in registry.Values(hive, forced).Where(v => v.Data.Trim().Length > 0))
        {
            found.Add(new BrowserPolicy(browser, PolicyKind.ForcedExtension, ExtensionId(v.Data),
                new RegistryLocation(hive, forced, v.Name), []));
        }

        // Every identifier found in this one JSON value points to the same location, so removing
        // one removes the whole ExtensionSettings value.
        var settings = Get("ExtensionSettings");
        if (settings is not null)
            found.AddRange(ForcedInSettings(settings).Select(id => new BrowserPolicy(
                browser, PolicyKind.ForcedExtension, id, LocationOf("ExtensionSettings"), [])));

        // Page d'accueil et page « Nouvel onglet ».
        var homepage = Get("HomepageLocation");
        // An empty string counts as absent. HomepageIsNewTabPage is attached only if it exists.
        if (homepage is not null && homepage.Length > 0)
            found.Add(new BrowserPolicy(browser, PolicyKind.Homepage, homepage, LocationOf("HomepageLocation"),
                Companions(["HomepageIsNewTabPage"])));

        var newTab = Get("NewTabPageLocation");
        if (newTab is not null && newTab.Length > 0)
            found.Add(new BrowserPolicy(browser, PolicyKind.NewTabPage, newTab, LocationOf("NewTabPageLocation"), []));

        // Pages ouvertes au lancement (RestoreOnStartupURLs : une page par valeur "1", "2", …).
        var startupKey = $@"{key}\RestoreOnStartupURLs";
        // Each numbered value becomes its own finding, and all of them carry the same
        // RestoreOnStartup companion.
        foreach (var v in registry.Values(hive, startupKey).Where(v => v.Data.Trim().Length > 0).ToList())
            found.Add(new BrowserPolicy(browser, PolicyKind.StartupPages, v.Data,
                new RegistryLocation(hive, startupKey, v.Name), Companions(["RestoreOnStartup"])));

        // Moteur de recherche imposé : l'URL de recherche et le reste du fournisseur.
        var searchUrl = Get("DefaultSearchProviderSearchURL");
        // The search engine is reported only when the URL is non-empty. Every other
        // DefaultSearchProvider* value, such as DefaultSearchProviderName, becomes a companion so
        // that the whole provider is removed together.
        if (searchUrl is not null && searchUrl.Length > 0)
        {
            var providerValues = values
                .Where(v => v.Name.StartsWith("DefaultSearchProvider", StringComparison.OrdinalIgnoreCase)
                            && !v.Name.Equals("DefaultSearchProviderSearchURL", StringComparison.OrdinalIgnoreCase))
                .Select(v => LocationOf(v.Name)).ToList();
            found.Add(new BrowserPolicy(browser, PolicyKind.SearchEngine, searchUrl,
                LocationOf("DefaultSearchProviderSearchURL"), providerValues));
        }

        // Proxy imposé (ProxySettings est le regroupement récent, préféré aux valeurs isolées).
        var proxyForced = ChromiumForcedProxy(Get("ProxyMode"), Get("ProxyServer"), Get("ProxyPacUrl"), Get("ProxySettings"));
        // A non-null result means ProxyMode, ProxyServer, ProxyPacUrl or ProxySettings exists, so
        // Companions returns at least one location and locations[0] exists.
        if (proxyForced is not null)
        {
            var locations = Companions(ChromiumProxyValues);
            found.Add(new BrowserPolicy(browser, PolicyKind.Proxy, proxyForced, locations[0], [.. locations.Skip(1)]));
        }

        return;

        // Names match case-insensitively and the first match wins. The result is null when the
        // value is absent.
        string? Get(string name) => values.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Data;
        RegistryLocation LocationOf(string name) => new(hive, key, name);
        // Keeps only the names whose value exists, in the order given.
        IReadOnlyList<RegistryLocation> Companions(IEnumerable<string> names) =>
            names.Where(n => Get(n) is not null).Select(LocationOf).ToList();
    }

    private static void ScanFirefox(IRegistryReader registry, RegistryHive hive, List<BrowserPolicy> found)
    {
        // ExtensionInstallAllowlist n'est pas une politique d'installation : on ne la relève pas.
        var install = $@"{FirefoxKey}\Extensions\Install";
        // Firefox entries are kept whole after trimming, with no splitting on ';' as for Chromium.
        foreach (var v in registry.Values(hive, install).Where(v => v.Data.Trim().Length > 0))
        {
            found.Add(new BrowserPolicy("Firefox", PolicyKind.ForcedExtension, v.Data.Trim(),
                new RegistryLocation(hive, install, v.Name), []));
        }

        var values = registry.Values(hive, FirefoxKey);
        // ExtensionSettings sits directly under the Firefox key, so the settings findings share
        // this single location.
        var settings = values.FirstOrDefault(v => v.Name.Equals("ExtensionSettings", StringComparison.OrdinalIgnoreCase));
        if (settings is not null)
            found.AddRange(ForcedInSettings(settings.Data).Select(id => new BrowserPolicy(
                "Firefox", PolicyKind.ForcedExtension, id, new RegistryLocation(hive, FirefoxKey, settings.Name), [])));

        var homeKey = $@"{FirefoxKey}\Homepage";
        var homeValues = registry.Values(hive, homeKey);
        var url = homeValues.FirstOrDefault(v => v.Name.Equals("URL", StringComparison.OrdinalIgnoreCase));
        // Every other value under the Homepage key becomes a companion, so removing the homepage
        // clears the whole subkey's values.
        if (url is not null && url.Data is { Length: > 0 })
            found.Add(new BrowserPolicy("Firefox", PolicyKind.Homepage, url.Data,
                new RegistryLocation(hive, homeKey, url.Name),
                homeValues.Where(v => v != url).Select(v => new RegistryLocation(hive, homeKey, v.Name)).ToList()));

        var proxyKey = $@"{FirefoxKey}\Proxy";
        var proxy = registry.Values(hive, proxyKey);
        var mode = Get(proxy, "Mode");
        // Any other Mode value, or a missing one, is not reported. The mode text is compared
        // case-sensitively, even though value names are matched ignoring case.
        if (mode is "manual" or "autoConfig")
        {
            // HTTPProxy takes precedence, and AutoConfigURL is used only when HTTPProxy is absent.
            var proxyAddress = Get(proxy, "HTTPProxy") ?? Get(proxy, "AutoConfigURL");
            if (proxyAddress is not null && proxyAddress.Length > 0)
            {
                // Mode exists at this point, so the list is non-empty. All values under the Proxy
                // key are included, and the first one is the main location.
                var locations = proxy.Select(v => new RegistryLocation(hive, proxyKey, v.Name)).ToList();
                found.Add(new BrowserPolicy("Firefox", PolicyKind.Proxy, proxyAddress, locations[0], [.. locations.Skip(1)]));
            }
        }

        // This is static and takes the value list explicitly, unlike the Chromium Get, which
        // captures its key's values.
        static string? Get(IReadOnlyList<RegistryText> v, string name) =>
            v.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Data;
    }

    /// <summary>L'identifiant d'une extension Chrome dans ExtensionInstallForcelist.</summary>
    /// <remarks>
    /// La valeur est <c>identifiant;adresse-de-mise-à-jour</c>.
    /// </remarks>
    internal static string ExtensionId(string data) => data.Split(';')[0].Trim();

    /// <summary>Les extensions marquées « force_installed » dans ExtensionSettings.</summary>
    internal static IReadOnlyList<string> ForcedInSettings(string json)
    {
        // Malformed JSON or a root that is not an object yields an empty list.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return [];

            // The "*" default entry is skipped, and both force_installed and normal_installed
            // count. A key like "id;url" gives "id".
            return doc.RootElement.EnumerateObject()
                .Where(p => p.Name != "*"
                            && p.Value.ValueKind == JsonValueKind.Object
                            && p.Value.TryGetProperty("installation_mode", out var mode)
                            && mode.GetString() is "force_installed" or "normal_installed")
                .Select(p => p.Name.Split(';')[0])
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>La forme forcée du proxy, vide si la politique ne verrouille pas le proxy.</summary>
    internal static string? ChromiumForcedProxy(string? mode, string? server, string? pac, string? settings)
    {
        // ProxySettings only fills the fields the standalone values left null, so a standalone
        // value wins over the JSON.
        if (settings is not null && settings.Length > 0)
        {
            try
            {
                using var doc = JsonDocument.Parse(settings);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    mode ??= Text("ProxyMode");
                    server ??= Text("ProxyServer");
                    pac ??= Text("ProxyPacUrl");

                    string? Text(string n) =>
                        doc.RootElement.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                }
            }
            catch (JsonException)
            {
                // Les valeurs isolées, lues ailleurs, font foi : rien à ajouter ici.
            }
        }

        // These modes do not force a proxy, so null is returned even if a server or PAC URL is
        // present.
        if (mode is "direct" or "system" or "auto_detect")
            return null;

        // The priority is server, then PAC URL, then the bare mode name. For example, mode
        // "fixed_servers" with no server or PAC returns "fixed_servers", while mode null with
        // server "host:8080" returns "host:8080".
        return server is { Length: > 0 } ? server
            : pac is { Length: > 0 } ? pac
            : mode is "fixed_servers" or "pac_script" ? mode : null;
    }

    /// <summary>Les retraits des politiques relevées, sans doublon.</summary>
    public static IReadOnlyList<Operation> RemovalOperations(IEnumerable<BrowserPolicy> policies) =>
        policies.SelectMany(p => p.Companions.Prepend(p.Location)).Distinct()
            .Select(location => (Operation)new RegistryDeleteValue(location)).ToList();
}
