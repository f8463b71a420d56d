/*
 * Flattens a session observation into a page entry, flagging terminal entries and whether each
 * queue depth stays consistent with its high watermark.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal readonly record struct OutputRuntimePublishedObservation(
    long SessionId,
    int OutputId,
    OutputSessionKind Kind,
    OutputRuntimeMetricsSnapshot Snapshot,
    bool StreamDelayAvailable,
    bool QueuePairsCoherent,
    bool IsTerminal)
{
    internal static OutputRuntimePublishedObservation FromTerminal(
        in OutputRuntimeMetricsObservation observation)
    {
        // Terminal entries drop recording startup data and always report stream delay as
        // available.
        var snapshot = observation.Snapshot with { RecordingStartup = null };
        return new OutputRuntimePublishedObservation(
            observation.SessionId,
            observation.OutputId,
            observation.Kind,
            snapshot,
            StreamDelayAvailable: true,
            QueuePairsAreCoherent(snapshot),
            IsTerminal: true);
    }

    /// <summary>
    /// Each depth must be non-negative and no higher than its watermark, so depth 3 with watermark
    /// 2 gives false.
    /// </summary>
    internal static bool QueuePairsAreCoherent(in OutputRuntimeMetricsSnapshot snapshot) =>
        snapshot.SinkQueueDepth >= 0 &&
        snapshot.SinkQueueDepth <= snapshot.SinkQueueHighWatermark &&
        snapshot.EncodeQueueDepth >= 0 &&
        snapshot.EncodeQueueDepth <= snapshot.EncodeQueueHighWatermark &&
        snapshot.NetworkQueueDepth >= 0 &&
        snapshot.NetworkQueueDepth <= snapshot.NetworkQueueHighWatermark;
}
