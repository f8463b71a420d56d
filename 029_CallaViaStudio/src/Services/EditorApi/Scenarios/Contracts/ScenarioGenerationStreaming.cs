/*
 * Defines the JSON contracts for a streamed scenario generation. There are three event envelopes:
 * progress, final result and error. They share ContractVersion, RequestId and Sequence in the same
 * leading order and differ only in the fourth payload member. ScenarioError carries a code, a
 * message and retry hints. ScenarioValidationError ties a code and message to a named field. Every
 * record is immutable and uses property order attributes, so the serialized member order stays
 * stable.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

/// <summary>
/// Each record, including the nested Result and Error types, rejects unknown JSON properties, so
/// extra fields anywhere in an event make deserialization fail.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioProgressEvent
{
    [JsonPropertyOrder(0)]
    public required string ContractVersion { get; init; }

    [JsonPropertyOrder(1)]
    public required Guid RequestId { get; init; }

    [JsonPropertyOrder(2)]
    public required int Sequence { get; init; }

    [JsonPropertyOrder(3)]
    public required ScenarioProgressPhase Phase { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioResultEvent
{
    [JsonPropertyOrder(0)]
    public required string ContractVersion { get; init; }

    [JsonPropertyOrder(1)]
    public required Guid RequestId { get; init; }

    [JsonPropertyOrder(2)]
    public required int Sequence { get; init; }

    [JsonPropertyOrder(3)]
    public required ScenarioGenerationResult Result { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioErrorEvent
{
    [JsonPropertyOrder(0)]
    public required string ContractVersion { get; init; }

    [JsonPropertyOrder(1)]
    public required Guid RequestId { get; init; }

    [JsonPropertyOrder(2)]
    public required int Sequence { get; init; }

    [JsonPropertyOrder(3)]
    public required ScenarioError Error { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioError
{
    [JsonPropertyOrder(0)]
    public required ScenarioErrorCode Code { get; init; }

    [JsonPropertyOrder(1)]
    public required string Message { get; init; }

    [JsonPropertyOrder(2)]
    public required bool Retryable { get; init; }

    /// <summary>
    /// Required plus nullable means the JSON key must be present, but its value may be null, as in
    /// "retryAfterSeconds": null.
    /// </summary>
    [JsonPropertyOrder(3)]
    public required int? RetryAfterSeconds { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ScenarioValidationError
{
    [JsonPropertyOrder(0)]
    public required string Field { get; init; }

    [JsonPropertyOrder(1)]
    public required ScenarioValidationErrorCode Code { get; init; }

    [JsonPropertyOrder(2)]
    public required string Message { get; init; }
}
