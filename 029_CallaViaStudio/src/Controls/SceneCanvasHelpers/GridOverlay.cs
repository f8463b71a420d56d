/*
 * Draws a composition guide over the scene: rule-of-thirds lines, a dashed safe-area rectangle and
 * a center crosshair. Every position is recomputed from the canvas size on each Render call. The
 * four pens are static and shared by all instances, and each shape is stroked twice, wide dark pen
 * first and thin light pen on top.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// 背景网格覆写层（程序员/设计师工具面板）。
/// 在场景内容之上叠加三等分线、安全区矩形以及居中的十字光标。
/// 渲染为只读视觉层：不声明任何指针命中区（<see cref="ICanvasOverlay.OnPointerPressed"/> 等方法均返回 false），
/// 因此鼠标与触控板手势点击都会继续"穿透"到下层内容，不会被遮挡或吃掉。
/// </summary>
public sealed class GridOverlay : ICanvasOverlay
{
    /// <summary>安全区矩形占画布四边的比例（画布宽 X 高的中央 90%）。</summary>
    public const double SafeAreaFraction = 0.9;

    // 十字光标臂长（DIP），两侧各延伸 14
    private const double CrosshairArm = 14;

    /// <summary>
    /// The 3-wide dark pen is drawn under the 1-wide line pen, leaving a dark fringe one unit wide
    /// on each side of every line. Both colors are partly transparent.
    /// </summary>
    private static readonly ImmutablePen _shadowPen = new(
        new ImmutableSolidColorBrush(Color.FromArgb(0x5A, 0x00, 0x00, 0x00)), 3, null,
        PenLineCap.Flat, PenLineJoin.Miter, 10);
    private static readonly ImmutablePen _linePen = new(
        new ImmutableSolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF)), 1, null,
        PenLineCap.Flat, PenLineJoin.Miter, 10);
    /// <summary>
    /// Both safe-area pens use the same 4-on, 4-off dash with zero offset, so the dark and light
    /// dashes line up.
    /// </summary>
    private static readonly ImmutablePen _safeShadowPen = new(
        new ImmutableSolidColorBrush(Color.FromArgb(0x5A, 0x00, 0x00, 0x00)), 3,
        new ImmutableDashStyle([4, 4], 0), PenLineCap.Flat, PenLineJoin.Miter, 10);
    private static readonly ImmutablePen _safeAreaPen = new(
        new ImmutableSolidColorBrush(Color.FromArgb(0x96, 0xFF, 0xD6, 0x4F)), 1,
        new ImmutableDashStyle([4, 4], 0), PenLineCap.Flat, PenLineJoin.Miter, 10);

    /// <summary>网格覆写层是否启用。</summary>
    public bool IsActive { get; set; }

    /// <summary>覆写层绘制顺序。</summary>
    public int ZOrder => 50;

    /// <summary>
    /// 绘制网格：先两遍描边（黑色阴影先画 → 白色细线后画）三等分垂直线 / 水平线，
    /// 再画安全区矩形（同样的双笔法），最后在画布正中央画一个双笔法十字光标（臂长 14 DIP）。
    /// </summary>
    public void Render(DrawingContext ctx, Size canvasSize)
    {
        if (!IsGeometryValid(canvasSize)) return;
        double w = canvasSize.Width;
        double h = canvasSize.Height;

        // 三等分垂直线与水平线：先两遍描边（先阴影、后白线）
        Span<double> vXs = stackalloc double[] { w / 3, 2 * w / 3 };
        // For a 900×600 canvas, the vertical lines fall at x 300 and 600 and the horizontal ones
        // at y 200 and 400. stackalloc keeps these pairs off the heap on every frame.
        Span<double> hYs = stackalloc double[] { h / 3, 2 * h / 3 };
        foreach (double x in vXs)
        {
            Point a = new(x, 0), b = new(x, h);
            ctx.DrawLine(_shadowPen, a, b);
            ctx.DrawLine(_linePen, a, b);
        }
        foreach (double y in hYs)
        {
            Point a = new(0, y), b = new(w, y);
            ctx.DrawLine(_shadowPen, a, b);
            ctx.DrawLine(_linePen, a, b);
        }

        // 安全区矩形：中央 90%（同样的双笔：黑色阴影虚线在后、暖黄虚线在前）
        var safe = ComputeSafeArea(canvasSize, SafeAreaFraction);
        // The brush is null, so only the outline is stroked and the content inside the safe area
        // stays uncovered.
        ctx.DrawRectangle(null, _safeShadowPen, safe);
        ctx.DrawRectangle(null, _safeAreaPen, safe);

        // 正中央十字光标（臂长 CrosshairArm DIP，两笔法）
        double cx = w / 2, cy = h / 2;
        ctx.DrawLine(_shadowPen, new Point(cx - CrosshairArm, cy), new Point(cx + CrosshairArm, cy));
        ctx.DrawLine(_linePen, new Point(cx - CrosshairArm, cy), new Point(cx + CrosshairArm, cy));
        ctx.DrawLine(_shadowPen, new Point(cx, cy - CrosshairArm), new Point(cx, cy + CrosshairArm));
        ctx.DrawLine(_linePen, new Point(cx, cy - CrosshairArm), new Point(cx, cy + CrosshairArm));
    }

    /// <summary>
    /// 画布几何的有限性守卫：宽高必须为有限正数。零尺寸/负尺寸的反推会使三等分位置与中心为 NaN/Infinity，
    /// 因此反推前必须先通过此校验（否则跳过整次 <see cref="Render"/>）。
    /// </summary>
    public static bool IsGeometryValid(Size canvasSize) =>
        double.IsFinite(canvasSize.Width) && double.IsFinite(canvasSize.Height)
        && canvasSize.Width > 0 && canvasSize.Height > 0;

    /// <summary>
    /// 安全区矩形：以画布中心为中心、边长为画布宽高各自按 <paramref name="fraction"/> 缩放的矩形
    /// （即每条边向中心各内缩 (1 - fraction) / 2 的比例）。
    /// </summary>
    public static Rect ComputeSafeArea(Size canvasSize, double fraction)
    {
        // Example: a 1000×500 canvas with fraction 0.9 gives inset 0.05 and Rect(50, 25, 900,
        // 450). The fraction is not range-checked, so 1 yields the full canvas and values above 1
        // give a rectangle that extends past it.
        double inset = (1 - fraction) / 2;
        return new Rect(canvasSize.Width * inset, canvasSize.Height * inset,
            canvasSize.Width * fraction, canvasSize.Height * fraction);
    }

    /// <summary>三等分线的精确坐标：<c>(extent / 3, 2 * extent / 3)</c>。</summary>
    public static (double First, double Second) ComputeThirds(double extent) => (extent / 3, 2 * extent / 3);

    /// <summary>始终返回 false：网格覆写层只读、不拦截任何指针，所有鼠标/触控操作都穿透到下层内容。</summary>
    public bool OnPointerPressed(PointerPressedEventArgs e, Point position) => false;

    /// <summary>始终返回 false：网格覆写层只读、不拦截任何指针，所有鼠标/触控操作都穿透到下层内容。</summary>
    public bool OnPointerMoved(PointerEventArgs e, Point position) => false;

    /// <summary>始终返回 false：网格覆写层只读、不拦截任何指针，所有鼠标/触控操作都穿透到下层内容。</summary>
    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position) => false;
}
