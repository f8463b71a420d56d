/*
 * Exercises the input-target ledger together with the pointer dispatcher and reconciler that share
 * it, over a fake native window layer. The ledger moves a target from Selected to Active to
 * Revoked and raises Changed on each step. The reconciler switches targets and releases any held
 * input first. If that release fails, the reconciler refuses the same window until a different one
 * is chosen. The dispatcher rejects stale snapshots, changed client geometry, out-of-range points
 * and control text.
 */
using CallaVia.Studio.ScreenCapture;
using Xunit;

namespace CallaVia.Studio.Tests.ScreenCapture;

public class CapturedWindowInputTargetTests
{
    /// <summary>
    /// xUnit builds a fresh instance of the class for each test, so every test starts with an empty
    /// ledger and no posted messages.
    /// </summary>
    private readonly CapturedWindowInputTargetLedger _ledger = new();
    private readonly FakeWindowNative _native = new() { Windows = { [10] = (100, 800, 600), [20] = (200, 640, 480) } };
    private readonly CapturedWindowPointerDispatcher _dispatcher;
    private readonly CapturedWindowInputTargetReconciler _reconciler;

    public CapturedWindowInputTargetTests()
    {
        _dispatcher = new CapturedWindowPointerDispatcher(_ledger, _native);
        // The dispatcher and the reconciler receive the same ledger, so a target reconciled in
        // gets dispatched to.
        _reconciler = new CapturedWindowInputTargetReconciler(_ledger, _dispatcher);
    }

    /// <summary>
    /// Each call reconciles from the ledger's current snapshot toward the given handle and process,
    /// passing an observed identity built from the same handle, process id and client size.
    /// </summary>
    private CapturedWindowInputTargetReconcileOutcome Reconcile(long epoch, nint handle, int pid, int width, int height) =>
        _reconciler.Reconcile(_ledger.GetSnapshot(), epoch, handle, pid, new(handle, pid, width, height)).Outcome;

    [Fact]
    public void LedgerAdmitsTheActiveTargetAndRevokesItsAuthority()
    {
        var events = new List<CapturedWindowInputTargetStatus>();
        _ledger.Changed += s => events.Add(s.Status);

        // Select only records the choice. The target is not current-active until TryActivate
        // promotes it.
        var selected = _ledger.Select(10, 100, 800, 600);
        Assert.False(_ledger.IsCurrentActive(selected));
        Assert.True(_ledger.TryActivate(out var active));
        Assert.True(_ledger.IsCurrentActive(active));

        // Revoking keeps the same generation. The old active snapshot stops being active but stays
        // the release target, so held input can still be released on it.
        var revoked = _ledger.Revoke(CapturedWindowInputRevocationReason.CaptureStopped);

        Assert.False(_ledger.IsCurrentActive(active));
        Assert.True(_ledger.IsCurrentReleaseTarget(active));
        Assert.Equal(active.TargetGeneration, revoked.TargetGeneration);
        Assert.Equal(
            [CapturedWindowInputTargetStatus.Selected, CapturedWindowInputTargetStatus.Active, CapturedWindowInputTargetStatus.Revoked],
            events);
    }

    [Fact]
    public void InvalidIdentityBeforeAnySelectionIsUnavailableNotRevoked()
    {
        // Handle 0 is an invalid identity. With nothing selected before, there is no authority to
        // revoke, so the status is Unavailable rather than Revoked.
        var snapshot = _ledger.Select(0, 100, 800, 600);

        Assert.Equal(
            (CapturedWindowInputTargetStatus.Unavailable, CapturedWindowInputRevocationReason.InvalidIdentity),
            (snapshot.Status, snapshot.RevocationReason));
    }

    [Fact]
    public void ReconciledTargetTakesInputAndSwitchingReleasesHeldButtons()
    {
        Assert.Equal(CapturedWindowInputTargetReconcileOutcome.Refreshed, Reconcile(1, 10, 100, 800, 600));
        var first = _ledger.GetSnapshot();
        // Hold the left button at client point 5,6 on window 10.
        Assert.True(_dispatcher.TryPress(first, 5, 6, CapturedWindowPointerButton.Left, 1, default).Succeeded);

        // Switching to window 20 first posts the release of the held button on window 10. That is
        // why the log holds the down and the up.
        Assert.Equal(CapturedWindowInputTargetReconcileOutcome.Refreshed, Reconcile(2, 20, 200, 640, 480));

        Assert.Equal(["LeftButtonDown 5,6", "LeftButtonUp 5,6"], _native.Posted);
        // The snapshot taken before the switch is now stale and gets TargetChanged. A fresh
        // snapshot from the ledger dispatches.
        Assert.Equal(CapturedWindowPointerDispatchFailure.TargetChanged,
            _dispatcher.TryMove(first, 1, 1, default).Failure);
        Assert.True(_dispatcher.TryMove(_ledger.GetSnapshot(), 1, 1, default).Succeeded);
    }

    [Fact]
    public void DispatcherRefusesChangedGeometryAndPointsOutsideTheClient()
    {
        Reconcile(1, 10, 100, 800, 600);
        var target = _ledger.GetSnapshot();

        // x = 800 equals the client width, so it falls one past the last column, 0 to 799.
        Assert.Equal(CapturedWindowPointerDispatchFailure.CoordinatesOutsideClient,
            _dispatcher.TryMove(target, 800, 0, default).Failure);
        // Changing the fake's client size makes the snapshot's stored geometry stale, so the move
        // is refused and nothing is posted.
        _native.Windows[10] = (100, 1024, 768);
        Assert.Equal(CapturedWindowPointerDispatchFailure.ClientGeometryChanged,
            _dispatcher.TryMove(target, 1, 1, default).Failure);
        Assert.Empty(_native.Posted);
    }

    [Fact]
    public void FailedReleaseBlocksTheSameWindowUntilAnotherIsChosen()
    {
        Reconcile(1, 10, 100, 800, 600);
        _dispatcher.TryNavigationKeyDown(_ledger.GetSnapshot(), CapturedWindowNavigationKey.Down, false);
        // With posts failing, the held Down key cannot be released when the reconciler tries to
        // switch away.
        _native.FailPosts = true;

        Assert.Equal(CapturedWindowInputTargetReconcileOutcome.ReleaseFailed, Reconcile(2, 20, 200, 640, 480));
        _native.FailPosts = false;
        // Posts work again, but going back to window 10 is still refused with ReleaseFailed. Only
        // choosing window 20 clears the block.
        Assert.Equal(CapturedWindowInputTargetReconcileOutcome.ReleaseFailed, Reconcile(3, 10, 100, 800, 600));
        Assert.Equal(CapturedWindowInputRevocationReason.ReleaseFailed, _ledger.GetSnapshot().RevocationReason);

        Assert.Equal(CapturedWindowInputTargetReconcileOutcome.Refreshed, Reconcile(4, 20, 200, 640, 480));
    }

    [Fact]
    public void TextGoesOneCodeUnitPerMessageAndControlTextIsRefused()
    {
        Reconcile(1, 10, 100, 800, 600);
        var target = _ledger.GetSnapshot();

        // "h" plus an emoji outside the BMP is three UTF-16 code units, one h and a surrogate
        // pair, so three messages are posted.
        var sent = _dispatcher.TryPrintableText(target, "h\U0001F600");
        // The newline makes the whole payload invalid. Not even "a" is posted, so the count stays
        // at 3.
        var refused = _dispatcher.TryPrintableText(target, "a\nb");

        Assert.Equal((true, 3), (sent.Succeeded, sent.PostedCount));
        Assert.Equal(CapturedWindowInputDispatchFailure.InvalidPayload, refused.Failure);
        Assert.Equal(3, _native.Posted.Count);
    }
}
