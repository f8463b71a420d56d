
/*
 * Immutable value records that carry one audio clock reading and the timing metadata of one audio
 * packet. The packet record embeds a clock reading.
 */
namespace CallaVia.Studio.Audio;
public readonly record struct AudioClockTimingObservation(int HResult, AudioClockTimingStatus Status, ulong PositionUnits, ulong QpcPosition100Ns, ulong FrequencyUnitsPerSecond);

public readonly record struct AudioPacketTiming(
    long PacketSequence,
    long Generation,
    int FirstFrameOffset,
    int FrameCount,
    int PacketFrameOffset,
    int NativePacketFrameCount,
    int NativeSampleRate,
    AudioTimingStatus Status,
    AudioTimestampAuthority Authority,
    long? FirstSampleTimestampNs,
    long ObserverTimestampNs,
    ulong DevicePositionFrames,
    ulong PacketQpcPosition100Ns,
    AudioPacketFlags Flags,
    uint RawFlags,
    int HResult,
    AudioTimingFallbackReason FallbackReason,
    long? UncertaintyNs,
    AudioClockTimingObservation Clock = default,
    int OutputPacketFrameCount = 0);
