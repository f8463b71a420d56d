/*
 * Defines the final payload of a scenario generation as an immutable record whose five required
 * members serialize with System.Text.Json in a fixed order.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

/// <summary>
/// Deserializing JSON that has any property not declared here throws instead of silently dropping
/// it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioGenerationResult
{
    [JsonPropertyOrder(0)]
    public required ScenarioGenerationMode Mode { get; init; }

    [JsonPropertyOrder(1)]
    public required string AssistantMessage { get; init; }

    [JsonPropertyOrder(2)]
    public required string ScenarioTitle { get; init; }

    [JsonPropertyOrder(3)]
    public required string ScenarioText { get; init; }

    [JsonPropertyOrder(4)]
    public required string ReplacementText { get; init; }
}
