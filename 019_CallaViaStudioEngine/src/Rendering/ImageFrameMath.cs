/*
 * Computes where an image sits inside its frame, in one of two modes. In cover mode the image is
 * scaled until it covers the frame, the zoom is never below 1, and the offsets are pixel pans from
 * the centred position. In source-scale mode the image keeps its own size times the zoom, the
 * offsets are zero-based fractions of the rendered size, and optional left and right insets narrow
 * the visible width. Calculate builds a layout from stored offsets. Pan and ZoomAt take such a
 * layout and return new offsets, which are fed back into Calculate. No state is kept between
 * calls.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Left and right reserves in frame-local units. Calculate applies them only in source-scale mode.
/// </summary>
public readonly record struct ImageMapInsets(double Left, double Right);

/// <summary>Unclipped frame placement and viewport pan, in element-local coordinates.</summary>
public readonly record struct ImageFrameLayout(double Left, double Top, double Width, double Height, double OffsetX, double OffsetY)
{
    /// <summary>
    /// Selects how OffsetX and OffsetY are read: as normalized fractions when true, or as a pixel
    /// pan from the centred position when false.
    /// </summary>
    public bool SourceScale { get; init; }
    /// <summary>
    /// The visible viewport after insets. Pan and ZoomAt clamp source-mode offsets against these
    /// values, not against the full frame.
    /// </summary>
    public double ContentLeft { get; init; }
    public double ContentWidth { get; init; }
    public double ContentHeight { get; init; }
}

/// <summary>Pure cover-fit geometry shared by authoring and export rendering.</summary>
public static class ImageFrameMath
{
    /// <summary>Conservative widget-overlay reserve when its UI is visible over this image.</summary>
    public static ImageMapInsets WidgetChromeInsets(double normalizedX, double normalizedWidth, double normalizedHeight, bool showControls)
    {
        // Non-finite or non-positive geometry reserves nothing.
        if (!double.IsFinite(normalizedX) || !double.IsFinite(normalizedWidth) || !double.IsFinite(normalizedHeight) ||
            normalizedWidth <= 0 || normalizedHeight <= 0) return default;
        // An image covering at least 90% of the slide area reserves nothing unless controls are
        // shown, for example 1.0 × 0.95.
        if (normalizedWidth * normalizedHeight >= 0.9 && !showControls) return default;
        // Reserve the controls' 80px UI clearance only on the empty edge toward
        // the slide-content midpoint. A right/left overlay must not displace the
        // already clear opposite edge and hide more of the image.
        return normalizedX + normalizedWidth / 2 < 0.5 ? new ImageMapInsets(0, 80) : new ImageMapInsets(80, 0);
    }

    /// <summary>Manual insets are explicit; automatic insets never affect ordinary images.</summary>
    public static ImageMapInsets ResolveInsets(ImageProperties properties, Rect2D authoredBounds)
    {
        // Stored manual insets are used whenever either source scale or automatic chrome is off.
        if (!properties.ImageMapUseSourceScale || !properties.ImageMapAutoWidgetChrome)
            return new ImageMapInsets(properties.ImageMapInsetLeft, properties.ImageMapInsetRight);
        // Authored bounds are normalized against a 1920 by 1080 slide space.
        return WidgetChromeInsets(authoredBounds.X / 1920d, authoredBounds.Width / 1920d, authoredBounds.Height / 1080d, properties.ImageMapShowControls);
    }

    public static ImageFrameLayout Calculate(
        double frameWidth, double frameHeight,
        double sourceWidth, double sourceHeight,
        double zoom, double offsetX, double offsetY,
        bool sourceScale = false,
        double insetLeft = 0, double insetRight = 0)
    {
        // Invalid frame or source sizes give an all-zero layout with SourceScale false.
        if (!double.IsFinite(frameWidth) || !double.IsFinite(frameHeight) ||
            !double.IsFinite(sourceWidth) || !double.IsFinite(sourceHeight) ||
            frameWidth <= 0 || frameHeight <= 0 || sourceWidth <= 0 || sourceHeight <= 0) return default;
        // Source mode rejects a bad zoom outright, while cover mode below falls back to 1.
        if (sourceScale && (!double.IsFinite(zoom) || zoom <= 0)) return default;
        // Cover mode floors the zoom at 1, so the image can never shrink below covering the frame.
        double zoomFactor = sourceScale
            ? (double.IsFinite(zoom) && zoom > 0 ? zoom : 1)
            : (double.IsFinite(zoom) && zoom > 0 ? Math.Max(1, zoom) : 1);
        // For example, a 400×300 frame and an 800×400 source give max(0.5, 0.75) = 0.75, so the
        // image renders at 600×300.
        double coverScale = sourceScale ? 1 : Math.Max(frameWidth / sourceWidth, frameHeight / sourceHeight);
        double width = sourceWidth * coverScale * zoomFactor;
        double height = sourceHeight * coverScale * zoomFactor;
        // Sizes beyond the float range are rejected so they still convert to float without
        // overflow.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 ||
            width > float.MaxValue || height > float.MaxValue) return default;

        if (sourceScale)
        {
            // Frame-local contract: negative and non-finite insets are no-op,
            // positive values reduce the visible frame. Combined insets are
            // clamped to the frame width so they never invert the viewport.
            double left = Math.Clamp(double.IsFinite(insetLeft) ? insetLeft : 0, 0, frameWidth);
            // Right is limited to what remains after left, so contentWidth stays at or above 0.
            double right = Math.Clamp(double.IsFinite(insetRight) ? insetRight : 0, 0, frameWidth - left);
            double contentWidth = frameWidth - left - right;
            // For example, a width of 2000 in a content width of 500 allows offsets from 0 to
            // 0.75.
            double normalizedX = ClampViewport(offsetX, width, contentWidth);
            double normalizedY = ClampViewport(offsetY, height, frameHeight);
            // Offset 0 puts the image's left edge at the content left edge, and each offset unit
            // moves the image by its whole rendered width.
            return new ImageFrameLayout(left - width * normalizedX, -height * normalizedY, width, height, normalizedX, normalizedY)
            {
                SourceScale = true,
                ContentLeft = left,
                ContentWidth = contentWidth,
                ContentHeight = frameHeight
            };
        }

        // The travel is half the overflow, so x stays within [-100, 100] for a 600-wide image in a
        // 400-wide frame.
        double travelX = Math.Max(0, (width - frameWidth) / 2);
        double travelY = Math.Max(0, (height - frameHeight) / 2);
        double x = Math.Clamp(double.IsFinite(offsetX) ? offsetX : 0, -travelX, travelX);
        double y = Math.Clamp(double.IsFinite(offsetY) ? offsetY : 0, -travelY, travelY);
        // The image is centred, then shifted by the pan. With x 0 that example gives Left = (400 -
        // 600) / 2 = -100.
        return new ImageFrameLayout((frameWidth - width) / 2 + x, (frameHeight - height) / 2 + y, width, height, x, y);
    }

    public static (double OffsetX, double OffsetY) Pan(ImageFrameLayout layout, double frameWidth, double frameHeight, double deltaX, double deltaY)
    {
        // A degenerate frame or layout resets the offsets to (0, 0).
        if (!IsFiniteFrame(layout, frameWidth, frameHeight)) return default;
        if (!double.IsFinite(deltaX)) deltaX = 0;
        if (!double.IsFinite(deltaY)) deltaY = 0;
        if (layout.SourceScale)
        {
            // The pixel drag is divided by the rendered size to get a normalized change, and it is
            // subtracted so that dragging right reveals content to the left. For example, 0.5 -
            // 100/1000 = 0.4.
            return layout.Width <= 0 || layout.Height <= 0 ? default : (
                ClampViewport(layout.OffsetX - deltaX / layout.Width, layout.Width, layout.ContentWidth),
                ClampViewport(layout.OffsetY - deltaY / layout.Height, layout.Height, layout.ContentHeight));
        }

        // Cover mode adds the pixel delta directly and clamps it to half the overflow, as
        // Calculate does.
        double travelX = Math.Max(0, (layout.Width - frameWidth) / 2);
        double travelY = Math.Max(0, (layout.Height - frameHeight) / 2);
        double x = (double.IsFinite(layout.OffsetX) ? layout.OffsetX : 0) + deltaX;
        double y = (double.IsFinite(layout.OffsetY) ? layout.OffsetY : 0) + deltaY;
        return (Math.Clamp(x, -travelX, travelX), Math.Clamp(y, -travelY, travelY));
    }

    /// <summary>Keeps the source point under the anchor fixed across a zoom change.</summary>
    public static (double OffsetX, double OffsetY) ZoomAt(
        ImageFrameLayout before, ImageFrameLayout after,
        double frameWidth, double frameHeight, double anchorX, double anchorY)
    {
        if (!IsFiniteFrame(after, frameWidth, frameHeight)) return default;
        // If the anchor is invalid, the old layout is unusable or the modes differ, the new
        // layout's offsets are kept and no anchoring is done.
        if (!double.IsFinite(anchorX) || !double.IsFinite(anchorY) || !IsFiniteFrame(before, frameWidth, frameHeight) || before.SourceScale != after.SourceScale)
            return (double.IsFinite(after.OffsetX) ? after.OffsetX : 0, double.IsFinite(after.OffsetY) ? after.OffsetY : 0);

        // source = (anchor - old left) / old width, then keep that same source
        // coordinate under the cursor at the requested zoom.
        double sourceX = (anchorX - before.Left) / before.Width;
        // For example, anchor 200, old Left -100 and old width 600 give source 0.5.
        double sourceY = (anchorY - before.Top) / before.Height;
        // This is the absolute left edge that keeps the anchored point fixed. With a new width of
        // 1200, left = 200 - 600 = -400.
        double left = anchorX - sourceX * after.Width;
        double top = anchorY - sourceY * after.Height;
        if (after.SourceScale)
        {
            // Source mode offsets are normalized and zero-based, not a centered pan.
            return (
                ClampViewport((after.ContentLeft - left) / after.Width, after.Width, after.ContentWidth),
                ClampViewport(-top / after.Height, after.Height, after.ContentHeight));
        }

        // The absolute left is converted back to a pan from centre. In a 400 frame, -400 - (400 -
        // 1200) / 2 = 0.
        double centeredX = left - (frameWidth - after.Width) / 2;
        double centeredY = top - (frameHeight - after.Height) / 2;
        double travelX = Math.Max(0, (after.Width - frameWidth) / 2);
        double travelY = Math.Max(0, (after.Height - frameHeight) / 2);
        return (Math.Clamp(centeredX, -travelX, travelX), Math.Clamp(centeredY, -travelY, travelY));
    }

    /// <summary>
    /// The maximum offset is 1 - frame / rendered, or 0 when the image fits. Invalid sizes also
    /// give 0.
    /// </summary>
    private static double ClampViewport(double viewport, double renderedSize, double frameSize)
    {
        if (!double.IsFinite(renderedSize) || !double.IsFinite(frameSize) || renderedSize <= 0 || frameSize <= 0) return 0;
        return Math.Clamp(double.IsFinite(viewport) ? viewport : 0, 0, Math.Max(0, 1 - frameSize / renderedSize));
    }

    /// <summary>
    /// Both the frame and the layout size must be finite and positive before they are used as
    /// divisors.
    /// </summary>
    private static bool IsFiniteFrame(ImageFrameLayout layout, double frameWidth, double frameHeight)
        => double.IsFinite(frameWidth) && double.IsFinite(frameHeight) && frameWidth > 0 && frameHeight > 0 &&
            double.IsFinite(layout.Left) && double.IsFinite(layout.Top) && double.IsFinite(layout.Width) && double.IsFinite(layout.Height) &&
            layout.Width > 0 && layout.Height > 0;
}
