/*
 * Builds canvas-rendered scene items for Image and Pdf elements, naming each item by its kind and
 * the file name from the element's absolute image path. A Pdf element must point to a file that
 * exists on disk, otherwise the factory returns null. An Image element is created even when its
 * path is empty or the file is missing, and its renderer is returned as the disposable.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for static image and PDF elements.
/// </summary>
public sealed class StaticImageSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Image || type == ElementType.Pdf;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        string? absolutePath = element.GetProperties<ImageProperties>().AbsoluteImagePath;
        if (element.Type == ElementType.Pdf)
        {
            // Only Pdf elements are checked. A Pdf with a null path yields null, while an Image
            // with a null path still gets an item named "Image:" with nothing after the colon,
            // because Path.GetFileName returns null for a null path.
            if (string.IsNullOrEmpty(absolutePath) || !File.Exists(absolutePath))
            {
                return null;
            }
        }

        var renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);
        string displayName = element.Type == ElementType.Pdf ? "PDF" : "Image";

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"{displayName}:{Path.GetFileName(absolutePath)}",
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
