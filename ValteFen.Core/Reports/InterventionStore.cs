using System.Text.Json;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.Reports;

/// <summary>
/// Mémorise l'état de départ (« avant ») de l'intervention dans un fichier JSON, pour que le
/// rapport puisse le comparer à l'état du PC au moment où il est généré.
/// </summary>
public sealed class InterventionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;

    public InterventionStore(string filePath) => _path = filePath;

    public static InterventionStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ValteFen", "etat-de-depart.json"));

    /// <summary>Raised after a new starting state was saved.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Replaces the starting state. Throws IOException or UnauthorizedAccessException when the
    /// file cannot be written.
    /// </summary>
    public void SaveBaseline(HealthSnapshot baseline)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(baseline, Json));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A missing, unreadable or malformed file means there is no starting state.</summary>
    public HealthSnapshot? LoadBaseline()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<HealthSnapshot>(File.ReadAllText(_path), Json)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ne fait rien si un état de départ existe déjà : seul le premier diagnostic le fixe, une
    /// nouvelle intervention le remplace explicitement (SaveBaseline). A write failure is left
    /// for the next diagnostic to retry.
    /// </summary>
    public void EnsureBaseline(DiagnosticReport report)
    {
        if (LoadBaseline() is not null) return;
        try
        {
            SaveBaseline(HealthSnapshot.From(report));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
