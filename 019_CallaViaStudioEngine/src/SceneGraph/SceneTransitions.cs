/*
 * Draws one frame of a transition between two scenes on a SkiaSharp canvas, given callbacks that
 * paint the outgoing and incoming scenes. The base class turns the time elapsed since construction
 * into progress, checks and eases any explicit progress, and owns two reusable paints plus the
 * resource references it is given. Fade and zoom build an isolated layer: the outgoing scene is
 * drawn at reduced alpha, and the incoming scene is added on top with a Plus blend. Slide and wipe
 * instead offset or clip each scene using geometry from SceneTransitionGeometry.Evaluate. Dispose
 * releases the paints and the resources.
 */
using System.Diagnostics;
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Base class for transitions between two scenes.
/// </summary>
public abstract class BaseSceneTransition : ISceneTransition, IDisposable, INativeSceneTransition
{
    /// <summary>
    /// Duration in milliseconds, used as the divisor for Progress and as the end point for
    /// IsComplete.
    /// </summary>
    private readonly float _durationMs;
    private bool _disposed;

    /// <summary>
    /// Alpha threshold under which a layer's contribution is skipped rather than blended.
    /// </summary>
    protected const byte AlphaThreshold = 2;

    protected readonly EasingType _easingType;
    /// <summary>
    /// These are disposed along with the paints in Dispose. The list may be null when the
    /// transition holds no extra resources.
    /// </summary>
    private readonly List<DisposableRef>? _resourceRefs;

    public abstract NativeTransitionDescriptor NativeDescriptor { get; }

    public abstract void Render(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null);

    /// <summary>
    /// The stopwatch starts at construction, so wall-clock progress counts from when the transition
    /// object is created, not from the first Render call.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    /// <summary>
    /// This paint is shared across frames and changed on each draw. Its Color alpha becomes the
    /// layer opacity for the outgoing scene in fade and zoom.
    /// </summary>
    protected readonly SKPaint _opacityPaint = new() { IsAntialias = true };
    /// <summary>
    /// The Plus blend adds the incoming layer to the outgoing one, so at eased progress 0.5 the
    /// result is 127/255 of the outgoing scene plus 128/255 of the incoming one.
    /// </summary>
    protected readonly SKPaint _additivePaint = new() { IsAntialias = true, BlendMode = SKBlendMode.Plus };

    protected BaseSceneTransition(
        SceneItem[] fromContentItems,
        float durationMs,
        EasingType easingType = EasingType.EaseInOut,
        List<DisposableRef>? resourceRefs = null,
        SceneItemRenderContext fromRenderContext = default,
        SceneSlideBackdrop fromBackdrop = default)
    {
        FromContentItems = fromContentItems;
        // A duration of at least 1 ms keeps Progress from dividing by zero. A requested 0 ms
        // becomes 1 ms and reports full progress after one millisecond.
        _durationMs = Math.Max(1, durationMs);
        _easingType = easingType;
        _resourceRefs = resourceRefs;
        FromRenderContext = fromRenderContext;
        FromBackdrop = fromBackdrop;
    }

    /// <summary>
    /// Gets the normalized eased progress of the transition.
    /// </summary>
    public virtual float EasedProgress => Easing.Apply(_easingType, Progress);

    /// <summary>
    /// Gets the easing applied to the transition progress.
    /// </summary>
    public EasingType EasingType => _easingType;

    public SceneItem[] FromContentItems { get; }
    public SceneItemRenderContext FromRenderContext { get; }

    public SceneSlideBackdrop FromBackdrop { get; }

    /// <summary>
    /// Normalized progress (0.0 → 1.0) of the transition, derived from elapsed wall-clock time.
    /// </summary>
    public float Progress => Math.Min(1f, (float)(_stopwatch.Elapsed.TotalMilliseconds / _durationMs));

    /// <summary>
    /// Returns true when the transition duration has elapsed.
    /// </summary>
    public bool IsComplete => _stopwatch.Elapsed.TotalMilliseconds >= _durationMs;

    /// <summary>
    /// By default, backdrop rendering is the same as Render. Fade and Zoom override this method and
    /// route Render back to it. A subclass that overrides both must keep one of them doing the
    /// drawing, or the two calls recurse.
    /// </summary>
    public virtual void RenderBackdrop(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
        => Render(canvas, width, height, renderFrom, renderTo, progress);

    /// <summary>
    /// An explicit progress must be finite and within [0,1], or ArgumentOutOfRangeException is
    /// thrown. With null, wall-clock Progress is used, which is already capped at 1. The chosen
    /// value is then run through the transition's easing.
    /// </summary>
    protected float ResolveEasedProgress(float? progress)
    {
        float requested = progress ?? Progress;
        if (!float.IsFinite(requested) || requested is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(progress));
        }

        return Easing.Apply(_easingType, requested);
    }

    /// <summary>
    /// After the first call, the flag makes later calls return early, so the paints and each
    /// resource reference are disposed only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _opacityPaint.Dispose();
        _additivePaint.Dispose();
        if (_resourceRefs is not null)
        {
            foreach (DisposableRef resourceRef in _resourceRefs)
            {
                resourceRef.Dispose();
            }
        }
    }
}

/// <summary>
/// Cross-fade transition. Inside one layer, the outgoing scene is drawn at opacity <c>(1 - t)</c> and the
/// incoming scene is added at opacity <c>t</c>. A scene whose opacity falls below the alpha threshold is skipped.
/// </summary>
public sealed class FadeTransition : BaseSceneTransition
{
    /// <summary>
    /// A crossfade has no direction, so the descriptor carries 0 in that slot.
    /// </summary>
    public override NativeTransitionDescriptor NativeDescriptor => new((int)CallaVia.Studio.Domain.Project.SceneTransitionKind.Crossfade, 0, EasingType);

    public FadeTransition(
        SceneItem[] fromContentItems,
        float durationMs,
        EasingType easing = EasingType.EaseInOut,
        List<DisposableRef>? resourceRefs = null,
        SceneItemRenderContext fromRenderContext = default,
        SceneSlideBackdrop fromBackdrop = default)
        : base(fromContentItems, durationMs, easing, resourceRefs, fromRenderContext, fromBackdrop)
    {
    }

    public override void RenderBackdrop(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
    {
            float easedProgress = ResolveEasedProgress(progress);

            var bounds = SKRect.Create(0, 0, width, height);
            // For example, eased progress 0.5 gives 255 * 0.5 = 127.5, which rounds to 128
            // incoming and 127 outgoing, and the two alphas always sum to 255. The clamp keeps the
            // byte cast within 0..255 even if the easing returns a value outside [0,1].
            byte incomingAlpha = (byte)MathF.Round(
                255 * Math.Clamp(easedProgress, 0f, 1f));
            byte outgoingAlpha = (byte)(255 - incomingAlpha);

            // The outer layer isolates the pair, so the Plus blend adds the incoming scene only to
            // the outgoing one, and the summed result is then composited onto the canvas normally.
            // The finally block keeps this save balanced if a render callback throws.
            canvas.SaveLayer(bounds, null);
            try
            {
                // An alpha of 0 or 1 skips that scene entirely, so at either end of the fade only
                // one scene is rendered.
                if (outgoingAlpha >= AlphaThreshold)
                {
                    _opacityPaint.Color = SKColors.White.WithAlpha(outgoingAlpha);
                    canvas.SaveLayer(bounds, _opacityPaint);
                    renderFrom(canvas);
                    canvas.Restore();
                }

                if (incomingAlpha >= AlphaThreshold)
                {
                    _additivePaint.Color = SKColors.White.WithAlpha(incomingAlpha);
                    canvas.SaveLayer(bounds, _additivePaint);
                    renderTo(canvas);
                    canvas.Restore();
                }
            }
            finally
            {
                canvas.Restore();
            }
    }

    public override void Render(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
        => RenderBackdrop(canvas, width, height, renderFrom, renderTo, progress);
}

/// <summary>
/// Transition that slides the outgoing and incoming scenes along a direction axis, using offsets from the
/// transition geometry. Each scene is clipped to the scene bounds.
/// </summary>
public sealed class SlideTransition(
    SceneItem[] fromContentItems,
    float durationMs,
    TransitionDirection direction = TransitionDirection.Left,
    EasingType easing = EasingType.EaseInOut,
    List<DisposableRef>? resourceRefs = null,
    SceneItemRenderContext fromRenderContext = default,
    SceneSlideBackdrop fromBackdrop = default)
    : BaseSceneTransition(fromContentItems, durationMs, easing, resourceRefs, fromRenderContext, fromBackdrop)
{
    public readonly TransitionDirection Direction = direction;

    public override NativeTransitionDescriptor NativeDescriptor =>
        new((int)SceneTransitionKind.Slide, (int)Direction, EasingType);

    public override void Render(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
    {
        // The geometry gives each scene offsets as fractions of the frame size. For example,
        // OffsetX -0.5 at width 1920 shifts that scene 960 pixels left.
        SceneTransitionFrame frame = SceneTransitionGeometry.Evaluate(
            (int)SceneTransitionKind.Slide,
            (int)Direction,
            ResolveEasedProgress(progress));
        // Both scenes are offset by their frame transform and clipped to the scene bounds.
        canvas.Save();
        canvas.Translate(
            frame.From.OffsetX * width,
            frame.From.OffsetY * height);
        // Clipping after the translate places the clip in the shifted coordinates, so each scene
        // is cut at its own moved edges rather than at the canvas edges.
        canvas.ClipRect(
            SKRect.Create(width, height),
            antialias: false);
        renderFrom(canvas);
        canvas.Restore();

        canvas.Save();
        canvas.Translate(
            frame.To.OffsetX * width,
            frame.To.OffsetY * height);
        canvas.ClipRect(
            SKRect.Create(width, height),
            antialias: false);
        renderTo(canvas);
        canvas.Restore();
    }
}

/// <summary>
/// Transition that reveals the incoming scene by progressively clipping both scenes along a direction axis,
/// with hard, non-antialiased edges.
/// </summary>
public sealed class WipeTransition(
    SceneItem[] fromContentItems,
    float durationMs,
    TransitionDirection direction = TransitionDirection.Left,
    EasingType easing = EasingType.EaseInOut,
    List<DisposableRef>? resourceRefs = null,
    SceneItemRenderContext fromRenderContext = default,
    SceneSlideBackdrop fromBackdrop = default)
    : BaseSceneTransition(fromContentItems, durationMs, easing, resourceRefs, fromRenderContext, fromBackdrop)
{
    public readonly TransitionDirection Direction = direction;

    public override NativeTransitionDescriptor NativeDescriptor =>
        new((int)SceneTransitionKind.Wipe, (int)Direction, EasingType);

    public override void Render(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
    {
        // Wipe geometry supplies normalized clip edges for each scene instead of offsets. Both
        // scenes draw in place, and only their visible regions change.
        SceneTransitionFrame frame = SceneTransitionGeometry.Evaluate(
            (int)SceneTransitionKind.Wipe,
            (int)Direction,
            ResolveEasedProgress(progress));
        canvas.Save();
        canvas.ClipRect(Clip(frame.From, width, height), antialias: false);
        renderFrom(canvas);
        canvas.Restore();

        canvas.Save();
        canvas.ClipRect(Clip(frame.To, width, height), antialias: false);
        renderTo(canvas);
        canvas.Restore();
    }

    /// <summary>
    /// Converts normalized left, top, right and bottom edges to pixels. For example, ClipRight 0.25
    /// at width 1920 puts the right edge at x = 480.
    /// </summary>
    private static SKRect Clip(SceneTransitionTransform transform, int width, int height) =>
        new(
            transform.ClipLeft * width,
            transform.ClipTop * height,
            transform.ClipRight * width,
            transform.ClipBottom * height);
}

/// <summary>
/// Transition that combines a zoom from the transition geometry with a cross-fade.
/// Fades use the same active-layer capping as <see cref="FadeTransition"/>.
/// </summary>
public sealed class ZoomTransition : BaseSceneTransition
{
    public override NativeTransitionDescriptor NativeDescriptor => new((int)CallaVia.Studio.Domain.Project.SceneTransitionKind.Zoom, 0, EasingType);

    public ZoomTransition(
        SceneItem[] fromContentItems,
        float durationMs,
        EasingType easing = EasingType.EaseInOut,
        List<DisposableRef>? resourceRefs = null,
        SceneItemRenderContext fromRenderContext = default,
        SceneSlideBackdrop fromBackdrop = default)
        : base(fromContentItems, durationMs, easing, resourceRefs, fromRenderContext, fromBackdrop)
    {
    }

    public override void RenderBackdrop(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
    {
            float easedProgress = ResolveEasedProgress(progress);
            // Zoom geometry supplies offsets and a uniform scale for each scene. The alphas follow
            // the same rounding and threshold as the cross-fade.
            SceneTransitionFrame frame = SceneTransitionGeometry.Evaluate(
                (int)SceneTransitionKind.Zoom,
                0,
                easedProgress);

            var bounds = SKRect.Create(0, 0, width, height);
            byte incomingAlpha = (byte)MathF.Round(
                255 * Math.Clamp(easedProgress, 0f, 1f));
            byte outgoingAlpha = (byte)(255 - incomingAlpha);

            canvas.SaveLayer(bounds, null);
            try
            {
                if (outgoingAlpha >= AlphaThreshold)
                {
                    _opacityPaint.Color = SKColors.White.WithAlpha(outgoingAlpha);
                    canvas.SaveLayer(bounds, _opacityPaint);
                    // The translate comes before the scale, so scaling happens about the shifted
                    // origin. The clip that follows is in scaled coordinates and grows or shrinks
                    // with the scene. The matching Restore undoes both transforms before the next
                    // scene is drawn.
                    canvas.Translate(
                        frame.From.OffsetX * width,
                        frame.From.OffsetY * height);
                    canvas.Scale(frame.From.Scale, frame.From.Scale);
                    canvas.ClipRect(bounds);
                    renderFrom(canvas);
                    canvas.Restore();
                }

                if (incomingAlpha >= AlphaThreshold)
                {
                    _additivePaint.Color = SKColors.White.WithAlpha(incomingAlpha);
                    canvas.SaveLayer(bounds, _additivePaint);
                    canvas.Translate(
                        frame.To.OffsetX * width,
                        frame.To.OffsetY * height);
                    canvas.Scale(frame.To.Scale, frame.To.Scale);
                    canvas.ClipRect(bounds);
                    renderTo(canvas);
                    canvas.Restore();
                }
            }
            finally
            {
                canvas.Restore();
            }
    }

    public override void Render(
        SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom,
        Action<SKCanvas> renderTo,
        float? progress = null)
        => RenderBackdrop(canvas, width, height, renderFrom, renderTo, progress);
}
