namespace CallaVia.Studio.Audio;

/// <summary>Whether a provider can report its producer/consumer buffer position.</summary>
public enum AudioBufferPositionStatus
{
    Unavailable,
    Available,
    /// <summary>Same as <see cref="Available"/>: positions are counted exactly in frames.</summary>
    Exact = Available,
    NotApplicable,
}

/// <summary>How far a packet's timestamp can be trusted.</summary>
public enum AudioTimingStatus
{
    Unavailable,
    Available,
    Authoritative,
    Trusted,
    ClockAnchored,
    Refreshed,
    Provisional,
    Estimated,
    Degraded,
    Missing,
    InvalidProducerTimestamp,
}

/// <summary>Why a packet fell back from its best timing source.</summary>
public enum AudioTimingFallbackReason
{
    None,
    ProviderDoesNotExposePacketTiming,
    MediaTimestampUnavailable,
    HardwareTimestampFlaggedInvalid,
    HardwareTimestampInFuture,
    HardwareTimestampRegressed,
    FutureSampleTimestamp,
    SampleTimestampRegressed,
    MissingSampleTimestamp,
    MissingPresentationTimestamp,
    DevicePositionDiscontinuity,
    CaptureDiscontinuity,
    CaptureOverflow,
    CaptureUnavailable,
    BufferDiscontinuity,
    TransportDiscontinuity,
    RingOverflow,
    Overflow,
    ConsumerFlush,
    Flush,
    Flushed,
    GenerationChanged,
    AuthorityChanged,
    RateMatchAuthorityChanged,
    NoClock,
    NoMonotonicClockSource,
    NonTimestampedMaster,
    UnexpectedSuccessStatus,
    UnknownPacketFlags,
    Starting,
    Current,
}

/// <summary>Which clock a packet's first-sample timestamp comes from.</summary>
public enum AudioTimestampAuthority
{
    None,
    Unavailable,
    HardwareClock,
    HardwareClocked,
    HardwareTimestamped,
    HardwarePosition,
    HardwareQpc,
    CaptureSample,
    CaptureNow,
    CaptureClockFallback,
    DerivedFromFrameCount,
    MatchedClock,
    MediaClock,
    ObserverClock,
    ProducerPresentationTimestamp,
    ProviderPts,
    PublicationHandoff,
}

/// <summary>Packet flags; the values follow the capture buffer flags they are read from.</summary>
[Flags]
public enum AudioPacketFlags
{
    None = 0,
    DataDiscontinuity = 1,
    Discontinuity = DataDiscontinuity,
    NoInputSignal = 2,
    Silent = NoInputSignal,
    TimestampError = 4,
    /// <summary>The source set a flag that has no meaning here.</summary>
    Unknown = 8,
}

/// <summary>Outcome of reading the device clock beside a packet.</summary>
public enum AudioClockTimingStatus
{
    Unavailable,
    Accurate,
}
