/*
 * Holds what all views of one CUDA-decoded frame share: the native source AVFrame, its descriptor,
 * presentation time and playback generation, a reference count that starts at one and a lock
 * object. An HDR10 CPU copy is made on demand by downloading the hardware frame to system memory,
 * then kept so later requests return it without downloading again.
 */
using System;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed partial class CudaVideoFrame
{
    sealed unsafe partial class SharedFrame
    {
        /// <summary>
        /// Native hardware frame; a null value marks the shared frame as released, which Download
        /// turns into an ObjectDisposedException.
        /// </summary>
        AVFrame* _source;
        BitmapVideoFrame? _bitmap;
        Hdr10CpuVideoFrame? _hdrCpu;
        bool _reportedMissingPeak;
        readonly MediaDeviceEpochTelemetry _telemetry;

        internal SharedFrame(AVFrame* source, CudaFrameDescriptor descriptor, double presentationTime,
            long playbackGeneration, MediaDeviceEpochTelemetry telemetry)
        {
            _source = source;
            Descriptor = descriptor;
            PresentationTime = presentationTime;
            PlaybackGeneration = playbackGeneration;
            _telemetry = telemetry;
        }

        internal object Gate { get; } = new();
        internal int ReferenceCount { get; set; } = 1;
        internal CudaFrameDescriptor Descriptor { get; }
        internal double PresentationTime { get; }
        internal long PlaybackGeneration { get; }

        AVFrame* Download()
        {
            if (_source is null) throw new ObjectDisposedException(nameof(CudaVideoFrame));
            return HardwareFramePreview.Download(_source, _telemetry);
        }

        /// <summary>Downloads the P010 source once into a retained HDR10 CPU frame.</summary>
        internal Hdr10CpuVideoFrame GetHdrCpuFrame()
        {
            if (_hdrCpu is not null) return _hdrCpu;
            var software = Download();
            try
            {
                var interpreted = *software;
                // Both the struct copy passed by in and the pointer describe the downloaded frame,
                // which the finally block frees whether TryCreate succeeds, returns null and
                // triggers the throw, or throws itself.
                _hdrCpu = Hdr10CpuVideoFrame.TryCreate(software, in interpreted, PresentationTime)
                    ?? throw new InvalidOperationException("The downloaded CUDA frame is not an eligible HDR10 frame.");
                return _hdrCpu;
            }
            finally { ffmpeg.av_frame_free(&software); }
        }
    }
}
