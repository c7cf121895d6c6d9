/*
 * Runs read-only WQL queries through System.Management and copies each result object into a
 * case-insensitive name-to-value dictionary. Callers can then read rows after the WMI objects are
 * disposed. Str, UInt, ULong and Date read such rows and return null or zero when the row, key or
 * value is absent.
 */
using System.Management;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Accès WMI en lecture seule. Les requêtes sont bornées et retournent tôt :
/// un appel bloqué ne doit jamais figer un diagnostic.
/// </summary>
internal static class Wmi
{
    /// <summary>Exécute une requête WQL et renvoie les lignes sous forme de dictionnaires.</summary>
    public static List<Dictionary<string, object?>> Query(string scope, string wql)
    {
        // The ten-second timeout bounds each wait for results. ReturnImmediately with a
        // non-rewindable enumerator gives forward-only, semi-synchronous enumeration that does not
        // keep earlier objects.
        var options = new System.Management.EnumerationOptions
        {
            Timeout = TimeSpan.FromSeconds(10),
            ReturnImmediately = true,
            Rewindable = false,
        };
        using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options);
        var rows = new List<Dictionary<string, object?>>();
        using var results = searcher.Get();
        foreach (ManagementBaseObject mo in results)
        {
            // Each object is disposed once its properties are copied.
            using (mo)
            {
                rows.Add(mo.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase));
            }
        }
        return rows;
    }

    public static string? Str(Dictionary<string, object?>? row, string name) =>
        row is not null && row.TryGetValue(name, out var v) ? v?.ToString() : null;

    /// <summary>
    /// An absent row, key or null value returns 0, which cannot be told apart from a real zero.
    /// </summary>
    public static uint UInt(Dictionary<string, object?>? row, string name) =>
        row is not null && row.TryGetValue(name, out var v) && v is not null ? Convert.ToUInt32(v) : 0;

    public static ulong ULong(Dictionary<string, object?>? row, string name) =>
        row is not null && row.TryGetValue(name, out var v) && v is not null ? Convert.ToUInt64(v) : 0UL;

    public static DateTime? Date(Dictionary<string, object?>? row, string name)
    {
        var s = Str(row, name);
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }
        try
        {
            // Parses a DMTF datetime string. A value outside DateTime's range returns null, like
            // an empty one.
            return ManagementDateTimeConverter.ToDateTime(s);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
