/*
 * Operation record turning a scheduled task, named by string, on or off.
 */
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

public sealed record ScheduledTaskOperation(
    [property: JsonPropertyName("task")] string Task,
    [property: JsonPropertyName("enabled")] bool Enabled) : Operation();
