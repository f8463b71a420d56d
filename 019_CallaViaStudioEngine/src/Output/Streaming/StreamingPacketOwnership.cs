/*
 * Immutable value records carrying an encoder's rate-control capability and the results of
 * applying a requested bitrate overall, per packet and per frame, each pairing a status with
 * optional bitrates or a failure.
 */
namespace CallaVia.Studio.Engine.Output.Streaming;

internal readonly record struct StreamingEncoderRateCapability(
    bool Available,
    StreamingEncoderRateBackend Backend,
    bool RequiresExplicitKeyframe,
    string Diagnostic);

internal readonly record struct StreamingEncoderRateApplyResult(
    StreamingEncoderRateApplyStatus Status,
    int RequestedBitrateKbps,
    int? PendingBitrateKbps,
    Exception? Failure);

internal readonly record struct StreamingEncoderRatePacketResult(
    StreamingEncoderRatePacketStatus Status,
    int? AppliedBitrateKbps);

internal readonly record struct StreamingEncoderRateFrameResult(
    StreamingEncoderRateFrameStatus Status,
    int? TargetBitrateKbps);
