/*
 * Carries a read-only set of encoder runtime figures as one value type that callers can hold or
 * compare, such as frame counts, queue depth, latency percentiles and surface-return outcomes.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Each positional parameter becomes an init-only property. Equality compares every member by
/// value, including the two properties declared in the body.
/// </summary>
internal readonly record struct D3D11SharedVideoEncoderRuntimeSnapshot(
    bool IsUsingHwFrames,
    bool UseZeroCopy,
    long AcceptedFrameCount,
    long DuplicateFrameCount,
    int QueueDepth,
    int QueueHighWatermark,
    long VideoPtsCounter,
    long CodecSubmissionCount,
    int SurfacePoolCount,
    long EncodeWorkSamples,
    double EncodeWorkAverageMilliseconds,
    double EncodeWorkP50Milliseconds,
    double EncodeWorkP95Milliseconds,
    double EncodeWorkP99Milliseconds,
    double EncodeWorkMaxMilliseconds,
    long QueueLatencySamples,
    double QueueLatencyAverageMilliseconds,
    double QueueLatencyP99Milliseconds,
    double QueueLatencyMaxMilliseconds,
    long SurfaceReturnSamples,
    long SurfaceReturnReturnedCount,
    long SurfaceReturnEpochInvalidCount,
    long SurfaceReturnTerminalAbandonedCount,
    long SurfaceReturnUnexpectedFailureCount,
    long SurfaceReturnTimeoutCount,
    long SurfaceReturnCallbackFailureCount,
    long SurfaceReturnTotalAttempts,
    int ActiveSurfaceReturnCount,
    int ActiveSurfaceReturnHighWatermark,
    double SurfaceReturnP50Milliseconds,
    double SurfaceReturnP95Milliseconds,
    double SurfaceReturnP99Milliseconds,
    double SurfaceReturnMaxMilliseconds,
    long EncodeWorkerCompletedItemCount,
    long EncodeWorkerAllocatedBytes)
{
    /// <summary>
    /// This property sits outside the positional list, so a constructor call leaves it and the next
    /// one at 0. An object initializer or a with-expression must assign them.
    /// </summary>
    internal long EncoderOwnershipD2DCount { get; init; } = 0;
    internal long EncoderOwnershipD2DBytes { get; init; } = 0;
}
