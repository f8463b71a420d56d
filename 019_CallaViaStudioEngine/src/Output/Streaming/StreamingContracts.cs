/*
 * Internal streaming contracts: native access to set target and maximum bitrate and request a
 * keyframe, a delegate admitting delayed packets, and status enums for delay queue pushes, dynamic
 * bitrate decisions, per-frame and per-packet rate application, packet admission and packet
 * allocation.
 */
namespace CallaVia.Studio.Engine.Output.Streaming;

internal interface IStreamingEncoderRateNativeAccess
{
    void SetTargetAndMaximumBitrate(int targetBitrateKbps, int maximumBitrateKbps);
    void RequestExplicitKeyframe();
}

internal enum StreamingDelayPushResult
{
    Accepted,
    PacketCapacityExceeded,
    ByteBudgetExceeded,
    Closed
}

internal delegate void StreamingDelayedPacketAdmission(in StreamingPacketQueueItem item);

internal enum StreamingDynamicBitrateDecisionKind
{
    None,
    Decrease,
    Increase,
    NoChange = None
}

internal enum StreamingEncoderRateApplyStatus
{
    Pending,
    NoChange,
    Busy,
    StaleEpoch,
    Failed,
    DeadlineMissed,
    /// <summary>
    /// Applied aliases Pending and AlreadyActive aliases NoChange, so a Pending result also reads
    /// as Applied.
    /// </summary>
    Applied = Pending,
    AlreadyActive = NoChange
}

internal enum StreamingEncoderRateBackend
{
    Unsupported,
    Nvenc,
    Qsv,
    FfmpegH264NvencReconfigure = Nvenc,
    /// <summary>
    /// Both FFmpeg names alias Nvenc, so the backend value alone cannot tell the three apart.
    /// </summary>
    FfmpegBufferReferenceSwap = Nvenc
}

internal enum StreamingEncoderRateFrameStatus
{
    NoPendingRequest,
    Pending,
    TimedOut,
    StaleEpoch,
    EncoderFailed,
    AwaitingKeyframeTimeout = TimedOut
}

internal enum StreamingEncoderRatePacketStatus
{
    NoPendingRequest,
    Pending,
    Applied,
    StaleEpoch,
    BoundaryAcknowledged = Applied
}

internal enum StreamingPacketAdmissionResult
{
    Admitted,
    DroppedCongestion,
    FailTerminal,
    Accepted = Admitted,
    ProtectedOverflow = FailTerminal
}

internal enum StreamingPacketAllocationOperation
{
    SendQueueClone,
    ExternalAudioPacket,
    ExternalAudioPayload,
    Clone = SendQueueClone
}
