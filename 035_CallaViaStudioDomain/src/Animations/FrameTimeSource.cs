using System.Diagnostics;
using System.Threading;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Fixed-rate clock for offline rendering. Each call to AdvanceFrame() consumes exactly
/// one nominal frame duration (1000 / frameRate), independent of wall time. This is what
/// the exporter wants: stalls or GC pauses cannot stretch or skip animation frames, so
/// playback and export both run at the canonical project frame rate regardless of how
/// long any individual frame actually took to render.
///
/// Frame N happens at time (N * 1000) / frameRate milliseconds, no drift.
///</summary>
public sealed class FrameTimeSource : ITimeSource
{
    /// <summary>
    /// Total 100ns ticks represented by <c>numerator / denominator</c>.
    /// </summary>
    private readonly long _frameDurationNumeratorTicks;
    /// <summary>
    /// The frame duration is kept as a ratio so a rate such as 30 fps avoids rounding each frame to
    /// whole ticks.
    /// </summary>
    private readonly int _frameDurationDenominator;
    private long _frameIndex;

    /// <summary>
    /// Integer division truncates, e.g. 10,000,000 / 30 = 333,333 ticks, so adding this value
    /// repeatedly would drift; CurrentTime computes the time from the index instead.
    /// </summary>
    public TimeSpan FrameDuration =>
        TimeSpan.FromTicks(_frameDurationNumeratorTicks / _frameDurationDenominator);

    public FrameTimeSource(int frameRate)
    {
        if (frameRate <= 0) throw new ArgumentOutOfRangeException(nameof(frameRate));
        // One second split into frameRate parts, e.g. 60 fps gives 10,000,000 / 60 ticks per
        // frame.
        _frameDurationNumeratorTicks = TimeSpan.TicksPerSecond;
        _frameDurationDenominator = frameRate;
    }

    public FrameTimeSource(TimeSpan frameDuration)
    {
        if (frameDuration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(frameDuration));
        _frameDurationNumeratorTicks = frameDuration.Ticks;
        // A denominator of 1 makes a fixed duration exact in ticks.
        _frameDurationDenominator = 1;
    }

    public long FrameIndex => Volatile.Read(in _frameIndex);

    /// <summary>Exact time for the current frame without drift.</summary>
    public TimeSpan CurrentTime
    {
        get
        {
            long index = Volatile.Read(in _frameIndex);
            // The multiplication is done in Int128 so index times ticks cannot overflow before the
            // division; checked throws if the result does not fit in a long. At 30 fps, frame 3
            // gives 30,000,000 / 30 = 1,000,000 ticks, or 100 ms.
            return TimeSpan.FromTicks(checked((long)((Int128)index * _frameDurationNumeratorTicks / _frameDurationDenominator)));
        }
    }

    /// <summary>Advance one frame; returns the new frame index.</summary>
    public long AdvanceFrame() => AdvanceFrames(1);

    /// <summary>
    /// Advance multiple frames atomically.<br/>
    /// Used by the preview scheduler to skip frames when falling behind in real-time.
    /// </summary>
    public long AdvanceFrames(long count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);

        // 1. Read the current frame index
        long oldVal = Volatile.Read(ref _frameIndex);

        // A compare-and-swap loop, so concurrent advances are never lost; each caller receives the
        // index it produced.
        while (true)
        {
            // 2. Calculate target
            long targetVal = checked(oldVal + count);

            // 3. CAS update
            long witness = Interlocked.CompareExchange(ref _frameIndex, targetVal, oldVal);

            // 4. Check success
            if (witness == oldVal) return targetVal;

            // 5. Another thread changed the index; retry from the value it wrote
            oldVal = witness;
        }
    }

    /// <summary>
    /// Diagnostic hook for DEBUG_VERBOSE builds.
    /// Calls to this method are compiled only when DEBUG_VERBOSE is defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    private static void TraceAdvance(long count)
    {
    }

    /// <summary>Frame indices are non-negative by construction; this guard enforces that at runtime.</summary>
    public void Seek(long frameIndex)
    {
        if (frameIndex < 0) throw new ArgumentOutOfRangeException(nameof(frameIndex));
        // The index is replaced atomically, so concurrent readers see either the old index or the
        // new one.
        Interlocked.Exchange(ref _frameIndex, frameIndex);
    }

    public void Reset() => Interlocked.Exchange(ref _frameIndex, 0);
}
