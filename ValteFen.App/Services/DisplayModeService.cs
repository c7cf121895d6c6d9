using ValteFen.Core.Settings;

namespace ValteFen.App.Services;

/// <summary>
/// The client display mode, simple or full, kept in the settings file.
/// It is a dial for the client to pick, not a lock to defend.
/// </summary>
public sealed class DisplayModeService(SettingsStore settings)
{
    /// <summary>
    /// Read once at construction, so later changes to the settings file are not picked up.
    /// </summary>
    public bool IsSimple { get; private set; } = settings.Load().SimpleDisplay;

    public event EventHandler? Changed;

    public void SetSimple(bool simple)
    {
        // Setting the current value writes nothing and raises no Changed.
        if (IsSimple == simple) return;
        IsSimple = simple;
        settings.Update(s => s with { SimpleDisplay = simple });
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
