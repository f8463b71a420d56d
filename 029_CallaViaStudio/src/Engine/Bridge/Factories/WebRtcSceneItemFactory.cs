/*
 * Builds a scene item for a WebRTC meeting participant from the video and audio providers of its
 * media source. The stretch comes from WebRtcSourceProperties and falls back to 2. No item is made
 * unless a video provider exists, and no disposable is returned.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for WebRTC meeting participant elements.
/// </summary>
public sealed class WebRtcSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.WebRtcSource;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;
        IMediaSource? mediaSource = element.MediaSource as IMediaSource;
        IFrameSource? video = mediaSource?.VideoProvider;
        // This check also proves that mediaSource is not null, which is what makes the
        // null-forgiving use of mediaSource in the Audio line below hold.
        if (video is null) return null;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"WebRtc:{element.Id}",
                Video = video,
                Audio = mediaSource!.AudioProvider,
                AudioTrackMask = element.AudioTrackMask,
                Stretch = element.GetProperties<WebRtcSourceProperties>()?.Stretch ?? 2,
                Bounds = context.Bounds,
                ZIndex = element.ZIndex,
                Opacity = element.Opacity,
                Visible = element.EffectiveIsVisible
            }
        };
    }
}
