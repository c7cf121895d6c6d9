using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

/// <summary>Delete one registry value.</summary>
public sealed record RegistryDeleteValue(
    [property: JsonPropertyName("target")] RegistryLocation Target) : Operation();
