using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

/// <summary>Add (re-activate) or remove a hosts file entry.</summary>
public sealed record HostsEntryOperation(
    [property: JsonPropertyName("line")] string Line,
    [property: JsonPropertyName("active")] bool Active) : Operation();
