/*
 * Builds a canvas-rendered scene item for a pencil stroke element and hands the renderer back as
 * the disposable, so it is released with the item.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for pencil stroke elements.
/// </summary>
public sealed class StrokeSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Stroke;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        var strokeProps = element.GetProperties<StrokeProperties>();
        // A stroke with fewer than two points, for example a single point, yields null, and
        // because this check comes first no renderer is ever created for it.
        if (strokeProps.PointCount < 2) return null;

        // The renderer is created only after the point check passes, so a rejected stroke leaves
        // nothing to dispose.
        var renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"Stroke:{element.Id}",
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
