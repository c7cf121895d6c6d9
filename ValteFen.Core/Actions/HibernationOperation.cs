/*
 * Operation record carrying only whether hibernation is enabled, JSON "enabled".
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record HibernationOperation(
    [property: JsonPropertyName("enabled")] bool Enabled) : Operation();
