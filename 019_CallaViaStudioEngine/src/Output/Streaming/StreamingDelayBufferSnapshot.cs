/*
 * Immutable record of a delay buffer's count, high watermark, due times and byte totals.
 */
namespace CallaVia.Studio.Engine.Output.Streaming;

internal readonly record struct StreamingDelayBufferSnapshot(
    int Count,
    int HighWatermark,
    long NextDueNs,
    long LastDueNs,
    long PendingBytes,
    long PeakBytes);
