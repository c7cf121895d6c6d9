using System.Text.Json;
using System.Text.RegularExpressions;
using ValteFen.Core.Cleanup;

namespace ValteFen.Core.Protection;

/// <summary>
/// Lit les extensions installées dans les profils des navigateurs (extensions.json de Firefox,
/// Preferences / Secure Preferences et manifests des navigateurs Chromium, avec les noms
/// localisés des dossiers _locales).
/// </summary>
public static partial class BrowserExtensionReader
{
    /// <summary>
    /// Identifiant d'extension Chromium : 32 caractères de l'alphabet a-p. Les autres dossiers
    /// de Extensions sont écartés.
    /// </summary>
    [GeneratedRegex("^[a-p]{32}$")]
    private static partial Regex ChromiumId();

    /// <summary>Nom localisé __MSG_key__, résolu via _locales.</summary>
    [GeneratedRegex(@"^__MSG_(.+)__$")]
    private static partial Regex Localized();

    public static IReadOnlyList<BrowserExtension> Read(string localAppData, string roamingAppData)
    {
        List<BrowserExtension> result = [];
        foreach (BrowserInstall install in BrowserCleanup.Detect(localAppData).Where(b => b.UserData is not null))
            foreach ((string folder, string name) in install.Profiles)
                result.AddRange(ReadChromiumProfile(install.Name, name, folder));

        foreach ((string folder, string name) in FirefoxProfiles(roamingAppData))
            result.AddRange(ReadFirefoxProfile(name, folder));

        return result;
    }

    /// <summary>
    /// Nom de chaque extension, indexé par identifiant sans tenir compte de la casse ; la première
    /// extension rencontrée pour un identifiant donne le nom.
    /// </summary>
    public static IReadOnlyDictionary<string, string> NamesById(IEnumerable<BrowserExtension> extensions) =>
        extensions.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

    // --- Chromium ---

    /// <summary>
    /// Lit Extensions\&lt;id&gt;\&lt;version&gt;\manifest.json (version la plus haute) pour chaque
    /// identifiant. Les états viennent des fichiers de paramètres ; les composants fournis par le
    /// navigateur et les thèmes sont exclus. Les extensions chargées depuis un dossier (location 4
    /// ou 8, chemin absolu) sont lues à leur chemin et signalées comme dépaquetées.
    /// </summary>
    internal static IEnumerable<BrowserExtension> ReadChromiumProfile(
        string browser, string profile, string profileFolder)
    {
        Dictionary<string, ChromiumState> settings = ChromiumSettings(profileFolder);

        foreach (string dir in SafeDirectories(Path.Combine(profileFolder, "Extensions")))
        {
            string id = Path.GetFileName(dir);
            // Only folder names made of exactly 32 letters a to p count as extension ids, so other
            // folders under Extensions are never read.
            if (!ChromiumId().IsMatch(id)) continue;
            // An id missing from the settings keeps the default state: location, enabled flag and
            // path all null, so the extension is still reported with an unknown state.
            settings.TryGetValue(id, out ChromiumState state);
            // Browser components are dropped before any manifest is read, even when their folder
            // exists.
            if (state.Location is { } loc && ComponentLocations.Contains(loc)) continue;

            // The highest version folder wins. For example, "2.0.1_0" sorts above "1.9_3", and a
            // name that does not parse as a version sorts as 0.0.
            string? version = SafeDirectories(dir).OrderByDescending(d => ParseVersion(Path.GetFileName(d))).FirstOrDefault();
            // An id folder with no version folder inside yields nothing.
            if (version is null) continue;
            Manifest? manifest = ReadManifest(version);
            if (manifest is null || manifest.IsTheme) continue;

            // Posée par stratégie : Managed ; location 4 : dépaquetée ; sinon l'adresse de mise à
            // jour départage le magasin officiel et les autres sources.
            ExtensionOrigin origin = state.Location is { } flag && PolicyLocations.Contains(flag) ? ExtensionOrigin.Policy
                : state.Location is 4 ? ExtensionOrigin.Unpacked
                : IsOfficialChromiumUpdateUrl(manifest.UpdateUrl) ? ExtensionOrigin.OfficialStore : ExtensionOrigin.OutsideStore;
            yield return new BrowserExtension(browser, profile, id, manifest.Name, manifest.Version, origin, state.Enabled);
        }

        // Extensions loaded from a folder live outside Extensions, so they are read at the
        // absolute path stored in the settings. Relative paths are skipped.
        foreach ((string id, ChromiumState state) in settings.Where(s =>
            (s.Value.Location is 4 or 8) && s.Value.Path is { } p && Path.IsPathFullyQualified(p)))
        {
            // The filter above guarantees that Path is not null here.
            Manifest? manifest = ReadManifest(state.Path!);
            if (manifest is null || manifest.IsTheme) continue;
            yield return new BrowserExtension(browser, profile, id, manifest.Name, manifest.Version, ExtensionOrigin.Unpacked, state.Enabled);
        }
    }

    /// <summary>
    /// Adresse de mise à jour d'un magasin officiel : le magasin Chrome diffuse depuis
    /// clients2.google.com, le magasin Edge depuis edge.microsoft.com, toujours en https. Une autre
    /// adresse — ou une absence — ne vaut pas magasin.
    /// </summary>
    internal static bool IsOfficialChromiumUpdateUrl(string? url) =>
        url is not null && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("clients2.google.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("edge.microsoft.com", StringComparison.OrdinalIgnoreCase));

    private static Manifest? ReadManifest(string versionDir)
    {
        try
        {
            string text = File.ReadAllText(Path.Combine(versionDir, "manifest.json"));
            using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            JsonElement root = doc.RootElement;
            // Without a name, the folder above the manifest folder gives the name. That is the id
            // for Extensions\<id>\<version>. When there is no such folder, "Extension" is used.
            string name = Str("name") ?? Path.GetFileName(Path.GetDirectoryName(versionDir)) ?? "Extension";
            // For "__MSG_appName__", the captured key is "appName".
            Match loc = Localized().Match(name);
            if (loc.Success)
                name = LocalizedMessage(versionDir, Str("default_locale"), loc.Groups[1].Value) ?? name;
            // The presence of a "theme" key marks a theme, whatever its value.
            return new Manifest(name.Trim(), Str("version"), Str("update_url"), root.TryGetProperty("theme", out _));

            // Non-string values read as null, the same as absent ones.
            string? Str(string n) => root.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static string? LocalizedMessage(string versionDir, string? defaultLocale, string key)
    {
        // Locales are tried in the order fr, default_locale, en, en_US. A null default_locale is
        // dropped, and a repeated one is tried once. For example, with default_locale "de" the
        // order is fr, de, en, en_US.
        foreach (string locale in new[] { "fr", defaultLocale, "en", "en_US" }.OfType<string>().Distinct())
        {
            string file = Path.Combine(versionDir, "_locales", locale, "messages.json");
            try
            {
                // A missing or unreadable locale file moves on to the next locale.
                if (!File.Exists(file)) continue;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                foreach (JsonProperty msg in doc.RootElement.EnumerateObject())
                {
                    // Message keys are matched without regard to case, and only object entries are
                    // considered.
                    if (!msg.Name.Equals(key, StringComparison.OrdinalIgnoreCase) || msg.Value.ValueKind != JsonValueKind.Object) continue;
                    // An empty message does not count, so the search goes on.
                    if (msg.Value.TryGetProperty("message", out JsonElement text) && text.ValueKind == JsonValueKind.String && text.GetString() is { Length: > 0 } s) return s;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { continue; }
        }
        return null;
    }

    /// <summary>
    /// Every field is nullable: null means the settings files said nothing about it.
    /// </summary>
    private readonly record struct ChromiumState(int? Location, bool? Enabled, string? Path);

    /// <summary>
    /// extensions.settings de Secure Preferences puis de Preferences, fusionnés : une valeur lue
    /// dans Preferences remplace la précédente, une valeur absente laisse la précédente en place.
    /// </summary>
    private static Dictionary<string, ChromiumState> ChromiumSettings(string profileFolder)
    {
        Dictionary<string, ChromiumState> result = new(StringComparer.Ordinal);
        // The order matters. Preferences is read second, so its values override those from Secure
        // Preferences.
        foreach (string name in new[] { "Secure Preferences", "Preferences" })
        {
            try
            {
                string file = Path.Combine(profileFolder, name);
                if (!File.Exists(file)) continue;
                using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using JsonDocument doc = JsonDocument.Parse(fs);
                // A file without an extensions.settings object is skipped, and the other file is
                // still read.
                if (!doc.RootElement.TryGetProperty("extensions", out JsonElement ext) || !ext.TryGetProperty("settings", out JsonElement set) || set.ValueKind != JsonValueKind.Object) continue;
                foreach (JsonProperty item in set.EnumerateObject().Where(e => e.Value.ValueKind == JsonValueKind.Object))
                {
                    JsonElement v = item.Value;
                    // A location that is not an int32 reads as null and keeps any earlier value.
                    int? loc = v.TryGetProperty("location", out JsonElement l) && l.TryGetInt32(out int lv) ? lv : null;
                    // disable_reasons : 0 ou un tableau vide valent activé, toute autre valeur
                    // numérique ou un tableau non vide vaut désactivé ; un autre type est ignoré.
                    // Si state est présent, state=1 est en plus exigé ; sans disable_reasons
                    // lisible, state fait seul foi.
                    bool? enabled = null;
                    if (v.TryGetProperty("disable_reasons", out JsonElement dr))
                        enabled = dr.ValueKind switch
                        {
                            JsonValueKind.Array => dr.GetArrayLength() == 0,
                            JsonValueKind.Number => dr.TryGetInt32(out int r) && r == 0,
                            _ => null,
                        };
                    // For example, disable_reasons [] with state 1 gives enabled. disable_reasons
                    // 2 with state 1 gives disabled. No disable_reasons with state 0 gives
                    // disabled.
                    if (v.TryGetProperty("state", out JsonElement s) && s.TryGetInt32(out int sv)) enabled = (enabled ?? true) && sv == 1;
                    string? sp = v.TryGetProperty("path", out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                    // The merge works field by field. A null read here keeps the value from the
                    // earlier file, and the first time an id is seen that earlier value is null.
                    result.TryGetValue(item.Name, out ChromiumState prev);
                    result[item.Name] = new ChromiumState(loc ?? prev.Location, enabled ?? prev.Enabled, sp ?? prev.Path);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { continue; }
        }
        return result;
    }

    /// <summary>
    /// The part after "_" is dropped, so "1.2.3_0" gives 1.2.3. A single number such as "5" does
    /// not parse and gives 0.0.
    /// </summary>
    private static Version ParseVersion(string text) => Version.TryParse(text.Split('_')[0], out Version? v) ? v : new Version(0, 0);

    // Emplacements installés par stratégie d'administration : origine Managed.
    private static readonly int[] PolicyLocations = [7, 9];

    // Composants fournis par le navigateur : exclus du scan.
    private static readonly int[] ComponentLocations = [5, 10];

    // --- Firefox ---

    /// <summary>
    /// Profils Firefox de Roaming\Mozilla\Firefox\Profiles : dossier et nom du profil (la partie
    /// après le premier point du nom de dossier, à défaut le nom de dossier entier).
    /// </summary>
    private static IEnumerable<(string Folder, string Name)> FirefoxProfiles(string roamingAppData)
        => SafeDirectories(Path.Combine(roamingAppData, "Mozilla", "Firefox", "Profiles"))
            .Select(f => { string n = Path.GetFileName(f); int i = n.IndexOf('.'); return (f, i >= 0 && i < n.Length - 1 ? n[(i + 1)..] : Path.GetFileName(f)); });

    /// <summary>
    /// Only add-ons from these locations are reported. Locations starting with "winreg" are treated
    /// as Managed.
    /// </summary>
    private static readonly string[] FirefoxUserLocations =
        ["app-profile", "app-global", "app-system-share", "app-system-user", "winreg-app-user", "winreg-app-global"];

    internal static IEnumerable<BrowserExtension> ReadFirefoxProfile(string profile, string profileFolder)
    {
        string extJson = Path.Combine(profileFolder, "extensions.json");
        List<BrowserExtension> result = [];
        // On a read or parse error, the extensions gathered so far are returned.
        try
        {
            // A profile without extensions.json yields an empty list.
            if (!File.Exists(extJson)) return result;
            using FileStream fs = new(extJson, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument doc = JsonDocument.Parse(fs);
            if (!doc.RootElement.TryGetProperty("addons", out JsonElement addons) || addons.ValueKind != JsonValueKind.Array)
                return result;
            foreach (JsonElement a in addons.EnumerateArray())
            {
                // Other add-on types are skipped.
                if (Str(a, "type") != "extension") continue;
                string? loc = Str(a, "location");
                if (loc is null || !FirefoxUserLocations.Contains(loc)) continue;   // built-in, syst.-modules

                // A missing id becomes an empty string. The name then falls back to it.
                string id = Str(a, "id") ?? "";
                string? nm = a.TryGetProperty("defaultLocale", out JsonElement dl) ? Str(dl, "name") : null;
                // An absent or empty localized name falls back to the id.
                string name = nm is { Length: > 0 } ? nm : id;
                // winreg-* viennent de stratégie machine (HKLM\Software\Policies\Mozilla\Firefox\
                // Extensions\Install), par opposition à HKCU\...\Extensions\Install.
                ExtensionOrigin origin = loc.StartsWith("winreg", StringComparison.Ordinal)
                    ? ExtensionOrigin.Policy
                    : IsMozillaSource(Str(a, "sourceURI")) ? ExtensionOrigin.OfficialStore : ExtensionOrigin.OutsideStore;
                // Only JSON true or false is used. Any other value leaves the state unknown.
                bool? active = a.TryGetProperty("active", out JsonElement ac) && ac.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? ac.GetBoolean() : null;
                result.Add(new BrowserExtension("Firefox", profile, id, name, Str(a, "version"), origin, active));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return result; }
        return result;
    }

    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Source https sur mozilla.org ou l'un de ses sous-domaines, ou sur un sous-domaine de
    /// mozilla.net : extension venue du magasin Mozilla.
    /// </summary>
    internal static bool IsMozillaSource(string? source) =>
        source is not null && Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("mozilla.org", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".mozilla.org", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".mozilla.net", StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> SafeDirectories(string path)
    {
        // A missing or inaccessible folder gives an empty list, so callers never see the
        // exception.
        try { return Directory.Exists(path) ? Directory.GetDirectories(path) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private sealed record Manifest(string Name, string? Version, string? UpdateUrl, bool IsTheme);
}
