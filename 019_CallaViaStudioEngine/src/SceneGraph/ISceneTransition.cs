using SkiaSharp;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Scene transition interface, defines core capabilities for transition effects between scenes
/// </summary>
public interface ISceneTransition : IDisposable
{
    /// <summary>
    /// Current transition progress (0.0 to 1.0)
    /// </summary>
    float Progress { get; }

    /// <summary>
    /// Whether transition is complete
    /// </summary>
    bool IsComplete { get; }

    /// <summary>
    /// Items animated during the source-slide transition.
    /// </summary>
    SceneItem[] FromContentItems { get; }

    /// <summary>
    /// Render context for <see cref="FromContentItems"/>.
    /// </summary>
    SceneItemRenderContext FromRenderContext { get; }

    /// <summary>
    /// Render transition effect onto canvas
    /// </summary>
    /// <param name="canvas">Target canvas</param>
    /// <param name="width">Canvas width</param>
    /// <param name="height">Canvas height</param>
    /// <param name="renderFrom">Callback to render source slide content</param>
    /// <param name="renderTo">Callback to render target slide content</param>
    /// <param name="progress">Optional progress override (if null, uses internal progress)</param>
    void Render(SKCanvas canvas, int width, int height,
                Action<SKCanvas> renderFrom, Action<SKCanvas> renderTo,
                float? progress = null);

    /// <summary>
    /// Source background captured before the source slide started running.
    /// Prevents low-z infinite transform layers from becoming both transition
    /// sides once the source slide is animated.
    /// </summary>
    SceneSlideBackdrop FromBackdrop => default;

    /// <summary>
    /// Render an unchanged background and the animated slide layers.  The
    /// default implementation preserves compatibility for existing transitions.
    /// </summary>
    void RenderBackdrop(SKCanvas canvas, int width, int height,
                        Action<SKCanvas> renderFrom, Action<SKCanvas> renderTo,
                        float? progress = null)
    {
        // Falls back to the ordinary render, so transitions that do not override this method draw
        // the source side without a separately captured backdrop.
        Render(canvas, width, height, renderFrom, renderTo, progress);
    }
}
