using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.UI.Serialization;

/// <summary>
/// UI implementation of <see cref="IElementSerializer"/>: the counterpart of UIElementFactory,
/// writing each element under its registry type name with the properties its handler reads back.
/// SlideWidth and SlideHeight name the scene size the element was laid out on.
/// </summary>
public sealed class UIElementSerializer : IElementSerializer
{
    public double SlideWidth { get; init; } = 1920;

    public double SlideHeight { get; init; } = 1080;

    public SceneElementDto SerializeElement(SceneElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var registry = ElementTypeRegistry.Instance;
        return new SceneElementDto
        {
            Id = element.Id,
            Type = registry.GetTypeName(element.Type),
            X = element.Bounds.X,
            Y = element.Bounds.Y,
            Width = element.Bounds.Width,
            Height = element.Bounds.Height,
            ZIndex = element.ZIndex,
            Rotation = element.Rotation,
            Opacity = element.Opacity,
            IsVisible = element.IsVisible,
            Properties = registry.GetElementProperties(element),
        };
    }
}
