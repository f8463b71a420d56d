/*
 * Wraps an FFmpeg CUDA AVFrame so it can be exported as a device-side NV12 or P010 surface.
 * TryCreate returns null unless the process is 64-bit on Linux and TryResolveSource accepts the
 * frame and its CUDA frames context. It then clones the AVFrame and builds a validated
 * CudaFrameDescriptor carrying the device context, size, surface, nanosecond timestamp and HDR
 * tone-map data. Clones share one SharedFrame, counted by ReferenceCount under its Gate, and the
 * last Dispose frees both previews and the native frame. SDR frames get an 8-bit preview by
 * downloading and converting once. HDR10 P010 frames use an HDR CPU frame instead, which also
 * backs their CPU plane access.
 */
using System;
using FFmpeg.AutoGen;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>Explicitly-exported CUDA NV12 frame that retains its source AVFrame until the last consumer disposes.</summary>
internal sealed partial class CudaVideoFrame : ICudaVideoFrame, ICpuBiPlanarVideoFrame
{
    readonly SharedFrame _owner;
    /// <summary>
    /// The flags start from the descriptor's color, are per instance and are read and written under
    /// the shared gate.
    /// </summary>
    bool _isFullRange;
    bool _isBt709;
    bool _disposed;

    CudaVideoFrame(SharedFrame owner)
    {
        _owner = owner;
        _isFullRange = owner.Descriptor.SurfaceDescriptor.Color.Range == VideoColorRange.Full;
        _isBt709 = owner.Descriptor.SurfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709;
    }

    public double PresentationTime => _owner.PresentationTime;

    public long PlaybackGeneration => _owner.PlaybackGeneration;

    public int Width => _owner.Descriptor.Width;

    public int Height => _owner.Descriptor.Height;

    public VideoPixelFormat Format => _owner.Descriptor.SurfaceDescriptor.PixelFormat;

    public VideoSurfaceDescriptor SurfaceDescriptor => _owner.Descriptor.SurfaceDescriptor;

    public HdrToneMapParameters ToneMapParameters => _owner.Descriptor.ToneMapParameters;

    public bool IsFullRange
    {
        get { lock (_owner.Gate) return _isFullRange; }
        set { lock (_owner.Gate) _isFullRange = value; }
    }

    public bool IsBt709
    {
        get { lock (_owner.Gate) return _isBt709; }
        set { lock (_owner.Gate) _isBt709 = value; }
    }

    internal static unsafe CudaVideoFrame TryCreate(AVFrame* source, in AVFrame interpreted,
        double presentationTime, long playbackGeneration, MediaDeviceEpochTelemetry telemetry)
    {
        // A generation of zero or less throws. Unlike every other rejection, which returns null,
        // this one is not silent.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(playbackGeneration);
        if (!OperatingSystem.IsLinux() || !TryResolveSource(source, in interpreted, presentationTime,
            out var surface, out nint deviceContext))
        {
            return null!;
        }

        // Tone-map parameters are resolved only for surfaces that meet the HDR10 P010 contract.
        // Other surfaces keep the default, unspecified value.
        HdrToneMapParameters toneMap = Hdr10P010ColorContract.IsSupported(ref surface)
            ? FfmpegHdrToneMapParameterResolver.ResolveRetainedSourceParameters(source)
            : default;

        AVFrame* retained = ffmpeg.av_frame_clone(source);
        if (retained is null)
            throw new OutOfMemoryException("Could not retain the CUDA AVFrame.");

        try
        {
            NativeBiPlanarFrameMetadata.CopyColor(in interpreted, retained);
            // The timestamp is converted to whole nanoseconds, so 1.5 s becomes 1,500,000,000. The
            // bound in TryResolveSource keeps this within a long.
            var descriptor = new CudaFrameDescriptor((nint)retained, deviceContext, retained->width, retained->height, surface,
                (long)(presentationTime * 1e9), toneMap);
            // If Validate throws, the finally frees the clone because retained is still set.
            descriptor.Validate();
            var frame = new CudaVideoFrame(new SharedFrame(retained, descriptor, presentationTime, playbackGeneration, telemetry));
            retained = null;
            return frame;
        }
        finally
        {
            if (retained is not null)
            {
                // av_frame_free needs the address of a pointer variable and nulls it, so a
                // separate local is passed.
                AVFrame* doomed = retained;
                ffmpeg.av_frame_free(&doomed);
            }
        }
    }

    /// <summary>
    /// Returns false rather than throwing for any frame it cannot export. On failure, both outputs
    /// are left at their default values.
    /// </summary>
    internal static unsafe bool TryResolveSource(AVFrame* source, in AVFrame interpreted, double presentationTime,
        out VideoSurfaceDescriptor descriptor, out nint deviceContext)
    {
        descriptor = default; deviceContext = 0;
        if (IntPtr.Size != 8 || source is null || source->format != (int)AVPixelFormat.AV_PIX_FMT_CUDA ||
            source->buf[0] is null || source->hw_frames_ctx is null || source->hw_frames_ctx->data is null ||
            source->hw_frames_ctx->size < (nuint)sizeof(AVHWFramesContext) || source->format != interpreted.format ||
            source->width != interpreted.width || source->height != interpreted.height ||
            source->crop_left != 0 || source->crop_top != 0 || source->crop_right != 0 ||
            source->crop_bottom != 0 || (source->flags & ffmpeg.AV_FRAME_FLAG_INTERLACED) != 0 ||
            double.IsNaN(presentationTime) || double.IsInfinity(presentationTime) ||
            presentationTime < 0 || presentationTime >= long.MaxValue / 1e9)
        {
            return false;
        }

        // The pool must be CUDA, at least as large as the frame, and tied to a CUDA device context
        // with a native context. Its sw_format decides whether the surface resolves as NV12, P010
        // or not at all.
        var frames = (AVHWFramesContext*)source->hw_frames_ctx->data;
        if (frames->format != AVPixelFormat.AV_PIX_FMT_CUDA || frames->width < source->width || frames->height < source->height ||
            frames->device_ref is null || frames->device_ref->data is null ||
            frames->device_ref->size < (nuint)sizeof(AVHWDeviceContext) ||
            frames->device_ctx != (AVHWDeviceContext*)frames->device_ref->data ||
            frames->device_ctx->type != AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA ||
            frames->device_ctx->hwctx is null ||
            !NativeBiPlanarFrameMetadata.TryResolve(in interpreted, frames->sw_format, out descriptor, true))
        {
            return false;
        }
        // This is the minimum row size: P010 uses 2 bytes per sample, so a 1920-wide frame needs
        // 3840-byte strides, and NV12 needs 1920.
        int required = checked(source->width * (descriptor.PixelFormat == VideoPixelFormat.P010 ? 2 : 1));
        if (source->data[0] is null || source->data[1] is null || source->linesize[0] < required ||
            source->linesize[1] < required)
        {
            return false;
        }

        deviceContext = (nint)frames->device_ctx;
        return true;
    }

    /// <inheritdoc />
    public bool TryGetCudaFrame(out CudaFrameDescriptor frame)
    {
        lock (_owner.Gate)
        {
            frame = _disposed ? default : _owner.Descriptor;
            return !_disposed;
        }
    }

    public bool TryGetD3D11Texture(out nint texture, out int arrayIndex)
    {
        texture = 0; arrayIndex = 0; return false;
    }

    public bool TryGetBitmap(out SKBitmap bitmap)
    {
        lock (_owner.Gate)
        {
            // Null means there is no preview. A returned bitmap is the one cached in SharedFrame,
            // not a copy.
            bitmap = _disposed ? null! : _owner.GetBitmap();
            return bitmap is not null;
        }
    }

    public bool TryGetCpuBiPlanarFrame(out CpuBiPlanarFrameDescriptor frame)
    {
        lock (_owner.Gate)
        {
            frame = default;
            if (_disposed) return false;
            var surface = SurfaceDescriptor;
            // Only surfaces that meet the HDR10 P010 contract expose CPU planes, through the
            // shared HDR CPU frame. Other formats return false.
            return Hdr10P010ColorContract.IsSupported(ref surface) &&
                   _owner.GetHdrCpuFrame().TryGetCpuBiPlanarFrame(out frame);
        }
    }

    public IVideoFrame CloneBitmap()
    {
        lock (_owner.Gate)
        {
            // Copies only a preview that already exists; it never starts a conversion.
            return _disposed ? null! : _owner.CloneBitmap();
        }
    }

    /// <inheritdoc />
    public IVideoFrame Clone()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return null!;

            var copy = new CudaVideoFrame(_owner)
            {
                _isFullRange = _isFullRange,
                _isBt709 = _isBt709
            };
            // checked makes an overflowing count throw instead of wrapping.
            checked { _owner.ReferenceCount++; }
            return copy;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Each instance decrements once, guarded by _disposed. The instance that brings the
            // count to zero tears down the shared state.
            int remaining = --_owner.ReferenceCount;
            if (remaining == 0) _owner.Dispose();
        }
    }

    sealed unsafe partial class SharedFrame : IDisposable
    {
        internal SKBitmap GetBitmap()
        {
            // 10-bit/P010 sources must never use the 8-bit CUDA scale/upload path.
            var surface = Descriptor.SurfaceDescriptor;
            if (Hdr10P010ColorContract.IsSupported(ref surface))
            {
                if (!Descriptor.ToneMapParameters.IsSpecified)
                {
                    // The warning is written once per shared frame, however many times the preview
                    // is requested.
                    if (!_reportedMissingPeak)
                    {
                        _reportedMissingPeak = true;
                        System.Diagnostics.Trace.TraceWarning(
                            "CUDA HDR10 SDR preview unavailable: SourcePeakMetadataMissing. The native P010 primary remains available.");
                    }
                    return null!;
                }
                return GetHdrCpuFrame().TryGetBitmap(out var hdrPreview) ? hdrPreview : null!;
            }
            // SDR frames are downloaded and converted only once; later calls reuse the cached
            // bitmap.
            if (_bitmap is not null)
                return _bitmap.TryGetBitmap(out var cached) ? cached : null!;

            // Download returns a separate AVFrame, which the finally below frees in every case.
            var converted = Download();
            SKBitmap destination = null!;
            try
            {
                using var converter = new FfmpegSoftwareVideoConverter();
                destination = new SKBitmap(Descriptor.Width, Descriptor.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                converter.Convert(converted, destination);
                destination.SetImmutable();
                _bitmap = new BitmapVideoFrame(destination, PresentationTime);
                var result = destination;
                // _bitmap now owns the bitmap, so the finally must not dispose it.
                destination = null!;
                return result;
            }
            finally
            {
                try { destination?.Dispose(); } finally { ffmpeg.av_frame_free(&converted); }
            }
        }

        internal IVideoFrame CloneBitmap()
        {
            // The HDR preview takes precedence over the SDR cache. Null is returned when neither
            // has been built.
            return _hdrCpu?.CloneBitmap() ?? _bitmap?.CloneBitmap()!;
        }

        public void Dispose()
        {
            var source = _source;
            _source = null;
            Exception failure = null;
            // Each resource is released even if an earlier one throws. Failures are combined into
            // an AggregateException and rethrown with their original stack only after the native
            // frame is freed.
            try { _bitmap?.Dispose(); } catch (Exception exception) { failure = exception; } finally { _bitmap = null; }
            try { _hdrCpu?.Dispose(); } catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            finally { _hdrCpu = null; if (source is not null) { var doomed = source; ffmpeg.av_frame_free(&doomed); } }
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
