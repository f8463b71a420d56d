/*
 * Request bodies for the scenario ideas call, serialized as JSON with properties in the declared
 * order. Reading a body back from JSON rejects any member the record does not declare.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

/// <summary>A material sent with a scenario request: its name, type, size, checksum and extracted text.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioAttachmentBody
{
    [JsonPropertyOrder(0)]
    public required string Name { get; init; }

    [JsonPropertyOrder(1)]
    public required string MediaType { get; init; }

    [JsonPropertyOrder(2)]
    public required long SizeBytes { get; init; }

    [JsonPropertyOrder(3)]
    public required string Sha256 { get; init; }

    [JsonPropertyOrder(4)]
    public required string Text { get; init; }

    [JsonPropertyOrder(5)]
    public required bool Truncated { get; init; }
}

/// <summary>
/// Every property is required, so a body cannot be built without all seven values.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record GenerateScenarioIdeasBody
{
    [JsonPropertyOrder(0)]
    public required string ContractVersion { get; init; }

    /// <summary>
    /// The client hands RequestId and IdeaCount to the response parser, which checks the reply
    /// against them.
    /// </summary>
    [JsonPropertyOrder(1)]
    public required Guid RequestId { get; init; }

    [JsonPropertyOrder(2)]
    public required Guid OrganizationId { get; init; }

    [JsonPropertyOrder(3)]
    public required string Topic { get; init; }

    [JsonPropertyOrder(4)]
    public required string Language { get; init; }

    [JsonPropertyOrder(5)]
    public required int IdeaCount { get; init; }

    [JsonPropertyOrder(6)]
    public required IReadOnlyList<ScenarioAttachmentBody> Attachments { get; init; }
}
