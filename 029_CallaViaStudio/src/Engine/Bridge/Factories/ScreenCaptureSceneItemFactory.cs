/*
 * Builds a scene item for a screen or window capture element, but only when its media source
 * exists and exposes a video provider; otherwise it returns null. The item carries no audio. It
 * takes its stretch from ScreenCaptureProperties and the rest of its layout and visibility from
 * the element.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates a <see cref="SceneItem"/> for screen/window capture elements.
/// </summary>
public sealed class ScreenCaptureSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(ElementType type) =>
        type == ElementType.ScreenCapture;

    public SceneItemCreationResult? Create(SceneItemCreationContext context)
    {
        SceneElement element = context.Element;

        var mediaSource = element.MediaSource as IMediaSource;
        // Each of these two early returns means no item is made, and the caller gets null instead
        // of an item without video.
        if (mediaSource is null) return null;

        var video = mediaSource.VideoProvider;
        if (video is null) return null;

        var captureProps = element.GetProperties<ScreenCaptureProperties>();
        // Stretch defaults to 2 when the element has no ScreenCaptureProperties.
        int stretch = captureProps?.Stretch ?? 2;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"ScreenCapture:{element.Id}",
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
