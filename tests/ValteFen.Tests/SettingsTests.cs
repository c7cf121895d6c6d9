using ValteFen.Core.Settings;
using Xunit;

namespace ValteFen.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valtefen-settings-").FullName;
    private string File_ => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("""{"RamThresholdPercent":50,"MaintenanceIntervalDays":10,"SimpleDisplay":true}""", 40, 7, true)]
    [InlineData("""{"RamThresholdPercent":2,"MaintenanceIntervalDays":30}""", 5, 30, false)]
    [InlineData("{ abîmé", 15, 7, false)]
    [InlineData("null", 15, 7, false)]
    public void Loaded_settings_are_normalized_and_a_bad_file_gives_defaults(string json, int threshold, int days, bool simple)
    {
        File.WriteAllText(File_, json);

        var settings = new SettingsStore(File_).Load();

        Assert.Equal((threshold, days, simple), (settings.RamThresholdPercent, settings.MaintenanceIntervalDays, settings.SimpleDisplay));
    }

    [Fact]
    public void Update_saves_the_normalized_change()
    {
        var store = new SettingsStore(Path.Combine(_dir, "sous", "settings.json"));

        store.Update(s => s.WithReportedProblems(["disque", "", "pilote"]) with { MaintenanceIntervalDays = 3 });

        var loaded = store.Load();
        Assert.Equal(7, loaded.MaintenanceIntervalDays);
        Assert.Equal(["disque", "pilote"], loaded.ReportedProblemIds);
    }

    [Fact]
    public void Logon_task_quotes_an_exe_path_with_spaces_and_starts_in_the_tray()
    {
        Assert.Equal("""/Create /TN "ValteFen" /TR "\"C:\Program Files\ValteFen\ValteFen.exe\" --tray" /SC ONLOGON /RL HIGHEST /F""",
            LogonTask.CreateArguments(@"C:\Program Files\ValteFen\ValteFen.exe"));
    }
}
