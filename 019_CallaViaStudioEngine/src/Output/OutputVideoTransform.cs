/*
 * An immutable description of the encoded video output: an even size, a scale kernel, a filter, a
 * YUV surface and optional HDR10 settings. Construction goes through Create. Create rejects
 * non-positive or odd sizes, undefined enum values, and unspecified or non-YUV surfaces. It then
 * hands surface and HDR10 compatibility to OutputColorPlan before storing the values.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

public readonly record struct OutputVideoTransform
{
    private OutputVideoTransform(
        int width,
        int height,
        OutputScaleKernel scaleKernel,
        OutputScaleFilter scaleFilter,
        VideoSurfaceDescriptor surface,
        Hdr10OutputSettings? hdr10Output)
    {
        Width = width;
        Height = height;
        ScaleKernel = scaleKernel;
        ScaleFilter = scaleFilter;
        Surface = surface;
        Hdr10Output = hdr10Output;
    }

    public int Width { get; }

    public int Height { get; }

    public OutputScaleKernel ScaleKernel { get; }

    public OutputScaleFilter ScaleFilter { get; }

    public VideoSurfaceDescriptor Surface { get; }

    public Hdr10OutputSettings? Hdr10Output { get; }

    public static OutputVideoTransform Create(
        int width,
        int height,
        OutputScaleKernel scaleKernel,
        OutputScaleFilter scaleFilter,
        VideoSurfaceDescriptor surface,
        Hdr10OutputSettings? hdr10Output = null)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Output dimensions must be positive.");
        }

        // 4:2:0 chroma covers 2x2 luma blocks, so odd sizes are refused. OutputResolutionPlan
        // already rounds sizes to even, so this check catches other callers.
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentException("4:2:0 output dimensions must be even.", nameof(width));
        }

        if (!Enum.IsDefined(scaleKernel))
        {
            throw new ArgumentOutOfRangeException(nameof(scaleKernel), scaleKernel, "Unknown output scale kernel.");
        }

        if (!Enum.IsDefined(scaleFilter))
        {
            throw new ArgumentOutOfRangeException(nameof(scaleFilter), scaleFilter, "Unknown output scale filter.");
        }

        if (!surface.IsSpecified || !surface.IsYuv)
        {
            throw new ArgumentException(
                "Output transform requires a specified YUV surface.",
                nameof(surface));
        }

        // Surface and HDR10 compatibility is checked by OutputColorPlan only after every local
        // argument check has passed.
        OutputColorPlan.ValidateEncoderSurface(surface, hdr10Output);
        return new OutputVideoTransform(
            width,
            height,
            scaleKernel,
            scaleFilter,
            surface,
            hdr10Output);
    }
}
