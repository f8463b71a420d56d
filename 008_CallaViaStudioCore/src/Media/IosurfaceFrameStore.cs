/*
 * Stores the most recently published frame in one of three slots and hands out thread-bound read
 * leases on it. A slot's native buffer or managed owner is released only when no lease still reads
 * it and it is no longer the latest frame, or when admission closes. `Open` must run before any
 * publication or acquisition succeeds. Releases and lease returns all run under one lock. A failed
 * release, or a reported reader failure, puts the store into a permanent terminal state: it adds
 * itself to a static list and releases nothing further.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
namespace CallaVia.Studio.Core.Media;

/// <summary>Latest-frame exchange whose physical surface cannot be recycled until every reader is gone.</summary>
public sealed class IosurfaceFrameStore : IIosurfaceFrameSource, IIosurfaceFrameLeaseOwner, IDisposable
{
    /// <summary>
    /// Shared by every instance and guarded by its own lock, not `_gate`. Each terminally failed
    /// store stays referenced here, and through it every buffer its slots still hold.
    /// </summary>
    private static readonly List<IosurfaceFrameStore> Quarantine = [];
    private readonly Lock _gate = new();
    /// <summary>
    /// A publication needs a slot with zero readers. With three slots, publishing fails only while
    /// leases are held on all three.
    /// </summary>
    private readonly Slot[] _slots = [new(), new(), new()];
    /// <summary>
    /// An entry whose token is 0 is free. This caps concurrent leases at sixteen, and the
    /// seventeenth acquisition returns false.
    /// </summary>
    private readonly Reader[] _readers = new Reader[16];
    private readonly Action<nint, nint> _release;
    private readonly Action? _stateChanged;
    /// <summary>
    /// `_generation` counts `Open` calls, `_version` counts publications, and `_token` is the last
    /// lease token issued. Tokens start at 1, so 0 can mark a free reader entry.
    /// </summary>
    private long _generation;
    private long _version;
    private long _token;
    /// <summary>
    /// -1 means there is no committed frame to acquire.
    /// </summary>
    private int _latest = -1;
    private bool _open;
    private bool _disposed;
    private Exception? _terminalFailure;

    /// <summary>
    /// Without a release callback, only managed-owner publications are accepted. The native
    /// overload throws instead.
    /// </summary>
    public IosurfaceFrameStore(Action? stateChanged = null)
        => _stateChanged = stateChanged;

    public IosurfaceFrameStore(
        Action<nint, nint> release,
        Action? stateChanged = null)
    {
        _release = release ?? throw new ArgumentNullException(nameof(release));
        _stateChanged = stateChanged;
    }

    public event Action? IosurfaceFrameAvailable;

    /// <summary>Present after a completion cannot prove its view callback was removed.</summary>
    public Exception? TerminalFailure
    {
        get { lock (_gate) return _terminalFailure; }
    }

    public long IosurfaceFrameVersion
    {
        // Reports 0 whenever acquisition would fail, so 0 never matches a real version.
        get { lock (_gate) return _open && !_disposed && _terminalFailure is null && _latest >= 0 ? _slots[_latest].Version : 0; }
    }

    /// <summary>Accepts future publications while preserving active prior readers.</summary>
    public void Open()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_terminalFailure is not null) throw new InvalidOperationException("Quarantined IOSurface owners cannot be reopened.");
            // Frees unread slots from the previous session. Slots still under lease keep their
            // buffers until their last lease returns.
            CloseCore();
            // The increment is checked, so an overflow throws instead of wrapping and colliding
            // with old generations.
            _generation = checked(_generation + 1);
            _open = true;
        }
    }

    public bool TryPublishOwned(nint pixelBuffer, in IosurfaceFrameDescriptor frame)
    {
        if (_release is null) throw new InvalidOperationException("Native IOSurface publications require a configured release callback.");
        ArgumentOutOfRangeException.ThrowIfZero(pixelBuffer);
        return TryPublishOwnedCore(pixelBuffer, null, frame);
    }

    /// <summary>Transfers a complete managed finalization action to one published frame.</summary>
    public bool TryPublishOwned(IDisposable owner, in IosurfaceFrameDescriptor frame)
    { ArgumentNullException.ThrowIfNull(owner); return TryPublishOwnedCore(0, owner, frame); }

    private bool TryPublishOwnedCore(nint pixelBuffer, IDisposable? managedOwner, in IosurfaceFrameDescriptor frame)
    {
        frame.Validate();
        bool published;
        lock (_gate)
        {
            if (!_open || _disposed || _terminalFailure is not null) return false;
            // The next version is computed before any slot changes, so an overflow throws with the
            // store untouched.
            long generation = checked(_version + 1);
            int index = -1;
            // Takes the first unread slot. This can be the current latest slot when nobody is
            // reading it.
            for (int i = 0; i < _slots.Length; i++) if (_slots[i].Readers == 0) { index = i; break; }
            if (index < 0) return false;
            int previous = _latest;
            // Frees whatever the chosen slot held before. If that release throws, the store
            // quarantines itself and the new buffer is never stored.
            ReleaseSlot(index);
            if (previous >= 0 && previous != index && _slots[previous].Readers == 0) ReleaseSlot(previous);
            Slot slot = _slots[index];
            slot.PixelBuffer = pixelBuffer; slot.ManagedOwner = managedOwner;
            slot.Frame = frame;
            slot.Generation = _generation; slot.Version = _version = generation;
            _latest = index;
            published = true;
        }
        return published;
    }

    /// <summary>
    /// Publishing does not raise the event itself, so callers invoke this after a successful
    /// publish and outside the lock.
    /// </summary>
    public void NotifyFrameAvailable() => IosurfaceFrameAvailable?.Invoke();

    /// <summary>Marks the latest as uncommitted while retaining its physical owner until no reader does.</summary>
    public bool InvalidateLatest()
    {
        lock (_gate)
        {
            int latest = _latest;
            _latest = -1;
            if (latest < 0) return false;
            // After a terminal failure nothing is freed, so the buffer stays with the quarantined
            // store.
            if (_terminalFailure is null && _slots[latest].Readers == 0) ReleaseSlot(latest);
            return true;
        }
    }

    public bool TryAcquireIosurfaceFrame(out IosurfaceFrameReadLease lease)
    {
        lease = default;
        lock (_gate)
        {
            if (!_open || _disposed || _terminalFailure is not null || _latest < 0) return false;
            for (int reader = 0; reader < _readers.Length; reader++)
            {
                if (_readers[reader].Identity.Token != 0) continue;
                Slot slot = _slots[_latest];
                // Release later compares the whole identity (token, generation, version, thread),
                // so a stale or forged identity matches no entry.
                IosurfaceFrameLeaseIdentity identity = new(checked(_token + 1), slot.Generation, slot.Version,
                    Environment.CurrentManagedThreadId);
                lease = IosurfaceFrameReadLease.CreateOwned(this, slot.Frame, identity);
                _token = identity.Token;
                _readers[reader] = new Reader(identity, _latest);
                // A nonzero count blocks both reuse by publication and release by close or
                // invalidation.
                slot.Readers++;
                return true;
            }
            return false;
        }
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Owned leases cross API boundaries and release exactly one Read operation.")]
    public void ReleaseIosurfaceFrame(in IosurfaceFrameLeaseIdentity identity)
    {
        // A call from the wrong thread throws before any state changes.
        CheckThread(identity);
        bool operationCompleted = false;
        Exception? stateNotificationFailure = null;
        try
        {
            lock (_gate)
            {
                for (int reader = 0; reader < _readers.Length; reader++)
                {
                    // An unknown or already returned identity matches nothing, so a double release
                    // is a no-op and sends no notification.
                    if (_readers[reader].Identity != identity || identity.Token == 0) continue;
                    int slotIndex = _readers[reader].SlotIndex;
                    _readers[reader] = default;
                    Slot slot = _slots[slotIndex];
                    slot.Readers--; operationCompleted = true;
                    // The latest slot stays populated after its last reader leaves, so new readers
                    // can still acquire it.
                    if (_terminalFailure is null && slot.Readers == 0 && slotIndex != _latest) ReleaseSlot(slotIndex);
                    break;
                }
            }
        }
        catch (Exception exception) { stateNotificationFailure = exception; throw; }
        finally { if (operationCompleted) NotifyStateChanged(stateNotificationFailure); }
    }

    // The reader frame is intentionally retained after its active reference has been removed.
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Quarantine retains every unproven reader frame for the process lifetime.")]
    public void QuarantineIosurfaceFrame(in IosurfaceFrameLeaseIdentity identity, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        CheckThread(identity);
        bool operationCompleted = false;
        Exception? stateNotificationFailure = null;
        try
        {
            lock (_gate)
            {
                for (int reader = 0; reader < _readers.Length; reader++)
                {
                    if (_readers[reader].Identity != identity || identity.Token == 0) continue;
                    // The count drops but the slot is not freed. Quarantine makes the store
                    // terminal, so this buffer and every other one stays held.
                    _slots[_readers[reader].SlotIndex].Readers--;
                    _readers[reader] = default;
                    operationCompleted = true; RetainQuarantine(failure);
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            // Both the reported reader failure and the thrown exception are kept as inner
            // exceptions.
            stateNotificationFailure = new AggregateException(
                "IOSurface quarantine and its reported completion both failed.", failure, exception);
            throw stateNotificationFailure;
        }
        finally { if (operationCompleted) NotifyStateChanged(stateNotificationFailure ?? failure); }
    }

    /// <summary>
    /// With no prior failure, a handler exception propagates unchanged. Otherwise it is wrapped
    /// together with that failure. Quarantine always passes a failure, so its handler exceptions
    /// are always wrapped.
    /// </summary>
    private void NotifyStateChanged(Exception? operationFailure)
    {
        try { _stateChanged?.Invoke(); }
        catch (Exception exception) when (operationFailure is not null)
        { throw new AggregateException("IOSurface reader state change and its notification both failed.", operationFailure, exception); }
    }

    /// <summary>Stops future admission without recycling active readers for reopening.</summary>
    public void CloseAdmission()
    {
        lock (_gate) CloseCore();
    }

    private void CloseCore()
    {
        // Closing clears the latest frame and frees every unread slot, unless the store is already
        // terminal.
        _open = false; _latest = -1;
        if (_terminalFailure is not null) return;
        for (int i = 0; i < _slots.Length; i++) if (_slots[i].Readers == 0) ReleaseSlot(i);
    }

    /// <summary>Retains a frame only after its owning environment reports a proven release.</summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Retained after a proven release failure rather than disposed.")]
    private void ReleaseSlot(int index)
    {
        Slot slot = _slots[index];
        // An empty slot is skipped, so repeated closes and invalidations are harmless.
        if (slot.PixelBuffer == 0 && slot.ManagedOwner is null) return;
        try
        {
            // A managed owner takes precedence. The native callback receives the stored buffer and
            // the frame's native surface.
            if (slot.ManagedOwner is { } managedOwner) managedOwner.Dispose();
            else _release(slot.PixelBuffer, slot.Frame.NativeSurface);
        }
        catch (Exception failure) { RetainQuarantine(failure); throw; }
        // Fields are cleared only after a successful release. On failure the slot keeps its
        // references for the quarantine.
        slot.PixelBuffer = 0;
        slot.ManagedOwner = null; slot.Frame = default; slot.Generation = slot.Version = 0;
    }

    private void RetainQuarantine(Exception failure)
    {
        // Only the first failure is recorded and the store is added only once, but every call
        // closes admission.
        _open = false;
        _latest = -1;
        if (_terminalFailure is not null) return;
        _terminalFailure = failure;
        lock (Quarantine) Quarantine.Add(this);
        Trace.TraceError($"IOSurface ownership retained permanently after unproven completion/release: {failure}");
    }

    private static void CheckThread(in IosurfaceFrameLeaseIdentity identity)
    {
        if (identity.ThreadId != Environment.CurrentManagedThreadId) throw new InvalidOperationException("An IOSurface reader belongs to its acquiring thread.");
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose is idempotent and clears no reader entries, so outstanding leases can still
            // be returned.
            if (_disposed) return;
            _disposed = true;
            CloseCore();
        }
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void Log(string message) { }

    /// <summary>
    /// An entry records which slot its lease pins, so the right reader count is decremented.
    /// </summary>
    private readonly record struct Reader(IosurfaceFrameLeaseIdentity Identity, int SlotIndex);
    private sealed class Slot
    {
        internal nint PixelBuffer;
        internal IDisposable? ManagedOwner;
        internal IosurfaceFrameDescriptor Frame;
        internal long Generation, Version;
        internal int Readers;
    }

    /// <summary>
    /// Explicit interface forwarding, so leases call back through the same checked paths.
    /// </summary>
    void IIosurfaceFrameLeaseOwner.ReleaseIosurfaceFrame(in IosurfaceFrameLeaseIdentity identity)
        => ReleaseIosurfaceFrame(identity);
    void IIosurfaceFrameLeaseOwner.QuarantineIosurfaceFrame(in IosurfaceFrameLeaseIdentity identity, Exception failure)
        => QuarantineIosurfaceFrame(identity, failure);
}
