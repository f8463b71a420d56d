/*
 * Defines the queued packet item with its class and DTS in microseconds, plus value records that
 * report queue counts and drain results. Every class other than Audio counts as video, and
 * NonKeyFrame and Other count as non-key video.
 */
namespace CallaVia.Studio.Engine.Output.Streaming;

internal readonly record struct StreamingPacketQueueItem(
    IntPtr Packet,
    StreamingAdmissionPolicy.PacketClass Class,
    long DtsUsec)
{
    internal bool IsVideo => Class is not StreamingAdmissionPolicy.PacketClass.Audio;

    internal bool IsNonKeyVideo => Class is
        StreamingAdmissionPolicy.PacketClass.NonKeyFrame or
        StreamingAdmissionPolicy.PacketClass.Other;
}

/// <summary>
/// 传输队列的诊断状态快照。
/// </summary>
internal readonly record struct StreamingPacketQueueSnapshot(
    int Count,
    int HighWatermark,
    int VideoCount,
    int AudioCount,
    int NonKeyVideoCount,
    long FirstPendingNonKeyVideoDtsUsec,
    long LastQueuedVideoDtsUsec);

/// <summary>
/// 传输队列清空后释放的包数，以及仍在使用的视频和音频包数。
/// </summary>
internal readonly record struct StreamingPacketQueueDrainResult(
    int ReleasedPacketCount,
    int ActiveVideoPacketCount,
    int ActiveAudioPacketCount);
