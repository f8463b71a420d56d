/*
 * Counts NV12 frames that were sampled directly against those copied through an array slice, and
 * returns them as one consistent snapshot. Writers bump a version counter to an odd value before
 * changing fields and back to even afterwards; the reader retries until it sees the same even
 * version before and after its reads. The snapshot also carries the pool generation, device epoch
 * and fallback reason from the most recently recorded event.
 */
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.Engine.Windows.Components;

internal readonly record struct D3D11Nv12ArraySliceTransferSnapshot(
    long DirectSampleCount,
    long ArraySliceCopyCount,
    long ArraySliceCopyBytes,
    long LastPoolGeneration,
    long LastDeviceEpoch,
    D3D11BiPlanarPlaneViewFallbackReason LastFallbackReason);

internal sealed class D3D11Nv12ArraySliceTransferTelemetry
{
    private long _directSampleCount;
    private long _arraySliceCopyCount;
    private long _arraySliceCopyBytes;
    private long _lastPoolGeneration;
    private long _lastDeviceEpoch;
    /// <summary>
    /// Odd while a Record method is mid-update; each completed record advances it by two.
    /// </summary>
    private long _stateVersion;
    private int _lastFallbackReason;

    internal void RecordDirectSample(long poolGeneration, long deviceEpoch)
    {
        Interlocked.Increment(ref _stateVersion);
        Interlocked.Exchange(ref _lastPoolGeneration, poolGeneration);
        Interlocked.Exchange(ref _lastDeviceEpoch, deviceEpoch);
        // A direct sample resets the last fallback reason to None.
        Volatile.Write(ref _lastFallbackReason, (int)D3D11BiPlanarPlaneViewFallbackReason.None);
        Interlocked.Increment(ref _directSampleCount);
        Interlocked.Increment(ref _stateVersion);
    }

    internal void RecordArraySliceCopy(
        D3D11BiPlanarPlaneViewFallbackReason reason,
        long poolGeneration,
        long deviceEpoch,
        int width,
        int height)
    {
        if (reason == D3D11BiPlanarPlaneViewFallbackReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason),
                "An array-slice copy requires a typed fallback reason.");
        }

        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "NV12 copy dimensions must be positive.");
        }

        // NV12 is a full luma plane plus a half-size chroma plane, so 1920x1080 gives
        // 1920*1080*3/2 = 3,110,400 bytes; checked throws if the product overflows.
        long bytes = checked((long)width * height * 3L) / 2L;
        Interlocked.Increment(ref _stateVersion);
        Interlocked.Exchange(ref _lastPoolGeneration, poolGeneration);
        Interlocked.Exchange(ref _lastDeviceEpoch, deviceEpoch);
        Volatile.Write(ref _lastFallbackReason, (int)reason);
        Interlocked.Increment(ref _arraySliceCopyCount);
        Interlocked.Add(ref _arraySliceCopyBytes, bytes);
        Interlocked.Increment(ref _stateVersion);
    }

    internal D3D11Nv12ArraySliceTransferSnapshot GetSnapshot()
    {
        while (true)
        {
            long start = Interlocked.Read(ref _stateVersion);
            // An odd version means a write is in progress, so the reader spins until it finishes.
            if ((start & 1L) != 0L)
            {
                continue;
            }

            long direct = Interlocked.Read(ref _directSampleCount);
            long copy = Interlocked.Read(ref _arraySliceCopyCount);
            long bytes = Interlocked.Read(ref _arraySliceCopyBytes);
            long generation = Interlocked.Read(ref _lastPoolGeneration);
            long epoch = Interlocked.Read(ref _lastDeviceEpoch);
            var reason = (D3D11BiPlanarPlaneViewFallbackReason)Volatile.Read(ref _lastFallbackReason);
            // If the version moved during the reads, a writer intervened and the values may be
            // mixed, so the loop starts over.
            if (start == Interlocked.Read(ref _stateVersion))
            {
                return new D3D11Nv12ArraySliceTransferSnapshot(
                    direct,
                    copy,
                    bytes,
                    generation,
                    epoch,
                    reason);
            }
        }
    }
}
