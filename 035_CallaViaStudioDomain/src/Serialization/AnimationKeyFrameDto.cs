using System.Collections.Generic;
using CallaVia.Studio.Domain.Animations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Schema-pinned keyframe DTO. Mirrors legacy NuGet's <c>AnimationKeyFrame</c>
/// JSON shape (timeMs, value, easing, optional easingSpline / bezier /
/// bezierEnabled) plus <see cref="ExtensionData"/> for forward-compat.
/// </summary>
public record AnimationKeyFrameDto
{
    [JsonPropertyName("timeMs")]
    public double TimeMs { get; init; }

    /// <summary>Polymorphic — numeric for numeric animations, Color for Color animations.</summary>
    [JsonPropertyName("value")]
    public object? Value { get; init; }

    /// <summary>
    /// Defaults to Linear when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("easing")]
    public string Easing { get; init; } = nameof(EasingType.Linear);

    /// <summary>
    /// Omitted from output when null, so keyframes without a spline write no key.
    /// </summary>
    [JsonPropertyName("easingSpline")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float[]? EasingSpline { get; set; }

    /// <summary>4-element handle vector [outX, outY, inX, inY].</summary>
    [JsonPropertyName("bezier")]
    public double[]? BezierHandles { get; set; }

    [JsonPropertyName("bezierEnabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool[]? BezierEnabled { get; set; }

    /// <summary>
    /// Unrecognised JSON properties are collected here on read and written back on save, so fields
    /// from newer files survive a round trip; null when none were present.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
