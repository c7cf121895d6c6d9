/*
 * Plain record, not an Operation, holding one power scheme GUID.
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record PowerSchemeState(
    [property: JsonPropertyName("scheme")] Guid Scheme);
