namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Publishes versioned macOS Mach-port IOSurface planes
/// for native consumers. A retained IOSurface lease is a shareable
/// reference owner and owns exactly the native records borrowed from its
/// source. Both owner-release callbacks must remove their owned reference
/// exactly once.
/// </summary>
public interface IIosurfaceFrameSource
{
    /// <summary>
    /// Increases as frames are published, so consumers can skip versions they already hold.
    /// </summary>
    long IosurfaceFrameVersion { get; }
    event Action? IosurfaceFrameAvailable;
    /// <summary>
    /// False leaves no lease to dispose; on true the caller alone owns Dispose.
    /// </summary>
    bool TryAcquireIosurfaceFrame(out IosurfaceFrameReadLease lease);
}

public interface IIosurfaceFrameSourceProvider
{
    IIosurfaceFrameSource? IosurfaceFrameSource { get; }
}

/// <summary>
/// Owns the lifetime of a leased set of planes. Shareable leases may retain a plane, but never the
/// whole IosurfaceFrameReadLease or another owner's cleanup responsibility.
/// IosurfaceFrameReadLease.Dispose remains a single-owner operation.
/// </summary>
public interface IIosurfaceFrameLeaseOwner
{
    /// <summary>
    /// Must run exactly once per identity to drop that owner's reference.
    /// </summary>
    void ReleaseIosurfaceFrame(in IosurfaceFrameLeaseIdentity identity);
    /// <summary>
    /// For a frame that failed; the failure travels with the identity instead of a normal release.
    /// </summary>
    void QuarantineIosurfaceFrame(in IosurfaceFrameLeaseIdentity identity, Exception failure);
}
