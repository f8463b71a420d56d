/*
 * Builds the per-array-slice shader resource view descriptions for the luma and chroma planes of
 * NV12 and P010 textures, and records lock-free telemetry about how plane views are routed. It
 * also reference-counts the native pool behind those views. MediaArraySlicePoolLifetime starts
 * with one owner reference and reports pool creation to the shared telemetry. Frame references add
 * to that count, and the native dispose delegate runs at most once, when the count reaches zero.
 * Route fields are written between two version increments, so GetSnapshot can read a consistent
 * generation, epoch, route and reason without taking a lock.
 */
using System;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal readonly record struct D3D11BiPlanarArraySliceViewPlan(
    ShaderResourceViewDescription Y,
    ShaderResourceViewDescription Uv)
{
    /// <summary>
    /// Y reads one channel and the interleaved UV plane reads two: R8 and R8G8 for NV12, R16 and
    /// R16G16 for P010. Both views cover mip 0 only, one level, and a single slice; for example,
    /// arraySlice 3 gives both views first slice 3 with size 1.
    /// </summary>
    internal static D3D11BiPlanarArraySliceViewPlan Create(VideoPixelFormat pixelFormat, int arraySlice)
    {
        // A negative slice is rejected here because the later uint cast would wrap it to a huge
        // index.
        if (arraySlice < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(arraySlice));
        }
        var (yFormat, uvFormat) = pixelFormat switch
        {
            VideoPixelFormat.Nv12 => (Format.R8_UNorm, Format.R8G8_UNorm),
            VideoPixelFormat.P010 => (Format.R16_UNorm, Format.R16G16_UNorm),
            _ => throw new ArgumentOutOfRangeException(
                nameof(pixelFormat),
                pixelFormat,
                "Only NV12 and P010 expose D3D11 bi-planar views.")
        };
        return new D3D11BiPlanarArraySliceViewPlan(
            new ShaderResourceViewDescription(
                ShaderResourceViewDimension.Texture2DArray,
                yFormat,
                0,
                1,
                (uint)arraySlice,
                1),
            new ShaderResourceViewDescription(
                ShaderResourceViewDimension.Texture2DArray,
                uvFormat,
                0,
                1,
                (uint)arraySlice,
                1));
    }
}

internal readonly record struct MediaArraySliceSrvTelemetrySnapshot(
    long ActiveFrameReferenceCount,
    long PoolGeneration,
    long DeviceEpoch,
    long DirectPublicationCount,
    long PlaneViewCreateCount,
    long PoolDisposeCount,
    long ReferenceUnderflowCount,
    D3D11BiPlanarPlaneViewRoute Route,
    D3D11BiPlanarPlaneViewFallbackReason FallbackReason);

internal sealed class MediaArraySliceSrvTelemetry
{
    private long _activeFrameReferenceCount;
    private long _poolGeneration;
    private long _deviceEpoch;
    private long _directPublicationCount;
    private long _planeViewCreateCount;
    private long _poolDisposeCount;
    private long _referenceUnderflowCount;
    /// <summary>
    /// Works as a sequence counter: it is odd while a route update is being written and even when
    /// the route is stable, and GetSnapshot relies on this to detect torn reads.
    /// </summary>
    private long _routeStateVersion;
    /// <summary>
    /// Starts as Fallback with a Pending reason until a pool publishes directly or records a
    /// concrete fallback.
    /// </summary>
    private int _route = (int)D3D11BiPlanarPlaneViewRoute.Fallback;
    private int _fallbackReason = (int)D3D11BiPlanarPlaneViewFallbackReason.Pending;

    internal void RecordPoolCreated(long generation, long deviceEpoch)
    {
        // This first increment makes the version odd, so readers retry until the closing increment
        // makes it even again.
        Interlocked.Increment(ref _routeStateVersion);
        Interlocked.Exchange(ref _poolGeneration, generation);
        Interlocked.Exchange(ref _deviceEpoch, deviceEpoch);
        Volatile.Write(ref _route, (int)D3D11BiPlanarPlaneViewRoute.Fallback);
        Volatile.Write(ref _fallbackReason, (int)D3D11BiPlanarPlaneViewFallbackReason.Pending);
        Interlocked.Increment(ref _routeStateVersion);
    }

    internal void RecordFrameReferenceAcquired()
    {
        Interlocked.Increment(ref _activeFrameReferenceCount);
    }

    internal void RecordFrameReferenceReleased()
    {
        Interlocked.Decrement(ref _activeFrameReferenceCount);
    }

    internal void RecordDirectPublication()
    {
        Interlocked.Increment(ref _directPublicationCount);
        Interlocked.Increment(ref _routeStateVersion);
        // The direct route carries no fallback reason, so the reason is reset to Pending before
        // the route flips.
        Volatile.Write(ref _fallbackReason, (int)D3D11BiPlanarPlaneViewFallbackReason.Pending);
        Volatile.Write(ref _route, (int)D3D11BiPlanarPlaneViewRoute.DirectArraySlice);
        Interlocked.Increment(ref _routeStateVersion);
    }

    internal void RecordPlaneViewsCreated()
    {
        // Adds two per call, matching the two plane descriptions in a plan.
        Interlocked.Add(ref _planeViewCreateCount, 2);
    }

    internal void RecordFallback(
        long generation,
        long deviceEpoch,
        D3D11BiPlanarPlaneViewFallbackReason reason)
    {
        // Pending means no decision has been made yet, so a recorded fallback must carry a
        // concrete reason.
        if (reason == D3D11BiPlanarPlaneViewFallbackReason.Pending)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }
        Interlocked.Increment(ref _routeStateVersion);
        Interlocked.Exchange(ref _poolGeneration, generation);
        Interlocked.Exchange(ref _deviceEpoch, deviceEpoch);
        Volatile.Write(ref _fallbackReason, (int)reason);
        Volatile.Write(ref _route, (int)D3D11BiPlanarPlaneViewRoute.Fallback);
        Interlocked.Increment(ref _routeStateVersion);
    }

    internal void RecordPoolDisposed()
    {
        Interlocked.Increment(ref _poolDisposeCount);
    }

    internal void RecordReferenceUnderflow()
    {
        Interlocked.Increment(ref _referenceUnderflowCount);
    }

    internal MediaArraySliceSrvTelemetrySnapshot GetSnapshot()
    {
        while (true)
        {
            // An odd version means a writer is midway through an update, so the loop spins until
            // it finishes.
            long version = Interlocked.Read(ref _routeStateVersion);
            if ((version & 1) != 0)
            {
                continue;
            }
            long generation = Interlocked.Read(ref _poolGeneration);
            long epoch = Interlocked.Read(ref _deviceEpoch);
            var route = (D3D11BiPlanarPlaneViewRoute)Volatile.Read(ref _route);
            var reason = (D3D11BiPlanarPlaneViewFallbackReason)Volatile.Read(ref _fallbackReason);
            // If the version moved during the reads, the tuple may mix two updates and is read
            // again; the plain counters below are outside this check and may come from a slightly
            // different moment.
            if (version != Interlocked.Read(ref _routeStateVersion))
            {
                continue;
            }
            return new MediaArraySliceSrvTelemetrySnapshot(
                Interlocked.Read(ref _activeFrameReferenceCount),
                generation,
                epoch,
                Interlocked.Read(ref _directPublicationCount),
                Interlocked.Read(ref _planeViewCreateCount),
                Interlocked.Read(ref _poolDisposeCount),
                Interlocked.Read(ref _referenceUnderflowCount),
                route,
                reason);
        }
    }
}

internal sealed class MediaArraySlicePoolLifetime
{
    private readonly MediaArraySliceSrvTelemetry _telemetry;
    private Action? _disposeNative;
    private int _ownerRetired;
    private int _nativeDisposed;
    /// <summary>
    /// The initial 1 is the owner's reference, which RetireOwner drops; each frame reference adds
    /// one on top of it.
    /// </summary>
    private long _referenceCount = 1;

    internal MediaArraySlicePoolLifetime(
        MediaArraySliceSrvTelemetry telemetry,
        long generation,
        long deviceEpoch,
        Action disposeNative)
    {
        _telemetry = telemetry;
        _disposeNative = disposeNative;
        _telemetry.RecordPoolCreated(generation, deviceEpoch);
    }

    internal bool IsRetired => Volatile.Read(ref _ownerRetired) != 0;

    internal bool TryAcquireFrameReference()
    {
        while (true)
        {
            long current = Interlocked.Read(ref _referenceCount);
            // Once the count has reached zero, disposal has run or is running, so a reference is
            // never revived from zero.
            if (current <= 0)
            {
                return false;
            }
            if (Interlocked.CompareExchange(
                    ref _referenceCount,
                    current + 1,
                    current) == current)
            {
                _telemetry.RecordFrameReferenceAcquired();
                // The owner may have retired between the check and the increment, so the new
                // reference is undone through the normal release path, which may itself trigger
                // disposal.
                if (IsRetired)
                {
                    ReleaseFrameReference();
                    return false;
                }
                return true;
            }
        }
    }

    internal void ReleaseFrameReference()
    {
        // For example, with an owner and two frames the count is 3; RetireOwner brings it to 2,
        // and the second frame release reaches 0 and disposes.
        long remaining = Interlocked.Decrement(ref _referenceCount);
        if (remaining < 0)
        {
            _telemetry.RecordReferenceUnderflow();
            throw new InvalidOperationException(
                "D3D11 bi-planar array-slice pool reference count underflow.");
        }
        _telemetry.RecordFrameReferenceReleased();
        if (remaining == 0)
        {
            DisposeNativeOnce();
        }
    }

    internal void RetireOwner()
    {
        // The exchange makes retirement idempotent, so the owner's single reference is dropped
        // only once.
        if (Interlocked.Exchange(ref _ownerRetired, 1) != 0)
        {
            return;
        }
        long remaining = Interlocked.Decrement(ref _referenceCount);
        if (remaining < 0)
        {
            _telemetry.RecordReferenceUnderflow();
            throw new InvalidOperationException(
                "D3D11 bi-planar array-slice pool owner reference underflow.");
        }
        if (remaining == 0)
        {
            DisposeNativeOnce();
        }
    }

    private void DisposeNativeOnce()
    {
        // The flag guarantees one disposal even if a release and a retire reach zero concurrently.
        if (Interlocked.Exchange(ref _nativeDisposed, 1) != 0)
        {
            return;
        }
        // The delegate is swapped out for null so it runs once and is no longer referenced
        // afterward.
        Action? disposeNative = Interlocked.Exchange(ref _disposeNative, null);
        disposeNative?.Invoke();
        _telemetry.RecordPoolDisposed();
    }
}
