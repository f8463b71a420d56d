/*
 * Tracks up to 16 GPU reads of camera frames and keeps a reference-counted hold on each source
 * frame until the GPU event query for that read signals completion. A caller reserves a slot with
 * TryBegin and then either issues the GPU marker with Submit or frees the slot with
 * ReleaseAfterCpuCompletion. FlushSubmitted and PollCompleted push queued work and release slots
 * whose queries have finished. All state sits behind one lock, and any exception closes and
 * quarantines the object, keeps the first error and hands it to the native resource quarantine.
 * Dispose starts a worker that flushes and polls until every slot and hold drains, then disposes
 * the backend, or fails once a deadline passes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

/// Keeps every submitted GPU read and its frame hold alive until its query completes.
internal sealed partial class CameraGpuReadRetirement : IDisposable
{
    /// <summary>
    /// Sizes both the reservation slots and the frame holds, and is also the number of backend
    /// queries, so a slot index doubles as a query index.
    /// </summary>
    internal const int Capacity = 16;

    private readonly Lock _sync = new();
    private readonly ICameraGpuReadCompletionBackend _backend;
    private readonly TimeSpan _terminalTimeout;
    /// <summary>
    /// A slot is free when its Token is 0.
    /// </summary>
    private readonly Slot[] _slots = new Slot[Capacity];
    /// <summary>
    /// A hold entry is free when References is 0; several slots may point at one entry when they
    /// read the same frame.
    /// </summary>
    private readonly FrameHold[] _holds = new FrameHold[Capacity];
    /// <summary>
    /// Pre-incremented before use, so issued tokens start at 1 and a default reservation with token
    /// 0 can never match a slot.
    /// </summary>
    private long _nextToken;
    private long _submitted;
    private long _completed;
    private long _capacityRejections;
    private long _sourceRetentionRejections;
    private CameraGpuReadRejection _lastRejection;
    private CameraD3D11FrameRetentionFailure _lastRetentionFailure;
    private long _rejectedFrameVersion;
    private CameraD3D11FrameLeaseIdentity _rejectedIdentity;
    /// <summary>
    /// Largest number of slots occupied at once, counting the reservation that raised it.
    /// </summary>
    private int _highWater;
    private bool _closed;
    private bool _quarantined;
    /// <summary>
    /// Set by the retirement worker after it disposes the backend, so a late FlushSubmitted does
    /// not touch a disposed context.
    /// </summary>
    private bool _backendDisposed;
    /// <summary>
    /// Set by Submit and cleared by a flush, so the context is flushed only when markers were
    /// queued since the last flush.
    /// </summary>
    private bool _needsFlush;
    private Exception? _failure;
    private Task _retirement = Task.CompletedTask;

    internal CameraGpuReadRetirement(in CameraD3D11DeviceBinding binding)
        : this(new D3D11CompletionBackend(in binding))
    {
    }

    internal CameraGpuReadRetirement(
        ICameraGpuReadCompletionBackend backend,
        TimeSpan? terminalTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(backend);
        _backend = backend;
        // Defaults to two seconds, and a zero or negative timeout is rejected.
        _terminalTimeout = terminalTimeout ?? TimeSpan.FromSeconds(2);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_terminalTimeout, TimeSpan.Zero);
    }

    /// <summary>
    /// Stays a completed task until Dispose starts the retirement worker.
    /// </summary>
    internal Task Retirement
    {
        get
        {
            using (_sync.EnterScope())
                return _retirement;
        }
    }

    internal Exception? TerminalFailure
    {
        get
        {
            using (_sync.EnterScope())
                return _failure;
        }
    }
    internal CameraGpuReadRetirementSnapshot Snapshot
    {
        get
        {
            using (_sync.EnterScope())
            {
                // Slots that hold a token are split into those whose marker was issued and those
                // reserved but not yet submitted.
                var submitted = 0;
                var pending = 0;
                foreach (Slot slot in _slots)
                    if (slot.Token != 0)
                        if (slot.Submitted) ++submitted;
                        else ++pending;

                var holds = 0;
                foreach (FrameHold hold in _holds)
                    if (hold.References > 0) ++holds;
                return new CameraGpuReadRetirementSnapshot(
                    submitted,
                    pending,
                    _submitted,
                    _completed,
                    _capacityRejections,
                    _highWater,
                    _quarantined,
                    _sourceRetentionRejections,
                    _lastRejection,
                    _lastRetentionFailure,
                    _rejectedFrameVersion,
                    _rejectedIdentity,
                    holds);
            }
        }
    }

    internal bool TryBegin(
        in CameraD3D11FrameReadAccess frame,
        out CameraGpuReadReservation reservation)
    {
        reservation = default;
        var result = false;
        using (_sync.EnterScope())
        {
            if (_closed)
            {
                RecordRejectionLocked(in frame, CameraGpuReadRejection.Closed);
                return false;
            }
            else
            {
                try
                {
                    // Polling first lets finished queries free their slots before the capacity
                    // check; with all 16 slots submitted and two of them complete, this frees both
                    // and the first freed index becomes the reservation.
                    PollLocked();
                    var submitted = 0;
                    var free = -1;
                    for (var index = 0; index < Capacity; index++)
                    {
                        if (_slots[index].Token == 0)
                        {
                            if (free < 0) free = index;
                        }
                        else
                            ++submitted;
                    }

                    // Checks run in order: slot capacity, token exhaustion, then frame retention,
                    // and only the first failing reason is recorded.
                    if (free < 0)
                    {
                        ++_capacityRejections;
                        RecordRejectionLocked(in frame, CameraGpuReadRejection.QueryCapacity);
                    }
                    else if (_nextToken == long.MaxValue)
                        RecordRejectionLocked(in frame, CameraGpuReadRejection.TokenExhausted);
                    else if (!TryAcquireHoldLocked(in frame, out var holdSlot, out var holdFailure))
                    {
                        ++_sourceRetentionRejections;
                        RecordRejectionLocked(
                            in frame,
                            CameraGpuReadRejection.SourceRetention,
                            holdFailure);
                    }
                    else
                    {
                        // The token is drawn only after the hold succeeds, so rejected attempts
                        // never consume tokens.
                        var token = ++_nextToken;
                        _slots[free] = new Slot { Token = token, HoldSlot = holdSlot };
                        reservation = new CameraGpuReadReservation(free, token);
                        // The count excludes the new slot; with three slots already occupied the
                        // high-water mark becomes at least 4.
                        _highWater = Math.Max(_highWater, submitted + 1);
                        result = true;
                    }
                }
                catch (Exception error)
                {
                    // Any exception, including an accounting divergence thrown by the hold logic,
                    // rejects the reservation and closes the object for good.
                    RecordRejectionLocked(in frame, CameraGpuReadRejection.OperationFailure);
                    FailLocked(error);
                }
            }
        }

        // Runs outside the lock because it calls into the quarantine and the logger.
        PublishFailure();
        return result;
    }

    private bool TryAcquireHoldLocked(
        in CameraD3D11FrameReadAccess frame,
        out int slot,
        out CameraD3D11FrameRetentionFailure failure)
    {
        slot = -1;
        // A frame that fails validation is rejected before the hold table is searched.
        if (!CameraD3D11GpuFrameHold.TryValidate(in frame, out failure))
            return false;

        var freeSlot = -1;
        for (var index = 0; index < _holds.Length; index++)
        {
            ref FrameHold entry = ref _holds[index];
            if (entry.References == 0)
            {
                if (freeSlot < 0) freeSlot = index;
                continue;
            }

            // Only holds with the same owner and resource generation can be shared; others are
            // skipped without further comparison.
            if (entry.Hold.Frame.Identity.OwnerGeneration != frame.Identity.OwnerGeneration
                || entry.Hold.Frame.Identity.ResourceGeneration != frame.Identity.ResourceGeneration)
                continue;

            // Copies the held frame with the incoming identity, so the equality test compares
            // every other member and treats the two as the same frame when only the remaining
            // identity fields differ.
            CameraD3D11FrameReadAccess aliasedFrame = entry.Hold.Frame with { Identity = frame.Identity };
            if (aliasedFrame != frame) continue;
            ++entry.References;
            slot = index;
            return true;
        }

        // The new slot is not occupied yet, so at most 15 slots and therefore at most 15 holds are
        // in use; finding no free hold means the two tables no longer agree.
        if (freeSlot < 0)
            throw new InvalidOperationException("Camera GPU hold/query accounting diverged.");
        // On failure the hold table is left unchanged and the reason flows back out through
        // failure.
        if (!CameraD3D11GpuFrameHold.TryAcquire(in frame, out var retained, out failure))
            return false;

        _holds[freeSlot] = new FrameHold { References = 1, Hold = retained };
        slot = freeSlot;
        return true;
    }

    private void RecordRejectionLocked(
        in CameraD3D11FrameReadAccess frame,
        CameraGpuReadRejection reason,
        CameraD3D11FrameRetentionFailure retentionFailure = CameraD3D11FrameRetentionFailure.None)
    {
        // Overwrites the previous rejection, so the snapshot shows only the latest one.
        _lastRejection = reason;
        _lastRetentionFailure = retentionFailure;
        _rejectedFrameVersion = frame.FrameVersion;
        _rejectedIdentity = frame.Identity;
    }

    internal void Submit(in CameraGpuReadReservation reservation)
    {
        using (_sync.EnterScope())
        {
            // Stale, forged or already submitted reservations are ignored without error, as is any
            // call once quarantined.
            if (_quarantined || !MatchesLocked(in reservation) || _slots[reservation.Slot].Submitted)
                return;
            try
            {
                // The marker is issued before the slot is marked submitted; if the backend throws,
                // the slot stays unsubmitted and the object is quarantined.
                _backend.Submit(reservation.Slot);
                _slots[reservation.Slot].Submitted = true;
                ++_submitted;
                _needsFlush = true;
            }
            catch (Exception error)
            {
                FailLocked(error);
            }
        }

        PublishFailure();
    }

    /// <summary>
    /// Frees a reservation whose marker was never issued; submitted reservations are released only
    /// when polling sees their query complete.
    /// </summary>
    internal void ReleaseAfterCpuCompletion(in CameraGpuReadReservation reservation)
    {
        using (_sync.EnterScope())
        {
            if (_quarantined || !MatchesLocked(in reservation) || _slots[reservation.Slot].Submitted)
                return;
            try { ReleaseLocked(reservation.Slot); }
            catch (Exception error) { FailLocked(error); }
        }

        PublishFailure();
    }

    internal void FlushSubmitted()
    {
        using (_sync.EnterScope())
        {
            // Also skipped once the worker has disposed the backend, and when nothing was
            // submitted since the last flush.
            if (_quarantined || _backendDisposed || !_needsFlush)
                return;
            try
            {
                _backend.Flush();
                _needsFlush = false;
            }
            catch (Exception error)
            {
                FailLocked(error);
            }
        }

        PublishFailure();
    }

    internal void PollCompleted()
    {
        using (_sync.EnterScope())
        {
            // After close, polling belongs to the retirement worker, so this becomes a no-op.
            if (_closed)
                return;

            try
            {
                PollLocked();
            }
            catch (Exception error)
            {
                FailLocked(error);
            }
        }

        PublishFailure();
    }

    /// <summary>
    /// The uint cast rejects negative slot numbers in the same comparison, and the token check
    /// rejects a reservation whose slot was released and reused; an old reservation for slot 3 with
    /// token 5 fails once slot 3 holds token 9.
    /// </summary>
    private bool MatchesLocked(in CameraGpuReadReservation reservation) =>
        reservation.Token != 0 && (uint)reservation.Slot < Capacity
        && _slots[reservation.Slot].Token == reservation.Token;

    private void PollLocked()
    {
        for (var index = 0; index < Capacity; index++)
        {
            // Unsubmitted slots are skipped because their query was never ended and would not
            // signal.
            if (_slots[index].Token != 0 && _slots[index].Submitted
                && _backend.Poll(index) == CameraGpuReadCompletion.Complete)
                ReleaseLocked(index);
        }
    }

    private void ReleaseLocked(int index)
    {
        // Drops one reference; the last reference disposes the frame hold and clears the entry for
        // reuse.
        ref FrameHold entry = ref _holds[_slots[index].HoldSlot];
        if (entry.References <= 0)
            throw new InvalidOperationException("Camera GPU hold reference underflow.");
        if (entry.References == 1)
        {
            entry.Hold.Dispose();
            entry = default;
        }
        else
        {
            --entry.References;
        }

        // Counts CPU-side releases as completions too, not only finished GPU queries.
        _slots[index] = default;
        ++_completed;
    }

    private bool IsEmptyLocked()
    {
        // Empty requires both tables to be clear, so a leftover hold keeps the worker polling.
        foreach (Slot slot in _slots)
            if (slot.Token != 0)
                return false;
        foreach (FrameHold hold in _holds)
            if (hold.References != 0)
                return false;
        return true;
    }

    private void FailLocked(Exception error)
    {
        // Keeps the first error; later errors still close and quarantine but are not stored.
        _failure ??= error;
        _closed = true;
        _quarantined = true;
    }

    private void PublishFailure()
    {
        Exception? failure;
        // The error is read under the lock, but the quarantine and the logger are called outside
        // it; logging happens only when Retain returns true.
        using (_sync.EnterScope()) failure = _failure;
        if (failure is not null && NativeResourceQuarantine.Retain(this, failure, "camera-gpu-read", 0))
            DiagnosticsLogger.Error(nameof(CameraGpuReadRetirement), failure);
    }

    public void Dispose()
    {
        using (_sync.EnterScope())
        {
            // A second call does nothing, and when a failure already closed the object no worker
            // starts and the backend is left undisposed.
            if (_closed) return;
            _closed = true;
            try
            {
                // LongRunning gives the sleeping poll loop its own thread instead of holding a
                // pool thread.
                _retirement = Task.Factory.StartNew(
                    RetireOnWorker,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }
            catch (Exception error) { FailLocked(error); }
        }

        PublishFailure();
    }

    private void RetireOnWorker()
    {
        var comInitialized = false;
        try
        {
            if (_backend.RequiresComApartment)
            {
                // Concurrency model 0 requests a multithreaded apartment; failure codes throw,
                // while success codes such as an already-initialized thread fall through and still
                // get a matching CoUninitialize.
                Marshal.ThrowExceptionForHR(CoInitializeEx(nint.Zero, 0));
                comInitialized = true;
            }

            var started = Stopwatch.GetTimestamp();
            while (true)
            {
                using (_sync.EnterScope())
                {
                    // A quarantine from another thread stops the worker and leaves the backend
                    // undisposed.
                    if (_quarantined) return;
                    // Polling uses a no-flush mode, so markers still queued in the context must be
                    // flushed here or their queries may never signal.
                    if (_needsFlush)
                    {
                        _backend.Flush();
                        _needsFlush = false;
                    }

                    PollLocked();
                    if (IsEmptyLocked())
                    {
                        _backend.Dispose();
                        _backendDisposed = true;
                        return;
                    }

                    // The deadline is measured from the worker's start; the timeout is caught
                    // below and quarantines the object.
                    if (Stopwatch.GetElapsedTime(started) >= _terminalTimeout)
                        throw new TimeoutException(
                            "Camera GPU read completion did not arrive before retirement deadline.");
                }

                // The sleep happens outside the lock so callers can poll, submit or release
                // between passes.
                Thread.Sleep(1);
            }
        }
        catch (Exception error)
        {
            using (_sync.EnterScope()) FailLocked(error);
        }
        finally
        {
            // Uninitializes COM on the same thread that initialized it, even after a timeout or
            // error.
            if (comInitialized) CoUninitialize();
            PublishFailure();
        }
    }

    /// <summary>
    /// Maps each slot to one D3D11 event query: Submit ends the query, Poll reads its signal and
    /// Flush flushes the immediate context.
    /// </summary>
    private sealed class D3D11CompletionBackend : ICameraGpuReadCompletionBackend, IDisposable
    {
        private ID3D11Device? _device;
        private ID3D11DeviceContext? _context;
        private SharedGpuDevice.DeviceLease? _lease;
        private readonly ID3D11Query?[] _queries = new ID3D11Query?[Capacity];

        public bool RequiresComApartment => true;

        internal D3D11CompletionBackend(in CameraD3D11DeviceBinding binding)
        {
            if (!binding.IsAvailable)
                throw new ArgumentException("GPU binding is unavailable.", nameof(binding));
            try
            {
                // The shared device lease is kept only when it refers to the same device and
                // context as the binding, and is released at once otherwise.
                if (SharedGpuDevice.TryAcquire(out var lease))
                {
                    if (lease.DevicePointer == binding.DevicePointer
                        && lease.ContextPointer == binding.ContextPointer)
                        _lease = lease;
                    else
                        lease.Dispose();
                }
                _device = OwnDevice(binding.DevicePointer);
                _context = OwnContext(binding.ContextPointer);
                // If any query creation fails, everything acquired so far is disposed before the
                // exception propagates.
                for (var index = 0; index < Capacity; index++)
                    _queries[index] = _device.CreateQuery(new QueryDescription(QueryType.Event));
            }
            catch { Dispose(); throw; }
        }

        public void Submit(int slot) => _context!.End(_queries[slot]!);

        public unsafe CameraGpuReadCompletion Poll(int slot)
        {
            // GetData writes a 4-byte value that is nonzero once the event has been reached.
            var queryData = 0;
            var result = _context!.GetData(
                _queries[slot]!,
                (nint)(&queryData),
                sizeof(int),
                AsyncGetDataFlags.DoNotFlush);
            // S_OK with a zero value and S_FALSE both mean the GPU has not reached the marker yet.
            if (result == SharpGen.Runtime.Result.Ok)
                return queryData == 0
                    ? CameraGpuReadCompletion.Pending
                    : CameraGpuReadCompletion.Complete;
            if (result == SharpGen.Runtime.Result.False)
                return CameraGpuReadCompletion.Pending;
            // Failure codes throw here; any remaining success code is unexpected and also throws.
            result.CheckError();
            throw new InvalidOperationException(
                $"Unexpected D3D11 query completion: 0x{result.Code:X8}.");
        }

        public void Flush() => _context!.Flush();

        private static ID3D11Device OwnDevice(nint pointer)
        {
            // Adds a reference before wrapping so the wrapper's Dispose releases this object's own
            // reference, and gives it back if the wrapper cannot be built.
            Marshal.AddRef(pointer);
            try { return new ID3D11Device(pointer); }
            catch { Marshal.Release(pointer); throw; }
        }

        private static ID3D11DeviceContext OwnContext(nint pointer)
        {
            Marshal.AddRef(pointer);
            try { return new ID3D11DeviceContext(pointer); }
            catch { Marshal.Release(pointer); throw; }
        }

        public void Dispose()
        {
            // Releases queries first, then the context, the device and finally the shared lease.
            foreach (var query in _queries) query?.Dispose();
            _context?.Dispose();
            _context = null;
            _device?.Dispose();
            _device = null;
            _lease?.Dispose();
            _lease = null;
        }
    }

    /// <summary>
    /// Called on the retirement worker when the backend requires a COM apartment.
    /// </summary>
    [LibraryImport("ole32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int CoInitializeEx(nint reserved, uint concurrencyModel);

    [LibraryImport("ole32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial void CoUninitialize();

    /// <summary>
    /// Token 0 marks a free slot, and HoldSlot indexes the frame hold this read keeps alive.
    /// </summary>
    private struct Slot
    {
        internal long Token;
        internal bool Submitted;
        internal int HoldSlot;
    }

    /// <summary>
    /// Counts the slots that share one retained frame; the hold is disposed when the count drops to
    /// zero.
    /// </summary>
    private struct FrameHold
    {
        internal int References;
        internal CameraD3D11GpuFrameHold Hold;
    }
}
