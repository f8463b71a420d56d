/*
 * Maps Rectangle, Ellipse, Line and Arrow elements to scene items drawn by a canvas renderer that
 * the element type registry creates for each element. The name joins the element type and id, for
 * example "Ellipse:" followed by the id. The renderer is returned as the disposable, so it is
 * released together with the item.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for geometric element types (Rectangle, Ellipse, Line, Arrow).
/// </summary>
public sealed class GeometricSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Rectangle
        || type == ElementType.Ellipse
        || type == ElementType.Line
        || type == ElementType.Arrow;

    public SceneItemCreationResult Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        var renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"{element.Type}:{element.Id}",
                CanvasRenderer = renderer,
                Bounds = context.Bounds,
                ZIndex = element.ZIndex,
                Opacity = element.Opacity,
                Visible = element.EffectiveIsVisible
            },
            Disposable = renderer
        };
    }
}
