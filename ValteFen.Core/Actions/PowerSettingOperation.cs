/*
 * Operation record targeting one power setting by subgroup and setting GUIDs, with its "ac" value.
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record PowerSettingOperation(
    [property: JsonPropertyName("subgroup")] Guid Subgroup,
    [property: JsonPropertyName("setting")] Guid Setting,
    [property: JsonPropertyName("ac")] uint AcValue) : Operation();
