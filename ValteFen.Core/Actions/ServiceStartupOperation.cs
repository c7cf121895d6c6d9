/*
 * Operation record giving a named service a new start type, JSON "startType".
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record ServiceStartupOperation(
    [property: JsonPropertyName("service")] string Service,
    [property: JsonPropertyName("startType")] ServiceStartType StartType) : Operation();
