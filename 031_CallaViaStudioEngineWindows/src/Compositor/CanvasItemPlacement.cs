/*
 * Computes where a canvas item lands on an integer-sized render target and how large its backing
 * surface must be. Snap mode rounds the normalized position and size to whole pixels and rewrites
 * the normalized rectangle from those pixels. Otherwise the surface is sized from the content
 * times its scale, and the rectangle passes through unchanged. Both paths clamp the surface to
 * between one pixel and the render-target extent, and take the draw scale as surface size over
 * content size.
 */
using System;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Pure placement arithmetic for a canvas item on an integer render target.
///
/// <para>
/// Takes the render-target extent plus normalized transforms and yields the
/// surface extent, the placed rectangle and the draw scale. The arithmetic is
/// Vortice-free so it can be exercised headless.
/// </para>
/// </summary>
public static class CanvasItemPlacement
{
    public static Result Compute(
        float dx,
        float dy,
        float dw,
        float dh,
        int rtWidth,
        int rtHeight,
        float contentW,
        float contentH,
        float scaleX,
        float scaleY,
        bool snap)
    {
        // Every failing check reports contentW as the parameter name, whichever input was bad; dw
        // and dh may be zero or negative here and fall back to a one-pixel surface later.
        if (rtWidth <= 0 || rtHeight <= 0
            || !(contentW > 0f) || !(contentH > 0f)
            || !float.IsFinite(contentW)
            || !float.IsFinite(contentH)
            || !float.IsFinite(dx) || !float.IsFinite(dy)
            || !float.IsFinite(dw) || !float.IsFinite(dh)
            || !float.IsFinite(scaleX) || !float.IsFinite(scaleY))
        {
            throw new ArgumentOutOfRangeException(
                nameof(contentW),
                "Canvas item placement requires finite positive dimensions.");
        }

        if (snap)
        {
            // Example: with rtWidth 1920, dx 0.1 and dw 0.25, the offset is 192 pixels and the
            // surface 480 pixels, giving Dx 0.1, Dw 0.25 and DrawScaleX of 480 over contentW.
            var dxPixel = MathF.Round(dx * rtWidth);
            var dyPixel = MathF.Round(dy * rtHeight);
            var surfaceWidth = ResolveSurfaceExtent(
                dw * (double)rtWidth,
                rtWidth,
                round: true);
            var surfaceHeight = ResolveSurfaceExtent(
                dh * (double)rtHeight,
                rtHeight,
                round: true);
            return new Result(
                SurfW: surfaceWidth,
                SurfH: surfaceHeight,
                Dx: dxPixel / rtWidth,
                Dy: dyPixel / rtHeight,
                Dw: surfaceWidth / (float)rtWidth,
                Dh: surfaceHeight / (float)rtHeight,
                DrawScaleX: surfaceWidth / contentW,
                DrawScaleY: surfaceHeight / contentH);
        }

        var width = ResolveSurfaceExtent(
            contentW * (double)scaleX,
            rtWidth,
            round: false);
        var height = ResolveSurfaceExtent(
            contentH * (double)scaleY,
            rtHeight,
            round: false);
        return new Result(
            SurfW: width,
            SurfH: height,
            Dx: dx,
            Dy: dy,
            Dw: dw,
            Dh: dh,
            DrawScaleX: width / contentW,
            DrawScaleY: height / contentH);
    }

    private static int ResolveSurfaceExtent(
        double requested,
        int renderTargetExtent,
        bool round)
    {
        if (!double.IsFinite(requested)
            || requested <= 0
            || renderTargetExtent <= 0)
        {
            return 1;
        }

        // Snap uses round-to-nearest, with midpoints going to even by default; non-snap uses
        // ceiling, so a requested 123.4 becomes 124, not 123.
        var bounded = round ? Math.Round(requested) : Math.Ceiling(requested);
        return (int)Math.Clamp(bounded, 1, renderTargetExtent);
    }

    public readonly record struct Result(
        int SurfW,
        int SurfH,
        float Dx,
        float Dy,
        float Dw,
        float Dh,
        float DrawScaleX,
        float DrawScaleY);
}
