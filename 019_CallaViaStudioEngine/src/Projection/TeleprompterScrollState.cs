using System.Numerics;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Represents a teleprompter scroll position and its progress velocity.
/// </summary>
public readonly record struct TeleprompterScrollState(double AnchorPosition, double Progress)
{
    /// <summary>
    /// Gets the monotonic timestamp in nanoseconds.
    /// </summary>
    public long TimestampNs { get; init; }
    /// <summary>
    /// Gets progress increments per second.
    /// </summary>
    public double ProgressPerSecond { get; init; }
    /// <summary>
    /// Gets the position the seek started from.
    /// </summary>
    public double SeekFromPosition { get; init; }
    /// <summary>
    /// Gets the monotonic seek start timestamp in nanoseconds.
    /// </summary>
    public long SeekStartedNs { get; init; }
    /// <summary>
    /// Gets the seek duration in nanoseconds.
    /// </summary>
    public long SeekDurationNs { get; init; }
    /// <summary>
    /// Gets the initial slope of the seek curve.
    /// </summary>
    public double SeekInitialSlope { get; init; }

    /// <summary>
    /// Gets whether either the progress phase or seek phase contains motion.
    /// </summary>
    public bool HasMotion => ProgressPerSecond > 0 || SeekDurationNs > 0;

    /// <summary>
    /// Determines whether the seek phase is active at the specified timestamp.
    /// </summary>
    public bool IsSeeking(long timestampNs)
        => SeekDurationNs > 0 && (double)timestampNs - SeekStartedNs < SeekDurationNs;

    /// <summary>
    /// Gets the clamped seek progress from zero to one.
    /// </summary>
    public double GetSeekProgress(long timestampNs)
    {
        // A zero or negative duration means no seek, so the eased curve counts as already
        // finished.
        if (SeekDurationNs <= 0) return 1;
        double t = Math.Clamp(((double)timestampNs - SeekStartedNs) / SeekDurationNs, 0, 1);
        double initial = double.IsFinite(SeekInitialSlope)
            ? Math.Clamp(SeekInitialSlope, -3, 3)
            : 0;
        // This is smoothstep plus a Hermite term for the starting slope, so it is 0 at t=0 and 1
        // at t=1. For example, t=0.5 with slope 0 gives 0.5, and with slope 3 gives 0.875.
        return t * t * (3 - (2 * t)) + initial * t * (1 - t) * (1 - t);
    }

    /// <summary>
    /// Gets the combined progress of the seek and progress phases.
    /// </summary>
    public double GetAnimationProgress(long timestampNs)
    {
        // While seeking this returns 0..1; afterwards it returns 2 plus the progress, so the two
        // phases never give overlapping values.
        if (SeekDurationNs <= 0) return GetProgress(timestampNs);
        return IsSeeking(timestampNs)
            ? Math.Clamp(((double)timestampNs - SeekStartedNs) / SeekDurationNs, 0, 1)
            : 2 + GetProgress(timestampNs);
    }

    /// <summary>
    /// Gets the offset velocity in units per second, zero when clamped at either end.
    /// </summary>
    public double GetOffsetVelocity(
        double anchorOffset,
        double endOffset,
        long timestampNs,
        double? seekFromOffset = null)
    {
        double distance = Math.Max(0, endOffset - anchorOffset);
        double progressVelocity = double.IsFinite(ProgressPerSecond) &&
                                  ProgressPerSecond > 0 &&
                                  GetProgress(timestampNs) < 1 &&
                                  timestampNs >= TimestampNs
            ? distance * ProgressPerSecond
            : 0.0;
        // Seek velocity applies only while a seek origin is supplied and the seek is running;
        // otherwise only the steady scroll rate counts.
        if (SeekDurationNs <= 0 || seekFromOffset is null || !IsSeeking(timestampNs)) return progressVelocity;
        if (timestampNs < SeekStartedNs) return 0;
        // For the duration check a single timestamp has already been checked; this clamp still
        // keeps the time fraction inside the curve's domain.
        double seekT = Math.Clamp(((double)timestampNs - SeekStartedNs) / SeekDurationNs, 0, 1);
        double initial = double.IsFinite(SeekInitialSlope)
            ? Math.Clamp(SeekInitialSlope, -3, 3)
            : 0;
        // Derivative of the seek easing curve, per second.
        double seekVelocity = (6 * seekT * (1 - seekT) + initial * (3 * seekT * seekT - (4 * seekT) + 1)) *
                              1000000000 / SeekDurationNs;
        double endpoint = anchorOffset + distance * GetProgress(timestampNs);
        // This is the product rule on from + (endpoint - from) * ease: the endpoint moves with the
        // progress velocity while the easing term pulls toward it.
        double velocity = progressVelocity * GetSeekProgress(timestampNs) +
                          (endpoint - seekFromOffset.Value) * seekVelocity;
        double offset = seekFromOffset.Value + (endpoint - seekFromOffset.Value) * GetSeekProgress(timestampNs);
        // This matches the clamp in GetOffset, so a pinned offset reports zero velocity instead of
        // motion that never appears.
        return (offset <= 0 && velocity < 0) || (offset >= endOffset && velocity > 0)
            ? 0
            : velocity;
    }

    /// <summary>
    /// Gets the clamped progress extrapolated to the specified timestamp.
    /// </summary>
    public double GetProgress(long timestampNs)
    {
        // Stored progress is sanitized so that a NaN or out-of-range value still yields a usable
        // 0..1 position.
        double progress = double.IsFinite(Progress) ? Math.Clamp(Progress, 0, 1) : 0;
        if (!double.IsFinite(ProgressPerSecond) || ProgressPerSecond <= 0) return progress;
        // Earlier timestamps never extrapolate backwards, so progress never decreases below the
        // stored sample.
        if (timestampNs <= TimestampNs) return progress;
        double elapsedSeconds = ((double)timestampNs - TimestampNs) / 1_000_000_000.0;
        return Math.Clamp(progress + elapsedSeconds * ProgressPerSecond, 0, 1);
    }

    /// <summary>
    /// Materializes this state at the supplied timestamp, preserving the rate.
    /// </summary>
    public TeleprompterScrollState Sample(long timestampNs)
        => this with { Progress = GetProgress(timestampNs), TimestampNs = Math.Max(timestampNs, TimestampNs) };

    /// <summary>
    /// Gets the offset at the current monotonic time.
    /// </summary>
    public double GetOffset(double anchorOffset, double endOffset) =>
        GetOffset(anchorOffset, endOffset, MonotonicClock.NowNs);

    /// <summary>
    /// Gets the offset at the supplied monotonic timestamp, including seek easing.
    /// </summary>
    public double GetOffset(
        double anchorOffset,
        double endOffset,
        long timestampNs,
        double? seekFromOffset = null)
    {
        double rawOffset = anchorOffset +
                           Math.Max(0, endOffset - anchorOffset) * GetProgress(timestampNs);
        if (SeekDurationNs <= 0 || seekFromOffset is null) return rawOffset;
        // The eased offset is clamped to 0..end, but the raw unseeked offset is not clamped.
        return Math.Clamp(seekFromOffset.Value + (rawOffset - seekFromOffset.Value) *
                                                 GetSeekProgress(timestampNs),
            0, Math.Max(0, endOffset));
    }
}
