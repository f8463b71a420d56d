/*
 * Supplies premultiplied 32-bit BGRA raster surfaces to the ShapeFittedSlots base and disposes
 * each one it destroys.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Windows.Compositor;

internal sealed class CanvasScratchSurfaces : ShapeFittedSlots<SKSurface>
{
    public CanvasScratchSurfaces() : base(4) { }

    internal IReadOnlyList<SKSurface> Surfaces => Resources;

    /// <summary>
    /// If allocation fails, this throws with the requested size instead of returning null.
    /// </summary>
    protected override SKSurface Create(int width, int height)
        => SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
           ?? throw new InvalidOperationException($"Cannot allocate canvas item surface {width}x{height}.");

    protected override void Destroy(SKSurface resource) => resource.Dispose();
}
