using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValteFen.Core.Network;

/// <summary>
/// &Eacute;tat DNS d'origine d'une interface avant la premi&egrave;re intervention,
/// pour pouvoir y revenir.
/// </summary>
public sealed record DnsOriginal(bool Automatic, IReadOnlyList<string> Servers);

/// <summary>
/// M&eacute;morise l'&eacute;tat DNS d'origine de chaque interface dans un fichier JSON,
/// et &agrave; c&ocirc;t&eacute; l'&eacute;tat d'origine du chiffrement DNS.
/// </summary>
public sealed class DnsBackupStore
{
    private string filePath;

    public DnsBackupStore(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>
    /// The default location is the shared application data folder, the same for every user.
    /// </summary>
    public static DnsBackupStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ValteFen", "dns-origine.json"));

    public IReadOnlyDictionary<string, DnsOriginal> Load()
    {
        try
        {
            // A missing, corrupt, unreadable or JSON-null file all read as an empty map, so
            // callers never handle those cases.
            return File.Exists(filePath)
                ? JsonSerializer.Deserialize<Dictionary<string, DnsOriginal>>(File.ReadAllText(filePath))
                    ?? new Dictionary<string, DnsOriginal>()
                : new Dictionary<string, DnsOriginal>();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new Dictionary<string, DnsOriginal>();
        }
    }

    /// <summary>
    /// Ne m&eacute;morise que la premi&egrave;re fois : revenir sur cet &eacute;tat apr&egrave;s plusieurs
    /// interventions restaurerait un &eacute;tat que la machine n'a jamais eu.
    /// </summary>
    public void RememberIfFirst(string interfaceId, DnsOriginal original)
    {
        // Interface ids are compared ignoring case. TryAdd keeps an entry that already exists, so
        // the first recorded state wins.
        var all = new Dictionary<string, DnsOriginal>(Load(), StringComparer.OrdinalIgnoreCase);
        if (all.TryAdd(interfaceId, original))
        {
            Save(all);
        }
    }

    public void Forget(string interfaceId)
    {
        var all = new Dictionary<string, DnsOriginal>(Load(), StringComparer.OrdinalIgnoreCase);
        // The file is rewritten only when an entry was actually removed.
        if (all.Remove(interfaceId))
        {
            Save(all);
        }
    }

    private void Save(Dictionary<string, DnsOriginal> all)
    {
        // The directory may not exist yet on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(all,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The encryption state lives in a sibling file, for example "dns-origine-chiffrement.json"
    /// next to the default path.
    /// </summary>
    private string DohPath => Path.Combine(Path.GetDirectoryName(filePath)!,
        Path.GetFileNameWithoutExtension(filePath) + "-chiffrement.json");

    public IReadOnlyDictionary<string, DohOriginal> LoadDoh()
    {
        try
        {
            return File.Exists(DohPath)
                ? JsonSerializer.Deserialize<Dictionary<string, DohOriginal>>(File.ReadAllText(DohPath))
                    ?? new Dictionary<string, DohOriginal>()
                : new Dictionary<string, DohOriginal>();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new Dictionary<string, DohOriginal>();
        }
    }

    /// <summary>Première fois seulement, sinon l'état initial est perdu au réactiver/restaurer.</summary>
    public void RememberDohIfFirst(string address, DohOriginal original)
    {
        var all = new Dictionary<string, DohOriginal>(LoadDoh(), StringComparer.OrdinalIgnoreCase);
        if (all.TryAdd(address, original))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DohPath)!);
            File.WriteAllText(DohPath, JsonSerializer.Serialize(all,
                new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public void ForgetAllDoh()
    {
        // This drops every recorded encryption state at once.
        if (File.Exists(DohPath)) File.Delete(DohPath);
    }
}

/// <summary>Réglage du chiffrement DNS (DoH) d’un serveur.</summary>
public sealed record DohServer(string ServerAddress, string DohTemplate, bool AutoUpgrade, bool AllowFallbackToUdp);

/// <summary>État d’origine du chiffrement DNS d’un serveur avant le premier changement.</summary>
public sealed record DohOriginal(bool Existed, string? Template, bool AutoUpgrade, bool AllowFallbackToUdp);
