/*
 * Holds one animated property path with its keyframes; ValueType reads as float when absent, and
 * unknown JSON keys are kept in ExtensionData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public record AnimationTimelineDto
{
    [JsonPropertyName("path")] public string PropertyPath { get; init; } = string.Empty;
    [JsonPropertyName("valueType")] public string ValueType { get; init; } = "float";
    [JsonPropertyName("keyFrames")] public List<AnimationKeyFrameDto> KeyFrames { get; init; } = new();
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}
