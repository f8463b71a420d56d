namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Diagnostic snapshot of native capture packet-session allocation and cleanup.
/// </summary>
internal readonly record struct WasapiNativeCaptureEvidenceSnapshot(
    long SessionOpenCount,
    long SessionStartCount,
    long SessionRunEnterCount,
    long SessionRunExitCount,
    long SessionStopAttemptCount,
    long SessionStopCount,
    long SessionDisposeAttemptCount,
    long SessionDisposeCount,
    long PeakOpenSessionCount,
    long GetBufferCallCount,
    long AcquiredPacketLeaseCount,
    long BufferEmptyResultCount,
    long InvalidPacketLeaseResultCount,
    long GetBufferFailureCount,
    long ReleaseBufferCallCount,
    long ReleasedPacketLeaseCount,
    long ReleaseBufferFailureCount,
    long OutstandingPacketLeaseCount,
    long PeakOutstandingPacketLeaseCount,
    long OwnerThreadAllocatedBytes);
