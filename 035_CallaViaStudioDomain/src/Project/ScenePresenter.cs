/*
 * Holds validated, JSON-serialized settings for the speaker region of a scene, plus an optional
 * presenter composition that reserves padding, binds a camera element and lists elements allowed
 * to overlap. Both records check their arguments in their JsonConstructor, so a value read from
 * JSON follows the same rules as one built in code. Speaker settings are immutable: each With
 * method builds a new instance through that constructor and reuses the same extension data. When
 * elements are copied, the speaker settings pass the ID map to the composition, which rewrites its
 * element IDs or throws InvalidDataException when a target is unclear.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Project;


public sealed record ScenePresenterComposition
{
    /// <summary>
    /// Deserialization runs through this constructor, so invalid JSON throws here instead of
    /// producing an invalid record.
    /// </summary>
    [JsonConstructor]
    public ScenePresenterComposition(
        ScenePresenterMode mode,
        double paddingPx = 0.0,
        string? cameraElementId = null,
        ImmutableArray<string> allowedOverlapElementIds = default)
    {
        // Rejects numeric values cast to the enum that have no named member, such as an unknown
        // number in JSON.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // Padding must be finite and within 0..512 inclusive; NaN and infinities fail IsFinite.
        if (!double.IsFinite(paddingPx) || paddingPx < 0 || paddingPx > 512)
            throw new ArgumentOutOfRangeException(nameof(paddingPx));
        if (cameraElementId is not null && !IsNativeId(cameraElementId))
            throw new ArgumentException("Camera element ID must contain 1..512 characters.", nameof(cameraElementId));
        // An omitted argument arrives as a default ImmutableArray, whose Length and enumeration
        // throw, so it is turned into an empty array and the property is never default.
        var overlap = allowedOverlapElementIds.IsDefault ? ImmutableArray<string>.Empty : allowedOverlapElementIds;
        // Allows at most 500 IDs, each a native ID and distinct under ordinal comparison, so "a"
        // and "A" may both appear but "a" twice throws.
        if (overlap.Length > 500 || overlap.Any(id => !IsNativeId(id)) ||
            overlap.Distinct(StringComparer.Ordinal).Count() != overlap.Length)
            throw new ArgumentException("Allowed overlap IDs must be unique native IDs, at most 500.",
                nameof(allowedOverlapElementIds));
        // None mode accepts only zero padding, no camera and an empty overlap list.
        if (mode == ScenePresenterMode.None && (paddingPx != 0.0 || cameraElementId is not null || !overlap.IsEmpty))
            throw new ArgumentException("None mode cannot reserve space or bind a camera.", nameof(mode));
        Mode = mode;
        PaddingPx = paddingPx;
        CameraElementId = cameraElementId;
        AllowedOverlapElementIds = overlap;
    }

    [JsonPropertyName("mode")]
    public ScenePresenterMode Mode { get; }

    [JsonPropertyName("paddingPx")]
    public double PaddingPx { get; }

    [JsonPropertyName("cameraElementId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CameraElementId { get; }

    [JsonPropertyName("allowedOverlapElementIds")]
    public ImmutableArray<string> AllowedOverlapElementIds { get; }

    /// <summary>
    /// Unknown JSON properties are kept here so they survive a read and write.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <summary>
    /// The camera is remapped only when it is one of the local source elements; any other camera ID
    /// is kept unchanged. Every overlap ID must remap.
    /// </summary>
    public ScenePresenterComposition RemapCopiedElementIds(
        IReadOnlyDictionary<string, string> elementIdMap,
        IReadOnlySet<string> localSourceElementIds,
        IReadOnlySet<string> ambiguousSourceElementIds)
    {
        ArgumentNullException.ThrowIfNull(elementIdMap);
        ArgumentNullException.ThrowIfNull(localSourceElementIds);
        ArgumentNullException.ThrowIfNull(ambiguousSourceElementIds);
        var camera = CameraElementId is not null && localSourceElementIds.Contains(CameraElementId)
            ? remap(CameraElementId, "camera binding") : CameraElementId;
        var builder = ImmutableArray.CreateBuilder<string>(AllowedOverlapElementIds.Length);
        // Two source IDs that map to the same target would leave duplicates, so this reports them
        // as InvalidDataException before the constructor would reject them.
        var copies = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in AllowedOverlapElementIds)
        {
            var copy = remap(id, "overlap decoration");
            if (!copies.Add(copy)) throw new InvalidDataException("Copied presenter decoration identities are ambiguous.");
            builder.Add(copy);
        }
        // MoveToImmutable needs the count to equal the capacity, which holds because exactly one
        // ID is added per source ID; the constructor validates the result again.
        return new ScenePresenterComposition(Mode, PaddingPx, camera, builder.MoveToImmutable())
        {
            ExtensionData = OpaqueSerializationData.CloneExtensionData(ExtensionData)
        };
        // An ID remaps only if it is local, not ambiguous, and mapped to a non-null native ID;
        // with map {"e1": "e7"} and "e1" local, "e1" returns "e7".
        string remap(string id, string role)
        {
            if (!localSourceElementIds.Contains(id) || ambiguousSourceElementIds.Contains(id) ||
                !elementIdMap.TryGetValue(id, out var copy) || copy is null || !IsNativeId(copy))
                throw new InvalidDataException($"Cannot copy presenter {role}: native ID '{id}' has no unambiguous copied target.");
            return copy;
        }
    }

    /// <summary>
    /// Native IDs are not blank or whitespace and have at most 512 characters.
    /// </summary>
    static bool IsNativeId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 512;
}

/// <summary>
/// Speaker region in normalized scene coordinates, where 1 is the full scene width or height.
/// </summary>
public sealed record SceneSpeakerSettings
{
    [JsonConstructor]
    public SceneSpeakerSettings(
        double x, double y, double width, double height,
        bool hideInFullscreen = false, ColorRgba? color = null,
        bool isHidden = false, bool isInverted = false,
        ScenePresenterComposition? composition = null)
    {
        if (!double.IsFinite(x)) throw new ArgumentOutOfRangeException(nameof(x));
        if (!double.IsFinite(y)) throw new ArgumentOutOfRangeException(nameof(y));
        // Position only has to be finite, but width and height must also be positive; there is no
        // upper bound.
        if (!double.IsFinite(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (!double.IsFinite(height) || height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        X = x;
        Y = y;
        Width = width;
        Height = height;
        HideInFullscreen = hideInFullscreen;
        Color = color;
        IsHidden = isHidden;
        IsInverted = isInverted;
        Composition = composition;
    }

    public static ColorRgba DefaultColor { get; } = new(128, 128, 128, 128);
    /// <summary>
    /// Half width and full height, with x = (1 - 0.5) / 2 = 0.25, so the region is centered.
    /// </summary>
    public static SceneSpeakerSettings Default { get; } = new(0.25, 0, 0.5, 1, false, DefaultColor);

    [JsonPropertyName("x")] public double X { get; }
    [JsonPropertyName("y")] public double Y { get; }
    [JsonPropertyName("width")] public double Width { get; }
    [JsonPropertyName("height")] public double Height { get; }
    [JsonPropertyName("hideInFullscreen")] public bool HideInFullscreen { get; }
    [JsonPropertyName("color"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ColorRgba? Color { get; }
    [JsonPropertyName("isHidden"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool IsHidden { get; }
    [JsonPropertyName("isInverted"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool IsInverted { get; }
    [JsonPropertyName("composition"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ScenePresenterComposition? Composition { get; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; init; }
    [JsonIgnore] public Rect2D NormalizedBounds => new(X, Y, Width, Height);
    /// <summary>
    /// Uses exact floating-point equality. Center is tested first, so a full-width region with X 0
    /// reports Center, not Left or Right; an X that matches none of the three gives null.
    /// </summary>
    [JsonIgnore] public SceneSpeakerPosition? Position => X == (1 - Width) / 2 ? SceneSpeakerPosition.Center : X == 0 ? SceneSpeakerPosition.Left : X == 1 - Width ? SceneSpeakerPosition.Right : null;

    [System.Diagnostics.Conditional("DEBUG_VERBOSE")]
    private static void Trace(string message)
    {
    }

    public SceneSpeakerSettings WithPosition(SceneSpeakerPosition position)
    {
        // A full-width region cannot move left or right, so it is narrowed to the default width
        // first; Width 1 with Right gives width 0.5 and x 0.5.
        var width = Width == 1 ? Default.Width : Width;
        var x = position switch { SceneSpeakerPosition.Left => 0, SceneSpeakerPosition.Center => (1 - width) / 2, SceneSpeakerPosition.Right => 1 - width, _ => throw new ArgumentOutOfRangeException(nameof(position)) };
        return new SceneSpeakerSettings(x, Y, width, Height, HideInFullscreen, Color, IsHidden, IsInverted, Composition) { ExtensionData = ExtensionData };
    }

    public SceneSpeakerSettings WithHidden(bool hidden) =>
        new(X, Y, Width, Height, hidden, Color, IsHidden, IsInverted, Composition) { ExtensionData = ExtensionData };

    public SceneSpeakerSettings WithBounds(Rect2D bounds) =>
        new(bounds.X, bounds.Y, bounds.Width, bounds.Height, HideInFullscreen, Color, IsHidden, IsInverted, Composition) { ExtensionData = ExtensionData };

    public SceneSpeakerSettings WithColor(ColorRgba color) =>
        new(X, Y, Width, Height, HideInFullscreen, color, IsHidden, IsInverted, Composition) { ExtensionData = ExtensionData };

    /// <summary>
    /// Stores the inverse of the argument as IsHidden.
    /// </summary>
    public SceneSpeakerSettings WithVisibility(bool visible) =>
        new(X, Y, Width, Height, HideInFullscreen, Color, !visible, IsInverted, Composition) { ExtensionData = ExtensionData };

    public SceneSpeakerSettings WithInversion(bool inverted) =>
        new(X, Y, Width, Height, HideInFullscreen, Color, IsHidden, inverted, Composition) { ExtensionData = ExtensionData };

    /// <summary>
    /// Only the composition holds element IDs; geometry and flags are copied unchanged. Extension
    /// data goes through CloneExtensionData, whereas the With methods reuse the same dictionary.
    /// </summary>
    public SceneSpeakerSettings RemapCopiedElementIds(
        IReadOnlyDictionary<string, string> elementIdMap,
        IReadOnlySet<string> localSourceElementIds,
        IReadOnlySet<string> ambiguousSourceElementIds)
    {
        ArgumentNullException.ThrowIfNull(elementIdMap);
        ArgumentNullException.ThrowIfNull(localSourceElementIds);
        ArgumentNullException.ThrowIfNull(ambiguousSourceElementIds);
        return new SceneSpeakerSettings(X, Y, Width, Height, HideInFullscreen, Color, IsHidden, IsInverted,
            Composition?.RemapCopiedElementIds(elementIdMap, localSourceElementIds, ambiguousSourceElementIds))
        {
            ExtensionData = OpaqueSerializationData.CloneExtensionData(ExtensionData),
        };
    }

    public Rect2D ToBounds(Size2D size)
    {
        // Scales the normalized values by the pixel size; Default with 1920x1080 gives x 480, y 0,
        // width 960, height 1080.
        var bounds = new Rect2D(X * size.Width, Y * size.Height, Width * size.Width, Height * size.Height);
        // Each value, including Right and Bottom, is checked after conversion to float, because a
        // double beyond float range becomes infinity; such a size throws.
        if (!float.IsFinite((float)bounds.X) || !float.IsFinite((float)bounds.Y) || !float.IsFinite((float)bounds.Width) ||
            !float.IsFinite((float)bounds.Height) || !float.IsFinite((float)bounds.Right) || !float.IsFinite((float)bounds.Bottom))
        {
            throw new ArgumentOutOfRangeException(nameof(size), "Speaker geometry exceeds the render coordinate range.");
        }

        return bounds;
    }
}
