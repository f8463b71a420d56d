/*
 * Covers capture recovery. CaptureHealth is a clock-driven state machine: watchdog ticks turn a
 * stall into reconnect attempts with backoff and, once the budget is spent, into giving up, while
 * frame callbacks report signal edges and reset the budget after a healthy streak.
 * CameraRecoveryDispatchGate lets only one recovery job wait on a worker at a time.
 * DirectShowVideoSource turns watchdog decisions into DeviceLost and RecoveryExhausted messages.
 */
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Windows;
using Xunit;

namespace CallaVia.Studio.Tests.CameraWindows;

public class CaptureRecoveryTests
{
    [Fact]
    public void A_stalled_capture_reconnects_with_a_growing_backoff_and_gives_up_after_the_budget()
    {
        var health = new CaptureHealth();
        // Sets the last-frame time to 0, so a stall is measured from 0.
        health.Reset(0);
        // One millisecond short of the stall timeout is still healthy.
        Assert.Equal(CaptureWatchdogAction.None, health.OnWatchdogTick(CaptureHealth.StallTimeoutMs - 1, out _));

        long now = CaptureHealth.StallTimeoutMs;
        var waits = new List<long>();
        // Each pass ends in a Reconnect that numbers the attempt, then a quiet period that lasts
        // until that attempt's backoff has elapsed in full.
        for (int expected = 1; expected <= CaptureHealth.MaxReconnectAttempts; expected++)
        {
            Assert.Equal(CaptureWatchdogAction.Reconnect, health.OnWatchdogTick(now, out int attempt));
            Assert.Equal(expected, attempt);
            long wait = CaptureHealth.BackoffMs(attempt);
            waits.Add(wait);
            Assert.Equal(CaptureWatchdogAction.None, health.OnWatchdogTick(now + wait - 1, out _));
            now += wait;
        }
        // The backoff doubles from 1000 ms and is capped at 8000 ms from the fourth attempt on.
        Assert.Equal([1000L, 2000, 4000, 8000, 8000], waits.Take(5));

        // The tick after the last allowed attempt gives up and reports attempt
        // MaxReconnectAttempts + 1.
        Assert.Equal(CaptureWatchdogAction.GiveUp, health.OnWatchdogTick(now, out int last));
        Assert.Equal(CaptureHealth.MaxReconnectAttempts + 1, last);
        Assert.True(health.HasGivenUp);
        // After giving up, neither ticks, even a minute later, nor good frames produce any action.
        Assert.Equal(CaptureWatchdogAction.None, health.OnWatchdogTick(now + 60_000, out _));
        Assert.Equal(CaptureHealthNotice.None, health.OnCallback(true, now));
    }

    [Fact]
    public void Signal_loss_and_return_are_each_reported_once_per_edge()
    {
        var health = new CaptureHealth();
        health.Reset(0);
        // Signal present: no notice. The first lost frame gives NoSignal and further lost frames
        // stay silent. The first good frame gives Restored.
        Assert.Equal(CaptureHealthNotice.None, health.OnCallback(true, 10));
        Assert.Equal(CaptureHealthNotice.NoSignal, health.OnCallback(false, 20));
        Assert.Equal(CaptureHealthNotice.None, health.OnCallback(false, 30));
        Assert.Equal(CaptureHealthNotice.Restored, health.OnCallback(true, 40));
        Assert.Equal(CaptureHealthNotice.None, health.OnCallback(true, 50));

        // A frame after a stall closes the outage even when the signal never dropped.
        Assert.Equal(CaptureWatchdogAction.Reconnect, health.OnWatchdogTick(50 + CaptureHealth.StallTimeoutMs, out _));
        // The first frame after the stall-driven reconnect counts as a restoration.
        Assert.Equal(CaptureHealthNotice.Restored, health.OnCallback(true, 60 + CaptureHealth.StallTimeoutMs));
    }

    [Fact]
    public void Only_a_healthy_streak_of_frames_clears_the_reconnect_budget()
    {
        var health = new CaptureHealth();
        // Resetting can carry over an attempt count, here 3, from an earlier recovery.
        health.Reset(0, reconnectAttempt: 3);
        Assert.Equal(3, health.ReconnectAttempt);
        // HealthyStreakCallbacks - 1 good frames are one short of the streak, so the count stays
        // at 3.
        for (int i = 1; i < CaptureHealth.HealthyStreakCallbacks; i++)
            health.OnCallback(true, i);
        Assert.Equal(3, health.ReconnectAttempt);
        health.OnCallback(true, CaptureHealth.HealthyStreakCallbacks);
        Assert.Equal(0, health.ReconnectAttempt);
    }

    [Fact]
    public void The_dispatch_gate_holds_one_recovery_at_a_time_and_reports_a_missing_or_refusing_worker()
    {
        var gate = new CameraRecoveryDispatchGate();
        // Before Configure there is no worker, so the gate reports that and stays clear.
        Assert.Equal(CameraRecoveryDispatchResult.DispatcherUnavailable, gate.TryDispatch(() => { }));
        Assert.False(gate.IsPending);

        var queued = new List<Action>();
        // The test worker only queues the job, so the gate stays pending until the test runs the
        // job itself.
        gate.Configure(work => { queued.Add(work); return true; });
        Assert.Equal(CameraRecoveryDispatchResult.Accepted, gate.TryDispatch(() => { }));
        Assert.True(gate.IsPending);
        // A second request while one is queued is turned away, not queued again.
        Assert.Equal(CameraRecoveryDispatchResult.AlreadyPending, gate.TryDispatch(() => { }));
        queued[0]();
        Assert.False(gate.IsPending);

        // A failing recovery still releases the gate and surfaces its exception on the worker.
        Assert.Equal(CameraRecoveryDispatchResult.Accepted, gate.TryDispatch(() => throw new InvalidOperationException("reopen")));
        // The job's exception reaches whoever runs it, yet the gate is cleared anyway.
        Assert.Throws<InvalidOperationException>(() => queued[1]());
        Assert.False(gate.IsPending);

        // A worker that refuses the job leaves the gate clear, so a later dispatch can try again.
        gate.Configure(_ => false);
        Assert.Equal(CameraRecoveryDispatchResult.Rejected, gate.TryDispatch(() => { }));
        Assert.False(gate.IsPending);
    }

    /// <summary>
    /// Builds a source that is never started. It records lost and exhausted messages and uses the
    /// given worker for recovery jobs.
    /// </summary>
    private static DirectShowVideoSource Source(Func<Action, bool> dispatcher, List<string> lost, List<string> exhausted)
    {
        var source = new DirectShowVideoSource(new Device { Name = "cam", Path = "usb#cam" }, new Format());
        source.DeviceLost += lost.Add;
        source.RecoveryExhausted += exhausted.Add;
        source.SetRecoveryDispatcher(dispatcher);
        return source;
    }

    [Fact]
    public void The_DirectShow_watchdog_reports_an_accepted_reconnect_once_and_gives_up_inline_when_refused()
    {
        List<string> lost = [], exhausted = [];
        var queued = new List<Action>();
        using (var accepting = Source(work => { queued.Add(work); return true; }, lost, exhausted))
        {
            // Passes the current watchdog generation, so the decision counts as current.
            accepting.DispatchWatchdogDecision(accepting.BeginWatchdogGeneration(), CaptureWatchdogAction.Reconnect,
                attempt: 1, elapsed: 2500);
            Assert.Single(queued);
            // An accepted reconnect queues one job and reports one DeviceLost message with the
            // attempt number.
            Assert.Equal(["Camera disconnected. Reconnecting (1)..."], lost);
            Assert.Empty(exhausted);
        }

        lost.Clear();
        using (var refusing = Source(_ => false, lost, exhausted))
        {
            refusing.DispatchWatchdogDecision(refusing.BeginWatchdogGeneration(), CaptureWatchdogAction.Reconnect,
                attempt: 2, elapsed: 4000);
            // A refused reconnect adds a second DeviceLost message naming the rejection, on the
            // calling thread.
            Assert.Equal(["Camera disconnected. Reconnecting (2)...", "Camera reconnect rejected by device worker, attempt=2."], lost);
            // GiveUp goes to RecoveryExhausted instead of DeviceLost.
            refusing.DispatchWatchdogDecision(refusing.WatchdogLifetime, CaptureWatchdogAction.GiveUp,
                attempt: 21, elapsed: 90_000);
            Assert.Equal(["Camera lost. Please reconnect and restart."], exhausted);
        }
    }
}
