/*
 * Keeps the latest published VA-API DMA-BUF frame in one of three slots, each holding the
 * disposable that owns it, and lends thread-bound read leases recorded in a sixteen-entry reader
 * table. Publishing takes the first unread slot, disposing its old owner and any unread previous
 * latest frame, and a frame that is no longer latest is disposed when its last reader releases it.
 * Open must come before publish or acquire, and all state changes run under _gate. A dispose
 * failure or a quarantine report turns the store terminal for good: admission closes, owners are
 * never disposed again, and the instance is pinned in a static list.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Core.Media;

/// <summary>Retains one immutable Linux VA-API DMA-BUF frame with independent reader ownership.</summary>
public sealed class DmaBufFrameStore : IDmaBufFrameSource, IDmaBufFrameLeaseOwner, IDisposable
{
    private readonly Lock _gate = new();
    private readonly Action? _stateChanged;
    /// <summary>
    /// Three slots allow a new frame while up to two earlier frames are still under read.
    /// </summary>
    private readonly Slot[] _slots = [new(), new(), new()];
    private readonly Reader?[] _readers = new Reader?[16];
    /// <summary>
    /// Keeps quarantined stores, with their undisposed owners, reachable for the process lifetime;
    /// entries are only added.
    /// </summary>
    private static readonly List<DmaBufFrameStore> Quarantine = [];
    /// <summary>
    /// Bumped by Open and stamped into each published slot and each lease identity.
    /// </summary>
    private long _generation;
    private long _version;
    private long _token;
    private int _latest = -1;
    private bool _open;
    private bool _disposed;
    private Exception? _terminalFailure;

    public event Action? DmaBufFrameAvailable;

    public DmaBufFrameStore(Action? stateChanged = null) => _stateChanged = stateChanged;

    public Exception? TerminalFailure { get { using var _ = _gate.EnterScope(); return _terminalFailure; } }

    public long DmaBufFrameVersion
    {
        get { using var _ = _gate.EnterScope(); return _open && !_disposed && _terminalFailure is null && _latest >= 0 ? _slots[_latest].Version : 0; }
    }

    public void Open()
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_terminalFailure is not null)
        {
            throw new InvalidOperationException(
                "Quarantined DMA-BUF owners cannot be reopened.");
        }
        CloseCore();
        _generation = checked(_generation + 1);
        _open = true;
    }

    public bool TryPublishOwned(IDisposable owner, in DmaBufFrameDescriptor frame)
    {
        ArgumentNullException.ThrowIfNull(owner);
        frame.Validate();
        using var _ = _gate.EnterScope();
        if (!_open || _disposed || _terminalFailure is not null) return false;
        // Stored into _version only after a slot is found, so a refused publish uses no number.
        long version = checked(_version + 1);
        int target = -1;
        for (var i = 0; i < _slots.Length; i++) if (_slots[i].Readers == 0) { target = i; break; }
        // Every slot has readers; the owner was not stored and remains the caller's.
        if (target < 0) return false;
        int previous = _latest;
        // If disposing the old owner throws, the store turns terminal and the new owner is never
        // stored.
        ReleaseSlot(target);
        if (previous >= 0 && previous != target && _slots[previous].Readers == 0) ReleaseSlot(previous);
        _slots[target] = new Slot { Owner = owner, Frame = frame, Generation = _generation, Version = _version = version };
        _latest = target;
        return true;
    }

    public void NotifyFrameAvailable() => DmaBufFrameAvailable?.Invoke();

    public bool InvalidateLatest()
    {
        using var _ = _gate.EnterScope();
        int previous = _latest;
        // _generation stays unchanged here, so frames published after an invalidation share the
        // invalidated frame's generation.
        _latest = -1;
        if (previous < 0) return false;
        if (_terminalFailure is null && _slots[previous].Readers == 0) ReleaseSlot(previous);
        return true;
    }

    public bool TryAcquireDmaBufFrame(out DmaBufFrameReadLease lease)
    {
        lease = default;
        using var _ = _gate.EnterScope();
        if (!_open || _disposed || _terminalFailure is not null || _latest < 0) return false;
        for (var i = 0; i < _readers.Length; i++)
        {
            if (_readers[i] is not null) continue;
            Slot slot = _slots[_latest];
            // The identity carries the token, the slot generation and the acquiring thread;
            // release and quarantine check that thread.
            var identity = new DmaBufFrameLeaseIdentity(checked(_token + 1), slot.Generation, Environment.CurrentManagedThreadId);
            lease = DmaBufFrameReadLease.CreateOwned(this, slot.Frame, slot.Version, identity);
            // Counter and table update only after CreateOwned succeeds, so a failed lease leaves
            // no reader entry.
            _token = identity.Token;
            _readers[i] = new Reader(identity, _latest);
            slot.Readers++;
            return true;
        }
        return false;
    }

    public void ReleaseDmaBufFrame(in DmaBufFrameLeaseIdentity identity)
    {
        // Releasing from another thread throws before any state changes.
        CheckThread(identity);
        var changed = false;
        Exception? failure = null;
        try
        {
            using var _ = _gate.EnterScope();
            for (var i = 0; i < _readers.Length; i++)
            {
                Reader? reader = _readers[i];
                // An identity not in the table, or with token 0, is ignored, so a repeated release
                // is a no-op and sends no notification.
                if (reader is null || reader.Value.Identity != identity || identity.Token == 0) continue;
                int slotIndex = reader.Value.SlotIndex;
                _readers[i] = null;
                Slot slot = _slots[slotIndex];
                slot.Readers--;
                changed = true;
                // The slot stays while other readers hold it, while it is still latest, or once
                // the store is terminal.
                if (_terminalFailure is not null || slot.Readers != 0 || slotIndex == _latest) break;
                ReleaseSlot(slotIndex);
                break;
            }
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            // The lock has been left by this point, so the callback runs outside _gate and any
            // failure from inside is forwarded for aggregation.
            if (changed) NotifyStateChanged(failure);
        }
    }

    public void QuarantineDmaBufFrame(in DmaBufFrameLeaseIdentity identity, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        CheckThread(identity);
        var changed = false;
        Exception? completionFailure = null;
        try
        {
            using var _ = _gate.EnterScope();
            for (var i = 0; i < _readers.Length; i++)
            {
                Reader? reader = _readers[i];
                if (reader is null || reader.Value.Identity != identity || identity.Token == 0) continue;
                // The reader is removed without disposing the slot's owner; the terminal state set
                // next keeps it undisposed.
                _slots[reader.Value.SlotIndex].Readers--;
                _readers[i] = null;
                changed = true;
                RetainQuarantine(failure);
                break;
            }
        }
        catch (Exception error)
        {
            completionFailure = new AggregateException(
                "DMA-BUF quarantine and its reported completion both failed.",
                failure, error);
            throw completionFailure;
        }
        finally
        {
            // The reported failure is passed even on success, so a throwing callback is wrapped
            // with it.
            if (changed) NotifyStateChanged(completionFailure ?? failure);
        }
    }

    private void NotifyStateChanged(Exception? operationFailure)
    {
        try { _stateChanged?.Invoke(); }
        catch (Exception notificationFailure) when (operationFailure is not null)
        {
            throw new AggregateException(
                "DMA-BUF reader state change and its notification both failed.",
                operationFailure, notificationFailure);
        }
    }

    public void CloseAdmission()
    {
        using var _ = _gate.EnterScope();
        CloseCore();
    }

    private void CloseCore()
    {
        _open = false;
        _latest = -1;
        if (_terminalFailure is not null) return;
        // Slots still being read stay; with _latest now -1, each is disposed on its last release.
        for (var i = 0; i < _slots.Length; i++) if (_slots[i].Readers == 0) ReleaseSlot(i);
    }

    private void ReleaseSlot(int index)
    {
        Slot slot = _slots[index];
        IDisposable? owner = slot.Owner;
        if (owner is null) return;
        try { owner.Dispose(); }
        catch (Exception failure) { RetainQuarantine(failure); throw; }
        slot.Owner = null;
        slot.Frame = default;
        slot.Generation = slot.Version = 0;
    }

    private void RetainQuarantine(Exception failure)
    {
        _open = false;
        _latest = -1;
        if (_terminalFailure is not null) return;
        _terminalFailure = failure;
        lock (Quarantine) Quarantine.Add(this);
        Trace.TraceError($"DMA-BUF ownership retained permanently after unproven completion/release: {failure}");
    }

    private static void CheckThread(in DmaBufFrameLeaseIdentity identity)
    {
        if (identity.ThreadId != Environment.CurrentManagedThreadId)
        {
            throw new InvalidOperationException("A DMA-BUF reader belongs to its acquiring thread.");
        }
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        if (_disposed) return;
        _disposed = true;
        CloseCore();
    }

    void IDmaBufFrameLeaseOwner.ReleaseDmaBufFrame(in DmaBufFrameLeaseIdentity identity) => ReleaseDmaBufFrame(identity);
    void IDmaBufFrameLeaseOwner.QuarantineDmaBufFrame(in DmaBufFrameLeaseIdentity identity, Exception failure) =>
        QuarantineDmaBufFrame(identity, failure);

    private sealed class Slot
    {
        public IDisposable? Owner;
        public DmaBufFrameDescriptor Frame;
        public long Generation;
        public long Version;
        public int Readers;
    }

    private readonly record struct Reader(DmaBufFrameLeaseIdentity Identity, int SlotIndex);
}
