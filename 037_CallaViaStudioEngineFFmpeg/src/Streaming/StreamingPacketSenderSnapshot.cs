/*
 * Immutable point-in-time view of the packet sender: worker state, queue depth, in-flight and
 * outstanding packets, sent and dropped totals.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

internal readonly record struct StreamingPacketSenderSnapshot(
    bool WorkerAlive,
    int PendingPackets,
    int HighWatermark,
    int InFlight,
    long SentVideoPackets,
    long SentAudioPackets,
    long DroppedPackets,
    int ThreadId,
    long OutstandingPackets);
