/*
 * Finds installed Chromium-family browsers, Opera editions and Firefox under a local app-data
 * folder, and turns each one into a cleanup category whose targets are cache folders. Detect
 * builds the BrowserInstall records, and Categories projects them through Describe for the profile
 * text and Targets for the folders. Chromium profiles are recognised by folder name and named from
 * the Local State JSON, with DefaultName as the fallback. Firefox names come from the profile
 * folder itself. Directory listing and JSON reading swallow IO, access and parse errors, so a
 * missing or locked browser yields no category instead of an exception.
 */
using System.Text.Json;

namespace ValteFen.Core.Cleanup;

/// <summary>Un navigateur installé et ses profils.</summary>
public sealed record BrowserInstall(
    string Id,
    string Name,
    string Process,
    IReadOnlyList<(string Folder, string Name)> Profiles,
    string? UserData);

/// <summary>
/// Caches des navigateurs, ne retéléchargeant que ce que l'utilisateur verrait de toute
/// façon à sa prochaine visite. Cookies, historique, favoris et mots de passe intacts.
/// </summary>
public static class BrowserCleanup
{
    /// <summary>
    /// Each entry is a browser id, display name, blocking process name and User Data root relative
    /// to localAppData; all four share the same profile layout.
    /// </summary>
    static readonly (string Id, string Name, string Process, string UserData)[] Chromium =
    {
        ("chrome", "Google Chrome", "chrome", @"Google\Chrome\User Data"),
        ("edge", "Microsoft Edge", "msedge", @"Microsoft\Edge\User Data"),
        ("brave", "Brave", "brave", @"BraveSoftware\Brave-Browser\User Data"),
        ("vivaldi", "Vivaldi", "vivaldi", @"Vivaldi\User Data"),
    };

    /// <summary>Une catégorie de nettoyage par navigateur installé.</summary>
    public static IEnumerable<CleanupCategory> Categories(string localAppData) =>
        from browser in Detect(localAppData)
        select new CleanupCategory(
            Id: "browser." + browser.Id,
            Title: "Cache de " + browser.Name,
            Description: Describe(browser),
            DefaultSelected: true,
            RequiresAdmin: false,
            BlockingProcesses: [browser.Process],
            Targets: Targets(browser).ToList());

    /// <summary>Navigateurs installés et leurs profils, dans l'ordre d'affichage.</summary>
    public static IReadOnlyList<BrowserInstall> Detect(string localAppData)
    {
        // The order of additions sets the display order: table order first, then Opera, then
        // Firefox.
        var found = new List<BrowserInstall>();

        foreach (var (id, name, process, userData) in Chromium)
        {
            var root = Path.Combine(localAppData, userData);
            var profiles = ChromiumProfiles(root);
            // A browser whose User Data holds no profile folder is treated as not installed.
            if (profiles.Count > 0)
            {
                found.Add(new BrowserInstall(id, name, process, profiles, root));
            }
        }

        // Opera : stable et GX sont installables côte à côte, chacun avec ses profils.
        var operas = new[] { "Opera Stable", "Opera GX Stable" }
            .Select(edition => Path.Combine(localAppData, "Opera Software", edition))
            .Where(Directory.Exists)
            .Select(folder => (folder, Path.GetFileName(folder).Replace(" Stable", "")))
            .ToList();
        // Each existing Opera folder is itself a single profile, named by dropping " Stable", so
        // "Opera GX Stable" becomes "Opera GX". UserData stays null, so no shader-cache targets
        // are added for Opera.
        if (operas.Count > 0)
        {
            found.Add(new BrowserInstall("opera", "Opera", "opera", operas, null));
        }

        var firefoxRoot = Path.Combine(localAppData, @"Mozilla\Firefox\Profiles");
        // Every subfolder of Profiles counts as a profile, whatever it contains.
        var firefoxProfiles = SafeDirectories(firefoxRoot)
            .Select(p => (Folder: p, Name: FirefoxProfileName(p)))
            .ToList();
        if (firefoxProfiles.Count > 0)
        {
            found.Add(new BrowserInstall("firefox", "Firefox", "firefox", firefoxProfiles, null));
        }

        return found;
    }

    static string Describe(BrowserInstall browser)
    {
        // Distinct merges profiles that share a display name, so the count shown is the number of
        // distinct names, not the number of folders.
        var names = browser.Profiles.Select(p => p.Name).Distinct().ToList();
        var profiles = names.Count == 1
            ? $"Profil « {names[0]} »"
            : $"{names.Count} profils : {string.Join(", ", names.Select(n => $"« {n} »"))}";
        return profiles + ". Pages, images et données hors ligne des sites, retéléchargées au besoin. Mots de passe, cookies, historique et favoris conservés.";
    }

    static IEnumerable<ICleanupTarget> Targets(BrowserInstall browser)
    {
        // Firefox is recognised by Id alone; its per-profile caches are cache2 and startupCache.
        if (browser.Id == "firefox")
        {
            foreach (var (folder, _) in browser.Profiles)
            {
                yield return new FolderContentsTarget(Path.Combine(folder, "cache2"), "*", null, true);
                yield return new FolderContentsTarget(Path.Combine(folder, "startupCache"), "*", null, true);
            }
            yield break;
        }

        // Every other browser gets five cache folders per profile.
        foreach (var (folder, _) in browser.Profiles)
        {
            yield return new FolderContentsTarget(Path.Combine(folder, @"Cache\Cache_Data"), "*", null, true);
            yield return new FolderContentsTarget(Path.Combine(folder, "Code Cache"), "*", null, true);
            yield return new FolderContentsTarget(Path.Combine(folder, "GPUCache"), "*", null, true);
            yield return new FolderContentsTarget(Path.Combine(folder, @"Service Worker\CacheStorage"), "*", null, true);
            yield return new FolderContentsTarget(Path.Combine(folder, @"Service Worker\ScriptCache"), "*", null, true);
        }
        // The shader caches sit at the User Data root and are shared by all profiles, so they are
        // added once per browser, not once per profile.
        if (browser.UserData is not null)
        {
            yield return new FolderContentsTarget(Path.Combine(browser.UserData, "GrShaderCache"), "*", null, true);
            yield return new FolderContentsTarget(Path.Combine(browser.UserData, "ShaderCache"), "*", null, true);
        }
    }

    internal static IReadOnlyList<(string Folder, string Name)> ChromiumProfiles(string userData)
    {
        // Only Default, Guest Profile and "Profile N" folders qualify; any other folder in User
        // Data is ignored.
        var candidates = SafeDirectories(userData).Where(IsChromiumProfile).ToList();
        if (candidates.Count == 0)
        {
            return Array.Empty<(string, string)>();
        }

        // Local State lives at the User Data root and is read once for all profiles.
        var names = ProfileNames(Path.Combine(userData, "Local State"));
        return candidates
            .Select(f => (Folder: f, Name: names.TryGetValue(Path.GetFileName(f), out var n) && !string.IsNullOrWhiteSpace(n) ? n : DefaultName(Path.GetFileName(f))))
            .ToList();
    }

    /// <summary>Nom affiché par le navigateur, d'après <c>Local State</c> (<c>profile.info_cache</c>).</summary>
    internal static IReadOnlyDictionary<string, string> ProfileNames(string localStatePath)
    {
        try
        {
            // A missing file gives an empty map, so every profile uses DefaultName.
            if (!File.Exists(localStatePath))
            {
                return new Dictionary<string, string>();
            }

            // ReadWrite and Delete sharing lets the read succeed while the running browser keeps
            // the file open or replaces it.
            using var stream = new FileStream(localStatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = JsonDocument.Parse(stream);
            // Expects {"profile":{"info_cache":{"<folder>":{"name":"…"}}}}; any other shape yields
            // an empty map.
            if (!doc.RootElement.TryGetProperty("profile", out var profile)
                || !profile.TryGetProperty("info_cache", out var info)
                || info.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, string>();
            }

            // Entries without a string "name" are skipped. A null string falls back to the folder
            // key.
            return info.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.Object
                    && p.Value.TryGetProperty("name", out var name)
                    && name.ValueKind == JsonValueKind.String)
                .ToDictionary(p => p.Name, p => p.Value.GetProperty("name").GetString() ?? p.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // IO, access and JSON errors all degrade to "no known names".
            return new Dictionary<string, string>();
        }
    }

    static string DefaultName(string folder) => folder switch
    {
        "Default" => "Principal",
        "Guest Profile" => "Invité",
        _ => folder.Replace("Profile ", "Profil "),
    };

    /// <summary>Un profil Firefox a un préfixe : « 4a6f.default-release ».</summary>
    static string FirefoxProfileName(string folder)
    {
        var leaf = Path.GetFileName(folder);
        var dot = leaf.IndexOf('.');
        // "4a6f.default-release" gives "default-release". A leaf with no dot, or with a dot as its
        // last character, is returned whole.
        return dot < 0 || dot == leaf.Length - 1 ? leaf : leaf[(dot + 1)..];
    }

    static bool IsChromiumProfile(string dir)
    {
        var name = Path.GetFileName(dir);
        // The prefix includes the trailing space and is compared ordinally, so "Profile 1" matches
        // but "Profiles" does not.
        return name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal) || name == "Guest Profile";
    }

    static IEnumerable<string> SafeDirectories(string path)
    {
        try
        {
            // A nonexistent path and a listing failure both yield an empty sequence.
            return Directory.Exists(path) ? Directory.GetDirectories(path) : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
