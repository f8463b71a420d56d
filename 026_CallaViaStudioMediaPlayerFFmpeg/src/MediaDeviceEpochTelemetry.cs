/*
 * Tracks GPU device epoch changes for a media pipeline and keeps counters and route state about
 * them. MediaDeviceEpochLifecycle must get PublishInitialRoute once before any Apply call. Apply
 * then runs a fixed sequence on the pipeline: capture playback state, quiesce, invalidate external
 * frames, drain owned frames and dispose the decoder pool. After that it either stays quiesced for
 * an unavailable device, or rebuilds and restores playback. Each step reports into the shared
 * MediaDeviceEpochTelemetry, whose fields go through Interlocked or Volatile so GetSnapshot can be
 * read from another thread.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// GetSnapshot reads each field separately, so the values are not one atomic view across fields.
/// </summary>
internal readonly record struct MediaDeviceEpochTelemetrySnapshot(
    long CurrentDeviceEpoch,
    long LastRequestedDeviceEpoch,
    long AdapterLuid,
    long DecoderAdapterLuid,
    MediaDeviceRoute Route,
    MediaDeviceFallbackReason FallbackReason,
    long QuiesceCount,
    long FrameDrainCount,
    long PoolDisposeCount,
    long RebuildCount,
    long RestoreCount,
    long TransitionFailureCount,
    long PrimaryHardwareTransferCount,
    long PrimaryHardwareTransferBytes,
    long PrimaryManagedAllocationCount,
    long PrimaryManagedAllocationBytes);

internal sealed class MediaDeviceEpochTelemetry
{
    private long _currentDeviceEpoch;
    private long _lastRequestedDeviceEpoch;
    private long _adapterLuid;
    private long _decoderAdapterLuid;
    /// <summary>
    /// Route and fallback reason are kept as int so they can use the int overloads of Volatile, and
    /// are cast back to their enums in GetSnapshot.
    /// </summary>
    private int _route;
    private int _fallbackReason = (int)MediaDeviceFallbackReason.None;
    private long _quiesceCount;
    private long _frameDrainCount;
    private long _poolDisposeCount;
    private long _rebuildCount;
    private long _restoreCount;
    private long _transitionFailureCount;
    private long _primaryHardwareTransferCount;
    private long _primaryHardwareTransferBytes;
    private long _primaryManagedAllocationCount;
    private long _primaryManagedAllocationBytes;

    internal void PublishInitial(
        global::CallaVia.Studio.Core.GpuDeviceSnapshot snapshot,
        MediaDeviceRouteDescriptor route)
    {
        PublishRoute(snapshot, route);
        // The requested epoch is set to the published one so both start out equal.
        Interlocked.Exchange(ref _lastRequestedDeviceEpoch, snapshot.Epoch);
    }

    internal void RecordRequested(long epoch)
    {
        Interlocked.Exchange(ref _lastRequestedDeviceEpoch, epoch);
    }

    internal void RecordDecoderAdapterLuid(long adapterLuid)
    {
        Interlocked.Exchange(ref _decoderAdapterLuid, adapterLuid);
    }

    internal void RecordQuiesced() => Interlocked.Increment(ref _quiesceCount);
    internal void RecordFramesDrained() => Interlocked.Increment(ref _frameDrainCount);
    internal void RecordPoolDisposed() => Interlocked.Increment(ref _poolDisposeCount);
    internal void RecordRebuilt() => Interlocked.Increment(ref _rebuildCount);
    internal void RecordRestored() => Interlocked.Increment(ref _restoreCount);

    /// <summary>
    /// Used for the initial route, for a successful rebuild and for an unavailable device; it is
    /// the only method that moves the published current epoch and adapter.
    /// </summary>
    internal void PublishRoute(
        global::CallaVia.Studio.Core.GpuDeviceSnapshot snapshot,
        MediaDeviceRouteDescriptor route)
    {
        Interlocked.Exchange(ref _adapterLuid, snapshot.AdapterLuid);
        Volatile.Write(ref _fallbackReason, (int)route.FallbackReason);
        Volatile.Write(ref _route, (int)route.Route);
        Interlocked.Exchange(ref _currentDeviceEpoch, snapshot.Epoch);
    }

    /// <summary>
    /// A fault forces the route to Software but leaves the current epoch and adapter as they were,
    /// so after a fault the last requested epoch can sit ahead of the current one.
    /// </summary>
    internal void RecordFault(MediaDeviceFallbackReason reason)
    {
        Volatile.Write(ref _fallbackReason, (int)reason);
        Volatile.Write(ref _route, (int)MediaDeviceRoute.Software);
        Interlocked.Increment(ref _transitionFailureCount);
    }

    internal void RecordPrimaryHardwareTransfer(long bytes)
    {
        // Zero or negative sizes are ignored entirely, so neither the count nor the byte total
        // moves.
        if (bytes <= 0) return;

        Interlocked.Add(ref _primaryHardwareTransferBytes, bytes);
        Interlocked.Increment(ref _primaryHardwareTransferCount);
    }

    internal void RecordPrimaryManagedAllocation(long bytes)
    {
        if (bytes <= 0) return;

        Interlocked.Add(ref _primaryManagedAllocationBytes, bytes);
        Interlocked.Increment(ref _primaryManagedAllocationCount);
    }

    internal MediaDeviceEpochTelemetrySnapshot GetSnapshot()
    {
        return new MediaDeviceEpochTelemetrySnapshot(
            Interlocked.Read(ref _currentDeviceEpoch),
            Interlocked.Read(ref _lastRequestedDeviceEpoch),
            Interlocked.Read(ref _adapterLuid),
            Interlocked.Read(ref _decoderAdapterLuid),
            (MediaDeviceRoute)Volatile.Read(ref _route),
            (MediaDeviceFallbackReason)Volatile.Read(ref _fallbackReason),
            Interlocked.Read(ref _quiesceCount),
            Interlocked.Read(ref _frameDrainCount),
            Interlocked.Read(ref _poolDisposeCount),
            Interlocked.Read(ref _rebuildCount),
            Interlocked.Read(ref _restoreCount),
            Interlocked.Read(ref _transitionFailureCount),
            Interlocked.Read(ref _primaryHardwareTransferCount),
            Interlocked.Read(ref _primaryHardwareTransferBytes),
            Interlocked.Read(ref _primaryManagedAllocationCount),
            Interlocked.Read(ref _primaryManagedAllocationBytes));
    }
}

internal sealed class MediaDeviceEpochLifecycle
{
    private readonly MediaDeviceEpochTelemetry _telemetry;
    private bool _initialized;
    /// <summary>
    /// Starts at -1 until PublishInitialRoute sets it. Unlike the telemetry fields, these are plain
    /// fields with no interlocking.
    /// </summary>
    private long _currentEpoch = -1;

    internal MediaDeviceEpochLifecycle(MediaDeviceEpochTelemetry telemetry)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
    }

    internal void PublishInitialRoute(
        global::CallaVia.Studio.Core.GpuDeviceSnapshot snapshot,
        MediaDeviceRouteDescriptor route)
    {
        // The initial route can be published only once; a second call throws.
        if (_initialized) throw new InvalidOperationException("Initial media device route is already published.");

        _currentEpoch = snapshot.Epoch;
        _initialized = true;
        _telemetry.PublishInitial(snapshot, route);
    }

    internal MediaDeviceEpochTransitionResult Apply(
        global::CallaVia.Studio.Core.GpuDeviceSnapshot target,
        IMediaDeviceEpochPipeline pipeline)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(pipeline);
        if (!_initialized) throw new InvalidOperationException("Initial media device route is not published.");
        // Stale or repeated epochs do nothing, not even telemetry. For example, with current epoch
        // 5, a target of 5 or 4 returns Ignored.
        if (target.Epoch <= _currentEpoch) return MediaDeviceEpochTransitionResult.Ignored;

        // Recorded before any work, so a fault in a later step still shows which epoch was asked
        // for.
        _telemetry.RecordRequested(target.Epoch);

        // Captured before quiescing so Restore can bring playback back to this state after the
        // rebuild.
        var playbackState = pipeline.CapturePlaybackState();
        var drain = pipeline.Quiesce();
        // On this failure and the three drain or dispose failures below, _currentEpoch is left
        // unchanged. A later Apply with the same target epoch therefore passes the stale check and
        // retries the whole sequence.
        if (!drain.IsSuccessful)
        {
            _telemetry.RecordFault(drain.FailureReason);
            return MediaDeviceEpochTransitionResult.Faulted;
        }

        _telemetry.RecordQuiesced();

        try
        {
            // Each cleanup step gets the old epoch. A throw stops the sequence, so later steps
            // never run on a pipeline that is half cleaned.
            pipeline.InvalidateExternalFrames(_currentEpoch);
        }
        catch (Exception)
        {
            _telemetry.RecordFault(MediaDeviceFallbackReason.ExternalFrameDrainFailed);
            return MediaDeviceEpochTransitionResult.Faulted;
        }

        try
        {
            pipeline.DrainOwnedFrames(_currentEpoch);
            _telemetry.RecordFramesDrained();
        }
        catch (Exception)
        {
            _telemetry.RecordFault(MediaDeviceFallbackReason.OwnedFrameDrainFailed);
            return MediaDeviceEpochTransitionResult.Faulted;
        }

        try
        {
            pipeline.DisposeDecoderPool(_currentEpoch);
            _telemetry.RecordPoolDisposed();
        }
        catch (Exception)
        {
            _telemetry.RecordFault(MediaDeviceFallbackReason.DecoderPoolDisposeFailed);
            return MediaDeviceEpochTransitionResult.Faulted;
        }

        // For an unavailable device, the epoch is accepted and published with route Unavailable
        // and reason SharedDeviceLost. No rebuild or restore happens, and the result is Quiesced.
        if (!target.IsAvailable)
        {
            var unavailable = new MediaDeviceRouteDescriptor(
                MediaDeviceRoute.Unavailable,
                MediaDeviceFallbackReason.SharedDeviceLost);
            pipeline.RemainQuiesced(target);
            _currentEpoch = target.Epoch;
            _telemetry.PublishRoute(target, unavailable);
            return MediaDeviceEpochTransitionResult.Quiesced;
        }

        try
        {
            var route = pipeline.Rebuild(target);
            _telemetry.RecordRebuilt();
            _currentEpoch = target.Epoch;
            _telemetry.PublishRoute(target, route);
        }
        catch (Exception)
        {
            // Unlike the earlier failures, a rebuild failure still advances the epoch, so the same
            // target is not retried; only a newer epoch starts another attempt. Telemetry keeps
            // the old published epoch and shows the Software route.
            _currentEpoch = target.Epoch;
            _telemetry.RecordFault(MediaDeviceFallbackReason.DecoderRebuildFailed);
            return MediaDeviceEpochTransitionResult.Faulted;
        }

        try
        {
            // By this point the new route and epoch are already published. A restore failure only
            // adds the fault, which switches the telemetry route to Software.
            pipeline.Restore(playbackState);
            _telemetry.RecordRestored();
            return MediaDeviceEpochTransitionResult.Restored;
        }
        catch (Exception)
        {
            _telemetry.RecordFault(MediaDeviceFallbackReason.PlaybackRestoreFailed);
            return MediaDeviceEpochTransitionResult.Faulted;
        }
    }
}
