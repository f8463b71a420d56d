/*
 * Builds a scene item for a Text element that is drawn by a canvas renderer from the element type
 * registry. The item takes its layout, opacity and visibility from the element, and the renderer
 * is returned as the disposable so the caller releases it together with the item.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for text elements.
/// </summary>
public sealed class TextSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Text;

    public SceneItemCreationResult Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        var renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"Text:{element.Id}",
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
