namespace ValteFen.Core.Protection;

/// <summary>
/// A registry value's name and its data as text.
/// </summary>
public sealed record RegistryText(string Name, string Data);
