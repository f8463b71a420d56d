/*
 * Immutable records that carry motion deck data and validation findings as JSON. The property:
 * target puts each JsonPropertyName on the generated property, so System.Text.Json reads and
 * writes these fixed camelCase keys whatever the C# names are.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Slides.Motion;

/// <summary>
/// Every field, Severity included, is a plain string, so no set of allowed values is enforced here.
/// </summary>
public sealed record MotionFinding(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("path")] string JsonPath,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("expected")] string Expected,
    [property: JsonPropertyName("actual")] string Actual,
    [property: JsonPropertyName("repairHint")] string RepairHint);

public sealed record MotionSlideInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("sceneId")] Guid SceneId,
    [property: JsonPropertyName("durationMs")] double DurationMs,
    [property: JsonPropertyName("playbackMode")] string PlaybackMode);

public sealed record MotionCanvasInfo(
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height);

/// <summary>
/// Nests the canvas size and the per-slide entries, so one serialized deck object holds all of
/// them.
/// </summary>
public sealed record MotionDeckInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("locale")] string Locale,
    [property: JsonPropertyName("canvas")] MotionCanvasInfo Canvas,
    [property: JsonPropertyName("framesPerSecond")] double FramesPerSecond,
    [property: JsonPropertyName("slides")] ImmutableArray<MotionSlideInfo> Slides);

public sealed record MotionAssetBinding(
    [property: JsonPropertyName("elementId")] string ElementId,
    [property: JsonPropertyName("assetRef")] string AssetRef);
