/*
 * Builds a fixed table, for each element kind, of the properties an animation may drive, with each
 * property's value type and whether changing it affects layout. The static constructor puts shared
 * and kind-specific descriptor groups into per-kind lists and then freezes them into lookups keyed
 * by property path. GetForType, Find and EnumerateForType only read that frozen table, so it never
 * changes after type initialisation. Kinds that were never registered give null or an empty
 * sequence rather than an error.
 */
using System.Collections.Frozen;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Metadata describing a single animatable property on an element.
/// </summary>
public sealed record AnimatablePropertyDescriptor(
    string Path,
    Type ValueType,
    bool LayoutAffecting);

/// <summary>
/// Registry of animatable properties per element type.
/// </summary>
public static class AnimatableProperties
{
    /// <summary>
    /// Outer key is the element kind and inner key is the property path, so a lookup takes two
    /// dictionary reads. Each property list is built in full before it is frozen, because frozen
    /// dictionaries cannot be added to afterwards.
    /// </summary>
    private static readonly FrozenDictionary<ElementType, FrozenDictionary<string, AnimatablePropertyDescriptor>> _byType;

    /// <summary>
    /// Runs once, before the first use of any member, so every reader sees the completed table.
    /// </summary>
    static AnimatableProperties()
    {
        // Mutable staging area. Add may append to the same kind's list more than once before
        // everything is frozen.
        var map = new Dictionary<ElementType, List<AnimatablePropertyDescriptor>>();

        // Every registered kind gets these 13 entries. Of the bounds entries, only Width and
        // Height are marked layout-affecting. Moving X or Y only changes position.
        var common = new[]
        {
            new AnimatablePropertyDescriptor("Opacity", typeof(float), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("RotationOffset", typeof(double), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Bounds.X", typeof(double), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Bounds.Y", typeof(double), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Bounds.Width", typeof(double), LayoutAffecting: true),
            new AnimatablePropertyDescriptor("Bounds.Height", typeof(double), LayoutAffecting: true),
            new AnimatablePropertyDescriptor("IsVisible", typeof(bool), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Clip.Enabled", typeof(bool), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Clip.Left", typeof(float), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Clip.Top", typeof(float), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Clip.Right", typeof(float), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Clip.Bottom", typeof(float), LayoutAffecting: false),
            new AnimatablePropertyDescriptor("Media.Play", typeof(bool), LayoutAffecting: false),
        };

        // Both the whole ColorRgba and its four byte channels are listed, so a colour can be
        // animated as one value or one channel at a time. Stroke ends up with 13 + 7 = 20 paths.
        var strokeProps = new[]
        {
            new AnimatablePropertyDescriptor("Properties.Color", typeof(ColorRgba), false),
            new AnimatablePropertyDescriptor("Properties.Thickness", typeof(float), true),
            new AnimatablePropertyDescriptor("Properties.ColorR", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorG", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorB", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorA", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.EnableSmoothing", typeof(bool), true),
        };

        // One array serves Arrow, Line, Rectangle and Circle, so an edit here changes all four.
        // Each of them gets 13 + 11 = 24 paths.
        var shapeProps = new[]
        {
            new AnimatablePropertyDescriptor("Properties.Color", typeof(ColorRgba), false),
            new AnimatablePropertyDescriptor("Properties.Fill", typeof(ColorRgba), false),
            new AnimatablePropertyDescriptor("Properties.StartX", typeof(double), true),
            new AnimatablePropertyDescriptor("Properties.StartY", typeof(double), true),
            new AnimatablePropertyDescriptor("Properties.EndX", typeof(double), true),
            new AnimatablePropertyDescriptor("Properties.EndY", typeof(double), true),
            new AnimatablePropertyDescriptor("Properties.ColorR", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorG", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorB", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorA", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.Thickness", typeof(float), true),
        };

        // Text gets 13 + 16 = 29 paths. Most entries are layout-affecting because they change how
        // the text is measured, and only the colour entries are not.
        var textProps = new[]
        {
            new AnimatablePropertyDescriptor("Properties.Color", typeof(ColorRgba), false),
            new AnimatablePropertyDescriptor("Properties.FontScale", typeof(float), true),
            new AnimatablePropertyDescriptor("Properties.Text", typeof(string), true),
            new AnimatablePropertyDescriptor("Properties.FontFamily", typeof(string), true),
            new AnimatablePropertyDescriptor("Properties.FontSize", typeof(float), true),
            new AnimatablePropertyDescriptor("Properties.FontWeight", typeof(int), true),
            new AnimatablePropertyDescriptor("Properties.IsItalic", typeof(bool), true),
            new AnimatablePropertyDescriptor("Properties.IsUnderline", typeof(bool), true),
            new AnimatablePropertyDescriptor("Properties.ColorR", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorG", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorB", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.ColorA", typeof(byte), false),
            new AnimatablePropertyDescriptor("Properties.WrapEnabled", typeof(bool), true),
            new AnimatablePropertyDescriptor("Properties.LineSpacing", typeof(float), true),
            new AnimatablePropertyDescriptor("Properties.HAlign", typeof(int), true),
            new AnimatablePropertyDescriptor("Properties.ListType", typeof(int), true),
        };

        // Each path must appear only once across the groups given for one kind, because the path
        // becomes that kind's dictionary key. For example, repeating "Opacity" in strokeProps
        // would clash with the copy in common.
        Add(map, ElementType.Stroke, common, strokeProps);
        Add(map, ElementType.Arrow, common, shapeProps);
        Add(map, ElementType.Line, common, shapeProps);
        Add(map, ElementType.Rectangle, common, shapeProps);
        Add(map, ElementType.Circle, common, shapeProps);
        Add(map, ElementType.Text, common, textProps);
        // These kinds receive only the common group. Find for a kind-specific path such as
        // "Properties.Color" on Image returns null.
        Add(map, ElementType.Image, common);
        Add(map, ElementType.Pdf, common);
        Add(map, ElementType.Video, common);
        Add(map, ElementType.Audio, common);
        Add(map, ElementType.ScreenCapture, common);
        Add(map, ElementType.Browser, common);
        Add(map, ElementType.Model3D, common);
        Add(map, ElementType.NativeModel3D, common);
        Add(map, ElementType.Camera, common);
        Add(map, ElementType.NdiSource, common);
        Add(map, ElementType.WebRtcSource, common);

        // The inner lookups use ordinal comparison, so paths are case-sensitive. "Opacity" is
        // found, while "opacity" is not.
        _byType = map
            .ToFrozenDictionary(
                kv => kv.Key,
                kv => kv.Value.ToFrozenDictionary(d => d.Path, StringComparer.Ordinal));
    }

    /// <summary>
    /// Appends each group in order to the kind's list and creates the list on first use. The params
    /// array lets a caller pass only the common group or also a specific one.
    /// </summary>
    private static void Add(
        Dictionary<ElementType, List<AnimatablePropertyDescriptor>> map,
        ElementType type,
        params AnimatablePropertyDescriptor[][] groups)
    {
        // Reuses an existing list, so calling Add twice for the same kind merges the groups
        // instead of replacing them.
        if (!map.TryGetValue(type, out var list))
        {
            list = new List<AnimatablePropertyDescriptor>();
            // Stores the new list before anything is filled in. Because the map holds a reference
            // to it, the AddRange calls below show up in the map without storing it again.
            map[type] = list;
        }

        foreach (var g in groups)
        {
            // Copies references to the shared descriptor records. Several kinds therefore point at
            // the same immutable descriptor objects, not at copies.
            list.AddRange(g);
        }
    }

    /// <summary>All animatable descriptors for an element type, keyed by path. Returns null for unknown types.</summary>
    public static FrozenDictionary<string, AnimatablePropertyDescriptor>? GetForType(ElementType type)
        => _byType.TryGetValue(type, out var dict) ? dict : null;

    /// <summary>Lookup a single descriptor. Returns null when the path isn't registered for the element type.</summary>
    public static AnimatablePropertyDescriptor? Find(ElementType type, string path)
        => GetForType(type)?.GetValueOrDefault(path);

    /// <summary>Enumerate descriptors for an element type (Common + type-specific). Stable ordering for UI binding.</summary>
    public static IEnumerable<AnimatablePropertyDescriptor> EnumerateForType(ElementType type)
        => GetForType(type)?.Values.OrderBy(d => d.Path, StringComparer.Ordinal)
           ?? Enumerable.Empty<AnimatablePropertyDescriptor>();
}
