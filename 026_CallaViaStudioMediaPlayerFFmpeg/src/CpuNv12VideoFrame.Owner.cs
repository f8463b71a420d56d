/*
 * Holds the state that one decoded FFmpeg frame shares across its views. This is the source frame
 * pointer, an optional pixel copy, the telemetry, and width and height read from the source at
 * construction. It also keeps the surface description, presentation time and an optional bitmap,
 * with a lock and a reference count that starts at one for the creator.
 */
using System.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed partial class CpuNv12VideoFrame
{
    sealed unsafe partial class SharedFrame
    {
        AVFrame* _source;
        byte[]? _pixels;
        readonly MediaDeviceEpochTelemetry _telemetry;

        internal SharedFrame(AVFrame* source, VideoSurfaceDescriptor surface, double presentationTime,
            MediaDeviceEpochTelemetry telemetry)
        {
            _source = source;
            Surface = surface;
            PresentationTime = presentationTime;
            _telemetry = telemetry;
            Width = source->width;
            Height = source->height;
        }

        internal Lock Gate { get; } = new();
        internal int References { get; set; } = 1;
        internal int Width { get; }
        internal int Height { get; }
        internal VideoSurfaceDescriptor Surface { get; }
        internal double PresentationTime { get; }
        internal IVideoFrame? Bitmap { get; set; }
    }
}
