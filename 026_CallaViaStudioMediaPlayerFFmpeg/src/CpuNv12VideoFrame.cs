/*
 * Wraps a decoded FFmpeg NV12 frame as a reference-counted video frame that can hand out its raw
 * planes or a BGRA preview. Create checks geometry, color and plane bounds, clones the AVFrame and
 * gives it to a SharedFrame. Every clone shares that SharedFrame, and all state changes happen
 * under its Gate. Clone raises References and each instance's first Dispose lowers it, so the last
 * release frees the native frame, any packed pixel copy and the preview. Plane data is exposed in
 * place when the layout allows it, and otherwise as a pinned packed copy made once. The preview is
 * converted lazily at no more than 640 pixels on its long side, unless one was supplied through
 * SetPreview.
 */
using System;
using System.Buffers;
using System.Runtime.ExceptionServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>Immutable CPU NV12 frame whose converted RGB preview is materialized on first use.</summary>
internal sealed partial class CpuNv12VideoFrame : ICpuBiPlanarVideoFrame
{
    /// <summary>
    /// Shared with every clone; holds the native frame, the caches, the lock and the reference
    /// count.
    /// </summary>
    readonly SharedFrame _owner;
    /// <summary>
    /// The range and matrix flags start from the surface color but are per instance, so setting one
    /// on a clone leaves the others unchanged. _disposed makes each instance decrement the shared
    /// count at most once.
    /// </summary>
    bool _isFullRange, _isBt709, _disposed;

    CpuNv12VideoFrame(SharedFrame owner)
    {
        _owner = owner;
        _isFullRange = owner.Surface.Color.Range == VideoColorRange.Full;
        _isBt709 = owner.Surface.Color.Matrix == VideoMatrixCoefficients.Bt709;
    }

    public double PresentationTime => _owner.PresentationTime;
    public int Width => _owner.Width;
    public int Height => _owner.Height;
    public VideoPixelFormat Format => VideoPixelFormat.Nv12;
    public VideoSurfaceDescriptor SurfaceDescriptor => _owner.Surface;
    public bool IsFullRange
    {
        get
        {
            using var _ = _owner.Gate.EnterScope(); return _isFullRange;
        }
        set
        {
            using var _ = _owner.Gate.EnterScope(); _isFullRange = value;
        }
    }
    public bool IsBt709
    {
        get
        {
            using var _ = _owner.Gate.EnterScope(); return _isBt709;
        }
        set
        {
            using var _ = _owner.Gate.EnterScope(); _isBt709 = value;
        }
    }

    /// <summary>
    /// source is the frame to retain. interpreted supplies the format, size and color metadata that
    /// must match source and are copied onto the clone. Any rejection throws
    /// SoftwareVideoConversionException with a reason code.
    /// </summary>
    internal static unsafe CpuNv12VideoFrame Create(AVFrame* source, in AVFrame interpreted, double presentationTime,
        MediaDeviceEpochTelemetry telemetry)
    {
        // NV12 chroma is half size in both directions, so odd sizes are refused. The area cap of
        // 536,870,911 keeps Width*(Height+Height/2) in GetPixels within int: at the cap it is
        // about 805 million. The time bound keeps seconds times 1e9 within a long.
        if (source is null || source->format != (int)AVPixelFormat.AV_PIX_FMT_NV12 ||
            source->format != interpreted.format || source->width != interpreted.width ||
            source->height != interpreted.height || source->width <= 0 || source->height <= 0 ||
            ((source->width | source->height) & 1) != 0 ||
            (long)source->width * source->height > 536_870_911L ||
            source->crop_left != 0 || source->crop_right != 0 || source->crop_top != 0 || source->crop_bottom != 0 ||
            (source->flags & ffmpeg.AV_FRAME_FLAG_INTERLACED) != 0 ||
            double.IsNaN(presentationTime) || double.IsInfinity(presentationTime) ||
            presentationTime < 0 || presentationTime >= long.MaxValue / 1e9)
        {
            throw Rejected(SoftwareVideoRejectionReason.InvalidGeometry,
                "Retained NV12 requires even progressive uncropped geometry and a finite presentation timestamp.");
        }
        if (!NativeBiPlanarFrameMetadata.TryResolveColor(in interpreted, AVPixelFormat.AV_PIX_FMT_NV12,
                out var surface, false))
        {
            throw Rejected(SoftwareVideoRejectionReason.UnsupportedColor,
                "Retained NV12 requires an explicit supported SDR color descriptor.");
        }
        // The luma plane has Height rows and the interleaved UV plane has Height/2 rows, each
        // Width bytes wide, so a 1920x1080 frame is checked for 1080 and 540 rows.
        ValidatePlane(source, 0, source->height);
        ValidatePlane(source, 1, source->height / 2);
        // av_frame_clone adds references to the same buffers rather than copying pixels, so the
        // plane checks above also hold for the clone.
        var retained = ffmpeg.av_frame_clone(source);
        if (retained is null) throw new OutOfMemoryException("Could not retain the CPU NV12 frame.");
        try
        {
            NativeBiPlanarFrameMetadata.CopyColor(in interpreted, retained);
            var frame = new CpuNv12VideoFrame(new SharedFrame(retained, surface, presentationTime, telemetry));
            // Ownership has passed to SharedFrame, so nulling the local stops the finally from
            // freeing the frame. If CopyColor or a constructor throws, the clone is freed there
            // instead.
            retained = null;
            return frame;
        }
        finally { if (retained is not null) ffmpeg.av_frame_free(&retained); }
    }

    /// <summary>
    /// Checks that every visible row of one plane lies inside the AVBuffer backing it, which also
    /// covers bottom-up layouts with negative strides. For example, with stride -2048 and 540 rows,
    /// start is first-2048*539 and end is first, and [start, end+Width] must fit in [buffer start,
    /// buffer start+size].
    /// </summary>
    static unsafe void ValidatePlane(AVFrame* source, uint plane, int rows)
    {
        var buffer = ffmpeg.av_frame_get_plane_buffer(source, (int)plane);
        long first = (long)source->data[plane], stride = source->linesize[plane];
        // The stride magnitude must cover a full row of Width bytes, or the rows would overlap.
        if (buffer is null || buffer->data is null || buffer->size == 0 || first <= 0 ||
            Math.Abs(stride) < source->width)
            throw Rejected(SoftwareVideoRejectionReason.InvalidPlane,
                "NV12 planes must belong to referenced AVFrame buffers.");
        long start = first + Math.Min(0, stride * (rows - 1));
        long end = first + Math.Max(0, stride * (rows - 1));
        var bufferStart = (ulong)buffer->data;
        // The range and overflow conditions are tested before the additions they guard, so no sum
        // can wrap before it is compared.
        if (start <= 0 || end < start || bufferStart > (ulong)long.MaxValue || buffer->size > (ulong)(IntPtr.MaxValue - (nint)bufferStart)
            || (ulong)start < bufferStart || end > (long)IntPtr.MaxValue - source->width ||
            (ulong)(end + source->width) > bufferStart + buffer->size)
            throw Rejected(SoftwareVideoRejectionReason.InvalidPlane,
                "The referenced buffer does not contain the complete visible NV12 plane.");
    }

    /// <summary>
    /// Installs a preview produced elsewhere, which SharedFrame then owns and disposes. This works
    /// only once and only before any lazy conversion. A second call throws
    /// InvalidOperationException, and a call after Dispose throws ObjectDisposedException.
    /// </summary>
    internal void SetPreview(IVideoFrame preview)
    {
        using var _ = _owner.Gate.EnterScope(); ObjectDisposedException.ThrowIf(_disposed, this);
        if (_owner.Bitmap is not null) throw new InvalidOperationException("A retained preview is already materialized.");
        _owner.Bitmap = preview;
    }

    public bool TryGetCpuBiPlanarFrame(out CpuBiPlanarFrameDescriptor frame)
    {
        using var _ = _owner.Gate.EnterScope();
        // The descriptor points into memory owned by SharedFrame, either the native planes or the
        // pinned copy, which is freed when the last reference is disposed.
        frame = _disposed ? default : _owner.GetPixels();
        return !_disposed;
    }
    public bool TryGetD3D11Texture(out nint texture, out int arrayIndex) { texture = 0; arrayIndex = 0; return false; }

    public bool TryGetBitmap(out SkiaSharp.SKBitmap bitmap)
    {
        using var _ = _owner.Gate.EnterScope();
        bitmap = null;
        // GetBitmap runs under the gate, so concurrent callers share one conversion.
        return !_disposed && _owner.GetBitmap().TryGetBitmap(out bitmap);
    }

    public IVideoFrame CloneBitmap()
    {
        using var _ = _owner.Gate.EnterScope();
        // Copies only a preview that already exists and returns null if none has been made. It
        // never triggers a conversion.
        return _disposed ? null : _owner.Bitmap?.CloneBitmap();
    }

    public IVideoFrame Clone()
    {
        using var _ = _owner.Gate.EnterScope();
        if (_disposed) return null;
        // checked makes an overflowing count throw instead of wrapping to a value that would free
        // the frame early.
        checked { _owner.References++; }
        // The clone copies this instance's current flags rather than the original color values.
        return new CpuNv12VideoFrame(_owner) { _isBt709 = _isBt709, _isFullRange = _isFullRange };
    }

    public void Dispose()
    {
        using (_owner.Gate.EnterScope())
        {
            // A repeated Dispose does nothing, so each instance releases exactly one reference.
            if (_disposed) return;
            _disposed = true;
            if (--_owner.References == 0) _owner.Dispose();
        }
    }

    static SoftwareVideoConversionException Rejected(SoftwareVideoRejectionReason reason, string message) => new(reason, message);

    sealed unsafe partial class SharedFrame : IDisposable
    {
        /// <summary>
        /// The direct path needs a positive stride shared by both planes, the UV plane starting
        /// right after the luma rows (for 1920x1080 at stride 2048, data[1] = data[0]+2,211,840),
        /// and both planes in one AVBuffer with the required byte count remaining past data[0].
        /// </summary>
        internal CpuBiPlanarFrameDescriptor GetPixels()
        {
            int stride = _source->linesize[0];
            if (stride > 0 && _source->linesize[1] == stride &&
                (IntPtr)_source->data[1] == (IntPtr)_source->data[0] + (nint)checked((long)stride * Height) &&
                BiPlanarCpuFrameLayout.TryGetRequiredBytes(Width, Height, stride, Surface, out int required))
            {
                var first = ffmpeg.av_frame_get_plane_buffer(_source, 0);
                var second = ffmpeg.av_frame_get_plane_buffer(_source, 1);
                var offset = (ulong)(_source->data[0] - first->data);
                if ((IntPtr)first->buffer == (IntPtr)second->buffer && offset <= first->size &&
                    (ulong)required <= first->size - offset)
                {
                    return new((nint)_source->data[0], Width, Height, stride, required, Surface);
                }
            }
            // The fallback packs rows at stride Width, with Y at offset 0 and UV at Width*Height.
            // A 1920x1080 frame gives 3,110,400 bytes, with UV starting at 2,073,600. The copy is
            // kept for later calls.
            if (_pixels is null)
            {
                // The array is pinned, so the address taken under fixed stays valid after this
                // method returns.
                var copy = GC.AllocateUninitializedArray<byte>(checked(Width * (Height + Height / 2)), pinned: true);
                _telemetry.RecordPrimaryManagedAllocation(copy.Length);
                for (uint plane = 0; plane < 2; plane++)
                {
                    int rows = plane == 0 ? Height : Height / 2, destinationOffset = plane == 0 ? 0 : Width * Height;
                    for (int row = 0; row < rows; row++)
                        new ReadOnlySpan<byte>((void*)((nint)_source->data[plane] + (nint)checked((long)row * _source->linesize[plane])), Width)
                            .CopyTo(copy.AsSpan(destinationOffset + row * Width, Width));
                }
                _pixels = copy;
            }
            fixed (byte* baseAddress = _pixels)
                return new((nint)baseAddress, Width, Height, Width, _pixels.Length, Surface);
        }

        internal IVideoFrame GetBitmap()
        {
            if (Bitmap is not null) return Bitmap;
            // Keeps the aspect ratio and caps the long side at 640 without enlarging: 1920x1080
            // becomes 640x360, and 320x240 stays at scale 1.
            double scale = Math.Min(1, 640.0 / Math.Max(Width, Height));
            var destination = new SkiaSharp.SKBitmap(Math.Max(1, (int)Math.Round(Width * scale)),
                Math.Max(1, (int)Math.Round(Height * scale)), SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
            AVFrame* paddedSource = null;
            try
            {
                // Returns null when both planes have at least 16 bytes after their last visible
                // byte. Otherwise the conversion reads from a copy with freshly allocated buffers.
                paddedSource = CreatePaddedPreviewSourceIfNeeded();
                using var converter = new FfmpegSoftwareVideoConverter();
                converter.Convert(paddedSource is null ? _source : paddedSource, destination);
                destination.SetImmutable();
                Bitmap = new BitmapVideoFrame(destination, PresentationTime);
                // BitmapVideoFrame now owns the bitmap, so nulling it stops the finally from
                // disposing it. The padded copy is always freed.
                destination = null;
                return Bitmap;
            }
            finally { destination?.Dispose(); if (paddedSource is not null) ffmpeg.av_frame_free(&paddedSource); }
        }

        AVFrame* CreatePaddedPreviewSourceIfNeeded()
        {
            const int tailBytes = 16;
            bool sufficient = true;
            for (uint plane = 0; plane < 2; plane++)
            {
                int rows = plane == 0 ? Height : Height / 2;
                var buffer = ffmpeg.av_frame_get_plane_buffer(_source, (int)plane);
                // The offset of the last row is clamped at zero, so for a negative stride the end
                // is taken from the first row's start plus Width.
                ulong linearEnd = (ulong)_source->data[plane] + (ulong)Math.Max(0, (long)_source->linesize[plane] * (rows - 1)) + (uint)Width;
                if ((ulong)buffer->data + buffer->size - linearEnd < tailBytes) sufficient = false;
            }
            if (sufficient) return null;
            var result = ffmpeg.av_frame_alloc();
            if (result is null) throw new OutOfMemoryException("Could not allocate a padded NV12 preview source.");
            try
            {
                result->width = Width; result->height = Height; result->format = _source->format;
                // av_frame_get_buffer allocates 32-byte-aligned planes of the same size and
                // format. The pixels and the frame properties are then copied, and any failure
                // frees the new frame in the finally.
                if (ffmpeg.av_frame_get_buffer(result, 32) < 0 || ffmpeg.av_frame_copy(result, _source) < 0 ||
                    ffmpeg.av_frame_copy_props(result, _source) < 0)
                    throw CpuNv12VideoFrame.Rejected(SoftwareVideoRejectionReason.NativeConversionFailed,
                        "Could not prepare safe padded NV12 preview planes.");
                var created = result; result = null;
                return created;
            }
            finally { if (result is not null) ffmpeg.av_frame_free(&result); }
        }

        public void Dispose()
        {
            // The fields are cleared before anything is released, and the finally frees the
            // AVFrame even if disposing the preview throws.
            var source = _source; _source = null; _pixels = null;
            try { Bitmap?.Dispose(); Bitmap = null; } finally { if (source is not null) ffmpeg.av_frame_free(&source); }
        }
    }
}
