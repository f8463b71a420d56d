/*
 * Hands shared GPU surfaces from a producer to an encoder consumer through a bounded ring buffer,
 * in two phases. The producer first reserves capacity with TryReserve, then commits a surface
 * through the returned reservation. A commit either enqueues a frame and releases a semaphore
 * permit, or, once the queue is completed or disposed, gives the surface back to its source at
 * once. Consumers block in Take or poll TryTake. Shutdown runs CompleteAdding, then
 * WaitForOwnershipDrain, then Dispose, which hands any still-queued surfaces back. A separate
 * timeline class rebases capture timestamps onto the first one seen.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// A queued frame carries two callbacks: one gives the surface back to its source, and the other
/// reports whether the device epoch it belongs to is still usable. Both are passed to
/// ReturnPublishedSurface during disposal. EnqueuedTimestamp is stamped by Commit with
/// Stopwatch.GetTimestamp.
/// </summary>
internal readonly record struct SharedD3D11EncodeFrame(
    long SurfaceGeneration,
    long CaptureTimestampNs,
    long EnqueuedTimestamp,
    int SharedSurfaceIndex,
    Func<bool> ReturnPublishedSurface,
    Func<bool> IsPublishedSurfaceEpochInvalid,
    OutputFrameSpan? Presentation = null,
    CameraProgramTimingStamp CameraTiming = default);

/// <summary>
/// Token issued by TryReserve that pairs a reservation slot and its version with the frame
/// metadata. A default instance has a null owner, so committing it yields SurfaceUnavailable and
/// cancelling it does nothing. Copies share the same slot and version, and
/// ReleaseReservationOwner's version check lets only the first commit or cancel take effect.
/// </summary>
internal readonly struct SharedD3D11FrameReservation
{
    private readonly SharedD3D11EncodeQueue? _owner;
    private readonly int _slot;
    private readonly long _version;
    private readonly long _generation;
    private readonly long _captureTimestampNs;
    private readonly OutputFrameSpan? _presentation;
    private readonly CameraProgramTimingStamp _cameraTiming;

    internal SharedD3D11FrameReservation(
        SharedD3D11EncodeQueue? owner,
        int slot,
        long version,
        long generation,
        long captureTimestampNs,
        OutputFrameSpan? presentation,
        CameraProgramTimingStamp cameraTiming = default)
    {
        _owner = owner;
        _slot = slot;
        _version = version;
        _generation = generation;
        _captureTimestampNs = captureTimestampNs;
        _presentation = presentation;
        _cameraTiming = cameraTiming;
    }

    internal GpuFrameSubmissionResult CommitPublishedSurface(
        int surfaceIndex,
        Func<bool> returnPublishedSurface,
        Func<bool> isPublishedSurfaceEpochInvalid)
    {
        // The arguments are validated before the owner check, so a default reservation still
        // throws on a negative index or null callbacks.
        if (surfaceIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(surfaceIndex));
        ArgumentNullException.ThrowIfNull(returnPublishedSurface);
        ArgumentNullException.ThrowIfNull(isPublishedSurfaceEpochInvalid);
        // With a null owner, neither callback is invoked and the result is SurfaceUnavailable.
        return _owner?.Commit(
                _slot,
                _version,
                _generation,
                _captureTimestampNs,
                surfaceIndex,
                returnPublishedSurface,
                isPublishedSurfaceEpochInvalid,
                _presentation,
                _cameraTiming) ??
            GpuFrameSubmissionResult.SurfaceUnavailable();
    }

    /// <summary>
    /// Releases the slot and its capacity without enqueueing anything; this is a no-op once the
    /// reservation was already committed or cancelled.
    /// </summary>
    internal void CancelBeforePublication()
        => _owner?.Cancel(_slot, _version);
}

internal sealed class SharedD3D11EncodeQueue : IDisposable
{
    /// <summary>
    /// This value is both the minimum number of attempts before terminal abandonment and the
    /// logging cadence: attempt 1, then 100, 200, and so on.
    /// </summary>
    private const int TerminalReturnAttemptLimit = 100;

    private readonly Lock _sync = new();
    /// <summary>
    /// A ring buffer indexed by _head and _tail. Reservation slots in the two arrays below are
    /// separate from ring positions.
    /// </summary>
    private readonly SharedD3D11EncodeFrame[] _frames;
    private readonly long[] _reservationVersions;
    private readonly bool[] _reservationOwners;
    private readonly SemaphoreSlim _items;
    /// <summary>
    /// Starts at 1 so it cannot reach zero until WaitForSignalPublications removes that initial
    /// count. Each registered publication adds one, and PublishItemSignal removes it.
    /// </summary>
    private readonly CountdownEvent _signalPublications = new(1);
    /// <summary>
    /// Set only while there are no active reservations and no pending surface returns. It starts
    /// set because the queue starts empty.
    /// </summary>
    private readonly ManualResetEventSlim _ownershipDrain = new(initialState: true);
    private readonly SharedSurfaceReturnTelemetry _surfaceReturnTelemetry;
    private readonly Action? _beforeItemSignalPublication;
    /// <summary>
    /// Five seconds expressed in Stopwatch ticks. For example, a Frequency of 10,000,000 gives 5e9
    /// × 1e7 / 1e9 = 50,000,000 ticks. The checked multiply throws on overflow instead of wrapping.
    /// </summary>
    internal static readonly long SurfaceReturnDeadlineStopwatchTicks =
        checked(5_000_000_000L * Stopwatch.Frequency) / 1_000_000_000L;
    private int _head;
    private int _tail;
    private int _queued;
    /// <summary>
    /// Counts uncommitted reservations plus queued frames. This is the value compared with
    /// capacity, so the ring can never be overfilled once all outstanding reservations commit.
    /// </summary>
    private int _reservedOrQueued;
    private int _highWatermark;
    private int _activeReservations;
    private int _pendingSurfaceReturns;
    private bool _completed;
    /// <summary>
    /// Both flags are ints so they can be flipped with Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    private int _signalPublicationRegistrationClosed;

    internal SharedD3D11EncodeQueue(int capacity, Action? beforeItemSignalPublication = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _frames = new SharedD3D11EncodeFrame[capacity];
        _reservationVersions = new long[capacity];
        _reservationOwners = new bool[capacity];
        // The maximum is capacity + 1: up to capacity frame permits, plus the single extra permit
        // released by CompleteAdding.
        _items = new SemaphoreSlim(0, capacity + 1);
        _beforeItemSignalPublication = beforeItemSignalPublication;
        _surfaceReturnTelemetry = new SharedSurfaceReturnTelemetry(checked(capacity + 1));
    }

    internal int ReservedOrQueuedFrameCount
    {
        get
        {
            // Read under _sync because every write to this counter happens inside the lock.
            lock (_sync)
                return _reservedOrQueued;
        }
    }

    /// <summary>
    /// Read without the lock; ObserveHighWatermark maintains it with compare-exchange.
    /// </summary>
    internal int ReservedOrQueuedFrameHighWatermark => Volatile.Read(ref _highWatermark);

    internal SharedSurfaceReturnTelemetrySnapshot GetSurfaceReturnTelemetrySnapshot()
        => _surfaceReturnTelemetry.Snapshot();

    /// <summary>
    /// Same return loop as the static method, but with system timing, and the outcome is recorded
    /// into this queue's telemetry.
    /// </summary>
    internal SharedSurfaceReturnResult ReturnPublishedSurfaceTracked(
        Func<bool> returnPublishedSurface,
        Func<bool> isPublishedSurfaceEpochInvalid,
        bool allowTerminalAbandon,
        Func<bool>? isTeardownRequested = null)
        => ReturnPublishedSurface(
            returnPublishedSurface,
            isPublishedSurfaceEpochInvalid,
            allowTerminalAbandon,
            isTeardownRequested,
            telemetry: _surfaceReturnTelemetry);

    internal GpuFrameSubmissionResult TryReserve(
        long generation,
        long captureTimestampNs,
        out SharedD3D11FrameReservation reservation,
        OutputFrameSpan? presentation = null,
        CameraProgramTimingStamp cameraTiming = default)
    {
        // A null presentation is allowed. A nonpositive slot count is rejected before the lock is
        // taken.
        if (presentation is { SlotCount: <= 0 })
        {
            throw new ArgumentOutOfRangeException(
                nameof(presentation),
                "A queued surface must own at least one presentation.");
        }

        lock (_sync)
        {
            // Completion or disposal is checked before fullness, so a closed queue reports
            // SurfaceUnavailable rather than Backpressure.
            if (_completed || Volatile.Read(ref _disposed) != 0)
            {
                reservation = default;
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }
            if (_reservedOrQueued == _frames.Length)
            {
                reservation = default;
                return GpuFrameSubmissionResult.Backpressure();
            }

            // A free slot must exist here, because owned slots never exceed _reservedOrQueued,
            // which was just checked to be below capacity.
            var slot = FindAvailableReservationSlot();
            // The version is bumped on every reuse of the slot and skips zero after wraparound, so
            // a live reservation never carries 0, the value a default reservation holds.
            var version = ++_reservationVersions[slot];
            if (version == 0)
                version = ++_reservationVersions[slot];
            _reservationOwners[slot] = true;
            _activeReservations++;
            // Makes WaitForOwnershipDrain block until this reservation is committed or cancelled.
            _ownershipDrain.Reset();
            _reservedOrQueued++;
            ObserveHighWatermark(_reservedOrQueued);
            reservation = new SharedD3D11FrameReservation(
                this,
                slot,
                version,
                generation,
                captureTimestampNs,
                presentation,
                cameraTiming);
            return GpuFrameSubmissionResult.Accepted();
        }
    }

    /// <summary>
    /// Blocks for a permit, then takes a frame under the lock. Queued frames are checked before
    /// completion, so frames committed before CompleteAdding are still delivered, and false comes
    /// only once the queue is empty and completed. A permit that finds neither condition sends the
    /// loop back to waiting.
    /// </summary>
    internal bool Take(out SharedD3D11EncodeFrame frame)
    {
        while (true)
        {
            _items.Wait();
            lock (_sync)
            {
                if (_queued > 0)
                {
                    frame = RemoveHead();
                    return true;
                }
                if (_completed)
                {
                    frame = default;
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Non-blocking variant. The permit it takes is consumed even when _queued is 0, as happens
    /// with the completion permit, and in that case it returns false.
    /// </summary>
    internal bool TryTake(out SharedD3D11EncodeFrame frame)
    {
        if (!_items.Wait(0))
        {
            frame = default;
            return false;
        }
        lock (_sync)
        {
            if (_queued == 0)
            {
                frame = default;
                return false;
            }
            frame = RemoveHead();
            return true;
        }
    }

    /// <summary>
    /// Idempotent. Only the first call registers a publication (inside the lock, so it is counted
    /// before drain can close registration), marks the queue completed, and then releases one extra
    /// permit outside the lock to wake a blocked Take.
    /// </summary>
    internal void CompleteAdding()
    {
        bool publish;
        lock (_sync)
        {
            publish = !_completed;
            if (publish)
                RegisterItemSignalPublication();
            _completed = true;
        }
        if (publish)
            PublishItemSignal();
    }

    /// <summary>
    /// Counters are rechecked under the lock after every wake, because the event can be briefly set
    /// and then reset inside Commit, or reset by a new reservation. The first wait is bounded to 10
    /// seconds so a single warning is logged; later waits are unbounded.
    /// </summary>
    internal void WaitForOwnershipDrain()
    {
        var warned = false;
        while (true)
        {
            lock (_sync)
            {
                if (_activeReservations == 0 && _pendingSurfaceReturns == 0)
                    break;
            }

            var waitTimeout = warned ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(10);
            if (_ownershipDrain.Wait(waitTimeout))
                continue;

            warned = true;
            DiagnosticsLogger.Warn(
                nameof(SharedD3D11EncodeQueue),
                "Shared encoder frame reservations or terminal surface returns did not drain within 10 seconds; waiting before GPU pool disposal.");
        }

        // Runs only after ownership has drained, so no semaphore release is still in flight when
        // disposal follows.
        WaitForSignalPublications();
    }

    /// <summary>
    /// Calls the return callback until it reports true. After each failed attempt it checks, in
    /// order: an invalid epoch, the five-second deadline, and terminal abandonment; if none
    /// applies, it backs off and tries again. Exceptions from the return callback are counted and
    /// the first is kept. Exceptions from the epoch check, the teardown check, the timing source or
    /// logging propagate to the caller.
    /// </summary>
    internal static SharedSurfaceReturnResult ReturnPublishedSurface(
        Func<bool> returnPublishedSurface,
        Func<bool> isPublishedSurfaceEpochInvalid,
        bool allowTerminalAbandon,
        Func<bool>? isTeardownRequested = null,
        ISharedSurfaceReturnTiming? timing = null,
        SharedSurfaceReturnTelemetry? telemetry = null)
    {
        ArgumentNullException.ThrowIfNull(returnPublishedSurface);
        ArgumentNullException.ThrowIfNull(isPublishedSurfaceEpochInvalid);
        timing ??= SystemSharedSurfaceReturnTiming.Instance;

        var started = timing.GetTimestamp();
        var observed = started;
        var attempts = 0;
        var callbackFailures = 0;
        Exception? firstFailure = null;
        Exception? requestFailure = null;
        SharedSurfaceReturnResult result = default;
        var published = false;
        // Telemetry is begun before the loop so that the finally block can always complete it.
        var telemetryOperation = telemetry?.Begin() ?? default;

        try
        {
            while (true)
            {
                attempts++;
                try
                {
                    if (returnPublishedSurface())
                    {
                        observed = timing.GetTimestamp();
                        result = CreateReturnResult(
                            SharedSurfaceReturnStatus.Returned,
                            attempts,
                            callbackFailures,
                            started,
                            observed,
                            firstFailure);
                        published = true;
                        return result;
                    }
                }
                catch (Exception error)
                {
                    callbackFailures++;
                    firstFailure ??= error;
                    // With the limit of 100, errors are logged on attempts 1, 100, 200 and so on,
                    // instead of on every retry.
                    if (attempts == 1 || attempts % TerminalReturnAttemptLimit == 0)
                    {
                        DiagnosticsLogger.Error(
                            nameof(SharedD3D11EncodeQueue),
                            $"Shared NV12 ownership return threw on attempt {attempts}: " +
                            $"{error.GetType().Name}: {error.Message}");
                    }
                }

                if (attempts == 1 || attempts % TerminalReturnAttemptLimit == 0)
                {
                    DiagnosticsLogger.Warn(
                        nameof(SharedD3D11EncodeQueue),
                        $"Shared NV12 ownership return remains pending after attempt {attempts}.");
                }

                // The timestamp is refreshed on every failed attempt, so the deadline and the
                // reported elapsed time reflect this latest attempt.
                observed = timing.GetTimestamp();
                if (isPublishedSurfaceEpochInvalid())
                {
                    DiagnosticsLogger.Error(
                        nameof(SharedD3D11EncodeQueue),
                        "Shared NV12 ownership cannot return because the D3D11 device epoch is no longer usable; terminal cleanup will release the native owner.");
                    result = CreateReturnResult(
                        SharedSurfaceReturnStatus.EpochInvalid,
                        attempts,
                        callbackFailures,
                        started,
                        observed,
                        firstFailure);
                    published = true;
                    return result;
                }

                // Elapsed time is measured from the first attempt. ElapsedStopwatchTicks clamps a
                // backwards clock to zero.
                if (ElapsedStopwatchTicks(started, observed) >= SurfaceReturnDeadlineStopwatchTicks)
                {
                    DiagnosticsLogger.Error(
                        nameof(SharedD3D11EncodeQueue),
                        "Shared NV12 ownership return exceeded the five-second GPU progress deadline; the published generation is quarantined and the encoder session will fail closed.");
                    result = CreateReturnResult(
                        SharedSurfaceReturnStatus.DeadlineExceeded,
                        attempts,
                        callbackFailures,
                        started,
                        observed,
                        firstFailure);
                    published = true;
                    return result;
                }

                // The teardown callback is consulted only when allowTerminalAbandon is false.
                // Unless the epoch or deadline checks end the loop first, abandonment happens at
                // the earliest after attempt 100.
                if ((allowTerminalAbandon || isTeardownRequested?.Invoke() == true) &&
                    attempts >= TerminalReturnAttemptLimit)
                {
                    DiagnosticsLogger.Error(
                        nameof(SharedD3D11EncodeQueue),
                        "Shared NV12 ownership could not return after a terminal GPU failure; the unusable device epoch will be disposed without waiting forever.");
                    result = CreateReturnResult(
                        SharedSurfaceReturnStatus.TerminalAbandoned,
                        attempts,
                        callbackFailures,
                        started,
                        observed,
                        firstFailure);
                    published = true;
                    return result;
                }

                timing.Backoff();
            }
        }
        catch (Exception error)
        {
            // Remembers that an exception is propagating, so the finally block knows whether a
            // telemetry failure would mask it.
            requestFailure = error;
            throw;
        }
        finally
        {
            if (telemetry is not null)
            {
                // An unpublished result means the loop left by an exception, so UnexpectedFailure
                // is recorded. If no primary failure exists, a telemetry exception is not caught
                // and propagates.
                var recorded = published
                    ? result
                    : CreateReturnResult(
                        SharedSurfaceReturnStatus.UnexpectedFailure,
                        attempts,
                        callbackFailures,
                        started,
                        observed,
                        firstFailure);
                try
                {
                    telemetry.Complete(ref telemetryOperation, recorded);
                }
                catch (Exception cleanupError) when (requestFailure is not null)
                {
                    // Instrumentation must not mask the primary failure.
                    DiagnosticsLogger.Error(
                        nameof(SharedD3D11EncodeQueue),
                        $"Shared surface return telemetry cleanup failed while preserving the primary {requestFailure.GetType().Name}: {cleanupError.GetType().Name}: {cleanupError.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Under the lock it validates ownership, then either appends at the tail or marks a pending
    /// return and shrinks _reservedOrQueued. Outside the lock it either releases a permit or
    /// synchronously hands the surface back, with terminal abandonment allowed. The pending count
    /// keeps WaitForOwnershipDrain blocked until that hand-back finishes.
    /// </summary>
    internal GpuFrameSubmissionResult Commit(
        int reservationSlot,
        long reservationVersion,
        long generation,
        long captureTimestampNs,
        int surfaceIndex,
        Func<bool> returnPublishedSurface,
        Func<bool> isPublishedSurfaceEpochInvalid,
        OutputFrameSpan? presentation = null,
        CameraProgramTimingStamp cameraTiming = default)
    {
        bool publish;
        lock (_sync)
        {
            if (!ReleaseReservationOwner(reservationSlot, reservationVersion))
            {
                // The reservation is no longer owned. Do not resurrect capacity or publish.
                return GpuFrameSubmissionResult.SurfaceUnavailable();
            }

            // _disposed is read with Volatile because Dispose sets it outside the lock, before
            // calling CompleteAdding.
            publish = !_completed && Volatile.Read(ref _disposed) == 0;
            if (publish)
            {
                _frames[_tail] = new SharedD3D11EncodeFrame(
                    generation,
                    captureTimestampNs,
                    Stopwatch.GetTimestamp(),
                    surfaceIndex,
                    returnPublishedSurface,
                    isPublishedSurfaceEpochInvalid,
                    presentation,
                    cameraTiming);
                // The tail wraps around the ring; with capacity 4, a tail of 3 becomes 0.
                _tail = (_tail + 1) % _frames.Length;
                _queued++;
                // Registered inside the lock so the count already covers the permit released after
                // the lock is left.
                RegisterItemSignalPublication();
            }
            else
            {
                _pendingSurfaceReturns++;
                // ReleaseReservationOwner may have just set the event when the active count hit
                // zero. This reset restores it before the lock is released, because a return is
                // now outstanding.
                _ownershipDrain.Reset();
                _reservedOrQueued--;
            }
        }

        if (publish)
        {
            PublishItemSignal();
            return GpuFrameSubmissionResult.Accepted();
        }

        try
        {
            ReturnPublishedSurface(
                returnPublishedSurface,
                isPublishedSurfaceEpochInvalid,
                allowTerminalAbandon: true,
                telemetry: _surfaceReturnTelemetry);
        }
        finally
        {
            // Runs in finally so the pending count drops even if the hand-back throws. The
            // hand-back's result is ignored, and the caller always gets SurfaceUnavailable.
            CompletePendingSurfaceReturn();
        }
        return GpuFrameSubmissionResult.SurfaceUnavailable();
    }

    internal void Cancel(int reservationSlot, long reservationVersion)
    {
        lock (_sync)
        {
            // Capacity is freed only when the slot and version still match, so a stale or repeated
            // cancel changes nothing.
            if (ReleaseReservationOwner(reservationSlot, reservationVersion))
                _reservedOrQueued--;
        }
    }

    private int FindAvailableReservationSlot()
    {
        for (var slot = 0; slot < _reservationOwners.Length; slot++)
        {
            if (!_reservationOwners[slot])
                return slot;
        }
        // Reaching this line means the owner array and _reservedOrQueued disagree.
        throw new InvalidOperationException("Shared encoder reservation accounting lost a preallocated slot.");
    }

    private void RegisterItemSignalPublication()
    {
        // Once drain has begun, a registration could no longer be waited for, so it throws
        // instead.
        if (Volatile.Read(ref _signalPublicationRegistrationClosed) != 0)
        {
            throw new InvalidOperationException(
                "Shared encoder item signal was registered after terminal drain began.");
        }
        _signalPublications.AddCount();
    }

    private void PublishItemSignal()
    {
        try
        {
            // Signal sits in finally so the drain count still drops if the callback or Release
            // throws.
            _beforeItemSignalPublication?.Invoke();
            _items.Release();
        }
        finally
        {
            _signalPublications.Signal();
        }
    }

    private void WaitForSignalPublications()
    {
        // The exchange ensures the initial count is removed once. Wait then blocks until every
        // registered publication has signalled.
        if (Interlocked.Exchange(ref _signalPublicationRegistrationClosed, 1) == 0)
            _signalPublications.Signal();
        _signalPublications.Wait();
    }

    private static SharedSurfaceReturnResult CreateReturnResult(
        SharedSurfaceReturnStatus status,
        int attempts,
        int callbackFailureCount,
        long startedAt,
        long observedAt,
        Exception? firstCallbackFailure)
        => new(
            status,
            attempts,
            callbackFailureCount,
            ElapsedStopwatchTicks(startedAt, observedAt),
            firstCallbackFailure);

    private static long ElapsedStopwatchTicks(long startedAt, long observedAt)
        => observedAt <= startedAt ? 0 : observedAt - startedAt;

    private bool ReleaseReservationOwner(int reservationSlot, long reservationVersion)
    {
        // The uint casts make a negative slot compare as huge, so one comparison covers both
        // bounds.
        if ((uint)reservationSlot >= (uint)_reservationOwners.Length ||
            !_reservationOwners[reservationSlot] ||
            _reservationVersions[reservationSlot] != reservationVersion)
        {
            return false;
        }

        _reservationOwners[reservationSlot] = false;
        _activeReservations--;
        // The event is set only when both counters are zero, matching the condition checked in
        // WaitForOwnershipDrain.
        if (_activeReservations == 0 && _pendingSurfaceReturns == 0)
            _ownershipDrain.Set();
        return true;
    }

    private void CompletePendingSurfaceReturn()
    {
        lock (_sync)
        {
            _pendingSurfaceReturns--;
            // On underflow the decrement is undone before throwing, so the counter stays
            // consistent.
            if (_pendingSurfaceReturns < 0)
            {
                _pendingSurfaceReturns++;
                throw new InvalidOperationException("Shared surface return completed without pending ownership.");
            }
            if (_activeReservations == 0 && _pendingSurfaceReturns == 0)
                _ownershipDrain.Set();
        }
    }

    private SharedD3D11EncodeFrame RemoveHead()
    {
        var frame = _frames[_head];
        // The slot is cleared so the ring does not keep the frame's callbacks alive.
        _frames[_head] = default;
        _head = (_head + 1) % _frames.Length;
        _queued--;
        _reservedOrQueued--;
        return frame;
    }

    /// <summary>
    /// A compare-exchange loop that only ever raises the value. For example, with current 5 and
    /// observed 3, if another thread writes 4 first, the loop retries against 4 and then stores 5.
    /// </summary>
    private void ObserveHighWatermark(int current)
    {
        var observed = Volatile.Read(ref _highWatermark);
        while (current > observed)
        {
            var previous = Interlocked.CompareExchange(ref _highWatermark, current, observed);
            if (previous == observed)
                return;
            observed = previous;
        }
    }
    /// <summary>
    /// The exchange makes disposal run once and marks the queue disposed before CompleteAdding, so
    /// a concurrent Commit treats it as closed. Each step is attempted even if an earlier one
    /// failed, and only the first failure is kept. ExceptionDispatchInfo rethrows it with its
    /// original stack.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        ExceptionDispatchInfo? failure = null;
        try
        {
            try
            {
                CompleteAdding();
                WaitForOwnershipDrain();
            }
            catch (Exception error)
            {
                failure = ExceptionDispatchInfo.Capture(error);
            }

            // Drains frames that no consumer took and hands each surface back, with terminal
            // abandonment allowed.
            while (TryTake(out var frame))
            {
                try
                {
                    // Disposal owns every queued publication and returns it to its source.
                    ReturnPublishedSurface(
                        frame.ReturnPublishedSurface,
                        frame.IsPublishedSurfaceEpochInvalid,
                        allowTerminalAbandon: true,
                        telemetry: _surfaceReturnTelemetry);
                }
                catch (Exception error)
                {
                    failure ??= ExceptionDispatchInfo.Capture(error);
                }
            }
        }
        finally
        {
            try
            {
                _items.Dispose();
            }
            catch (Exception error)
            {
                failure ??= ExceptionDispatchInfo.Capture(error);
            }
            try
            {
                _ownershipDrain.Dispose();
            }
            catch (Exception error)
            {
                failure ??= ExceptionDispatchInfo.Capture(error);
            }
            try
            {
                _signalPublications.Dispose();
            }
            catch (Exception error)
            {
                failure ??= ExceptionDispatchInfo.Capture(error);
            }
        }
        failure?.Throw();
    }
}

/// <summary>
/// Rebases capture timestamps onto the first one seen. For example, if the first timestamp is
/// 1,000, then Normalize(1,000) returns 0 and Normalize(1,500) returns 500.
/// </summary>
internal sealed class SharedEncoderCaptureTimeline
{
    private long _firstTimestampNs;

    /// <summary>
    /// Zero means no capture timestamp has established the encoder epoch yet.
    /// </summary>
    internal long FirstTimestampNs => Volatile.Read(ref _firstTimestampNs);

    internal long Normalize(long captureTimestampNs)
    {
        // Zero is rejected because it marks the unset epoch.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(captureTimestampNs);
        var first = Volatile.Read(ref _firstTimestampNs);
        if (first == 0)
        {
            // Compare-exchange against zero makes concurrent first callers agree on one epoch. A
            // loser adopts the winner's value.
            var observed = Interlocked.CompareExchange(
                ref _firstTimestampNs,
                captureTimestampNs,
                0);
            first = observed == 0 ? captureTimestampNs : observed;
        }
        // A timestamp earlier than the epoch would produce a negative offset, so it throws
        // instead.
        if (captureTimestampNs < first)
            throw new ArgumentOutOfRangeException(nameof(captureTimestampNs), "Capture precedes the encoder epoch.");
        return captureTimestampNs - first;
    }
}
