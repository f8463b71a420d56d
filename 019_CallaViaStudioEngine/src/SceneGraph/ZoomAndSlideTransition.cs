/*
 * Renders a zoom-and-slide scene transition by drawing the outgoing scene and then the incoming
 * scene. Each one is offset and scaled by a frame that the shared transition geometry computes
 * from kind, direction, easing and progress. The direction is checked at construction and reused
 * for the native descriptor and for easing.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Zoom and slide transition executor with scene-space zoom and lateral travel.
/// </summary>
public sealed class ZoomAndSlideTransition : BaseSceneTransition
{
    public override NativeTransitionDescriptor NativeDescriptor => new((int)SceneTransitionKind.ZoomAndSlide, (int)Direction, EasingType);

    public TransitionDirection Direction { get; }

    public ZoomAndSlideTransition(
        SceneItem[] fromContentItems,
        float durationMs,
        TransitionDirection direction = TransitionDirection.Left,
        EasingType easing = EasingType.EaseInOutQuad,
        List<DisposableRef>? resourceRefs = null,
        SceneItemRenderContext fromRenderContext = default,
        SceneSlideBackdrop fromBackdrop = default)
        : base(fromContentItems, durationMs, easing, resourceRefs, fromRenderContext, fromBackdrop)
    {
        // This rejects integer casts that match no enum member, since the direction is later
        // passed on as an int.
        if (!Enum.IsDefined(direction))
            throw new ArgumentOutOfRangeException(nameof(direction));
        Direction = direction;
    }

    public override float EasedProgress =>
        SceneTransitionGeometry.Ease((int)SceneTransitionKind.ZoomAndSlide, EasingType, Progress, (int)Direction);

    public override void Render(SKCanvas canvas, int width, int height, Action<SKCanvas> renderFrom, Action<SKCanvas> renderTo, float? progress = null)
    {
        // An explicit progress overrides the transition's own, so any point of the transition can
        // be rendered.
        var frame = SceneTransitionGeometry.EvaluateRaw(
            (int)SceneTransitionKind.ZoomAndSlide,
            (int)Direction,
            EasingType,
            progress ?? Progress);
        // Both passes restore to this count, so saves a render callback leaves open cannot leak
        // its transform or clip into the next pass or back to the caller.
        var baseline = canvas.SaveCount;
        canvas.Save();
        try
        {
            // Offsets are fractions of the output size converted to pixels. The clip comes after
            // scaling, so it bounds the scene's own width-by-height area in transformed space.
            canvas.Translate(frame.From.OffsetX * width, frame.From.OffsetY * height);
            canvas.Scale(frame.From.Scale, frame.From.Scale);
            canvas.ClipRect(SKRect.Create(width, height));
            renderFrom(canvas);
        }
        finally { canvas.RestoreToCount(baseline); }

        // The incoming scene is drawn second, so it covers the outgoing one wherever they overlap.
        canvas.Save();
        try
        {
            canvas.Translate(frame.To.OffsetX * width, frame.To.OffsetY * height);
            canvas.Scale(frame.To.Scale, frame.To.Scale);
            canvas.ClipRect(SKRect.Create(width, height));
            renderTo(canvas);
        }
        finally { canvas.RestoreToCount(baseline); }
    }
}
