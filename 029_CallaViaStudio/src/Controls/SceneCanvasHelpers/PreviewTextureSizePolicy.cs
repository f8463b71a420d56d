/*
 * Decides the pixel size and memory cost of a preview texture from the visible part of a canvas.
 * The first CreatePlan overload reduces Avalonia transformed bounds to a visible width and height
 * and passes them to the second, which scales them to device pixels and clamps them to the canvas.
 * StabilizePlan then compares a requested plan with the current texture size, keeping the current
 * texture whenever it is already large enough and otherwise growing with headroom, so small
 * viewport changes do not force a new allocation.
 */
using System;
using Avalonia;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal readonly record struct PreviewTexturePlan(
    bool ShouldAllocate,
    int Width,
    int Height,
    long RetainedBytesPerImage);

internal static class PreviewTextureSizePolicy
{
    internal static PreviewTexturePlan CreatePlan(
        int canvasWidth,
        int canvasHeight,
        Avalonia.VisualTree.TransformedBounds? transformedBounds,
        double renderScaling)
    {
        if (!transformedBounds.HasValue)
        {
            // Missing bounds become a zero viewport, which yields a plan with ShouldAllocate
            // false.
            return CreatePlan(canvasWidth, canvasHeight, 0, 0, renderScaling);
        }

        var bounds = transformedBounds.Value;
        // The bounds are mapped through the transform to an axis-aligned box, then cut to the clip
        // so only the visible area counts.
        var transformedRect = bounds.Bounds.TransformToAABB(bounds.Transform);
        var visibleRect = transformedRect.Intersect(bounds.Clip);
        return CreatePlan(
            canvasWidth,
            canvasHeight,
            visibleRect.Width,
            visibleRect.Height,
            renderScaling);
    }

    internal static PreviewTexturePlan CreatePlan(
        int canvasWidth,
        int canvasHeight,
        double viewportWidth,
        double viewportHeight,
        double renderScaling)
    {
        if (canvasWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasWidth));
        }
        if (canvasHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasHeight));
        }
        if (!double.IsFinite(renderScaling) || renderScaling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(renderScaling));
        }
        if (!double.IsFinite(viewportWidth) ||
            !double.IsFinite(viewportHeight) ||
            viewportWidth <= 0 ||
            viewportHeight <= 0)
        {
            // An empty, negative or non-finite viewport returns the default plan: no allocation
            // and zero size.
            return default;
        }

        // Example: a 300.4 × 200 viewport at scaling 1.5 gives 451 × 300 on a 1920 × 1080 canvas,
        // so 541,200 bytes at 4 bytes per pixel.
        var rawWidth = Math.Ceiling(viewportWidth * renderScaling);
        var rawHeight = Math.Ceiling(viewportHeight * renderScaling);
        var width = rawWidth >= canvasWidth
            ? canvasWidth
            : Math.Max(1, checked((int)rawWidth));
        var height = rawHeight >= canvasHeight
            ? canvasHeight
            : Math.Max(1, checked((int)rawHeight));
        return new PreviewTexturePlan(true, width, height, checked(width * (long)height * 4L));
    }

    internal static PreviewTexturePlan StabilizePlan(
        int canvasWidth,
        int canvasHeight,
        int currentWidth,
        int currentHeight,
        PreviewTexturePlan requested)
    {
        if (canvasWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasWidth));
        }
        if (canvasHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasHeight));
        }
        if (currentWidth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentWidth));
        }
        if (currentHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(currentHeight));
        }
        if (!requested.ShouldAllocate)
        {
            return default;
        }
        if (requested.Width <= 0 ||
            requested.Height <= 0 ||
            requested.Width > canvasWidth ||
            requested.Height > canvasHeight)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requested),
                "Requested preview geometry must be positive and within the canvas.");
        }
        // A zero current size means there is no texture yet, so the request is taken as it is.
        if (currentWidth == 0 || currentHeight == 0)
        {
            return requested;
        }
        if (currentWidth > canvasWidth || currentHeight > canvasHeight)
        {
            throw new ArgumentOutOfRangeException(
                nameof(currentWidth),
                "Current preview geometry must remain within the canvas.");
        }
        // The texture never shrinks; a smaller request keeps the current size.
        if (requested.Width <= currentWidth && requested.Height <= currentHeight)
        {
            return new PreviewTexturePlan(
                true,
                currentWidth,
                currentHeight,
                checked(currentWidth * (long)currentHeight * 4L));
        }

        // Both dimensions grow even if only one is too small: current 400 × 300 with a 450 × 250
        // request becomes 800 × 600 on a 1920 × 1080 canvas.
        const double growthFactor = 2.0;
        var width = checked((int)Math.Min(
            canvasWidth,
            Math.Max(requested.Width, currentWidth * growthFactor)));
        var height = checked((int)Math.Min(
            canvasHeight,
            Math.Max(requested.Height, currentHeight * growthFactor)));
        return new PreviewTexturePlan(true, width, height, checked(width * (long)height * 4L));
    }
}
