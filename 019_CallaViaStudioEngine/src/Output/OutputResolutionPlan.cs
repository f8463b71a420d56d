/*
 * Decides the encoded output size and scale kernel from a canvas size and a requested size, then
 * packages them with the encoder color surface. Compute rounds both sizes down to even values. It
 * keeps the canvas when there is no request, when the request snaps onto the canvas, or when
 * scaling is unavailable, and otherwise uses the snapped request. CreateResult picks the kernel
 * through ResolveScaleKernel, using the normalized canvas as input. It then takes the encoder
 * surface from OutputColorPlan before building the transform.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

public static class OutputResolutionPlan
{
    /// <summary>
    /// This is the largest per-axis pixel difference still treated as a small normalization. Such
    /// resizes get plain bilinear whatever filter was selected.
    /// </summary>
    private const int ScaleNormalizeEpsilon = 16;

    /// <summary>
    /// Clearing the low bit rounds down to even, with a floor of 2. For example, 1921x1081 becomes
    /// 1920x1080, and 1x0 or -3x5 becomes 2x2 and 2x4.
    /// </summary>
    public static (int Width, int Height) NormalizeNv12Dimensions(int width, int height)
        => (Math.Max(2, width & ~1), Math.Max(2, height & ~1));

    public static OutputResolutionPlanResult Compute(
        int canvasWidth,
        int canvasHeight,
        int requestedWidth,
        int requestedHeight,
        bool scalingAvailable,
        OutputScaleFilter scaleFilter,
        Hdr10OutputSettings? hdr10Output = null)
    {
        ValidateScaleFilter(scaleFilter);

        var (canvasW, canvasH) = NormalizeNv12Dimensions(canvasWidth, canvasHeight);
        // A non-positive width or height means no size was requested, so the output stays at the
        // canvas size and Snapped stays false.
        if (requestedWidth <= 0 || requestedHeight <= 0)
        {
            return CreateResult(canvasW, canvasH, snapped: false, scalingUnavailable: false, scaleFilter, canvasW, canvasH, hdr10Output);
        }

        var snappedW = Math.Max(2, requestedWidth & ~1);
        var snappedH = Math.Max(2, requestedHeight & ~1);
        if (snappedW == canvasW && snappedH == canvasH)
        {
            // Snapped reports that rounding changed the request. For example, 1921x1080 against a
            // 1920x1080 canvas snaps onto the canvas and needs no scaling.
            var sizeChanged = requestedWidth != canvasW || requestedHeight != canvasH;
            return CreateResult(canvasW, canvasH, snapped: sizeChanged, scalingUnavailable: false, scaleFilter, canvasW, canvasH, hdr10Output);
        }

        if (!scalingAvailable)
        {
            // Without scaling, the canvas size is kept, and the flag tells the caller the
            // requested size was not honored.
            return CreateResult(canvasW, canvasH, snapped: false, scalingUnavailable: true, scaleFilter, canvasW, canvasH, hdr10Output);
        }

        var snapped = snappedW != requestedWidth || snappedH != requestedHeight;
        return CreateResult(snappedW, snappedH, snapped, scalingUnavailable: false, scaleFilter, canvasW, canvasH, hdr10Output);
    }

    public static OutputScaleKernel ResolveScaleKernel(
        int inputWidth,
        int inputHeight,
        int outputWidth,
        int outputHeight,
        OutputScaleFilter scaleFilter)
    {
        ValidateScaleFilter(scaleFilter);
        if (inputWidth <= 0 || inputHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputWidth), "Input dimensions must be positive.");
        }

        if (outputWidth <= 0 || outputHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputWidth), "Output dimensions must be positive.");
        }

        if (inputWidth == outputWidth && inputHeight == outputHeight)
        {
            return OutputScaleKernel.Bypass;
        }

        // For example, 1920x1080 to 1904x1072 differs by 16 and 8, so bilinear is returned even
        // when Lanczos was requested.
        if (Math.Abs(inputWidth - outputWidth) <= ScaleNormalizeEpsilon &&
            Math.Abs(inputHeight - outputHeight) <= ScaleNormalizeEpsilon)
        {
            return OutputScaleKernel.Bilinear;
        }

        // Extreme downscale: keep the low-resolution bilinear fallback for this ratio only.
        if (outputWidth < inputWidth / 2 && outputHeight < inputHeight / 2)
        {
            return OutputScaleKernel.BilinearLowResolution;
        }

        return scaleFilter switch
        {
            OutputScaleFilter.Bilinear => OutputScaleKernel.Bilinear,
            OutputScaleFilter.Bicubic => OutputScaleKernel.Bicubic,
            OutputScaleFilter.Lanczos => OutputScaleKernel.Lanczos,
            OutputScaleFilter.Area => OutputScaleKernel.Area,
            OutputScaleFilter.Point => OutputScaleKernel.Nearest,
            _ => throw new ArgumentOutOfRangeException(nameof(scaleFilter), scaleFilter, "Unknown output scale filter."),
        };
    }

    private static void ValidateScaleFilter(OutputScaleFilter scaleFilter)
    {
        // Casting a number that names no member would otherwise reach the switch default; this
        // rejects it before any size work.
        if (!Enum.IsDefined(scaleFilter))
        {
            throw new ArgumentOutOfRangeException(nameof(scaleFilter), scaleFilter, "Unknown output scale filter.");
        }
    }

    private static OutputResolutionPlanResult CreateResult(
        int width,
        int height,
        bool snapped,
        bool scalingUnavailable,
        OutputScaleFilter scaleFilter,
        int canvasWidth,
        int canvasHeight,
        Hdr10OutputSettings? hdr10Output)
    {
        // The kernel input is always the normalized canvas, so a result that keeps the canvas size
        // resolves to Bypass.
        var scaleKernel = ResolveScaleKernel(canvasWidth, canvasHeight, width, height, scaleFilter);
        var surface = OutputColorPlan.Resolve(hdr10Output).EncoderSurface;
        return new OutputResolutionPlanResult(
            OutputVideoTransform.Create(width, height, scaleKernel, scaleFilter, surface, hdr10Output),
            snapped,
            scalingUnavailable,
            scaleFilter);
    }
}
