/*
 * Builds the timing for one whole camera audio packet, preferring the device's first-sample time
 * and otherwise estimating it. The device time is observation time plus FirstSampleOffsetNs. It is
 * refused when missing, positive, or, for a packet that is not a discontinuity, not later than
 * previousAuthoritativeNs. A refused time falls back to observation time minus packet duration,
 * with Estimated status and a reason.
 */
namespace CallaVia.Studio.Engine.Components.Audio;

using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Engine.Diagnostics;

internal static class CameraAudioPacketTimingPolicy
{
    public static AudioPacketTiming Create(
        in CameraAudioPacket packet,
        int sampleRate,
        long? previousAuthoritativeNs)
    {
        long observedNs = MonotonicClock.TicksToNs(packet.ObservedTimestamp);
        // The duration division truncates. For example, 480 frames at 48000 Hz last 10,000,000 ns,
        // so a packet observed at 1,000,000,000 ns is estimated to start at 990,000,000 ns.
        long durationNs = packet.FrameCount * 1_000_000_000L / sampleRate;
        AudioPacketFlags flags = AudioPacketFlags.None;
        if (packet.Discontinuity)
        {
            flags |= AudioPacketFlags.Discontinuity;
        }
        if (packet.NoInputSignal)
        {
            flags |= AudioPacketFlags.NoInputSignal;
        }

        AudioTimingStatus status = AudioTimingStatus.Estimated;
        AudioTimestampAuthority authority = AudioTimestampAuthority.CaptureNow;
        AudioTimingFallbackReason reason;
        long? firstSampleUncertaintyNs = null;
        long firstSampleTimestampNs = observedNs - durationNs;
        if (packet.FirstSampleOffsetNs is not long offsetNs)
        {
            reason = AudioTimingFallbackReason.MissingSampleTimestamp;
        }
        else if (offsetNs > 0)
        {
            reason = AudioTimingFallbackReason.FutureSampleTimestamp;
        }
        else if (!packet.Discontinuity &&
            previousAuthoritativeNs is long previous &&
            observedNs + offsetNs <= previous)
        {
            reason = AudioTimingFallbackReason.SampleTimestampRegressed;
        }
        else
        {
            status = AudioTimingStatus.Refreshed;
            authority = AudioTimestampAuthority.CaptureSample;
            reason = AudioTimingFallbackReason.None;
            // With an offset of -12,000,000 ns, the same packet starts at 988,000,000 ns. Only
            // this path carries the device's uncertainty.
            firstSampleTimestampNs = observedNs + offsetNs;
            firstSampleUncertaintyNs = packet.UncertaintyNs;
        }

        // The packet is a single fragment covering itself. PacketQpcPosition100Ns is the refreshed
        // first-sample time in 100 ns units, so 988,000,000 ns gives 9,880,000; it is zero when
        // estimated. RawFlags mirrors Flags.
        return new AudioPacketTiming(
            packet.Sequence,
            packet.Generation,
            FirstFrameOffset: 0,
            packet.FrameCount,
            PacketFrameOffset: 0,
            packet.FrameCount,
            sampleRate,
            status,
            authority,
            FirstSampleTimestampNs: firstSampleTimestampNs,
            ObserverTimestampNs: observedNs,
            DevicePositionFrames: packet.DevicePositionFrames,
            PacketQpcPosition100Ns:
                (ulong)(status == AudioTimingStatus.Refreshed
                    ? firstSampleTimestampNs / 100L
                    : 0L),
            Flags: flags,
            RawFlags: (uint)flags,
            HResult: 0,
            FallbackReason: reason,
            UncertaintyNs: firstSampleUncertaintyNs);
    }
}
