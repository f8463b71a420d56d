/*
 * Draws a canvas renderer into a reused Skia raster surface and copies the drawn region into a
 * caller-given D3D11 texture through the device's immediate context. Surfaces come from a
 * CanvasScratchSurfaces set, and TrimIdleSurfaces swaps that set for an empty one once its idle
 * window expires. Replacement counts from retired sets are carried over, so SurfaceRebuilds keeps
 * growing across trims. After Dispose completes, Rasterize throws ObjectDisposedException.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows.Compositor;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Rasterizes a canvas renderer's content (SVG images, the teleprompter) with Skia into a reusable surface and uploads the
/// pixels into the cached D3D11 texture of the source.
/// </summary>
internal sealed class D3D11SkiaCanvas : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly D3D11SkiaCanvasTestHooks? _hooks;
    private CanvasScratchSurfaces _surfaces = new();
    private long _retiredReplacements;

    internal D3D11SkiaCanvas(ID3D11Device device, D3D11SkiaCanvasTestHooks? hooks)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _hooks = hooks;
        _hooks?.Stage("Constructed");
    }

    // D3D11_REQ_TEXTURE2D_U_OR_V_DIMENSION.
    private const int MaximumExtent = 16384;

    /// <summary>
    /// Both sides must lie in 1..16384: 16384x1 passes, while 0x100 or 16385x100 fails.
    /// </summary>
    internal static bool SupportsSize(int width, int height) =>
        width is > 0 and <= MaximumExtent && height is > 0 and <= MaximumExtent;

    internal long Rasterizations { get; private set; }
    internal long SurfaceRebuilds => _retiredReplacements + _surfaces.Replacements;
    internal long SurfaceBytes => _surfaces.RetainedBytes;
    internal long SurfaceIdleTrims { get; private set; }
    internal long SurfaceDestroyFailures { get; private set; }
    internal int RetiredSurfaces => 0;
    internal bool CleanupCompleted { get; private set; }

    internal void Rasterize(IDirectCanvasRenderer renderer, int width, int height,
        float scaleX, float scaleY, float offsetX, float offsetY,
        SceneItemRenderContext animation, ID3D11Texture2D target)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(target);
        ObjectDisposedException.ThrowIf(CleanupCompleted, this);
        if (!SupportsSize(width, height))
            throw new ArgumentOutOfRangeException(nameof(width), $"Unsupported raster size {width}x{height}.");
        // The surface is reused between calls, so anything drawn earlier stays until the clear
        // below.
        SKSurface surface = _surfaces.Acquire(width, height, width, height);
        _hooks?.Stage("SurfaceAcquired");
        SKCanvas canvas = surface.Canvas;
        // Save and Restore keep this call's clip and transform from carrying over to the next use
        // of the same canvas.
        canvas.Save();
        try
        {
            canvas.Clear(SKColors.Transparent);
            canvas.ClipRect(new SKRect(0, 0, width, height));
            // Translate followed by Scale maps a point (x, y) to (offsetX + scaleX·x, offsetY +
            // scaleY·y); with scale 2 and offset 10, x = 5 lands at 20.
            canvas.Translate(offsetX, offsetY);
            canvas.Scale(scaleX, scaleY);
            renderer.DrawOnCanvas(canvas, 1f, animation);
        }
        finally
        {
            canvas.Restore();
        }
        // Flushing before PeekPixels puts the pending drawing into the pixels that are read.
        canvas.Flush();
        using SKPixmap pixmap = surface.PeekPixels()
            ?? throw new InvalidOperationException("The SVG raster surface has no readable pixels.");
        // Only the requested region is uploaded; the cached texture may be larger.
        using ID3D11DeviceContext context = _device.ImmediateContext;
        // The box limits the copy to width by height from the origin, and RowBytes gives the
        // source row pitch; the depth pitch is unused for a 2D texture.
        context.UpdateSubresource(target, 0, new Box(0, 0, 0, width, height, 1),
            pixmap.GetPixels(), (uint)pixmap.RowBytes, 0);
        _hooks?.Stage("Uploaded");
        Rasterizations++;
    }

    /// <summary>Drops the retained surfaces once their window has expired; returns the count dropped.</summary>
    internal int TrimIdleSurfaces(long now, long window)
    {
        if (CleanupCompleted || !_surfaces.HasExpiredWindow(now, window)) return 0;
        int count = _surfaces.Resources.Count;
        CanvasScratchSurfaces expired = _surfaces;
        // The expired set's replacements are carried over so that SurfaceRebuilds does not lose
        // them.
        _retiredReplacements += expired.Replacements;
        // A fresh set is installed before the old one is disposed, so a throwing Dispose still
        // leaves a usable set; in that case the trim count is not increased.
        _surfaces = new CanvasScratchSurfaces();
        DisposeSurfaces(expired);
        SurfaceIdleTrims += count;
        return count;
    }

    public void Dispose()
    {
        // CleanupCompleted is set only after disposal succeeds, so Dispose can be called again
        // after a failure.
        if (CleanupCompleted) return;
        DisposeSurfaces(_surfaces);
        CleanupCompleted = true;
    }

    private void DisposeSurfaces(CanvasScratchSurfaces surfaces)
    {
        try { surfaces.Dispose(); }
        catch
        {
            // Counts each failed disposal and rethrows it to the caller.
            SurfaceDestroyFailures++;
            throw;
        }
    }

    /// <summary>Carries the canvas that still owns native state after a failed construction.</summary>
    internal sealed class ConstructionRetirementException(D3D11SkiaCanvas retirementOwner, Exception inner)
        : Exception("SVG canvas construction failed; the partial canvas must be retired.", inner)
    {
        internal D3D11SkiaCanvas RetirementOwner { get; } = retirementOwner;
    }
}
