/*
 * Reads and writes AppSettings as indented JSON in one file, by default settings.json in a
 * ValteFen folder under the common application data directory. Every read and write goes through
 * one lock per store. Deserialized and saved values both pass through Normalized.
 */
using System.IO;
using System.Text.Json;

namespace ValteFen.Core.Settings;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly System.Threading.Lock _lock = new();

    public SettingsStore(string filePath) => _path = filePath;

    public static SettingsStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ValteFen", "settings.json"));

    public AppSettings Load()
    {
        using var scope = _lock.EnterScope();
        try
        {
            // A missing file or a JSON null gives defaults, and an unreadable or malformed file
            // also falls back to defaults instead of throwing.
            return File.Exists(_path)
                ? (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings()).Normalized()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public bool Save(AppSettings settings)
    {
        using var scope = _lock.EnterScope();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temp = _path + ".tmp";
            // Writing to a .tmp sibling and then moving it over the target keeps a partly written
            // file from replacing the previous settings.json.
            File.WriteAllText(temp, JsonSerializer.Serialize(settings.Normalized(), Json));
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    public AppSettings Update(Func<AppSettings, AppSettings> change)
    {
        // The lock is held from Load to Save, so two updates cannot start from the same old
        // settings. The normalized value is returned whether or not Save succeeded.
        using var scope = _lock.EnterScope();
        // Normalizing here makes the returned value match what Save writes; for example, a change
        // that sets the threshold to 50 returns 40.
        var updated = change(Load()).Normalized();
        Save(updated);
        return updated;
    }
}
