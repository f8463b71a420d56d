/*
 * Holds the single current input target for a captured window and publishes every change as a new
 * immutable snapshot. Select records a window under a new target generation in Selected state,
 * TryActivate promotes it to Active, and Revoke or PublishUnavailable withdraw it. Each change
 * increments TransitionCount under the lock and is delivered to subscribers after the lock is
 * released. Consumers compare the snapshots they hold against the ledger to decide whether input
 * may still be sent or a release is owed.
 */
namespace CallaVia.Studio.ScreenCapture;

public readonly record struct CapturedWindowInputTargetSnapshot(
    CapturedWindowInputTargetStatus Status,
    CapturedWindowInputRevocationReason RevocationReason,
    nint WindowHandle,
    int ProcessId,
    int ClientWidth,
    int ClientHeight,
    long TargetGeneration,
    long TransitionCount)
{
    /// <summary>
    /// Because TransitionCount must be positive, a default snapshot is never eligible.
    /// </summary>
    public bool IsInputEligible =>
        Status == CapturedWindowInputTargetStatus.Active &&
        RevocationReason == CapturedWindowInputRevocationReason.None &&
        WindowHandle != IntPtr.Zero &&
        ProcessId > 0 &&
        ClientWidth > 0 &&
        ClientHeight > 0 &&
        TargetGeneration > 0 &&
        TransitionCount > 0;
}

// Owns the mutation of one immutable target value. The lock is held only while
// replacing the value; a previously published target is never rewritten.
public sealed class CapturedWindowInputTargetLedger : ICapturedWindowInputTargetSource
{
    private readonly Lock _sync = new();
    private CapturedWindowInputTargetSnapshot _snapshot;
    /// <summary>
    /// Counts selections of a new target and increments only in Select, so activations and
    /// revocations keep the generation of the target they concern.
    /// </summary>
    private long _targetGeneration;
    /// <summary>
    /// Incremented on every published snapshot, giving each publication a distinct TransitionCount.
    /// </summary>
    private long _transitionCount;

    public event Action<CapturedWindowInputTargetSnapshot>? CapturedWindowInputTargetChanged;

    /// <summary>
    /// Forwards subscriptions to the same delegate as CapturedWindowInputTargetChanged, so both
    /// events deliver the same snapshots.
    /// </summary>
    public event Action<CapturedWindowInputTargetSnapshot>? Changed
    {
        add => CapturedWindowInputTargetChanged += value;
        remove => CapturedWindowInputTargetChanged -= value;
    }

    public CapturedWindowInputTargetSnapshot Select(
        nint windowHandle,
        int processId,
        int clientWidth,
        int clientHeight)
    {
        if (windowHandle == IntPtr.Zero ||
            processId <= 0 ||
            clientWidth <= 0 ||
            clientHeight <= 0)
        {
            // An invalid identity withdraws whatever is current, with InvalidIdentity as the
            // reason: Unavailable if the current snapshot has no generation, otherwise Revoked.
            var current = GetSnapshot();
            return current.TargetGeneration <= 0
                ? PublishUnavailable(CapturedWindowInputRevocationReason.InvalidIdentity)
                : Revoke(CapturedWindowInputRevocationReason.InvalidIdentity);
        }

        long targetGeneration;
        CapturedWindowInputTargetSnapshot snapshot;
        using (_sync.EnterScope())
        {
            var sameTarget =
                (_snapshot.Status is CapturedWindowInputTargetStatus.Selected or
                    CapturedWindowInputTargetStatus.Active) &&
                _snapshot.WindowHandle == windowHandle &&
                _snapshot.ProcessId == processId &&
                _snapshot.ClientWidth == clientWidth &&
                _snapshot.ClientHeight == clientHeight;
            // Reselecting the same window at the same size while it is Selected or Active returns
            // the existing snapshot, with no new generation and no event.
            if (sameTarget)
            {
                return _snapshot;
            }

            // Any difference starts a new generation: an Active generation 3 whose client grows
            // becomes Selected generation 4 and needs TryActivate again. checked throws
            // OverflowException instead of wrapping.
            targetGeneration = checked(_targetGeneration + 1);
            _targetGeneration = targetGeneration;
            snapshot = CreateSnapshotLocked(
                CapturedWindowInputTargetStatus.Selected,
                CapturedWindowInputRevocationReason.None,
                windowHandle,
                processId,
                clientWidth,
                clientHeight,
                targetGeneration);
        }

        RaiseChanged(snapshot);
        return snapshot;
    }

    public bool TryActivate(out CapturedWindowInputTargetSnapshot snapshot)
    {
        using (_sync.EnterScope())
        {
            // Only a Selected target can become Active; in any other state the current snapshot is
            // returned with false.
            if (_snapshot.Status != CapturedWindowInputTargetStatus.Selected)
            {
                snapshot = _snapshot;
                return false;
            }

            snapshot = CreateSnapshotLocked(
                CapturedWindowInputTargetStatus.Active,
                CapturedWindowInputRevocationReason.None,
                _snapshot.WindowHandle,
                _snapshot.ProcessId,
                _snapshot.ClientWidth,
                _snapshot.ClientHeight,
                _snapshot.TargetGeneration);
        }

        RaiseChanged(snapshot);
        return true;
    }

    public CapturedWindowInputTargetSnapshot Revoke(
        CapturedWindowInputRevocationReason reason)
    {
        if (reason == CapturedWindowInputRevocationReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        CapturedWindowInputTargetSnapshot snapshot;
        using (_sync.EnterScope())
        {
            // A snapshot that never carried a generation becomes Unavailable instead of Revoked.
            // Identity fields are kept, so IsCurrentReleaseTarget can still match them.
            var status = _snapshot.TargetGeneration > 0
                ? CapturedWindowInputTargetStatus.Revoked
                : CapturedWindowInputTargetStatus.Unavailable;
            // Repeating the same revocation returns the existing snapshot and raises nothing.
            if (_snapshot.Status == status && _snapshot.RevocationReason == reason)
            {
                return _snapshot;
            }

            snapshot = CreateSnapshotLocked(
                status,
                reason,
                _snapshot.WindowHandle,
                _snapshot.ProcessId,
                _snapshot.ClientWidth,
                _snapshot.ClientHeight,
                _snapshot.TargetGeneration);
        }

        RaiseChanged(snapshot);
        return snapshot;
    }

    public CapturedWindowInputTargetSnapshot PublishUnavailable(
        CapturedWindowInputRevocationReason reason)
    {
        if (reason == CapturedWindowInputRevocationReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        CapturedWindowInputTargetSnapshot snapshot;
        using (_sync.EnterScope())
        {
            if (_snapshot.Status == CapturedWindowInputTargetStatus.Unavailable &&
                _snapshot.RevocationReason == reason &&
                _snapshot.WindowHandle == IntPtr.Zero)
            {
                return _snapshot;
            }

            // Identity fields are zeroed, but the generation is kept.
            snapshot = CreateSnapshotLocked(
                CapturedWindowInputTargetStatus.Unavailable,
                reason,
                IntPtr.Zero,
                0,
                0,
                0,
                _snapshot.TargetGeneration);
        }

        RaiseChanged(snapshot);
        return snapshot;
    }

    public CapturedWindowInputTargetSnapshot GetSnapshot()
    {
        using (_sync.EnterScope())
        {
            return _snapshot;
        }
    }

    public CapturedWindowInputTargetSnapshot GetCapturedWindowInputTargetSnapshot()
        => GetSnapshot();

    public bool IsCurrentActive(CapturedWindowInputTargetSnapshot candidate)
    {
        using (_sync.EnterScope())
        {
            // Record equality compares every field, TransitionCount included, so only the exact
            // latest publication passes.
            return candidate.IsInputEligible && candidate == _snapshot;
        }
    }

    public bool IsCurrentReleaseTarget(CapturedWindowInputTargetSnapshot activeLease)
    {
        using (_sync.EnterScope())
        {
            // True when the lease was eligible and the ledger has since revoked that same window,
            // size and generation. TransitionCount is not compared because the revocation's
            // publication always increments it.
            return activeLease.IsInputEligible &&
                _snapshot.Status == CapturedWindowInputTargetStatus.Revoked &&
                _snapshot.WindowHandle == activeLease.WindowHandle &&
                _snapshot.ProcessId == activeLease.ProcessId &&
                _snapshot.ClientWidth == activeLease.ClientWidth &&
                _snapshot.ClientHeight == activeLease.ClientHeight &&
                _snapshot.TargetGeneration == activeLease.TargetGeneration;
        }
    }

    /// <summary>
    /// Must run under _sync, because it advances the transition count and replaces the stored
    /// snapshot.
    /// </summary>
    private CapturedWindowInputTargetSnapshot CreateSnapshotLocked(
        CapturedWindowInputTargetStatus status,
        CapturedWindowInputRevocationReason reason,
        nint windowHandle,
        int processId,
        int clientWidth,
        int clientHeight,
        long targetGeneration)
    {
        var transitionCount = checked(_transitionCount + 1);
        _transitionCount = transitionCount;
        _snapshot = new CapturedWindowInputTargetSnapshot(
            status,
            reason,
            windowHandle,
            processId,
            clientWidth,
            clientHeight,
            targetGeneration,
            transitionCount);
        return _snapshot;
    }

    private void RaiseChanged(CapturedWindowInputTargetSnapshot snapshot)
    {
        var handler = CapturedWindowInputTargetChanged;
        if (handler is null)
        {
            return;
        }

        // Each subscriber is invoked separately, so one throwing handler does not stop delivery to
        // the rest; this runs outside the lock.
        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((Action<CapturedWindowInputTargetSnapshot>)subscriber).Invoke(snapshot);
            }
            catch (Exception)
            {
                // A malformed consumer cannot leave this immutable publication
                // half-applied or suppress delivery to other consumers.
            }
        }
    }
}
