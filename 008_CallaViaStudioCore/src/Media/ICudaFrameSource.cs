namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Publishes versioned CUDA arrays for native consumers. A retained CUDA lease is one
/// of its shareable reference owners and therefore owns only the native arrays
/// borrowed from that source. Both owner callbacks must remove their owned reference
/// from the source exactly once. It never exposes Avalonia objects or imports
/// anything into another device.
/// </summary>
public interface ICudaFrameSource
{
    /// <summary>
    /// Increases as frames are published, so consumers can skip versions they already hold.
    /// </summary>
    long CudaFrameVersion { get; }
    event Action? CudaFrameAvailable;
    /// <summary>
    /// False leaves no lease to dispose; on true the caller alone owns Dispose.
    /// </summary>
    bool TryAcquireCudaFrame(out CudaFrameReadLease lease);
}

public interface ICudaFrameSourceProvider
{
    ICudaFrameSource? CudaFrameSource { get; }
}

/// <summary>
/// Owns the lifetime of a leased set of planes. Shareable leases may retain a plane, but never the
/// whole CudaFrameReadLease or another owner's cleanup responsibility.
/// CudaFrameReadLease.Dispose remains a single-owner operation.
/// </summary>
public interface ICudaFrameLeaseOwner
{
    /// <summary>
    /// Must run exactly once per identity to drop that owner's reference.
    /// </summary>
    void ReleaseCudaFrame(in CudaFrameLeaseIdentity identity);
    /// <summary>
    /// For a frame that failed; the failure travels with the identity instead of a normal release.
    /// </summary>
    void QuarantineCudaFrame(in CudaFrameLeaseIdentity identity, Exception failure);
}
