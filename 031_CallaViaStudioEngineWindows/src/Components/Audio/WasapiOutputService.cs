/*
 * Holds per-reason fallback counters and a count/minimum/average/maximum snapshot as value
 * records, plus helpers for output packet boundaries. GetRemainingFrames checks a timing
 * descriptor and subtracts its consumed span from the packet size. GetNextReadFrameCount caps a
 * read at the smaller of that remainder and the consumer's capacity.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal readonly record struct WasapiProductionFallbackCounts(
    long None,
    long ProviderDoesNotExposePacketTiming,
    long MediaTimestampUnavailable,
    long HardwareTimestampFlaggedInvalid,
    long HardwareTimestampInFuture,
    long HardwareTimestampRegressed,
    long DevicePositionDiscontinuity,
    long UnknownPacketFlags,
    long UnexpectedSuccessStatus,
    long CaptureUnavailable,
    long RingOverflow,
    long ConsumerFlush,
    long RateMatchAuthorityChanged,
    long UnknownReason);

internal readonly record struct WasapiProductionLongRangeSnapshot(
    long Count,
    long Minimum,
    double Average,
    long Maximum);

internal static class WasapiPacketBoundary
{
    internal static int GetNextReadFrameCount(
        int remainingFrames,
        int consumerCapacityFrames)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(remainingFrames);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(consumerCapacityFrames);
        // For example, 480 remaining frames with room for 256 yields a read of 256.
        return Math.Min(remainingFrames, consumerCapacityFrames);
    }

    internal static int GetRemainingFrames(
        AudioPacketTiming descriptor)
    {
        if (descriptor.PacketFrameOffset < 0 ||
            descriptor.FrameCount <= 0 ||
            descriptor.OutputPacketFrameCount <= 0)
        {
            throw new InvalidOperationException(
                "The packet boundary descriptor is invalid.");
        }

        // Adding in long keeps offset plus frame count from wrapping before the boundary check;
        // offset 300 and count 180 in a 480-frame packet consume 480 and leave 0.
        long consumedFrames = (long)descriptor.PacketFrameOffset +
            descriptor.FrameCount;
        if (consumedFrames > descriptor.OutputPacketFrameCount)
        {
            throw new InvalidOperationException(
                "The descriptor consumed beyond its packet boundary.");
        }

        // consumedFrames is at most OutputPacketFrameCount here, so the int cast cannot truncate
        // and the result is never negative.
        return checked(
            descriptor.OutputPacketFrameCount -
            (int)consumedFrames);
    }
}

internal struct WasapiFlushBoundaryDrainTracker
{
    private bool _observedFlush;

    internal int FramesRequiredToBoundary { get; private set; }
}
