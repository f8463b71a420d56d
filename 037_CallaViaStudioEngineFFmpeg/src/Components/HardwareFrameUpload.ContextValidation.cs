/*
 * Checks that a hardware frames pool handed to an encoder matches the expected transport, the
 * software layout of the encoder surface, and the exact width and height. When it does, the pool's
 * AVHWFramesContext is returned; otherwise an exception is thrown. The VAAPI and CUDA entry points
 * differ only in the transport pixel format they pass on.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static partial class HardwareFrameUpload
{
    internal static unsafe AVHWFramesContext* ValidateVaapiContext(AVBufferRef* frames, int width, int height,
        VideoSurfaceDescriptor surface) =>
        ValidateContext(frames, width, height, surface, AVPixelFormat.AV_PIX_FMT_VAAPI);

    internal static unsafe AVHWFramesContext* ValidateCudaContext(AVBufferRef* frames, int width, int height,
        VideoSurfaceDescriptor surface) =>
        ValidateContext(frames, width, height, surface, AVPixelFormat.AV_PIX_FMT_CUDA);

    /// <summary>
    /// A pool matches only its exact transport, geometry and the software layout of the encoder
    /// surface: NV12 for SDR, P010 for HDR10.
    /// </summary>
    private static unsafe AVHWFramesContext* ValidateContext(AVBufferRef* frames, int width, int height,
        VideoSurfaceDescriptor surface, AVPixelFormat transport)
    {
        // The buffer must be large enough to hold an AVHWFramesContext before its data is cast and
        // read.
        if (frames == null || frames->data == null || frames->size < (ulong)sizeof(AVHWFramesContext))
            throw new InvalidOperationException($"The {transport} encoder frames context is missing.");
        var expected = surface.PixelFormat switch
        {
            VideoPixelFormat.Nv12 => AVPixelFormat.AV_PIX_FMT_NV12,
            VideoPixelFormat.P010 => AVPixelFormat.AV_PIX_FMT_P010LE,
            _ => throw new NotSupportedException($"Hardware encoder surfaces cannot carry {surface.PixelFormat}."),
        };
        var context = (AVHWFramesContext*)frames->data;
        // For example, a 1920x1080 P010 surface over VAAPI needs a VAAPI/P010LE pool of 1920x1080,
        // and an NV12 pool of that size throws.
        if (context->format != transport || context->sw_format != expected ||
            context->width != width || context->height != height)
            throw new InvalidOperationException(
                $"The encoder frames context is {context->format}/{context->sw_format} {context->width}x{context->height}; " +
                $"{transport}/{expected} {width}x{height} was expected.");
        return context;
    }
}
