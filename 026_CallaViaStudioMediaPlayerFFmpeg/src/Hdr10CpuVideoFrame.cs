/*
 * Retains a cloned FFmpeg PQ frame in P010LE or YUV420P10LE and serves it as a bi-planar 16-bit
 * CPU buffer, plus an optional tone-mapped BGRA preview. TryCreate checks transfer, format,
 * geometry, presentation time and plane bounds, and only then clones the AVFrame into a
 * SharedFrame. Wrappers made by Clone share that SharedFrame and its Gate lock. Each clone raises
 * References, and the Dispose that brings it to zero frees the native frame and the preview.
 * GetPixels points straight at the source when its planes already form one contiguous P010 block;
 * otherwise it packs them once into a cached pinned array.
 */
using System;
using System.Diagnostics;

using FFmpeg.AutoGen;

using SkiaSharp;

using CallaVia.Studio.Core.Media;
using static FFmpeg.AutoGen.ffmpeg;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Owns one shared retained HDR10 source and derives zero-copy or packed buffers.
/// </summary>
internal sealed partial class Hdr10CpuVideoFrame : ICpuBiPlanarVideoFrame
{
    private sealed partial class SharedFrame : IDisposable
    {
        internal unsafe CpuBiPlanarFrameDescriptor GetPixels()
        {
            // This is the zero-copy path: the descriptor points directly at the decoder's memory
            // when Y and UV lie back to back in one buffer.
            if (TryGetContiguousPixels(out var contiguous)) return contiguous;
            // Both packed planes use two bytes per sample. For 1920x1080 the stride is 3840 and
            // the buffer holds 3840*(1080+540) = 6,220,800 bytes.
            var stride = checked(Width * 2);
            if (_pixels == null)
            {
                // The array is pinned so that the raw address stored in the descriptor stays valid
                // after the fixed block ends. Packing runs once, and later calls reuse _pixels.
                var buffer = GC.AllocateUninitializedArray<byte>(checked(stride * (Height + Height / 2)), pinned: true);
                fixed (byte* pinned = buffer)
                {
                    Pack(pinned, stride);
                }
                _pixels = buffer;
            }
            fixed (byte* pixels = _pixels)
            {
                var frame = new CpuBiPlanarFrameDescriptor((nint)pixels, Width, Height, stride, _pixels.Length, Surface);
                frame.Validate();
                return frame;
            }
        }

        private unsafe bool TryGetContiguousPixels(out CpuBiPlanarFrameDescriptor frame)
        {
            frame = default;
            var stride = _source->linesize[0];
            // The direct path needs P010LE, one positive stride shared by both planes, and a UV
            // plane that begins exactly Height rows after the first luma byte.
            if (_source->format != (int)AVPixelFormat.AV_PIX_FMT_P010LE ||
                stride <= 0 || _source->linesize[1] != stride ||
                _source->data[1] != _source->data[0] + (nint)checked((long)stride * Height) ||
                !BiPlanarCpuFrameLayout.TryGetRequiredBytes(Width, Height, stride, Surface, out var minimum))
            {
                return false;
            }

            var yBuffer = av_frame_get_plane_buffer(_source, 0);
            var uvBuffer = av_frame_get_plane_buffer(_source, 1);
            // Both planes must come from the same AVBuffer, so that a single size check covers
            // them.
            if (yBuffer == null || uvBuffer == null ||
                yBuffer->buffer != uvBuffer->buffer) return false;
            var offset = (ulong)(_source->data[0] - yBuffer->data);
            // Comparing minimum against size minus offset, rather than adding offset and minimum,
            // cannot overflow.
            if (offset > yBuffer->size || (ulong)minimum > yBuffer->size - offset) return false;
            frame = new CpuBiPlanarFrameDescriptor((nint)_source->data[0], Width, Height, stride, minimum, Surface);
            frame.Validate();
            return true;
        }

        private unsafe void Pack(byte* target, int stride)
        {
            // YUV420P10LE keeps its values in the low 10 bits across three planes. P010 keeps them
            // in the high 10 bits, with U and V interleaved in one plane.
            var highPlanar = _source->format == (int)AVPixelFormat.AV_PIX_FMT_YUV420P10LE;
            for (var row = 0; row < Height; ++row)
            {
                var y16 = (ushort*)((nint)_source->data[0] + checked((long)row * _source->linesize[0]));
                var y = (ushort*)(target + row * stride);
                // P010 rows already match the target layout, so they are copied as they are.
                if (!highPlanar) new ReadOnlySpan<ushort>(y16, Width).CopyTo(new Span<ushort>(y, Width));
                else
                    for (var x = 0; x < Width; ++x) y[x] = PackSample(y16[x]);
            }

            // The UV plane has Height/2 rows, each holding Width samples, which are Width/2 U,V
            // pairs.
            var uv = target + Height * stride;
            for (var row = 0; row < Height / 2; ++row)
            {
                var u16 = (ushort*)((nint)_source->data[1] + checked((long)row * _source->linesize[1]));
                var pair = (ushort*)(uv + row * stride);
                if (!highPlanar) new ReadOnlySpan<ushort>(u16, Width).CopyTo(new Span<ushort>(pair, Width));
                else
                {
                    var v16 = (ushort*)((nint)_source->data[2] + checked((long)row * _source->linesize[2]));
                    for (var column = 0; column < Width / 2; ++column)
                    {
                        pair[column * 2] = PackSample(u16[column]);
                        pair[column * 2 + 1] = PackSample(v16[column]);
                    }
                }
            }
        }

        private static ushort PackSample(ushort sample)
        {
            if (sample > 1023) throw Rejected(SoftwareVideoRejectionReason.InvalidPlane,
                "A planar ten-bit sample exceeds its declared bit depth.");
            // Shifting left by 6 moves a 10-bit value into the top bits: 1023 becomes 65472 and
            // 512 becomes 32768.
            return (ushort)(sample << 6);
        }

        internal unsafe BitmapVideoFrame? GetBitmap()
        {
            // The preview is built at most once and then cached on the shared frame.
            if (Bitmap != null) return Bitmap;
            // Without a specified source peak there is no scale that can be applied honestly.
            // Return no generated preview while retaining the original P010 primary frame.
            if (!ToneMap.IsSpecified)
            {
                // The warning is logged only once per shared frame, however many times a preview
                // is requested.
                if (!_reportedMissingPeak)
                {
                    _reportedMissingPeak = true;
                    Trace.TraceWarning("HDR10 SDR preview unavailable: SourcePeakMetadataMissing. The original P010 primary remains available.");
                }
                return null;
            }
            using var converter = new FfmpegSoftwareVideoConverter();
            var bitmap = new SKBitmap(Width, Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            AVFrame* padded = null;
            try
            {
                padded = CreatePaddedConversionSourceIfNeeded();
                converter.Convert(padded != null ? padded : _source, bitmap);
                bitmap.SetImmutable();
                // The preview frame now owns the bitmap. Nulling the local keeps the finally block
                // from disposing it.
                Bitmap = new BitmapVideoFrame(bitmap, PresentationTime, null);
                bitmap = null;
                return Bitmap;
            }
            finally
            {
                bitmap?.Dispose();
                if (padded != null) av_frame_free(&padded);
            }
        }

        private unsafe AVFrame* CreatePaddedConversionSourceIfNeeded()
        {
            // libswscale can overread a few bytes beyond the final visible sample and the final
            // row. Convert from a bounded aligned copy when a plane leaves less than that margin.
            var highPlanar = _source->format == (int)AVPixelFormat.AV_PIX_FMT_YUV420P10LE;
            var safe = true;
            for (uint plane = 0; plane < (highPlanar ? 3u : 2u); ++plane)
            {
                // Chroma planes have half as many rows. A planar U or V row is Width bytes
                // (Width/2 samples of 2 bytes), while an interleaved P010 UV row is Width*2 bytes.
                var rows = plane == 0 ? Height : Height / 2;
                var rowBytes = plane == 0 || !highPlanar ? Width * 2 : Width;
                var buffer = av_frame_get_plane_buffer(_source, (int)plane);
                // end is the address just past the last visible byte of the last row. Math.Max
                // makes a negative stride add nothing.
                var end = (ulong)_source->data[plane] +
                          (ulong)Math.Max(0L, (long)_source->linesize[plane] * (rows - 1)) +
                          (ulong)rowBytes;
                // A plane with fewer than 16 spare bytes after its visible data makes the whole
                // frame use the padded copy.
                if ((ulong)buffer->data + buffer->size - end < 16) safe = false;
            }
            if (safe) return null;

            var padded = av_frame_alloc();
            if (padded == null) throw new OutOfMemoryException("Could not allocate a padded HDR10 conversion frame.");
            try
            {
                padded->width = Width;
                padded->height = Height;
                padded->format = _source->format;
                // This allocates fresh planes with 32-byte alignment, then copies the pixels and
                // the frame properties; if any step fails, the conversion is rejected.
                if (av_frame_get_buffer(padded, 32) < 0 || av_frame_copy(padded, _source) < 0 ||
                    av_frame_copy_props(padded, _source) < 0)
                {
                    throw Rejected(SoftwareVideoRejectionReason.NativeConversionFailed,
                        "Could not prepare safe padded HDR10 conversion planes.");
                }
                var result = padded;
                // Clearing the local hands ownership to the caller, so the finally block frees the
                // frame only when an exception occurred.
                padded = null;
                return result;
            }
            finally
            {
                if (padded != null) av_frame_free(&padded);
            }
        }

        public unsafe void Dispose()
        {
            var source = _source;
            // The fields are cleared before cleanup, so later access sees null rather than freed
            // memory.
            _source = null;
            _pixels = null;
            try
            {
                Bitmap?.Dispose();
                Bitmap = null;
            }
            finally
            {
                // The native frame is freed in finally, so it is released even if disposing the
                // preview throws.
                if (source != null) av_frame_free(&source);
            }
        }
    }

    private Hdr10CpuVideoFrame(SharedFrame owner)
    {
        _owner = owner;
    }

    public double PresentationTime => _owner.PresentationTime;
    public int Width => _owner.Width;
    public int Height => _owner.Height;
    public VideoPixelFormat Format => VideoPixelFormat.Yuv420P10;
    public VideoSurfaceDescriptor SurfaceDescriptor => _owner.Surface;

    public HdrToneMapParameters ToneMapParameters => _owner.ToneMap;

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

    internal static unsafe Hdr10CpuVideoFrame? TryCreate(AVFrame* source, in AVFrame interpreted, double presentationTime)
    {
        // A frame that is not PQ, or not one of the two 10-bit layouts, returns null rather than
        // throwing, leaving it to another path.
        if (source == null || interpreted.color_trc != AVColorTransferCharacteristic.AVCOL_TRC_SMPTE2084 ||
            (source->format != (int)AVPixelFormat.AV_PIX_FMT_P010LE &&
             source->format != (int)AVPixelFormat.AV_PIX_FMT_YUV420P10LE)) return null;
        var support = interpreted;
        // The call works on a local copy, so interpreted itself is passed on unaltered.
        FfmpegSoftwareVideoConverter.ValidateColor(&support);
        var eligible = interpreted.colorspace == AVColorSpace.AVCOL_SPC_BT2020_NCL &&
                       interpreted.color_range == AVColorRange.AVCOL_RANGE_MPEG &&
                       interpreted.chroma_location is AVChromaLocation.AVCHROMA_LOC_LEFT or AVChromaLocation.AVCHROMA_LOC_CENTER;
        // 4:2:0 chroma needs even dimensions, and the pixel count is capped at 0x1FFFFFFF.
        // Violations throw, while the earlier format checks return null.
        if (source->width != interpreted.width || source->height != interpreted.height ||
            source->format != interpreted.format ||
            source->width <= 0 || source->height <= 0 || ((source->width | source->height) & 1) != 0 ||
            (long)source->width * source->height > 0x1FFFFFFFL ||
            source->crop_left != 0 || source->crop_right != 0 ||
            source->crop_top != 0 || source->crop_bottom != 0 ||
            (source->flags & ffmpeg.AV_FRAME_FLAG_INTERLACED) != 0 ||
            !double.IsFinite(presentationTime) || presentationTime < 0 || presentationTime >= 9.223372036854776E+09)
        {
            throw Rejected(SoftwareVideoRejectionReason.InvalidGeometry,
                "Retained HDR10 requires finite presentation time and even, progressive, uncropped geometry.");
        }
        var highPlanar = source->format == (int)AVPixelFormat.AV_PIX_FMT_YUV420P10LE;
        // Luma rows are Width*2 bytes. Chroma rows are Width*2 bytes for interleaved P010 and
        // Width bytes per plane for planar input.
        ValidatePlane(source, 0, source->width * 2, source->height);
        ValidatePlane(source, 1, highPlanar ? source->width : source->width * 2, source->height / 2);
        if (highPlanar) ValidatePlane(source, 2, source->width, source->height / 2);
        var toneMap = FfmpegHdrToneMapParameterResolver.ResolveRetainedSourceParameters(source);
        // Plane validation and tone-map resolution run before this check. A malformed frame
        // therefore throws even when it is not eligible, while a well-formed but ineligible one
        // returns null.
        if (!eligible) return null;
        var descriptor = VideoSurfaceDescriptor.Create(
            VideoPixelFormat.Yuv420P10,
            VideoColorDescriptor.Create(VideoColorPrimaries.Bt2020, VideoTransferCharacteristic.Pq,
                VideoMatrixCoefficients.Bt2020Ncl, VideoColorRange.Limited,
                interpreted.chroma_location == AVChromaLocation.AVCHROMA_LOC_LEFT
                    ? VideoChromaLocation.Left : VideoChromaLocation.Center),
            VideoAlphaMode.Opaque);

        // av_frame_clone adds references to the same data buffers rather than copying the pixels.
        var clone = av_frame_clone(source);
        if (clone == null) throw new OutOfMemoryException("Could not retain the raw HDR10 source.");
        try
        {
            NativeBiPlanarFrameMetadata.CopyColor(in interpreted, clone);
            var frame = new Hdr10CpuVideoFrame(new SharedFrame(clone, descriptor, toneMap, presentationTime));
            // Once the SharedFrame owns the clone, the local is nulled so that finally frees it
            // only on failure.
            clone = null;
            return frame;
        }
        finally
        {
            if (clone != null) av_frame_free(&clone);
        }
    }

    private static unsafe void ValidatePlane(AVFrame* source, int plane, int rowBytes, int rows)
    {
        var buffer = av_frame_get_plane_buffer(source, plane);
        var start = (long)source->data[(uint)plane];
        var stride = (long)source->linesize[(uint)plane];
        // 16-bit samples need even addresses and strides. The stride must also be at least as wide
        // as the visible row.
        if (buffer == null || buffer->data == null || buffer->size == 0 || start <= 0 ||
            Math.Abs(stride) < rowBytes || (stride % 2) != 0 || (start % 2) != 0)
        {
            throw Rejected(SoftwareVideoRejectionReason.InvalidPlane,
                "Retained HDR10 planes require aligned samples in referenced AVFrame buffers.");
        }
        // first and last are the start addresses of the top and bottom rows in memory, which also
        // works for negative strides. For example, start 1000, stride -200 and 3 rows give first
        // 600 and last 1000.
        var first = start + Math.Min(0, stride * (rows - 1));
        var last = start + Math.Max(0, stride * (rows - 1));
        var bufferAddress = (ulong)buffer->data;
        var bufferSize = buffer->size;
        // The span from first to last+rowBytes must lie inside the buffer. The other terms guard
        // the address arithmetic against overflow.
        if (first <= 0 || last < first || bufferAddress > (ulong)nint.MaxValue ||
            bufferSize > (ulong)(nint.MaxValue - (nint)bufferAddress) ||
            (ulong)first < bufferAddress || last > (long)nint.MaxValue - rowBytes ||
            (ulong)(last + rowBytes) > bufferAddress + bufferSize)
        {
            throw Rejected(SoftwareVideoRejectionReason.InvalidPlane,
                "The retained AVFrame buffer does not contain the complete visible HDR10 plane.");
        }
    }

    public bool TryGetCpuBiPlanarFrame(out CpuBiPlanarFrameDescriptor frame)
    {
        lock (_owner.Gate)
        {
            // GetPixels may pack and cache lazily, so it runs under the shared Gate.
            frame = _disposed ? default : _owner.GetPixels();
            return !_disposed;
        }
    }

    public bool TryGetD3D11Texture(out IntPtr texture, out int arrayIndex)
    {
        texture = 0;
        arrayIndex = 0;
        return false;
    }

    public bool TryGetBitmap(out SKBitmap? bitmap)
    {
        lock (_owner.Gate)
        {
            bitmap = null;
            // This may generate the preview on first use. It yields false when no source peak is
            // known, even though the frame is not disposed.
            return !_disposed && _owner.GetBitmap() is { } preview && preview.TryGetBitmap(out bitmap);
        }
    }

    public IVideoFrame? CloneBitmap()
    {
        lock (_owner.Gate)
        {
            // Only an already generated preview is cloned. A new one is never built here.
            return _disposed ? null : _owner.Bitmap?.CloneBitmap();
        }
    }

    public IVideoFrame? Clone()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return null;
            // The clone starts with this wrapper's current range and matrix flags, which can later
            // diverge per wrapper.
            var clone = new Hdr10CpuVideoFrame(_owner) { _isBt709 = _isBt709, _isFullRange = _isFullRange };
            _owner.References = checked(_owner.References + 1);
            return clone;
        }
    }

    public void Dispose()
    {
        lock (_owner.Gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Only the wrapper whose Dispose brings the count to zero frees the shared native
            // state.
            if (--_owner.References == 0) _owner.Dispose();
        }
    }

    private static SoftwareVideoConversionException Rejected(SoftwareVideoRejectionReason reason, string message)
        => new(reason, message);
}
