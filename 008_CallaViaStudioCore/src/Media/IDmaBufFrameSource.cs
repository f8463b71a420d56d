namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Publishes versioned DMA-BUF planes for native consumers.
/// A retained DMA-BUF lease is a shareable reference owner and owns
/// exactly the native records borrowed from its source. Both owner
/// release callbacks must remove their owned reference exactly once.
/// </summary>
public interface IDmaBufFrameSource
{
    /// <summary>
    /// Increases as frames are published, so consumers can skip versions they already hold.
    /// </summary>
    long DmaBufFrameVersion { get; }
    event Action? DmaBufFrameAvailable;
    /// <summary>
    /// False leaves no lease to dispose; on true the caller alone owns Dispose.
    /// </summary>
    bool TryAcquireDmaBufFrame(out DmaBufFrameReadLease lease);
}

public interface IDmaBufFrameSourceProvider
{
    IDmaBufFrameSource? DmaBufFrameSource { get; }
}

/// <summary>
/// Owns the lifetime of a leased set of planes. Shareable leases may retain a plane, but never the
/// whole DmaBufFrameReadLease or another owner's cleanup responsibility.
/// DmaBufFrameReadLease.Dispose remains a single-owner operation.
/// </summary>
public interface IDmaBufFrameLeaseOwner
{
    /// <summary>
    /// Must run exactly once per identity to drop that owner's reference.
    /// </summary>
    void ReleaseDmaBufFrame(in DmaBufFrameLeaseIdentity identity);
    /// <summary>
    /// For a frame that failed; the failure travels with the identity instead of a normal release.
    /// </summary>
    void QuarantineDmaBufFrame(in DmaBufFrameLeaseIdentity identity, Exception failure);
}
