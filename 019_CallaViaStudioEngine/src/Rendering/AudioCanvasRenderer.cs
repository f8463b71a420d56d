/*
 * Satisfies the direct-canvas renderer contract for audio elements with empty layout, drawing and
 * disposal, so audio items can sit in the scene graph without producing any pixels.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>Direct-canvas renderer for audio elements; it draws nothing on the canvas.</summary>
public sealed class AudioCanvasRenderer(SceneElement element) : IDirectCanvasRenderer
{
    public long RenderVersion => 1;
    /// <summary>
    /// Every content part is defaulted and the version is the constant 1, so the key is identical
    /// for every context passed in.
    /// </summary>
    public CanvasContentKey GetContentKey(in SceneItemRenderContext context) =>
        new(RenderVersion,
            PaintContent: default,
            GeometryContent: default,
            Text: default,
            SecondaryText: default,
            TertiaryText: default,
            Image: default);
    public void UpdateLayout(SceneItemRenderContext ctx = default) { }
    public void DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx = default) { }
    public void Dispose() { }
}
