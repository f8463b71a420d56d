/*
 * Turns a failed streaming packet allocation into an InvalidOperationException and returns
 * silently on success. The message names the operation; packetClass appears only for send-queue
 * clones, and ffmpegError appears only for external payload allocation. An operation value outside
 * the three known cases throws ArgumentOutOfRangeException instead.
 */
namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// 传输队列克隆和外部音频包分配的共享失败策略：
/// 分配失败时抛出异常终止会话，而非逐包drop。
/// </summary>
internal static class StreamingPacketAllocationPolicy
{
    internal static void EnsureSucceeded(
        bool succeeded,
        StreamingPacketAllocationOperation operation,
        StreamingAdmissionPolicy.PacketClass packetClass =
            StreamingAdmissionPolicy.PacketClass.Audio,
        int ffmpegError = 0)
    {
        if (succeeded)
        {
            return;
        }

        var detail = operation switch
        {
            StreamingPacketAllocationOperation.SendQueueClone =>
                $"send-queue clone for {packetClass}",
            StreamingPacketAllocationOperation.ExternalAudioPacket =>
                "external AAC packet allocation",
            StreamingPacketAllocationOperation.ExternalAudioPayload =>
                $"external AAC payload allocation (FFmpeg error {ffmpegError})",
            _ => throw new ArgumentOutOfRangeException(
                nameof(operation),
                operation,
                "Unknown streaming packet allocation operation."),
        };
        throw new InvalidOperationException(
            $"Streaming packet allocation failed during {detail}; output cannot preserve media.");
    }
}
