/*
 * Turns render completion times into positions on a fixed frame grid, where frame i is due at
 * origin + floor(i × timestampFrequency / framesPerSecond). Each CompleteFrame call compares a
 * completion time with the frame currently due. It then advances the stored index past every grid
 * slot the completion has reached, always by at least one, and reports how many slots that covered
 * and when the next one is due. The private helpers use the same floor rounding in Int128, so the
 * multiplications cannot overflow before the final range check.
 */
namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Maps a monotonic clock onto an exact rational frame grid. Scheduled frames
/// are never backdated when rendering falls behind.
/// </summary>
internal sealed class FixedRateFrameScheduler
{
    private readonly int _framesPerSecond;
    private readonly long _timestampFrequency;
    private readonly long _originTimestamp;
    /// <summary>
    /// Index of the frame currently due; it starts at 0, the origin, and only CompleteFrame
    /// advances it.
    /// </summary>
    private long _frameIndex;

    internal FixedRateFrameScheduler(
        int framesPerSecond,
        long originTimestamp,
        long timestampFrequency)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerSecond);
        ArgumentOutOfRangeException.ThrowIfNegative(originTimestamp);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampFrequency);
        // Keeping the rate at or below the clock frequency makes consecutive grid timestamps at
        // least one tick apart, so no two frames share a timestamp.
        if (framesPerSecond > timestampFrequency)
        {
            throw new ArgumentOutOfRangeException(
                nameof(framesPerSecond),
                framesPerSecond,
                "Frame rate cannot exceed the timestamp clock resolution.");
        }

        _framesPerSecond = framesPerSecond;
        _originTimestamp = originTimestamp;
        _timestampFrequency = timestampFrequency;
    }

    /// <summary>
    /// With 30 fps, a 1000-tick clock and origin 0, frames fall at 0, 33, 66 and 100. From index 0,
    /// a completion at 20 gives count 1, lag 0 and next 33. A completion at 70 instead reaches slot
    /// 2, giving count 2, lag 1, index 2 and next 66.
    /// </summary>
    internal RenderFramePacingDecision CompleteFrame(long completionTimestamp)
    {
        var scheduledTimestamp = TimestampForFrame(_frameIndex);
        // The due timestamp is never before the origin, so passing this check also satisfies the
        // origin check in FrameIndexAtOrBefore and makes the index difference below non-negative.
        if (completionTimestamp < scheduledTimestamp)
        {
            throw new ArgumentOutOfRangeException(
                nameof(completionTimestamp),
                completionTimestamp,
                "Frame completion cannot precede its fixed-phase scheduled timestamp.");
        }

        var completedFrameIndex = FrameIndexAtOrBefore(completionTimestamp);
        // When the completion lands before the next slot, the difference is 0 and Max still
        // advances one frame.
        var frameCount = Math.Max(1L, checked(completedFrameIndex - _frameIndex));
        _frameIndex = checked(_frameIndex + frameCount);
        var nextTimestamp = TimestampForFrame(_frameIndex);

        return new RenderFramePacingDecision(
            scheduledTimestamp,
            nextTimestamp,
            frameCount,
            frameCount - 1);
    }

    private long FrameIndexAtOrBefore(long timestamp)
    {
        if (timestamp < _originTimestamp)
        {
            throw new ArgumentOutOfRangeException(nameof(timestamp));
        }

        var elapsed = (Int128)timestamp - _originTimestamp;
        // Yields the largest index whose grid timestamp is at or before the given time: frame i
        // qualifies when i × frequency < (elapsed + 1) × fps. At 30 fps with a 1000-tick clock,
        // elapsed 70 gives 2129 / 1000 = 2.
        var frameIndex = ((elapsed + 1) * _framesPerSecond - 1) / _timestampFrequency;
        if (frameIndex > long.MaxValue)
        {
            throw new OverflowException("Fixed-rate frame index exceeds Int64 range.");
        }

        return (long)frameIndex;
    }

    private long TimestampForFrame(long frameIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        var elapsed = ((Int128)frameIndex * _timestampFrequency) / _framesPerSecond;
        var timestamp = (Int128)_originTimestamp + elapsed;
        if (timestamp > long.MaxValue)
        {
            throw new OverflowException("Fixed-rate frame timestamp exceeds Int64 range.");
        }

        return (long)timestamp;
    }
}
