using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

/// <summary>
/// Write a registry value of the given <see cref="Kind"/>.
/// </summary>
public sealed record RegistrySetValue(
    [property: JsonPropertyName("target")] RegistryLocation Target,
    [property: JsonPropertyName("kind")] RegistryValueKind Kind,
    [property: JsonPropertyName("value")] JsonElement Value) : Operation();
