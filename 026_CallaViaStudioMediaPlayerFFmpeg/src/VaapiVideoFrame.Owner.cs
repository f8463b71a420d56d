using FFmpeg.AutoGen;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed partial class VaapiVideoFrame
{
    private readonly SharedFrame _owner;
    private bool _isFullRange;
    private bool _isBt709;
    private bool _disposed;

    private sealed unsafe partial class SharedFrame
    {
        private AVFrame* _source;
        private AVFrame* _mapped;
        private BitmapVideoFrame? _bitmap;
        private readonly MediaDeviceEpochTelemetry? _telemetry;

        internal SharedFrame(AVFrame* source, AVFrame* mapped, DmaBufFrameDescriptor descriptor,
            double presentationTime, MediaDeviceEpochTelemetry? telemetry)
        {
            _source = source;
            _mapped = mapped;
            Descriptor = descriptor;
            PresentationTime = presentationTime;
            _telemetry = telemetry;
        }

        internal object Gate { get; } = new();
        internal int ReferenceCount { get; set; } = 1;
        internal DmaBufFrameDescriptor Descriptor { get; }
        internal double PresentationTime { get; }

        /// <summary>Downloads the VA-API surface once for the software preview.</summary>
        internal SKBitmap? GetBitmap()
        {
            if (_bitmap != null) return _bitmap.TryGetBitmap(out var cached) ? cached : null;
            if (_source == null) return null;
            var (bitmap, preview) = HardwareFramePreview.Create(_source, Descriptor.Width, Descriptor.Height,
                PresentationTime, _telemetry);
            _bitmap = preview;
            return bitmap;
        }
    }
}
