/*
 * Builds a scene item for an NdiSource element from the video and audio providers of its media
 * source. The item also takes the element's audio track mask and the stretch value from its
 * NdiSourceProperties. No item is made without a media source or video provider, but audio is
 * optional and may be null. The factory hands nothing to the caller for disposal.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for NDI source elements.
/// </summary>
public sealed class NdiSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.NdiSource;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        var mediaSource = element.MediaSource as IMediaSource;
        if (mediaSource is null) return null;

        var video = mediaSource.VideoProvider;
        if (video is null) return null;

        var audio = mediaSource.AudioProvider;
        var ndiProps = element.GetProperties<NdiSourceProperties>();
        // If the properties are missing, stretch falls back to 2, matching the camera and screen
        // capture factories.
        int stretch = ndiProps?.Stretch ?? 2;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"Ndi:{element.Id}",
                Video = video,
                Audio = audio,
                AudioTrackMask = element.AudioTrackMask,
                Stretch = stretch,
                Bounds = context.Bounds,
                ZIndex = element.ZIndex,
                Opacity = element.Opacity,
                Visible = element.EffectiveIsVisible
            },
            Disposable = null,
            Unsubscribers = null
        };
    }
}
