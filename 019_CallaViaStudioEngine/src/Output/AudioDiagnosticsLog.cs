/*
 * Holds nine 64-bit counters as a plain value holder. The constructor copies each argument
 * unchanged into the property of the same name. The init-only setters allow an object initializer
 * to override a value only during creation, after which every value is fixed.
 */
namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Timeline placement audio metrics captured with an audio diagnostics snapshot.
/// </summary>
public sealed class AudioTimelinePlacementMetrics
{
    /// <summary>
    /// No range check is made, so negative or zero counts are stored as given.
    /// </summary>
    public AudioTimelinePlacementMetrics(long droppedStaleFrames, long discardedBufferedFrames,
        long sequentialFallbackReads, long discontinuityResets, long backpressuredTicks, long pendingFrames,
        long programBufferingFrames, long suppressedOutputTicks, long bufferingLimitReachedCount)
    {
        // Every parameter is a long, so swapping two arguments at a call site still compiles. Call
        // sites must follow this parameter order.
        DroppedStaleFrames = droppedStaleFrames;
        DiscardedBufferedFrames = discardedBufferedFrames;
        SequentialFallbackReads = sequentialFallbackReads;
        DiscontinuityResets = discontinuityResets;
        BackpressuredTicks = backpressuredTicks;
        PendingFrames = pendingFrames;
        ProgramBufferingFrames = programBufferingFrames;
        SuppressedOutputTicks = suppressedOutputTicks;
        BufferingLimitReachedCount = bufferingLimitReachedCount;
    }

    public long DroppedStaleFrames { get; init; }

    public long DiscardedBufferedFrames { get; init; }

    public long SequentialFallbackReads { get; init; }

    public long DiscontinuityResets { get; init; }

    public long BackpressuredTicks { get; init; }
    public long PendingFrames { get; init; }

    public long ProgramBufferingFrames { get; init; }

    public long SuppressedOutputTicks { get; init; }

    public long BufferingLimitReachedCount { get; init; }
}
