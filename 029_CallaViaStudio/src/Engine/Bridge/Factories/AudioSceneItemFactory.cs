/*
 * Turns a SharedAudio element into a scene item that draws through a canvas renderer from the
 * element type registry. The item also carries the audio provider of the element's media source,
 * if there is one. The renderer is returned as the result's disposable, so whoever takes the
 * result releases it along with the item.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Engine.Bridge.Factories;

/// <summary>
/// Creates an invisible renderer item for externally backed audio-only elements.
/// </summary>
public sealed class AudioSceneItemFactory : ISceneItemFactory
{
    public bool CanHandle(CallaVia.Studio.Domain.Elements.ElementType type) =>
        type == CallaVia.Studio.Domain.Elements.ElementType.SharedAudio;

    public SceneItemCreationResult Create(SceneItemCreationContext context)
    {
        CallaVia.Studio.Domain.Elements.SceneElement element = context.Element;
        IDirectCanvasRenderer renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);
        // If the media source is null or is not an IMediaSource, Audio stays null and the item is
        // still created.
        IAudioProvider? audio = (element.MediaSource as Interfaces.IMediaSource)?.AudioProvider;

        return new SceneItemCreationResult
        {
            Item = new SceneItem(context.ItemId)
            {
                Name = $"Audio:{element.Id}",
                CanvasRenderer = renderer,
                Audio = audio,
                AudioTrackMask = element.AudioTrackMask,
                Bounds = context.Bounds,
                ZIndex = element.ZIndex,
                Opacity = element.Opacity,
                Visible = element.EffectiveIsVisible
            },
            Disposable = renderer
        };
    }
}
