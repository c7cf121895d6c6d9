/*
 * Operation record naming one power scheme by GUID, JSON "scheme".
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record PowerSchemeOperation(
    [property: JsonPropertyName("scheme")] Guid Scheme) : Operation();
