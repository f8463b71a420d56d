/*
 * Builds a scene item for a Video element from the providers of its media source and the stretch
 * stored in its MediaProperties. Unlike the camera, NDI and screen capture factories, it never
 * returns null. If the element has no media source, Video and Audio are left null on the item. It
 * returns no disposable, so the caller has nothing to release.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for external video elements.
/// </summary>
public sealed class VideoSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Video;

    public SceneItemCreationResult Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;
        var mediaSource = element.MediaSource as IMediaSource;
        var video = mediaSource?.VideoProvider;
        var audio = mediaSource?.AudioProvider;

        var media = element.GetProperties<MediaProperties>();
        // Stretch is read directly, with no fallback to 2, so the element must always supply
        // MediaProperties.
        int stretch = media.Stretch;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"Video:{element.Id}",
                Video = video,
                Audio = audio,
                AudioTrackMask = element.AudioTrackMask,
                Stretch = stretch,
                Bounds = context.Bounds,
                ZIndex = element.ZIndex,
                Opacity = element.Opacity,
                Visible = element.EffectiveIsVisible
            },
            Unsubscribers = null
        };
    }
}
