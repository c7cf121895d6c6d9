using ValteFen.Core.Actions;
namespace ValteFen.Core.Protection;
/// <summary>Where a browser extension came from.</summary>
public enum ExtensionOrigin
{
    /// <summary>
    /// OfficialStore is zero, so an extension whose origin was never set reads as coming from the
    /// official store.
    /// </summary>
    OfficialStore,
    OutsideStore,
    Unpacked,
    Policy,
}
/// <summary>
/// Reads registry values. Behind an interface so the readers can be driven
/// with fakes - reading the real policy hives from a test would be reading
/// the machine the tests run on.
/// </summary>
public interface IRegistryReader
{
    /// <summary>
    /// The values under a key, or an empty list if the key is absent.
    /// </summary>
    IReadOnlyList<RegistryText> Values(RegistryHive hive, string key);
}
/// <summary>Which browser policy line this reading is.</summary>
public enum PolicyKind
{
    /// <summary>A forced extension install.</summary>
    ForcedExtension,
    /// <summary>Homepage override.</summary>
    Homepage,
    /// <summary>Startup URLs.</summary>
    StartupPages,
    /// <summary>New tab page override.</summary>
    NewTabPage,
    /// <summary>Search engine override.</summary>
    SearchEngine,
    /// <summary>Proxy configuration.</summary>
    Proxy,
}
