/*
 * Measures how far the video capture clock has advanced between the first capture and a reconnect,
 * then subtracts that offset from audio timestamps to rebase them.
 */
namespace CallaVia.Studio.Engine.Windows.Components.Streaming;

internal static class StreamingMuxEpochPolicy
{
    internal static long ComputeReconnectOffset(long initialVideoCaptureTimestampNs, long reconnectVideoCaptureTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialVideoCaptureTimestampNs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(reconnectVideoCaptureTimestampNs);

        if (reconnectVideoCaptureTimestampNs < initialVideoCaptureTimestampNs)
        {
            throw new InvalidOperationException(
                "Streaming reconnect video timestamp moved behind the original capture epoch.");
        }

        return checked(reconnectVideoCaptureTimestampNs - initialVideoCaptureTimestampNs);
    }

    internal static long RebaseAudioTimestamp(long sessionAudioTimestampNs, long reconnectOffsetNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(reconnectOffsetNs);
        // Example: audio 5,000 ns with offset 3,000 ns gives 2,000; results below zero are
        // returned as is, and overflow throws.
        return checked(sessionAudioTimestampNs - reconnectOffsetNs);
    }
}
