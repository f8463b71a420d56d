/*
 * Draws a pointer tool's area marker: an ellipse filling the given bounds, or a cross path rotated
 * 45 degrees to form an × for deletion. Both are drawn with one white paint that uses difference
 * blending by default. Dispose releases the paint and the path.
 */
using System;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>绘制工具作用区域：普通工具画椭圆，删除工具画旋转 45° 的十字（×）。
/// 默认以差值混合绘制，使标记在任意背景上可见。</summary>
internal sealed class ToolAreaIndicator : IDisposable
{
    internal const float DeletionRadius = 12f;

    private readonly SKPaint _paint;
    private readonly SKPath _cross = new();

    /// <summary>
    /// Passing false draws plain white with normal source-over blending instead of difference.
    /// </summary>
    internal ToolAreaIndicator(bool invert = true)
    {
        _paint = new SKPaint
        {
            Color = SKColors.White,
            BlendMode = invert ? SKBlendMode.Difference : SKBlendMode.SrcOver,
            IsAntialias = true,
        };

        // 单位坐标系中的十字轮廓，绘制时缩放到目标区域。
        _cross.MoveTo(-0.85f, -0.15f);
        _cross.LineTo(-0.15f, -0.15f);
        _cross.LineTo(-0.15f, -0.85f);
        _cross.LineTo(0.15f, -0.85f);
        _cross.LineTo(0.15f, -0.15f);
        _cross.LineTo(0.85f, -0.15f);
        _cross.LineTo(0.85f, 0.15f);
        _cross.LineTo(0.15f, 0.15f);
        _cross.LineTo(0.15f, 0.85f);
        _cross.LineTo(-0.15f, 0.85f);
        _cross.LineTo(-0.15f, 0.15f);
        _cross.LineTo(-0.85f, 0.15f);
        _cross.Close();
    }

    internal void Draw(SKCanvas canvas, SKRect bounds, bool isDeletion)
    {
        if (!isDeletion)
        {
            canvas.DrawOval(bounds, _paint);
            return;
        }

        int saveCount = canvas.Save();
        try
        {
            // Transforms apply to the path in reverse order: it is rotated first, then scaled to
            // half the bounds, then moved to their centre. The × therefore stretches with
            // non-square bounds.
            canvas.Translate(bounds.MidX, bounds.MidY);
            canvas.Scale(bounds.Width / 2f, bounds.Height / 2f);
            canvas.RotateDegrees(45f);
            canvas.DrawPath(_cross, _paint);
        }
        finally
        {
            // Restores the canvas, so the transforms never leak to later drawing, even if DrawPath
            // throws.
            canvas.RestoreToCount(saveCount);
        }
    }

    public void Dispose()
    {
        _paint.Dispose();
        _cross.Dispose();
    }
}
