using System;
using System.Buffers;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Recording.Components;

/// <summary>
/// 捕获的 Avalonia UI 元素 - 严格匹配 OBS CaptureUI 机制
/// 核心设计：
/// 1. 每个捕获实例独立资源 (RenderTargetBitmap, 像素缓冲区)
/// 2. 递归渲染控件树到 RenderTargetBitmap
/// </summary>
public sealed class UICapture : IDisposable
{
    // 目标 Avalonia UI 元素
    private readonly Visual _captureTarget;

    // 每个 capture 实例的独立渲染资源（OBS: gs_texrender_t, gs_stagesurf_t）
    private RenderTargetBitmap? _renderTarget;
    /// <summary>
    /// Rented from the shared ArrayPool, so its length can exceed Width*Height*4; only the first
    /// Width*Height*4 bytes hold a frame, and it must be returned to the pool, never dropped.
    /// </summary>
    private byte[]? _pixelBuffer;

    /// <summary>捕获宽度</summary>
    public int Width { get; }

    /// <summary>捕获高度</summary>
    public int Height { get; }

    /// <summary>
    /// Guards surface creation and release only; CaptureFrame does not take it, so releasing
    /// surfaces during a capture is not excluded by this lock.
    /// </summary>
    private readonly object _surfaceLock = new();

    /// <summary>
    /// 创建 UI 捕获实例
    /// </summary>
    /// <param name="captureTarget">要捕获的 Avalonia UI 元素</param>
    /// <param name="width">捕获宽度（像素）</param>
    /// <param name="height">捕获高度（像素）</param>
    public UICapture(Visual captureTarget, int width, int height)
    {
        _captureTarget = captureTarget ?? throw new ArgumentNullException(nameof(captureTarget));

        if (width <= 0)
            throw new ArgumentException("Width must be positive", nameof(width));
        Width = width;

        if (height <= 0)
            throw new ArgumentException("Height must be positive", nameof(height));
        Height = height;
    }

    /// <summary>
    /// 确保捕获资源已创建（OBS: create_ui_video_tex）
    /// </summary>
    public void EnsureSurfaces()
    {
        lock (_surfaceLock)
        {
            // Checked inside the lock so a Dispose that has already released the surfaces cannot
            // be followed by re-creating them.
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(UICapture));

            // Create RenderTargetBitmap
            _renderTarget ??= new RenderTargetBitmap(
                new PixelSize(Width, Height),
                new Vector(96, 96));  // Standard DPI

            // Create pixel buffer for readback
            var requiredSize = Width * Height * 4; // BGRA
            // A larger buffer already in hand is kept; only a too-small one is swapped, and the
            // old one goes back to the pool first so it is not leaked.
            if (_pixelBuffer == null || _pixelBuffer.Length < requiredSize)
            {
                if (_pixelBuffer != null)
                    ArrayPool<byte>.Shared.Return(_pixelBuffer);

                _pixelBuffer = ArrayPool<byte>.Shared.Rent(requiredSize);
            }
        }
    }

    /// <summary>
    /// 捕获帧到 CPU buffer（OBS: gs_stage_texture + gs_stagesurface_map）
    /// </summary>
    /// <returns>BGRA 像素数据（调用方不应修改）</returns>
    public byte[]? CaptureFrame()
    {
        // Returns null until EnsureSurfaces has run, or after ReleaseSurfaces or Dispose, so
        // callers must treat null as "no frame".
        if (_isDisposed || _renderTarget == null || _pixelBuffer == null)
            return null;

        // Toggle "Capturing Mode" and ensure cleanup
        InkCanvas.IsCapturingForRecording = true;
        // The flag is static, so it is raised for every InkCanvas while a frame renders; the
        // finally lowers it even if rendering or readback throws.
        try
        {
            // Render UI tree to RenderTargetBitmap
            using (var ctx = _renderTarget.CreateDrawingContext())
            {
                // Clear background with transparency
                ctx.FillRectangle(
                    Brushes.Transparent,
                    new Rect(0, 0, Width, Height));

                // Set clipping to capture bounds
                ctx.PushClip(new Rect(0, 0, Width, Height));

                // Base resolution (Design Resolution) for automatic scaling
                const double BaseWidth = 1920d;
                const double BaseHeight = 1080d;

                // Content is laid out at 1920x1080 and scaled to the capture size, e.g. 1280x720
                // gives 0.667 on both axes; a non-16:9 size stretches unevenly.
                double scaleX = (double)Width / BaseWidth;
                double scaleY = (double)Height / BaseHeight;

                // The 0.001 tolerance skips the transform when the capture is already at the
                // design size, so 1920x1080 renders unscaled.
                if (Math.Abs(scaleX - 1.0) > 0.001 || Math.Abs(scaleY - 1.0) > 0.001)
                {
                    ctx.PushTransform(Matrix.CreateScale(scaleX, scaleY));
                }

                // Recursively render all visible elements
                foreach (var child in _captureTarget.GetVisualChildren())
                {
                    // Allow elements to hide themselves from capture (e.g., Ink Mode overlay)
                    // Implicitly skip ISlideElement.IsIncludedInCapture == false
                    if (child.IsVisible && child.Opacity > 0)
                    {
                        // The clip passed down stays in design units because the scale transform
                        // above maps it to the target size.
                        RenderVisualTree(ctx, child, new Rect(0, 0, 1920, 1080));
                    }
                }
            }

            // Copy BGRA pixels to CPU buffer
            CopyPixelsToBuffer();

            // The same pooled array is returned every call and overwritten by the next capture, so
            // a caller must copy or finish with it first.
            return _pixelBuffer;
        }
        finally
        {
            InkCanvas.IsCapturingForRecording = false;
        }
    }

    /// <summary>
    /// Same steps as CaptureFrame, but each child is drawn by the supplied renderer instead of the
    /// built-in recursion.
    /// </summary>
    public byte[]? CaptureFrameWithRenderer(IVisualTreeRenderer renderer)
    {
        if (_isDisposed || _renderTarget == null || _pixelBuffer == null || renderer == null)
            return null;

        InkCanvas.IsCapturingForRecording = true;
        try
        {
            using (var ctx = _renderTarget.CreateDrawingContext())
            {
                ctx.FillRectangle(
                    Brushes.Transparent,
                    new Rect(0, 0, Width, Height));

                ctx.PushClip(new Rect(0, 0, Width, Height));

                const double BaseWidth = 1920d;
                const double BaseHeight = 1080d;

                double scaleX = (double)Width / BaseWidth;
                double scaleY = (double)Height / BaseHeight;

                if (Math.Abs(scaleX - 1.0) > 0.001 || Math.Abs(scaleY - 1.0) > 0.001)
                {
                    ctx.PushTransform(Matrix.CreateScale(scaleX, scaleY));
                }

                foreach (var child in _captureTarget.GetVisualChildren())
                {
                    if (child.IsVisible && child.Opacity > 0)
                    {
                        renderer.RenderVisualTree(ctx, child, new Rect(0, 0, 1920, 1080));
                    }
                }
            }

            CopyPixelsToBuffer();
            return _pixelBuffer;
        }
        finally
        {
            InkCanvas.IsCapturingForRecording = false;
        }
    }

    /// <summary>
    /// 将 RenderTargetBitmap 像素复制到 CPU 缓冲区
    /// </summary>
    private unsafe void CopyPixelsToBuffer()
    {
        if (_renderTarget == null || _pixelBuffer == null)
            return;

        // 使用 RenderTargetBitmap.CopyPixels（公开方法）直接复制到 CPU 缓冲区
        // PixelRect uses left-top coordinates (not center), so start at 0,0
        fixed (byte* pBuffer = _pixelBuffer)
        {
            // Rows are packed at Width*4 bytes with no padding, which is the layout the BGR24
            // converter reads.
            _renderTarget.CopyPixels(
                new PixelRect(0, 0, Width, Height),
                (IntPtr)pBuffer,
                _pixelBuffer.Length,
                Width * 4);
        }
    }

    /// <summary>
    /// 释放捕获资源（OBS: release_ui_video_tex）
    /// </summary>
    public void ReleaseSurfaces()
    {
        lock (_surfaceLock)
        {
            _renderTarget?.Dispose();
            _renderTarget = null;

            if (_pixelBuffer != null)
            {
                ArrayPool<byte>.Shared.Return(_pixelBuffer);
                _pixelBuffer = null;
            }
        }
    }

    private bool _isDisposed;

    /// <summary>释放所有资源</summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Set before release so EnsureSurfaces and CaptureFrame refuse to run once disposal has
        // begun.
        _isDisposed = true;
        ReleaseSurfaces();
    }

    /// <summary>
    /// 渲染单个 Visual 到 Avalonia DrawingContext（选中元素不绘制边框）
    /// </summary>
    private static void RenderVisualWithCapture(DrawingContext ctx, Visual visual)
    {
        if (visual is InkCanvas inkCanvas)
        {
            inkCanvas.RenderForCapture(ctx);
            return;
        }

        if (visual is ControlElement element && element.IsSelected)
        {
            // Hide border
            var prevBorderBrush = element.BorderBrush;
            var prevBorderThickness = element.BorderThickness;
            // The selection border is stripped only for the duration of Render and put back right
            // after; if Render throws, the border stays cleared.
            element.BorderBrush = null;
            element.BorderThickness = new Thickness(0);

            visual.Render(ctx);

            // Restore border
            element.BorderBrush = prevBorderBrush;
            element.BorderThickness = prevBorderThickness;
        }
        else
        {
            visual.Render(ctx);
        }
    }

    /// <summary>
    /// 渲染单个 Visual 子树到 RenderTargetBitmap
    /// </summary>
    private void RenderVisualTree(DrawingContext ctx, Visual v, Rect clip, bool isRoot = false)
    {
        if (!v.IsVisible || v.Opacity <= 0) return;

        // Per-element capture filter: skip elements that opt out via ISlideElement.IsIncludedInCapture.
        if (v is ISlideElement { IsIncludedInCapture: false })
            return;

        // 计算矩阵 (Computes transformation matrix for the node)
        var currentMatrix = Matrix.Identity;
        // The root is drawn at its own origin; every other node is shifted by its offset within
        // its parent, since transforms nest down the tree.
        if (!isRoot) currentMatrix *= Matrix.CreateTranslation(v.Bounds.X, v.Bounds.Y);
        if (v.RenderTransform is not null)
        {
            var origin = v.RenderTransformOrigin.ToPixels(new Avalonia.Size(v.Bounds.Width, v.Bounds.Height));
            var originMatrix = Matrix.CreateTranslation((Vector)origin);
            // Moves the origin to zero, applies the render transform, moves back, then adds the
            // parent offset; with origin (50,50), a 90 degree rotation turns about the element's
            // centre.
            currentMatrix = (-originMatrix) * v.RenderTransform.Value * originMatrix * currentMatrix;
        }

        // 瞬间堆叠并执行 (State Machine Engagement)
        void DrawAndRecurse()
        {
            using IDisposable? clipScope = v.ClipToBounds ? ctx.PushClip(new Rect(v.Bounds.Size)) : null;
            RenderVisualWithCapture(ctx, v);
            foreach (var child in v.GetVisualChildren())
            {
                if (child.IsVisible && child.Opacity > 0) RenderVisualTree(ctx, child, clip);
            }
        }

        // Opacity is pushed outside the transform so it applies once to the whole subtree.
        if (v.Opacity < 1d)
        {
            using var _ = ctx.PushOpacity(v.Opacity);
            if (!currentMatrix.IsIdentity) { using var __ = ctx.PushTransform(currentMatrix); DrawAndRecurse(); }
            else DrawAndRecurse();
        }
        else if (!currentMatrix.IsIdentity)
        {
            using var _ = ctx.PushTransform(currentMatrix);
            DrawAndRecurse();
        }
        else 
        {
            DrawAndRecurse();
        }
    }

}
