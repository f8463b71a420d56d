namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Pure process-wide admission policy for a dynamically sized offscreen render
/// target: four bounded retained frames + one refresh-driven current frame,
/// with one storage and at most one MSAA sample/resolve surface per frame.
/// </summary>
internal static class NativeModel3DTargetAdmission
{
    internal const uint MaximumDimension = 16_384;
    internal const ulong ProcessTargetBytes = 512UL * 1024 * 1024;
    /// <summary>
    /// Four retained frames plus one current frame plus one more surface.
    /// </summary>
    private const ulong RetainedAndCurrentTargets = 4 + 1 + 1;

    internal static void Fit(
        ref NativeModel3DRequest request, int residentModels)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(residentModels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(residentModels, 64);
        ArgumentOutOfRangeException.ThrowIfZero(request.Width);
        ArgumentOutOfRangeException.ThrowIfZero(request.Height);
        // Bytes per pixel across the target set for each sample count, covering storage plus the
        // MSAA sample and resolve surfaces.
        ulong bytesPerPixel = request.Samples switch
        { 1 => 16, 2 => 36, 4 => 60, _ =>
            throw new ArgumentOutOfRangeException(nameof(request)) };
        // The budget is split evenly across resident models. For example, 1 sample and 1 model
        // give 536870912 / (6 × 16) = 5592405 pixels.
        ulong pixelBudget = ProcessTargetBytes /
            (RetainedAndCurrentTargets * bytesPerPixel * (ulong)residentModels);
        double scale = Math.Min(1, Math.Min(
            MaximumDimension / (double)request.Width,
            MaximumDimension / (double)request.Height));
        // The area is scaled by the square root of the budget ratio, so the aspect ratio is kept.
        // For example, 4096 × 4096 at 1 sample scales by about 0.577 to 2364 × 2364.
        scale = Math.Min(scale,
            Math.Sqrt(pixelBudget / (double)((ulong)request.Width * request.Height)));
        // Flooring keeps the result within budget, and each side stays at least 1.
        request.Width = (uint)Math.Max(1, Math.Floor(request.Width * scale));
        request.Height = (uint)Math.Max(1, Math.Floor(request.Height * scale));
    }
}
