/*
 * Builds scene items for NativeModel3D elements by acquiring a video binding from the element's
 * media source, which must implement ISceneVideoBindingSource. The binding supplies the item's
 * video provider and is handed back as the disposable, so the caller who takes the result owns it.
 * A null result means the source does not match that interface or no binding was available.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a render item for native 3D elements.
/// Native model video follows the same composited video-source path as
/// Browser and Model3D elements.
/// </summary>
public sealed class NativeModel3DSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) => type == ElementType.NativeModel3D;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        if (element.MediaSource is not ISceneVideoBindingSource source)
        {
            return null;
        }

        // From here until the result is returned, this method is the only holder of the binding
        // and must release it if anything fails.
        SceneVideoBinding? binding = source.AcquireSceneVideoBinding();
        if (binding is null)
        {
            return null;
        }

        try
        {
            return new SceneItemCreationResult
            {
                Item = new SceneItem(context.ItemId)
                {
                    Name = $"NativeModel3D:{element.Id}",
                    Video = binding.VideoProvider,
                    Bounds = context.Bounds,
                    ZIndex = element.ZIndex,
                    Opacity = element.Opacity,
                    Visible = element.EffectiveIsVisible
                },
                Disposable = binding
            };
        }
        catch
        {
            // If building the result throws, the binding is disposed here before rethrowing,
            // because no caller has received it yet.
            binding.Dispose();
            throw;
        }
    }
}
