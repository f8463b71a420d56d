/*
 * JSON form of a scene transition.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Serialization;

public sealed record SceneTransitionDto
{
    /// <summary>
    /// The values pass through SceneTransitionSettings, and the properties store what that type
    /// returns, so deserialized and hand-built DTOs go through the same path.
    /// </summary>
    [JsonConstructor]
    public SceneTransitionDto(int type, int durationMs, int easing, int direction)
    {
        var transition = new SceneTransitionSettings(type, durationMs, easing, direction);
        Type = transition.Type;
        DurationMs = transition.DurationMs;
        Easing = transition.Easing;
        Direction = transition.Direction;
    }
    [JsonPropertyName("type")]
    public int Type { get; }
    [JsonPropertyName("durationMs")]
    public int DurationMs { get; }
    [JsonPropertyName("easing")]
    public int Easing { get; }
    [JsonPropertyName("direction")]
    public int Direction { get; }
    /// <summary>
    /// Unknown JSON properties land here, so they are written back on the next serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <summary>
    /// The with-expression copies the four ints and gives ExtensionData the value from
    /// CloneExtensionData instead of reusing the same reference.
    /// </summary>
    internal SceneTransitionDto Copy() =>
        this with { ExtensionData = OpaqueSerializationData.CloneExtensionData(ExtensionData) };
}
