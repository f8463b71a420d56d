using System;
using FFmpeg.AutoGen;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed unsafe partial class VideoToolboxVideoFrame
{
    private readonly SharedFrame _owner;
    private bool _isFullRange;
    private bool _isBt709;
    private bool _disposed;

    /// <summary>
    /// Wraps the CVPixelBuffer's IOSurface when it matches the resolved bi-planar surface; null
    /// lets the caller download the frame instead.
    /// </summary>
    internal static VideoToolboxVideoFrame? TryCreate(
        AVFrame* source,
        in AVFrame interpreted,
        double presentationTime,
        MediaDeviceEpochTelemetry? telemetry)
    {
        if (!OperatingSystem.IsMacOS() || source == null ||
            source->format != (int)AVPixelFormat.AV_PIX_FMT_VIDEOTOOLBOX || source->data[3] == null ||
            source->hw_frames_ctx == null || source->hw_frames_ctx->data == null ||
            !double.IsFinite(presentationTime) || presentationTime < 0 || presentationTime >= long.MaxValue / 1e9)
        {
            return null;
        }
        var frames = (AVHWFramesContext*)source->hw_frames_ctx->data;
        if (!NativeBiPlanarFrameMetadata.TryResolve(in interpreted, frames->sw_format, out var surface) ||
            !VideoToolboxIosurfaceInterop.TryDescribe((nint)source->data[3], source->width, source->height,
                surface, (long)(presentationTime * 1e9), out var descriptor))
        {
            return null;
        }

        var retained = ffmpeg.av_frame_clone(source);
        if (retained == null) throw new OutOfMemoryException("Could not retain the VideoToolbox AVFrame.");
        try
        {
            NativeBiPlanarFrameMetadata.CopyColor(in interpreted, retained);
            VideoToolboxIosurfaceInterop.Retain(descriptor.NativeSurface);
            var frame = new VideoToolboxVideoFrame(new SharedFrame(retained, descriptor, presentationTime, telemetry));
            retained = null;
            return frame;
        }
        finally
        {
            if (retained != null) ffmpeg.av_frame_free(&retained);
        }
    }

    private sealed unsafe partial class SharedFrame
    {
        private AVFrame* _frame;
        private BitmapVideoFrame? _bitmap;
        private readonly MediaDeviceEpochTelemetry? _telemetry;

        internal SharedFrame(AVFrame* frame, IosurfaceFrameDescriptor descriptor, double presentationTime,
            MediaDeviceEpochTelemetry? telemetry)
        {
            _frame = frame;
            Descriptor = descriptor;
            PresentationTime = presentationTime;
            _telemetry = telemetry;
        }

        internal object Gate { get; } = new();
        internal int ReferenceCount { get; set; } = 1;
        internal IosurfaceFrameDescriptor Descriptor { get; }
        internal double PresentationTime { get; }

        /// <summary>Downloads and converts the surface once; later calls reuse the preview.</summary>
        internal SKBitmap? GetBitmap()
        {
            if (_bitmap != null) return _bitmap.TryGetBitmap(out var cached) ? cached : null;
            if (_frame == null) return null;
            var (bitmap, preview) = HardwareFramePreview.Create(_frame, Descriptor.Width, Descriptor.Height,
                PresentationTime, _telemetry);
            _bitmap = preview;
            return bitmap;
        }
    }
}
