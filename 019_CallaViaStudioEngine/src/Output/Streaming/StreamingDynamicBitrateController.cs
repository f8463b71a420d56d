namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// Immutable decision.
/// </summary>
/// <param name="Kind">Consumer operation requested by this observation.</param>
/// <param name="TargetVideoBitrateKbps">Explicit positive target, or zero when no target is involved.</param>
internal readonly record struct StreamingDynamicBitrateDecision(
    StreamingDynamicBitrateDecisionKind Kind,
    int TargetVideoBitrateKbps);

/// <summary>
/// Immutable diagnostic state.
/// </summary>
/// <param name="OriginalVideoBitrateKbps">Reset baseline.</param>
/// <param name="CurrentVideoBitrateKbps">Last bitrate reported as running, or zero when not running.
/// </param>
/// <param name="PreviousStableVideoBitrateKbps">Last stable bitrate, or zero when none exists.</param>
/// <param name="EstimatedVideoBitrateKbps">Estimated bitrate, or zero before the first estimate.</param>
/// <param name="NextIncreaseNanoseconds">Monotonic time of the next increase.</param>
internal readonly record struct StreamingDynamicBitrateSnapshot(
    int OriginalVideoBitrateKbps,
    int CurrentVideoBitrateKbps,
    int PreviousStableVideoBitrateKbps,
    int EstimatedVideoBitrateKbps,
    long NextIncreaseNanoseconds);
