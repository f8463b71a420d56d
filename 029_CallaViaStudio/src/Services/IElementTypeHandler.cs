using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services;

/// <summary>
/// Interface for element type handlers that manage creation and serialization.
/// This enables dependency inversion - ElementTypeRegistry can use handlers
/// without depending on Domain layer implementations.
/// </summary>
public interface IElementTypeHandler
{
    /// <summary>
    /// The type name identifier (e.g., "image", "video", "text")
    /// </summary>
    string TypeName { get; }

    /// <summary>
    /// Create an element with sensible defaults (no explicit slide size).
    /// </summary>
    SceneElement CreateElement(
        Dictionary<string, object?> properties,
        Rect2D bounds,
        string? id = null);

    /// <summary>Export the element's properties.</summary>
    Dictionary<string, object?> GetProperties(SceneElement element);

    /// <summary>Apply properties to the element.</summary>
    void SetProperties(SceneElement element, Dictionary<string, object?> properties);

    /// <summary>
    /// Create an element with slide-relative defaults matching the current slide dimensions.
    /// </summary>
    SceneElement CreateElement(
        Dictionary<string, object?> properties,
        Rect2D bounds,
        Size2D slideSize,
        string? id = null)
        => CreateElement(properties, bounds, id);

    /// <summary>Whether this element type is rasterised on the canvas.</summary>
    bool IsCanvasRendered => false;

    /// <summary>Whether the canvas brush eraser may remove/edit this element.</summary>
    bool IsErasableByCanvasEraser => false;

    /// <summary>Create this element's canvas renderer (only when <see cref="IsCanvasRendered"/>).</summary>
    IDirectCanvasRenderer CreateCanvasRenderer(SceneElement element)
        => throw new NotSupportedException(TypeName + " is not canvas-rendered (guard with IsCanvasRendered).");

    /// <summary>Material icon for this element type.</summary>
    MaterialIconKind Icon => MaterialIconKind.CubeOutline;

    /// <summary>Accent colour for this element type.</summary>
    Color AccentColor => Color.FromRgb(158, 158, 158);

    /// <summary>Create default properties for a newly added element of this type.</summary>
    IElementProperties CreateDefaultProperties()
        => throw new NotSupportedException(TypeName + " has no default-properties factory.");

    /// <summary>How elements of this type are resized.</summary>
    ResizeBehavior ResizeBehavior => ResizeBehavior.Bounds;

    /// <summary>Provider kind for this element type. Default: none.</summary>
    ProviderKind ProviderKind => ProviderKind.None;

    /// <summary>Whether the scene item must be recreated when its underlying resource changes. Default: false.</summary>
    bool RequiresSceneItemRecreationOnResourceChange => false;

    /// <summary>True when the element's content is ready for first paint. Default: true.</summary>
    bool IsContentReady(SceneElement element) => true;

    /// <summary>The typed resource this element type references, or
    /// <see cref="ResourceType.None"/> for types that don't reference one.</summary>
    ResourceType ResourceType => ResourceType.None;
}
