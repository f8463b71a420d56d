using System.Diagnostics;
using System.Globalization;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Copies one SDK frame into the pinned ring and publishes it. Pure
/// over its inputs: no SDK object and no thread affinity, so it is testable and
/// the COM callback stays a forwarder. One copy, SDK buffer → ring strides; the
/// CPU honestly does the line copy, just not the source row padding.
/// </summary>
internal sealed class DeckLinkFrameIngest(
    PinnedCameraFrameRing ring,
    CameraGpuPathTelemetry telemetry)
{
    private readonly PinnedCameraFrameRing _ring = ring ?? throw new ArgumentNullException(nameof(ring));

    private readonly CameraGpuPathTelemetry _telemetry =
        telemetry ?? throw new ArgumentNullException(nameof(telemetry));

    /// <summary>The format last offered, for the connection label.</summary>
    private BMDPixelFormat _lastFormat = unchecked((BMDPixelFormat)uint.MaxValue);

    /// <summary>
    /// The ring storage an SDK sample layout publishes as. Unknown layouts
    /// answer <see cref="VideoPixelFormat.Unknown"/> and those frames are
    /// rejected with their reason counted.
    /// </summary>
    public static VideoPixelFormat StorageOf(BMDPixelFormat format) => format switch
    {
        BMDPixelFormat.Format8BitYUV => VideoPixelFormat.Uyvy,
        BMDPixelFormat.Format10BitYUV => VideoPixelFormat.V210,
        BMDPixelFormat.Format8BitBGRA => VideoPixelFormat.Bgra32,
        _ => VideoPixelFormat.Unknown,
    };

    /// <summary>The stride a pooled slot needs for <paramref name="width"/> pixels.</summary>
    public static int TightStride(VideoPixelFormat storage, int width) => storage switch
    {
        VideoPixelFormat.Uyvy => checked(width * 2),
        VideoPixelFormat.V210 => checked((int)V210Layout.MinimumRowBytes(width)),
        VideoPixelFormat.Bgra32 => checked(width * 4),
        _ => 0,
    };

    /// <summary>Bytes of one tight frame.</summary>
    public static int FrameBytes(BMDPixelFormat format, int width, int height) =>
        checked(TightStride(StorageOf(format), width) * height);

    /// <summary>
    /// What a subscriber should see, named for the layout the SDK offers at the
    /// selected mode and level — not for the ring that delivers it.
    /// </summary>
    public static string InputFormatName(BMDPixelFormat format) => format switch
    {
        BMDPixelFormat.Format8BitYUV => "UYVY",
        BMDPixelFormat.Format8BitBGRA => "BGRA",
        BMDPixelFormat.Format10BitYUV => "v210",
        BMDPixelFormat.Format10BitRGB => "r210",
        BMDPixelFormat.Format10BitRGBXLE => "R10l",
        BMDPixelFormat.Format12BitRGB => "R12B",
        BMDPixelFormat.Format8BitARGB => "ARGB",
        _ => "0x" + ((uint)format).ToString("X8", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Copies an SDK frame into the next ring slot and publishes.
    /// On success <paramref name="published"/> is the slot's pixel pointer,
    /// which stays valid until the slot is overwritten a ring depth later.
    /// </summary>
    /// <remarks>
    /// The handoff is <see cref="CameraFrameProcessing.HandoffCopy"/>: a copy
    /// into ring-owned memory.
    /// </remarks>
    public unsafe DeckLinkIngestResult Ingest(
        IntPtr data,
        int rowBytes,
        int width,
        int height,
        BMDPixelFormat format,
        bool isFullRange,
        bool isBt709,
        long ptsNs,
        long arrival,
        out IntPtr published,
        CameraFrameTiming timing = default)
    {
        // Cleared first so every early return, including Dropped and a failed Publish, hands back
        // no pointer.
        published = IntPtr.Zero;

        // The label only changes when the offered format does, so the telemetry call is skipped on
        // the steady per-frame path. The uint.MaxValue starting value makes the first frame always
        // set it.
        if (format != _lastFormat)
        {
            _lastFormat = format;
            _telemetry.SetInputFormat(InputFormatName(format));
        }

        // The format is classified before the dimensions are checked, so a frame in an unsupported
        // layout counts as UnsupportedFormat even if its dimensions are also bad.
        VideoPixelFormat storage = StorageOf(format);
        if (storage == VideoPixelFormat.Unknown)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.UnsupportedFormat);
            return DeckLinkIngestResult.Rejected;
        }
        if (width <= 0 || height <= 0 || data == IntPtr.Zero)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.InvalidArguments);
            return DeckLinkIngestResult.Rejected;
        }

        // 4:2:2 pairs luma columns: an odd width has no valid source layout and
        // the ring cannot describe one, so reject rather than pair across rows.
        bool packedYuv = storage
            is VideoPixelFormat.Uyvy or VideoPixelFormat.V210;
        if (packedYuv && (width & 1) != 0)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.OddPackedWidth);
            return DeckLinkIngestResult.Rejected;
        }

        // The ring stores rows tightly. For example, 1920 pixels of UYVY give 3840 bytes per
        // row, whatever padding the SDK adds.
        int tightStride = TightStride(storage, width);
        // A source row shorter than the tight row would make the copy read past the end of each
        // SDK row.
        if (rowBytes < tightStride)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.InvalidArguments);
            return DeckLinkIngestResult.Rejected;
        }

        // This is checked, so a frame whose size overflows throws here rather than allocating a
        // wrapped size. For example, a 1920×1080 frame at 3840 bytes per row needs 4147200 bytes.
        int bytes = checked(tightStride * height);
        PinnedCameraWriteAccess slot = default;
        // If TryBeginWrite fails, no slot is held, so this return correctly skips the try/finally
        // abort.
        if (!_ring.TryBeginWrite(bytes, out slot))
        {
            // Backpressure: ring depth frames are still being read. Drop newest
            // — the retry rides the next delivery, never a blocked callback.
            return DeckLinkIngestResult.Dropped;
        }

        // Set only after a successful Publish. Every other exit from the try, including an
        // exception, aborts the slot so it returns to the ring.
        bool published_ = false;
        try
        {
            byte* source = (byte*)data;
            byte* destination = (byte*)slot.Data;
            // When both strides match, the frame is one contiguous block and a single copy is
            // enough. slot.Capacity bounds that copy.
            if (rowBytes == tightStride)
            {
                // The usual case: the SDK hands back rows with no padding.
                Buffer.MemoryCopy(source, destination, slot.Capacity, bytes);
            }
            else
            {
                // The source is padded, so each row is copied separately and the padding beyond
                // tightStride is dropped. The offsets are computed as long so that row × stride
                // cannot overflow int on tall frames.
                for (int row = 0; row < height; row++)
                {
                    Buffer.MemoryCopy(
                        source + (long)row * rowBytes,
                        destination + (long)row * tightStride,
                        tightStride,
                        tightStride);
                }
            }
            _telemetry.RecordCpuWork(CameraCpuFrameWork.DeviceToPoolCopy, bytes, ownershipConversion: false);

            // BGRA publishes with the RGB descriptor; 4:2:2 YUV carries its
            // range and matrix.
            VideoSurfaceDescriptor colour = storage == VideoPixelFormat.Bgra32
                ? VideoSurfaceDescriptor.CreateRgbSrgb(isFullRange)
                : VideoSurfaceDescriptor.CreateYuvSrgb(storage, isFullRange, isBt709);
            // A refused publish is reported as Rejected, and the finally block then aborts the
            // held slot.
            if (!_ring.Publish(ref slot, width, height, tightStride, ptsNs, colour, arrival, timing))
            {
                return DeckLinkIngestResult.Rejected;
            }
            published_ = true;
            _telemetry.RecordFramePublished(CameraFrameProcessing.HandoffCopy);
            // This pointer is the ring slot's memory, not the SDK buffer. It stays readable until
            // the ring wraps back to this slot.
            published = slot.Data;
            return DeckLinkIngestResult.Published;
        }
        finally
        {
            if (!published_)
            {
                _ring.AbortWrite(ref slot);
            }
        }
    }

    /// <summary>Counts the no-signal arm the SDK reports when the input drops out.</summary>
    public void RecordNoSignal()
    {
        _telemetry.RecordRejectedFrame(CameraFrameRejection.NoSignal);
        VerboseNoSignal();
    }

    /// <summary>
    /// This call and its empty body compile away unless DEBUG_VERBOSE is defined, so it costs
    /// nothing on the no-signal path.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    private static void VerboseNoSignal()
    {
    }
}
