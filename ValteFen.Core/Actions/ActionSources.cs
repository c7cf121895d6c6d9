namespace ValteFen.Core.Actions;
/// <summary>Reads and switches scheduled tasks by their path.</summary>
public interface IScheduledTasks
{
    /// <summary>Null when the task does not exist.</summary>
    bool? IsEnabled(string path);
    /// <summary>
    /// IsEnabled returns null for a missing task, so false means the task exists but is disabled.
    /// </summary>
    void SetEnabled(string path, bool enabled);
}
/// <summary>Reads and changes how a service starts.</summary>
public interface IServiceConfig
{
    /// <summary>Null when the service does not exist.</summary>
    ServiceStartType? GetStartType(string service);
    /// <summary>
    /// A null from GetStartType marks an absent service, which is different from Disabled.
    /// </summary>
    void SetStartType(string service, ServiceStartType startType);
}
/// <summary>Where the tweak catalogue comes from.</summary>
public interface ITweakSource
{
    IReadOnlyList<TweakDefinition> Tweaks { get; }
    bool IsFullCatalog { get; }
    Task RefreshAsync();
}
