/*
 * Builds scene items for Browser and Model3D elements from the video and audio providers of the
 * element's media source. It sets no canvas renderer and no Disposable, so the item only refers to
 * providers that the caller does not have to release.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a video source item for CEF-backed Browser and Model3D elements.
/// </summary>
public sealed class BrowserSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Browser || type == ElementType.Model3D;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;
        IMediaSource? mediaSource = element.MediaSource as IMediaSource;
        IFrameSource? video = mediaSource?.VideoProvider;

        // Model3D must expose a shared frame source.
        if (video is null && element.Type == ElementType.Model3D)
        {
            // Null means no item is made for this element. A Browser element with no video still
            // gets an item, with Video left null.
            return null;
        }

        IAudioProvider? audio = mediaSource?.AudioProvider;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = element.Type == ElementType.Model3D
                    ? $"Model3D:{element.Id}"
                    : $"Browser:{element.Id}",
                Video = video,
                Audio = audio,
                AudioTrackMask = element.AudioTrackMask,
                Bounds = context.Bounds,
                ZIndex = element.ZIndex,
                Opacity = element.Opacity,
                Visible = element.EffectiveIsVisible
            },
            Unsubscribers = null
        };
    }
}
