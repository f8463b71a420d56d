/*
 * Links an entry to an interaction sequence, with an optional source element and an integer
 * restart setting.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public sealed record AnimationInteractionDto
{
    [JsonPropertyName("sequenceId")]
    public string SequenceId { get; init; } = string.Empty;

    [JsonPropertyName("sourceElementId")]
    public string? SourceElementId { get; init; }

    [JsonPropertyName("restart")]
    public int Restart { get; init; }
}
