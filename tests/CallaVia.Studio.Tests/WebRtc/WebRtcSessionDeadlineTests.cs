/*
 * Checks that the session deadline's remaining time counts both monotonic time and forward
 * wall-clock jumps, but never gains time back when the wall clock moves backward. ManualClock
 * moves its two clocks independently, so each case can be set up on its own. Remaining never goes
 * below zero.
 */
using CallaVia.Studio.WebRtc;
using Xunit;

namespace CallaVia.Studio.Tests.WebRtc;

public class WebRtcSessionDeadlineTests
{
    private sealed class ManualClock : TimeProvider
    {
        public long Timestamp;
        public DateTimeOffset Utc = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// One timestamp unit is one TimeSpan tick, so Advance can add monotonic.Ticks directly.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Timestamp;
        public override DateTimeOffset GetUtcNow() => Utc;

        public void Advance(TimeSpan monotonic, TimeSpan wall)
        {
            Timestamp += monotonic.Ticks;
            Utc += wall;
        }
    }

    [Fact]
    public void Remaining_time_counts_suspends_and_a_backward_wall_clock_cannot_restore_it()
    {
        var clock = new ManualClock();
        var deadline = new WebRtcSessionDeadline(TimeSpan.FromSeconds(60), clock);

        clock.Advance(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        Assert.Equal(TimeSpan.FromSeconds(50), deadline.Remaining);

        // The wall clock moves back an hour while monotonic time stands still, and Remaining stays
        // at 50 s.
        clock.Advance(TimeSpan.Zero, TimeSpan.FromHours(-1));
        Assert.Equal(TimeSpan.FromSeconds(50), deadline.Remaining);

        // A forward wall jump with no monotonic progress still uses up time, so 20 s is taken from
        // the 50 s left, leaving 30 s.
        clock.Advance(TimeSpan.Zero, TimeSpan.FromSeconds(20));
        Assert.Equal(TimeSpan.FromSeconds(30), deadline.Remaining);

        // Five minutes past the 30 s left yields zero rather than a negative value.
        clock.Advance(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        Assert.Equal(TimeSpan.Zero, deadline.Remaining);
    }
}
