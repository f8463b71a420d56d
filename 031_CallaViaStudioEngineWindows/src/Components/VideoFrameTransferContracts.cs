/*
 * Turns captured frames into GPU-ready data and guards frame handoff between a capture path and a
 * bounded frame queue. The row copier checks the surface metadata and buffer sizes, then copies
 * each visible BGRA row. Depending on the alpha mode, it leaves alpha alone, forces it opaque, or
 * premultiplies color by straight alpha. The lease and reservation structs only carry an owner
 * queue with a slot/version pair, and pass each action back to that queue. The muxer policy turns
 * a missing encoder resource into an exception naming the output and track.
 */
using System;
using System.Threading.Tasks;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>Fails closed when the opened muxer cannot represent a required encoder resource.</summary>
internal static class AudioMuxSetupPolicy
{
    internal static void EnsureAvailable(
        bool available,
        AudioMuxResource resource,
        string outputName,
        int trackIndex)
    {
        // Returns silently when the resource exists; otherwise setup stops with a message carrying
        // output name, track index and resource.
        if (available) return;
        throw new InvalidOperationException(
            $"{outputName} audio track {trackIndex}: required {resource} is unavailable.");
    }
}

internal static class BgraPremultipliedRowCopy
{
    internal static void ValidateSurface(VideoSurfaceDescriptor descriptor)
    {
        // Only 8-bit sRGB BGRA with full-range sRGB color is accepted, and alpha must be Ignored,
        // StraightEncoded or Opaque; any other combination is rejected before bytes are touched.
        bool colorMatches = descriptor.PixelFormat is VideoPixelFormat.Bgra8UnormSrgb &&
                            descriptor.Color == VideoColorDescriptor.SrgbFull;
        bool alphaMatches = descriptor.AlphaMode is VideoAlphaMode.Ignored or
                                VideoAlphaMode.StraightEncoded or VideoAlphaMode.Opaque;
        if (!colorMatches || !alphaMatches)
        {
            throw new NotSupportedException(
                "CPU BGRA upload requires explicit sRGB/full-range storage and alpha metadata.");
        }
    }

    internal static int GetExtent(int width, int height, int stride, int bytesPerPixel)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerPixel);
        // Checked arithmetic turns an oversized width into an OverflowException instead of a
        // wrapped, too-small row size.
        int visibleRowBytes = checked(width * bytesPerPixel);
        if (stride < visibleRowBytes)
            throw new ArgumentOutOfRangeException(nameof(stride), "Stride must contain the visible pixel row.");
        // The last row needs only its visible bytes, not a full stride: width 10, height 3, stride
        // 48 gives 2*48 + 40 = 136.
        return checked(((height - 1) * stride) + visibleRowBytes);
    }

    internal static void Copy(ReadOnlySpan<byte> source, int width, int height, int sourceStride, VideoSurfaceDescriptor descriptor, Span<byte> destination, int destinationStride)
    {
        ValidateSurface(descriptor);
        int sourceExtent = GetExtent(width, height, sourceStride, 4);
        int destinationExtent = GetExtent(width, height, destinationStride, 4);
        if (source.Length < sourceExtent) throw new ArgumentException("Source does not contain the last visible row.", nameof(source));
        if (destination.Length < destinationExtent) throw new ArgumentException("Destination does not contain the last visible row.", nameof(destination));
        // Premultiplication reads the source row after the destination row is written, so
        // overlapping buffers would feed already-modified bytes back in.
        if (source.Overlaps(destination)) throw new ArgumentException("Capture and mapped upload buffers must not overlap.", nameof(destination));
        int visibleRowBytes = checked(width * 4);
        for (int row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> sourceRow = source.Slice(row * sourceStride, visibleRowBytes);
            Span<byte> destinationRow = destination.Slice(row * destinationStride, visibleRowBytes);
            sourceRow.CopyTo(destinationRow);
            // Opaque frames keep the raw copy unchanged.
            if (descriptor.AlphaMode == VideoAlphaMode.Opaque) continue;
            for (int pixel = 0; pixel < visibleRowBytes; pixel += 4)
            {
                // Ignored alpha forces each alpha byte to 255. Straight alpha premultiplies B, G
                // and R but leaves the alpha byte as copied.
                if (descriptor.AlphaMode == VideoAlphaMode.Ignored) destinationRow[pixel + 3] = 255;
                else
                {
                    byte alpha = sourceRow[pixel + 3];
                    destinationRow[pixel] = Premultiply(sourceRow[pixel], alpha);
                    destinationRow[pixel + 1] = Premultiply(sourceRow[pixel + 1], alpha);
                    destinationRow[pixel + 2] = Premultiply(sourceRow[pixel + 2], alpha);
                }
            }
        }
    }

    /// <summary>
    /// Rounds to nearest: component 200 with alpha 128 gives (25600 + 127) / 255 = 100; alpha 255
    /// returns the component unchanged and alpha 0 returns 0.
    /// </summary>
    private static byte Premultiply(byte component, byte alpha)
        => (byte)((component * alpha + 127) / 255);
}

internal readonly struct SharedSurfaceFrameLease
{
    /// <summary>
    /// A default instance has no owner, so IsValid is false, both actions return false and
    /// ReturnCompletion is already completed.
    /// </summary>
    private readonly BoundedVideoFrameQueue? _owner;
    private readonly int _slot;
    private readonly long _version;
    internal SharedSurfaceFrameLease(BoundedVideoFrameQueue owner, int slot, long version) { _owner = owner; _slot = slot; _version = version; }
    public bool IsValid => _owner is not null;
    public bool TransferToEncoder() => _owner?.TransferLease(_slot, _version) ?? false;
    public bool Abandon() => _owner?.AbandonLease(_slot, _version) ?? false;
    public Task ReturnCompletion => _owner?.GetLeaseCompletion(_slot, _version) ?? Task.CompletedTask;
}

internal readonly struct GpuFrameReservation
{
    private readonly BoundedVideoFrameQueue? _owner;
    private readonly int _slot;
    private readonly long _version;
    private readonly long _captureTimestampNs;
    private readonly CameraProgramTimingStamp _cameraTiming;
    internal GpuFrameReservation(
        BoundedVideoFrameQueue owner,
        int slot,
        long version,
        long captureTimestampNs,
        CameraProgramTimingStamp cameraTiming = default)
    {
        _owner = owner;
        _slot = slot;
        _version = version;
        _captureTimestampNs = captureTimestampNs;
        _cameraTiming = cameraTiming;
    }
    /// <summary>
    /// False only for a default instance; methods then fall back to SurfaceUnavailable or do
    /// nothing.
    /// </summary>
    public bool IsValid => _owner is not null;
    /// <summary>
    /// Commits metadata only after the exact caller-owned pool slot has been copied and flushed.
    /// </summary>
    public GpuFrameSubmissionResult CommitPublishedSurface(int surfaceIndex, Func<bool> returnPublishedSurface)
    {
        // Arguments are checked before the owner, so even a default reservation throws on a
        // negative index or null callback.
        if (surfaceIndex < 0) throw new ArgumentOutOfRangeException(nameof(surfaceIndex));
        ArgumentNullException.ThrowIfNull(returnPublishedSurface);
        return _owner?.CommitReservedGpuFrame(
            _slot,
            _version,
            _captureTimestampNs,
            surfaceIndex,
            returnPublishedSurface,
            _cameraTiming) ?? GpuFrameSubmissionResult.SurfaceUnavailable();
    }
    /// <summary>
    /// Does nothing on a default instance.
    /// </summary>
    public void CancelBeforePublication() => _owner?.CancelGpuReservation(_slot, _version);
}
