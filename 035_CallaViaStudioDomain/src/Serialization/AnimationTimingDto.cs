/*
 * Timing block for an entry; absent version or repeatCount keys read as 1, and absent autoReverse
 * and fill read as false and 0.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public sealed record AnimationTimingDto
{
    [JsonPropertyName("version")] public int Version { get; init; } = 1;
    [JsonPropertyName("repeatCount")] public double RepeatCount { get; init; } = 1;
    [JsonPropertyName("autoReverse")] public bool AutoReverse { get; init; }
    [JsonPropertyName("fill")] public int Fill { get; init; }
}
