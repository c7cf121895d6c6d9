/*
 * Registry value address made of hive, key path and value name, each a JSON property.
 */
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

/// <summary>A registry value location.</summary>
public sealed record RegistryLocation(
    [property: JsonPropertyName("hive")] RegistryHive Hive,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name)
{
    /// <summary>
    /// Joins the parts with backslashes; an empty Name prints the default-value label instead.
    /// </summary>
    public override string ToString() =>
        $"{Hive}\\{Key}\\{(Name.Length == 0 ? "(par défaut)" : Name)}";
}
