namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>Immutable aggregate of Jetson CUDA/ZMQ/NVENC counters, ownership and publication ledgers.</summary>
/// <param name="Route">GPU route snapshot.</param>
/// <param name="ActiveDecodedFrameLeaseCount">Active decoded frame leases.</param>
/// <param name="DecoderGeneration">Jetson decoder generation; distinct from storage/session IDs.</param>
/// <param name="DeviceEpoch">CUDA/device/resource epoch.</param>
/// <param name="HardwareFrameTransferCount">Number of CUDA/device frame transfers.</param>
/// <param name="HardwareFrameTransferBytes">Device bytes attributed to frame transfers.</param>
/// <param name="CompositorCpuUploadCount">Host upload count.</param>
/// <param name="CompositorCpuUploadBytes">Host upload bytes.</param>
/// <param name="FilterIntermediateCount">CUDA/CPU filter intermediate count.</param>
/// <param name="FilterCopyCount">Copy count caused by CUDA/CPU filters.</param>
/// <param name="StaleOrRevokedPublicationCount">Races rejected after invalidation/revocation/follower.</param>
/// <param name="PoolDisposeCount">CUDA/pool disposal count across generations.</param>
/// <param name="RouteTransitionCount">Product route transition count.</param>
/// <param name="LeaseCounterUnderflowCount">Lease counter underflow count.</param>
/// <param name="Ledger">Jetson FDS ingest generation and counters.</param>
/// <param name="Ingest">Generation-validated CUDA/ZMQ ingest identity.</param>
public readonly record struct CameraGpuPathSnapshot(CameraGpuRouteSnapshot Route, long ActiveDecodedFrameLeaseCount, long DecoderGeneration, long DeviceEpoch, long HardwareFrameTransferCount, long HardwareFrameTransferBytes, long CompositorCpuUploadCount, long CompositorCpuUploadBytes, long FilterIntermediateCount, long FilterCopyCount, long StaleOrRevokedPublicationCount, long PoolDisposeCount, long RouteTransitionCount, long LeaseCounterUnderflowCount, CameraIngestLedgerSnapshot Ledger, CameraFrameIngest Ingest)
{
    /// <summary>Capture backend.</summary>
    public CameraCaptureBackend CaptureBackend { get; init; } = CameraCaptureBackend.None;
    /// <summary>Ledger slice.</summary>
    public CameraCopyLedgerSnapshot CopyLedger { get; init; }
    /// <summary>Timing slice.</summary>
    public CameraTimingLedgerSnapshot Timing { get; init; }
    /// <summary>Frame ownership slice.</summary>
    public CameraFrameLifetimeSnapshot FrameLifetime { get; init; }
    /// <summary>Native MF compatibility slice.</summary>
    internal CameraMfReaderSnapshot? Reader { get; init; }
}
