/*
 * Immutable records hold animations and elements parsed from an import. The optional parameters
 * default to an animation that plays once with no easing, and to an element that is unlocked,
 * visible and ungrouped, with an empty Guid id.
 */
using System.Text.Json;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public sealed record ImportedAnimation(
    string ElementId,
    string Preset,
    int DurationMs,
    int DelayMs,
    int Order,
    string Trigger,
    AnimationPlaybackMode PlaybackMode = AnimationPlaybackMode.Once,
    EasingType? Easing = null)
{
    /// <summary>
    /// Holds optional named JSON values. It can be set only in an initializer and stays null if
    /// none is given.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record ImportedElement(
    ElementType Type,
    ElementBounds Bounds,
    string PropertiesJson,
    int ZIndex,
    Guid Id = default,
    int SourceShapeId = 0,
    string? GroupId = null,
    bool IsLocked = false,
    bool IsVisible = true,
    string? SourceId = null)
{
    public string? GroupName { get; init; }
    /// <summary>
    /// Set only in an initializer; it is false unless an initializer sets it.
    /// </summary>
    public bool TextInCanvasUnits { get; init; }
}
