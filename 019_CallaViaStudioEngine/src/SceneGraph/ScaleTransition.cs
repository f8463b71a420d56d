/*
 * Draws a scale-based slide transition on a Skia canvas. The shared transition geometry turns
 * progress into one pose for the outgoing slide and one for the incoming slide. Each slide
 * callback is then drawn under its own translated, scaled and clipped canvas state.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Engine.SceneGraph;

public sealed class ScaleTransition : BaseSceneTransition
{
    public override NativeTransitionDescriptor NativeDescriptor =>
        new(5, 0, EasingType);

    public ScaleTransition(SceneItem[] fromContentItems, float durationMs,
        EasingType easing = EasingType.Linear,
        List<DisposableRef>? resourceRefs = null,
        SceneItemRenderContext fromRenderContext = default,
        SceneSlideBackdrop fromBackdrop = default)
        : base(fromContentItems, durationMs, easing, resourceRefs, fromRenderContext, fromBackdrop)
    {
    }

    public override void Render(SKCanvas canvas, int width, int height,
        Action<SKCanvas> renderFrom, Action<SKCanvas> renderTo,
        float? progress = null)
    {
        // This passes the same three values as NativeDescriptor. An explicit progress argument
        // takes precedence over the transition's own Progress.
        SceneTransitionFrame frame = SceneTransitionGeometry.EvaluateRaw(
            5, 0, EasingType, progress ?? Progress);
        Draw(canvas, width, height, frame.From, renderFrom);
        // The incoming slide is drawn second, so it paints over the outgoing one.
        Draw(canvas, width, height, frame.To, renderTo);
    }

    private static void Draw(SKCanvas canvas, int width, int height,
        SceneTransitionTransform pose, Action<SKCanvas> render)
    {
        // Writing this as !(Scale > 0) makes zero, negative and NaN scales all skip drawing.
        if (!(pose.Scale > 0))
            return;

        int save = canvas.Save();
        try
        {
            canvas.Translate(
                pose.OffsetX * width,
                pose.OffsetY * height);
            canvas.Scale(pose.Scale, pose.Scale);
            // The clip comes after Scale, so it is measured in scaled units. At scale 0.5, the
            // width by height rectangle covers half the canvas on screen, starting at the
            // translated offset.
            canvas.ClipRect(
                SKRect.Create(width, height),
                SKClipOperation.Intersect);
            render(canvas);
        }
        finally
        {
            // Restoring to the saved count in finally undoes the transform and clip even if render
            // throws, along with any saves the callback left open.
            canvas.RestoreToCount(save);
        }
    }
}
