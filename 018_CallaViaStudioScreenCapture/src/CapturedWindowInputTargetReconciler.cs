/*
 * Keeps a ledger's captured-window input target in step with an authority (an epoch, a window
 * handle and a process id) and a fresh observation of the window. Each public entry point takes
 * one lock and a busy flag, and reads the ledger snapshot. It then leaves the target unchanged,
 * refreshes it by selecting and activating again, or revokes it. Before a refresh or revoke it
 * asks the dispatcher to close admission and release pressed input. A failed release is recorded
 * with its epoch and identity, and it blocks activation until an authority arrives with both a
 * newer epoch and a different window or process.
 */
namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// ReleaseResult is default when no release was tried. The exception is a blocked ReleaseFailed
/// outcome, which returns the earlier recorded failure with ReleaseAttempted false.
/// </summary>
internal readonly record struct CapturedWindowInputTargetReconcileResult(
    CapturedWindowInputTargetReconcileOutcome Outcome,
    bool ReleaseAttempted,
    CapturedWindowInputDispatchResult ReleaseResult);

internal sealed class CapturedWindowInputTargetReconciler
{
    private readonly CapturedWindowInputTargetLedger _ledger;
    private readonly CapturedWindowPointerDispatcher _dispatcher;
    private readonly Lock _sync = new();
    /// <summary>
    /// Set while an entry point runs under _sync. A call that finds it set returns without touching
    /// the ledger, so a nested call made during a reconcile cannot act on a ledger that is partway
    /// through a change.
    /// </summary>
    private bool _isReconciling;
    /// <summary>
    /// Epoch under which the ledger's target was last activated, where zero means none. Reconcile
    /// reports Unchanged only when this equals the supplied epoch, so a new epoch forces a release
    /// and a fresh selection even for an identical window.
    /// </summary>
    private long _activeAuthorityEpoch;
    /// <summary>
    /// Last failed release, where default (epoch zero) means none is recorded.
    /// </summary>
    private ReleaseFailureAuthority _releaseFailureAuthority;

    public CapturedWindowInputTargetReconciler(
        CapturedWindowInputTargetLedger ledger,
        CapturedWindowPointerDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(dispatcher);

        _ledger = ledger;
        _dispatcher = dispatcher;
    }

    public CapturedWindowInputTargetReconcileResult Reconcile(
        CapturedWindowInputTargetSnapshot expectedCurrent,
        long authoritativeEpoch,
        nint authoritativeWindowHandle,
        int authoritativeProcessId,
        CapturedWindowInputTargetObservation observation)
    {
        using Lock.Scope scope = _sync.EnterScope();

        if (_isReconciling)
        {
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.Superseded,
                ReleaseAttempted: false,
                default);
        }

        _isReconciling = true;
        try
        {
            return ReconcileCore(
                expectedCurrent,
                authoritativeEpoch,
                authoritativeWindowHandle,
                authoritativeProcessId,
                observation);
        }
        finally
        {
            _isReconciling = false;
        }
    }

    public bool TryActivateSelectedAuthority(
        long authoritativeEpoch,
        out CapturedWindowInputTargetSnapshot active)
    {
        // The epoch is stored in _activeAuthorityEpoch, where zero means none, so it must be
        // positive. This check runs before the lock is taken.
        if (authoritativeEpoch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(authoritativeEpoch));
        }

        using Lock.Scope scope = _sync.EnterScope();
        if (_isReconciling)
        {
            active = _ledger.GetSnapshot();
            return false;
        }

        _isReconciling = true;
        try
        {
            CapturedWindowInputTargetSnapshot snapshot = _ledger.GetSnapshot();
            if (snapshot.Status != CapturedWindowInputTargetStatus.Selected)
            {
                active = snapshot;
                return false;
            }

            // A recorded release failure blocks activation unless this epoch is newer and the
            // selected window or process differs. A blocked target is revoked rather than left
            // Selected.
            if (!CanRecoverReleaseFailure(
                authoritativeEpoch,
                snapshot.WindowHandle,
                snapshot.ProcessId))
            {
                active = _ledger.Revoke(CapturedWindowInputRevocationReason.ReleaseFailed);
                _activeAuthorityEpoch = 0;
                return false;
            }

            if (!_ledger.TryActivate(out active))
            {
                _activeAuthorityEpoch = 0;
                return false;
            }

            // The epoch is recorded only after activation succeeds, and then the failure record is
            // dropped if this authority clears it.
            _activeAuthorityEpoch = authoritativeEpoch;
            ClearRecoveredReleaseFailure(
                authoritativeEpoch,
                active.WindowHandle,
                active.ProcessId);
            return true;
        }
        finally
        {
            _isReconciling = false;
        }
    }

    public CapturedWindowInputTargetReconcileResult ReportReleaseFailure(
        CapturedWindowInputTargetSnapshot expectedCurrent,
        long authoritativeEpoch,
        CapturedWindowInputDispatchResult releaseFailure)
    {
        // A successful result is not a failure, so this returns Unchanged without taking the lock
        // or checking the snapshot.
        if (releaseFailure.Succeeded)
        {
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.Unchanged,
                ReleaseAttempted: false,
                default);
        }

        using Lock.Scope scope = _sync.EnterScope();
        if (_isReconciling)
        {
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.Superseded,
                ReleaseAttempted: false,
                default);
        }

        _isReconciling = true;
        try
        {
            CapturedWindowInputTargetSnapshot current = _ledger.GetSnapshot();
            // A stale snapshot or a non-positive epoch is Superseded. The epoch must be positive
            // for the failure record to count as present.
            if (current != expectedCurrent || authoritativeEpoch <= 0)
            {
                return new CapturedWindowInputTargetReconcileResult(
                    CapturedWindowInputTargetReconcileOutcome.Superseded,
                    ReleaseAttempted: false,
                    default);
            }

            // The release is still attempted, but its result is not kept; the record stores the
            // failure the caller reported.
            _dispatcher.CloseAdmissionAndReleasePressedInput();
            return FailClosedRelease(current, authoritativeEpoch, releaseFailure);
        }
        finally
        {
            _isReconciling = false;
        }
    }

    private CapturedWindowInputTargetReconcileResult ReconcileCore(
        CapturedWindowInputTargetSnapshot expectedCurrent,
        long authoritativeEpoch,
        nint authoritativeWindowHandle,
        int authoritativeProcessId,
        CapturedWindowInputTargetObservation observation)
    {
        CapturedWindowInputTargetSnapshot current = _ledger.GetSnapshot();
        // The caller decided what to do from expectedCurrent. If the ledger has changed since
        // then, nothing is done.
        if (current != expectedCurrent)
        {
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.Superseded,
                ReleaseAttempted: false,
                default);
        }

        // While an unrecoverable failure is recorded, an Active target is revoked and the stored
        // release result is returned, with no new release attempt.
        if (!CanRecoverReleaseFailure(
            authoritativeEpoch,
            authoritativeWindowHandle,
            authoritativeProcessId))
        {
            if (current.Status == CapturedWindowInputTargetStatus.Active)
            {
                _ledger.Revoke(CapturedWindowInputRevocationReason.ReleaseFailed);
            }

            _activeAuthorityEpoch = 0;
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.ReleaseFailed,
                ReleaseAttempted: false,
                _releaseFailureAuthority.ReleaseResult);
        }

        // The observation must be valid and name exactly the authority's window and process. The
        // authority needs a positive epoch, a non-zero handle and a positive process id.
        bool authoritativeTargetMatches =
            observation.IsValid &&
            authoritativeEpoch > 0 &&
            authoritativeWindowHandle != nint.Zero &&
            authoritativeProcessId > 0 &&
            observation.WindowHandle == authoritativeWindowHandle &&
            observation.ProcessId == authoritativeProcessId;

        // A release is skipped only for the same Active target with the same client size and the
        // same activation epoch. For example, a resize from 800 to 1024 wide goes on to release
        // and select again.
        if (authoritativeTargetMatches &&
            current.Status == CapturedWindowInputTargetStatus.Active &&
            current.WindowHandle == observation.WindowHandle &&
            current.ProcessId == observation.ProcessId &&
            current.ClientWidth == observation.ClientWidth &&
            current.ClientHeight == observation.ClientHeight &&
            _activeAuthorityEpoch == authoritativeEpoch)
        {
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.Unchanged,
                ReleaseAttempted: false,
                default);
        }

        CapturedWindowInputDispatchResult release =
            _dispatcher.CloseAdmissionAndReleasePressedInput();
        if (!release.Succeeded)
        {
            // The recorded epoch must be positive to count as present. With authoritativeEpoch 0
            // and _activeAuthorityEpoch 7 it records 7, and with both at 0 it records 1.
            return FailClosedRelease(
                current,
                authoritativeEpoch > 0 ? authoritativeEpoch : Math.Max(_activeAuthorityEpoch, 1),
                release);
        }

        if (!authoritativeTargetMatches)
        {
            _activeAuthorityEpoch = 0;
            _ledger.Revoke(CapturedWindowInputRevocationReason.TargetUnavailable);
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.TargetUnavailable,
                ReleaseAttempted: true,
                release);
        }

        // A prior selection (generation above zero) is revoked as TargetChanged before the new
        // Select.
        if (current.TargetGeneration > 0)
        {
            _ledger.Revoke(CapturedWindowInputRevocationReason.TargetChanged);
        }

        _ledger.Select(
            observation.WindowHandle,
            observation.ProcessId,
            observation.ClientWidth,
            observation.ClientHeight);
        // If the ledger refuses activation, the target just selected is revoked as InvalidIdentity
        // and reported as TargetUnavailable.
        if (!_ledger.TryActivate(out CapturedWindowInputTargetSnapshot active))
        {
            _activeAuthorityEpoch = 0;
            _ledger.Revoke(CapturedWindowInputRevocationReason.InvalidIdentity);
            return new CapturedWindowInputTargetReconcileResult(
                CapturedWindowInputTargetReconcileOutcome.TargetUnavailable,
                ReleaseAttempted: true,
                release);
        }

        _activeAuthorityEpoch = authoritativeEpoch;
        ClearRecoveredReleaseFailure(
            authoritativeEpoch,
            observation.WindowHandle,
            observation.ProcessId);

        return new CapturedWindowInputTargetReconcileResult(
            CapturedWindowInputTargetReconcileOutcome.Refreshed,
            ReleaseAttempted: true,
            release);
    }

    /// <summary>
    /// Fails closed: clears the active epoch, records the failure against the current window and
    /// process, and revokes the ledger. Later calls are then blocked by CanRecoverReleaseFailure.
    /// </summary>
    private CapturedWindowInputTargetReconcileResult FailClosedRelease(
        CapturedWindowInputTargetSnapshot current,
        long authoritativeEpoch,
        CapturedWindowInputDispatchResult release)
    {
        _activeAuthorityEpoch = 0;
        _releaseFailureAuthority = new ReleaseFailureAuthority(
            authoritativeEpoch,
            current.WindowHandle,
            current.ProcessId,
            release);
        _ledger.Revoke(CapturedWindowInputRevocationReason.ReleaseFailed);
        return new CapturedWindowInputTargetReconcileResult(
            CapturedWindowInputTargetReconcileOutcome.ReleaseFailed,
            ReleaseAttempted: true,
            release);
    }

    /// <summary>
    /// True when no failure is recorded; otherwise it needs both a strictly newer epoch and a
    /// different window handle or process id. For a failure at epoch 5 on process 10, epoch 6 on
    /// process 11 recovers, while epoch 6 on process 10 or epoch 5 on process 11 does not.
    /// </summary>
    private bool CanRecoverReleaseFailure(
        long authoritativeEpoch,
        nint authoritativeWindowHandle,
        int authoritativeProcessId)
    {
        if (!_releaseFailureAuthority.IsPresent)
        {
            return true;
        }

        bool hasNewerEpoch =
            authoritativeEpoch > _releaseFailureAuthority.AuthoritativeEpoch;
        bool hasDifferentIdentity =
            authoritativeWindowHandle != _releaseFailureAuthority.WindowHandle ||
            authoritativeProcessId != _releaseFailureAuthority.ProcessId;
        return hasNewerEpoch && hasDifferentIdentity;
    }

    /// <summary>
    /// Runs after a successful activation, and clears the record only for an authority that could
    /// recover it.
    /// </summary>
    private void ClearRecoveredReleaseFailure(
        long authoritativeEpoch,
        nint authoritativeWindowHandle,
        int authoritativeProcessId)
    {
        if (_releaseFailureAuthority.IsPresent &&
            CanRecoverReleaseFailure(
                authoritativeEpoch,
                authoritativeWindowHandle,
                authoritativeProcessId))
        {
            _releaseFailureAuthority = default;
        }
    }

    private readonly record struct ReleaseFailureAuthority(
        long AuthoritativeEpoch,
        nint WindowHandle,
        int ProcessId,
        CapturedWindowInputDispatchResult ReleaseResult)
    {
        /// <summary>
        /// The default value has epoch zero, so default means no failure is recorded.
        /// </summary>
        public bool IsPresent => AuthoritativeEpoch > 0;
    }
}
