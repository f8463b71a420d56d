namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Settle and failure-backoff schedule which decides when a projection wants a native stack
/// at all (<see cref="NativeProjectionStack"/>).
/// </summary>
/// <remarks>
/// A desired stack is built only after its size has been stable for
/// <paramref name="settleMs"/>, so clients being created or resized frame by frame release
/// stale sizes instead of each paying the native construction cost. A failed build is
/// retried on a doubling delay (<paramref name="initialRetryMs"/> → <paramref name="maxRetryMs"/>)
/// rather than on every frame: a renderer that cannot afford a stack must not re-flush the
/// device from the present thread forever. Losing every projection releases the stack
/// immediately, so backing out of its gate returns the pool seat before the next idle
/// sweep and never alone restarts the failure backoff.
/// </remarks>
internal sealed class NativeProjectionStackSchedule
{
    internal const long DefaultSettleMs = 250;
    internal const long DefaultInitialRetryMs = 250;
    internal const long DefaultMaxRetryMs = 8_000;

    private readonly long _initialRetryMs;
    private readonly long _maxRetryMs;

    private (int Width, int Height)? _desired;
    private long _desiredSinceMs;
    private long _nextBuildAllowedMs;
    private long _currentRetryMs;

    internal NativeProjectionStackSchedule(
        long settleMs = DefaultSettleMs,
        long initialRetryMs = DefaultInitialRetryMs,
        long maxRetryMs = DefaultMaxRetryMs)
    {
        // A zero settle makes a changed desire buildable on the same frame it is first seen.
        ArgumentOutOfRangeException.ThrowIfNegative(settleMs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialRetryMs);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRetryMs, initialRetryMs);

        SettleMs = settleMs;
        _initialRetryMs = initialRetryMs;
        _maxRetryMs = maxRetryMs;
    }

    /// <summary>The quiet period a new desired size must hold before it may be built.</summary>
    internal long SettleMs { get; }

    /// <summary>Builds that failed since the last success; <c>0</c> means the schedule is healthy.</summary>
    internal int ConsecutiveFailures { get; private set; }

    /// <summary>
    /// What this frame should do about the stack: build at
    /// <paramref name="buildSize"/>, release, or leave it untouched.
    /// </summary>
    /// <remarks>
    /// Desire is settled against the stack's own construction size, not the projection's
    /// surface, so shrinking or growing the surface never triggers a double churn.
    /// </remarks>
    internal NativeProjectionStackAction Decide(
        (int Width, int Height)? current,
        (int Width, int Height)? desired,
        bool projectionsPresent,
        long nowMs,
        out (int Width, int Height) buildSize)
    {
        buildSize = default;

        if (!projectionsPresent)
        {
            // Forgetting the desire means reattaching projections restart the settle clock from
            // scratch.
            _desired = null;

            return current.HasValue
                ? NativeProjectionStackAction.Release
                : NativeProjectionStackAction.Keep;
        }

        if (desired != _desired)
        {
            // A changed desire restarts the settle clock but never relaxes the failure
            // backoff: thrashing projections must still respect it.
            _desired = desired;
            _desiredSinceMs = nowMs;
        }

        // Compared against the stack's construction size, so a matching stack is kept even while a
        // build backoff is pending.
        if (desired == current)
        {
            return NativeProjectionStackAction.Keep;
        }

        bool settled = nowMs - _desiredSinceMs >= SettleMs;

        if (!desired.HasValue)
        {
            // No projection meets the line (all detached or zero-sized): give the
            // engine back once the layout has been quiet, whatever the backoff says.
            return settled
                ? NativeProjectionStackAction.Release
                : NativeProjectionStackAction.Keep;
        }

        var size = desired.Value;

        // A first build (no current stack) skips the settle wait and only honours the failure
        // backoff; replacing an existing stack needs both.
        if ((current.HasValue && !settled) || nowMs < _nextBuildAllowedMs)
        {
            return NativeProjectionStackAction.Keep;
        }

        buildSize = size;
        return NativeProjectionStackAction.Build;
    }

    /// <summary>Records a build which produced a usable presenter.</summary>
    internal void ReportBuildSucceeded()
    {
        // Clearing the delay means the next failure starts again from the initial retry.
        ConsecutiveFailures = 0;
        _currentRetryMs = 0;
        _nextBuildAllowedMs = 0;
    }

    /// <summary>Records a build attempt which produced no native stack.</summary>
    internal void ReportBuildFailed(long nowMs)
    {
        ConsecutiveFailures++;
        // Doubling sequence with the defaults: 250, 500, 1000, 2000, 4000, 8000, then 8000 for
        // every further failure.
        _currentRetryMs = _currentRetryMs == 0
            ? _initialRetryMs
            : Math.Min(_currentRetryMs * 2, _maxRetryMs);
        // Builds are refused until this time even if the desired size changes in between.
        _nextBuildAllowedMs = nowMs + _currentRetryMs;
    }
}
