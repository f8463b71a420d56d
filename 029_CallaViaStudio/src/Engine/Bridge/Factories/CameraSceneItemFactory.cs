/*
 * Builds a scene item for a Camera element whose media source exposes a video provider. The item
 * copies the camera's stretch setting and the element's layout and visibility values. If there is
 * no media source or no video provider, the factory returns null and no item is made.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a video source item for Camera elements.
/// </summary>
public sealed class CameraSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.Camera;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;
        IMediaSource? mediaSource = element.MediaSource as IMediaSource;
        if (mediaSource is null) return null;

        IFrameSource? video = mediaSource.VideoProvider;
        if (video is null) return null;

        var cameraProps = element.GetProperties<CameraProperties>();
        // When GetProperties returns no CameraProperties, stretch falls back to 2, the same
        // default the NDI, screen capture and WebRTC factories use.
        int stretch = cameraProps?.Stretch ?? 2;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"Camera:{element.Id}",
                Video = video,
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
