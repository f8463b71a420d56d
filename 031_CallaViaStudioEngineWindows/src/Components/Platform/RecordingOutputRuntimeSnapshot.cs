/*
 * Holds one point-in-time set of recording-output metrics as a single value: the opened encoder
 * and preset, frame and queue counters, encode-time and queue-latency statistics, surface-return
 * outcome tallies, and worker and mux counters.
 */
namespace CallaVia.Studio.Engine.Windows.Components.Platform;

/// <summary>
/// Being a readonly record struct, each positional parameter becomes an init-only property, and
/// equality compares every field by value.
/// </summary>
internal readonly record struct RecordingOutputRuntimeSnapshot(
    string OpenedEncoder,
    string OpenedEncoderPreset,
    bool IsUsingHwFrames,
    bool UseZeroCopy,
    long EncodedFrameCount,
    long DuplicatedFrameCount,
    int VideoQueueDepth,
    int VideoQueueHighWatermark,
    long VideoEncodeWorkSamples,
    double MaxVideoEncodeWorkMilliseconds,
    double AverageVideoEncodeWorkMilliseconds,
    double P50VideoEncodeWorkMilliseconds,
    double P95VideoEncodeWorkMilliseconds,
    double P99VideoEncodeWorkMilliseconds,
    long VideoQueueLatencySamples,
    double MaxVideoQueueLatencyMilliseconds,
    double AverageVideoQueueLatencyMilliseconds,
    double P99VideoQueueLatencyMilliseconds,
    long SurfaceReturnSamples,
    long SurfaceReturnReturnedCount,
    long SurfaceReturnEpochInvalidCount,
    long SurfaceReturnTerminalAbandonedCount,
    long SurfaceReturnTimeoutCount,
    long SurfaceReturnUnexpectedFailureCount,
    long SurfaceReturnCallbackFailureCount,
    long SurfaceReturnTotalAttempts,
    int ActiveSurfaceReturnCount,
    int ActiveSurfaceReturnHighWatermark,
    double P50SurfaceReturnMilliseconds,
    double P95SurfaceReturnMilliseconds,
    double P99SurfaceReturnMilliseconds,
    double MaxSurfaceReturnMilliseconds,
    long VideoPtsCounter,
    bool IsRecording,
    bool HeaderWritten,
    string ProvisionalArtifactPath,
    long CodecSubmissionCount,
    int SharedSurfacePoolCount,
    long SharedEncoderWorkerCompletedItemCount,
    long SharedEncoderWorkerAllocatedBytes,
    int MuxWorkerOutstandingItemCount,
    long MuxWorkerCompletedItemCount,
    long MuxWorkerAllocatedBytes,
    long SuccessfulMuxVideoPacketCount,
    long MuxEpochCount)
{
    // Kept outside the positional list, so it is not a constructor argument or part of
    // Deconstruct; it is zero unless set through an object initializer or a with expression.
    internal long EncoderOwnershipD2DCount { get; init; }
    // Set the same way as the count above, and also zero when left unset.
    internal long EncoderOwnershipD2DBytes { get; init; }
}
