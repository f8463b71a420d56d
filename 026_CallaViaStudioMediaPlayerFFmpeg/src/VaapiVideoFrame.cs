/*
 * Wraps a VA-API hardware frame from FFmpeg as a DMA-BUF video frame on 64-bit Linux. TryCreate
 * checks the source through TryResolveSource, then clones the AVFrame and maps it to DRM PRIME for
 * direct read access. It then describes that mapping as a DmaBufFrameDescriptor. The clone and the
 * mapping then belong to a SharedFrame that every wrapper made by Clone shares under one Gate lock
 * and reference count. The last Dispose frees the preview and both native frames. Rejections are
 * reported through a VaapiFrameFailure out value, while allocation failures throw.
 */
using System;
using System.Runtime.ExceptionServices;

using FFmpeg.AutoGen;

using SkiaSharp;

using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;
using CallaVia.Studio.Shared.FFmpeg;

using static FFmpeg.AutoGen.ffmpeg;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Shares one pooled FFmpeg/VA-API source frame and one software preview among clones.
/// </summary>
internal sealed partial class VaapiVideoFrame : IDmaBufVideoFrame
{
    private sealed partial class SharedFrame : IDisposable
    {
        internal IVideoFrame? CloneBitmap() => _bitmap?.CloneBitmap();
        public unsafe void Dispose()
        {
            var mapped = _mapped;
            var source = _source;
            // The fields are cleared before cleanup, so nothing can reach frames that are being
            // freed.
            _mapped = null;
            _source = null;
            try
            {
                _bitmap?.Dispose();
                _bitmap = null;
            }
            finally
            {
                // Both native frames are released even if disposing the preview throws.
                ReleaseFrames(mapped, source);
            }
        }
    }

    private VaapiVideoFrame(SharedFrame owner)
    {
        _owner = owner;
        // The initial flags come from the resolved descriptor. Clone then overwrites them with the
        // source wrapper's current values.
        _isFullRange = owner.Descriptor.SurfaceDescriptor.Color.Range == VideoColorRange.Full;
        _isBt709 = owner.Descriptor.SurfaceDescriptor.Color.Matrix == VideoMatrixCoefficients.Bt709;
    }

    public double PresentationTime => _owner.PresentationTime;
    public int Width => _owner.Descriptor.Width;
    public int Height => _owner.Descriptor.Height;
    public VideoPixelFormat Format => _owner.Descriptor.SurfaceDescriptor.PixelFormat;
    public VideoSurfaceDescriptor SurfaceDescriptor => _owner.Descriptor.SurfaceDescriptor;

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

    internal static unsafe VaapiVideoFrame? TryCreate(
        AVFrame* source,
        in AVFrame interpreted,
        double presentationTime,
        MediaDeviceEpochTelemetry? telemetry,
        out VaapiFrameFailure failure)
    {
        // The failure is preset so that a non-Linux system or an unresolvable source reports this
        // reason. Success resets it to default.
        failure = new VaapiFrameFailure(VaapiFrameRejection.ClaimedPixelFormatMismatch, 0);
        if (!OperatingSystem.IsLinux() ||
            !TryResolveSource(source, in interpreted, presentationTime, out var descriptor)) return null;

        var hardwareClone = av_frame_clone(source);
        if (hardwareClone == null) throw new OutOfMemoryException("Could not retain the VAAPI AVFrame.");
        AVFrame* mapped = null;
        Exception? mapFailure = null;
        try
        {
            NativeBiPlanarFrameMetadata.CopyColor(in interpreted, hardwareClone);
            mapped = av_frame_alloc();
            if (mapped == null) throw new OutOfMemoryException("Could not allocate the DRM PRIME mapping frame.");
            mapped->format = (int)AVPixelFormat.AV_PIX_FMT_DRM_PRIME;
            // The map is read-only and direct, so the DRM PRIME frame exposes the VA surface
            // without copying pixels.
            var result = av_hwframe_map(mapped, hardwareClone, ffmpeg.AV_HWFRAME_MAP_READ | ffmpeg.AV_HWFRAME_MAP_DIRECT);
            if (result < 0)
            {
                failure = new VaapiFrameFailure(VaapiFrameRejection.MapFailed, result);
                return null;
            }
            if (!VaapiDrmInterop.TryDescribeMapped(mapped, source->width, source->height, descriptor,
                    (long)(presentationTime * 1_000_000_000), out var dmaBuf, out var rejection))
            {
                failure = new VaapiFrameFailure(rejection, 0);
                return null;
            }

            var frame = new VaapiVideoFrame(new SharedFrame(hardwareClone, mapped, dmaBuf,
                presentationTime, telemetry));
            // Ownership has passed to SharedFrame. Nulling both locals makes the finally block
            // free nothing on success, while every early return still frees them.
            hardwareClone = null;
            mapped = null;
            failure = default;
            return frame;
        }
        catch (Exception ex)
        {
            // The original exception is kept so that a rollback failure is combined with it rather
            // than hiding it.
            mapFailure = ex;
            throw;
        }
        finally
        {
            try
            {
                ReleaseFrames(mapped, hardwareClone);
            }
            catch (Exception cleanupFailure) when (mapFailure != null)
            {
                throw new AggregateException("VAAPI frame initialization and rollback both failed.",
                    mapFailure, cleanupFailure);
            }
        }
    }

    internal static unsafe bool TryResolveSource(
        AVFrame* source,
        in AVFrame interpreted,
        double presentationTime,
        out VideoSurfaceDescriptor descriptor)
    {
        descriptor = default;
        // DMA-BUF description needs 64-bit pointers. hw_frames_ctx must be large enough before its
        // data is read as an AVHWFramesContext.
        if (IntPtr.Size != sizeof(ulong) || source == null ||
            source->format != (int)AVPixelFormat.AV_PIX_FMT_VAAPI || source->buf[0] == null ||
            source->hw_frames_ctx == null || source->hw_frames_ctx->data == null ||
            source->hw_frames_ctx->size < (nuint)sizeof(AVHWFramesContext) ||
            source->format != interpreted.format || source->width != interpreted.width ||
            source->height != interpreted.height ||
            source->crop_left != 0 || source->crop_top != 0 ||
            source->crop_right != 0 || source->crop_bottom != 0 ||
            (source->flags & ffmpeg.AV_FRAME_FLAG_INTERLACED) != 0 ||
            !double.IsFinite(presentationTime) || presentationTime < 0 || presentationTime >= 9.223372036854776E+09)
        {
            return false;
        }
        var frames = (AVHWFramesContext*)source->hw_frames_ctx->data;
        return frames->format == AVPixelFormat.AV_PIX_FMT_VAAPI &&
               NativeBiPlanarFrameMetadata.TryResolve(in interpreted, frames->sw_format, out descriptor, false);
    }

    public bool TryGetDmaBuf(out DmaBufFrameDescriptor frame)
    {
        lock (_owner.Gate)
        {
            frame = _disposed ? default : _owner.Descriptor;
            return !_disposed;
        }
    }

    public bool TryGetD3D11Texture(out nint texture, out int arrayIndex)
    {
        texture = 0;
        arrayIndex = 0;
        return false;
    }

    public bool TryGetBitmap(out SKBitmap? bitmap)
    {
        lock (_owner.Gate)
        {
            bitmap = _disposed ? null : _owner.GetBitmap();
            return bitmap != null;
        }
    }

    public IVideoFrame? CloneBitmap()
    {
        lock (_owner.Gate)
        {
            return _disposed ? null : _owner.CloneBitmap();
        }
    }

    public IVideoFrame? Clone()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return null;
            var clone = new VaapiVideoFrame(_owner) { _isFullRange = _isFullRange, _isBt709 = _isBt709 };
            _owner.ReferenceCount = checked(_owner.ReferenceCount + 1);
            return clone;
        }
    }

    public void Dispose()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (--_owner.ReferenceCount == 0) _owner.Dispose();
        }
    }

    private static unsafe void ReleaseFrames(AVFrame* mapped, AVFrame* source)
    {
        Exception? cleanupFailure = null;
        try
        {
            if (mapped != null) av_frame_free(&mapped);
        }
        catch (Exception ex)
        {
            cleanupFailure = ex;
        }
        try
        {
            if (source != null) av_frame_free(&source);
        }
        catch (Exception ex)
        {
            // Both frees are always attempted. A second failure is combined with the first rather
            // than replacing it.
            cleanupFailure = cleanupFailure == null ? ex : new AggregateException(cleanupFailure, ex);
        }
        // This rethrows while preserving the original stack trace.
        if (cleanupFailure != null) ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
    }
}
