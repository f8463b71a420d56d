/*
 * Defines the contract for renderers that draw straight onto a Skia canvas, and a snapshot used to
 * decide whether cached recorded content still belongs to a given renderer. CanvasContentOwner
 * stores a weak identity of the renderer, its runtime type and its two ownership flags when
 * Capture is called. CanvasContentOwnership compares such a snapshot with a live renderer. The two
 * match if they are the same instance, or, when both declare owner-independent content keys, if
 * they share a runtime type; reusing a recording also requires both to say recorded content
 * outlives its owner.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Engine.SceneGraph;

public interface IDirectCanvasRenderer : IDisposable
{
    void UpdateLayout(SceneItemRenderContext ctx = default);

    void DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx = default);

    long RenderVersion { get; }

    CanvasContentKey GetContentKey(in SceneItemRenderContext context);

    bool HasVisibleContent => true;

    bool HasOwnerIndependentContentKey => false;

    /// <summary>
    /// Unless a renderer overrides it, recorded content outlives the owner exactly when the content
    /// key is owner-independent.
    /// </summary>
    bool RecordedContentOutlivesOwner => HasOwnerIndependentContentKey;

    long RecordedContentBytes => 0;

    float OverflowPadding => 0f;

    CanvasOverflowInsets OverflowInsets
    {
        get
        {
            // The default insets are uniform, so an OverflowPadding of 4 gives 4 on every side;
            // renderers override OverflowInsets for uneven margins.
            var padding = OverflowPadding;
            return new CanvasOverflowInsets(padding, padding, padding, padding);
        }
    }
}

internal readonly struct CanvasContentOwner
{
    private readonly WeakIdentity<IDirectCanvasRenderer> _instance;

    private CanvasContentOwner(
        WeakIdentity<IDirectCanvasRenderer> instance,
        Type rendererType,
        bool ownerIndependentContentKey,
        bool recordedContentOutlivesOwner)
    {
        _instance = instance;
        RendererType = rendererType;
        OwnerIndependentContentKey = ownerIndependentContentKey;
        RecordedContentOutlivesOwner = recordedContentOutlivesOwner;
    }

    internal Type RendererType { get; }

    internal bool OwnerIndependentContentKey { get; }

    internal bool RecordedContentOutlivesOwner { get; }

    internal static CanvasContentOwner Capture(
        IDirectCanvasRenderer renderer,
        in CanvasContentOwner previous)
    {
        // The flags are read from the renderer at capture time, so later changes to them do not
        // affect the stored snapshot.
        ArgumentNullException.ThrowIfNull(renderer);
        return new CanvasContentOwner(
            WeakIdentity<IDirectCanvasRenderer>.Capture(renderer, in previous._instance),
            renderer.GetType(),
            renderer.HasOwnerIndependentContentKey,
            renderer.RecordedContentOutlivesOwner);
    }

    internal bool IsInstance(IDirectCanvasRenderer renderer)
    {
        return _instance.Matches(renderer);
    }
}

internal static class CanvasContentOwnership
{
    internal static bool IsSameOwner(
        in CanvasContentOwner cached,
        IDirectCanvasRenderer renderer)
    {
        // Because && binds tighter than ||, an instance match alone is enough; otherwise both
        // flags and an exact runtime type match are required.
        return cached.OwnerIndependentContentKey &&
               renderer.HasOwnerIndependentContentKey &&
               cached.RendererType == renderer.GetType() ||
               cached.IsInstance(renderer);
    }

    internal static bool IsSameRecordingOwner(
        in CanvasContentOwner cached,
        IDirectCanvasRenderer renderer)
    {
        // This is stricter than IsSameOwner: a different instance of the same type qualifies only
        // if both sides also report that recorded content outlives the owner.
        return cached.OwnerIndependentContentKey &&
               renderer.HasOwnerIndependentContentKey &&
               cached.RendererType == renderer.GetType() &&
               cached.RecordedContentOutlivesOwner &&
               renderer.RecordedContentOutlivesOwner ||
               cached.IsInstance(renderer);
    }
}
