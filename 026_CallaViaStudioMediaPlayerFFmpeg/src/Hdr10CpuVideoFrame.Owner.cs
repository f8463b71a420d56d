using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed partial class Hdr10CpuVideoFrame
{
    private readonly SharedFrame _owner;
    private bool _isFullRange;
    private bool _isBt709;
    private bool _disposed;

    private sealed unsafe partial class SharedFrame
    {
        private AVFrame* _source;
        private byte[]? _pixels;
        private bool _reportedMissingPeak;

        internal SharedFrame(AVFrame* source, VideoSurfaceDescriptor surface, HdrToneMapParameters toneMap,
            double presentationTime)
        {
            _source = source;
            Surface = surface;
            ToneMap = toneMap;
            PresentationTime = presentationTime;
            Width = source->width;
            Height = source->height;
        }

        internal object Gate { get; } = new();
        internal int References { get; set; } = 1;
        internal int Width { get; }
        internal int Height { get; }
        internal VideoSurfaceDescriptor Surface { get; }
        internal HdrToneMapParameters ToneMap { get; }
        internal double PresentationTime { get; }
        internal BitmapVideoFrame? Bitmap { get; set; }
    }
}
