namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// Computes the source-space sub-rectangle a virtual camera should read from its canvas source.
/// The plan owns all the bounds clamping so the per-frame
/// fallback and filtered paths can pass the result straight to the GPU blit without re-validating.
///
/// Pure-C# helper: no GL, no SkiaSharp, no I/O.
/// </summary>
public readonly record struct VCamCropPlan(
    int SrcX,
    int SrcY,
    int SrcWidth,
    int SrcHeight,
    bool IsFullFrame)
{
    /// <summary>Minimum source side length in pixels.</summary>
    public const int MinSide = 16;

    /// <summary>
    /// Computes an even-sized source rect of at least MinSide that always fits inside the evened
    /// canvas. For example, a 1920x1080 canvas with nx 0.5, nw 0.6 gives nw 0.5, so X 960 and W
    /// 960.
    /// </summary>
    public static VCamCropPlan Compute(int canvasWidth, int canvasHeight, double nx, double ny, double nw, double nh)
    {
        // Round the canvas size down to even and never go below the minimum side.
        var safeWidth = Math.Max(MinSide, canvasWidth & ~1);
        var safeHeight = Math.Max(MinSide, canvasHeight & ~1);

        // NaN falls back to the full-frame identity; everything else is clamped to [0, 1].
        nx = ClampOffset(nx);
        ny = ClampOffset(ny);
        nw = ClampSize(nw);
        nh = ClampSize(nh);

        // Edge clamp left/right + top/bottom before the EVEN snap: the user could land at nx = 0.9
        // and nw = 0.5 (sum = 1.4 which is invalid). We cap nx + nw to 1.0 first.
        if (nx + nw > 1.0)
            nw = 1.0 - nx;
        if (ny + nh > 1.0)
            nh = 1.0 - ny;

        // Compute the integer source rect.
        var snappedX = SnapEvenDown((int)Math.Round(nx * safeWidth));
        var snappedY = SnapEvenDown((int)Math.Round(ny * safeHeight));
        // MinSide applies after snapping, so a near-zero crop size still yields a 16-pixel side
        // instead of an empty rect.
        var snappedW = Math.Max(MinSide, SnapEvenDown((int)Math.Round(nw * safeWidth)));
        var snappedH = Math.Max(MinSide, SnapEvenDown((int)Math.Round(nh * safeHeight)));

        snappedW = SnapEvenDown(Math.Min(snappedW, safeWidth));
        snappedH = SnapEvenDown(Math.Min(snappedH, safeHeight));

        // Raising the size to MinSide can push the rect past the edge, so the origin slides back
        // inside instead of shrinking the size.
        if (snappedX + snappedW > safeWidth) snappedX = SnapEvenDown(safeWidth - snappedW);
        if (snappedY + snappedH > safeHeight) snappedY = SnapEvenDown(safeHeight - snappedH);
        // This only trips when the size already equals the whole safe side, which makes the origin
        // negative in the step above.
        if (snappedX < 0) snappedX = 0;
        if (snappedY < 0) snappedY = 0;

        // The full-frame flag is true only when the rect exactly matches the evened canvas, so an
        // odd canvas still counts as full.
        var full = snappedX == 0 && snappedY == 0 && snappedW == safeWidth && snappedH == safeHeight;
        return new VCamCropPlan(snappedX, snappedY, snappedW, snappedH, full);
    }

    // Math.Clamp passes NaN through unchanged, so map it to the identity explicitly.
    private static double ClampOffset(double v) => double.IsNaN(v) ? 0.0 : Math.Clamp(v, 0.0, 1.0);
    private static double ClampSize(double v) => double.IsNaN(v) ? 1.0 : Math.Clamp(v, 0.0, 1.0);

    /// <summary>
    /// A negative value maps to 0, and masking off the low bit rounds down to even, so 7 becomes 6.
    /// </summary>
    private static int SnapEvenDown(int v) => v <= 0 ? 0 : v & ~1;
}
