/*
 * Lets providers hand out frames as FrameReadLease values, which must be disposed to return the
 * frame to its owner. An owned lease needs an owner and a valid identity. An unowned lease has no
 * owner, so its Dispose does nothing.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public interface ILeasedFrameProvider : IFrameSource
{
    bool TryAcquireFrame(out FrameReadLease lease);
    /// <summary>
    /// Unless a provider overrides it, preview leases come from the normal acquisition path.
    /// </summary>
    bool TryAcquirePreviewFrame(out FrameReadLease lease)
        => TryAcquireFrame(out lease);
}

public ref struct FrameReadLease
{
    private IFrameLeaseOwner? _owner;
    private readonly FrameLeaseIdentity _identity;

    private FrameReadLease(
        FrameData frame, long frameVersion, IFrameLeaseOwner? owner,
        FrameLeaseIdentity identity)
    {
        Frame = frame;
        FrameVersion = frameVersion;
        _owner = owner;
        _identity = identity;
    }

    public FrameData Frame { get; }
    public long FrameVersion { get; }
    internal FrameLeaseIdentity Identity => _identity;

    public void Dispose()
    {
        var owner = _owner;
        // Clearing the owner first means repeated Dispose calls release the identity only once.
        _owner = null;
        owner?.ReleaseFrame(in _identity);
    }

    public static FrameReadLease CreateOwned(
        FrameData frame,
        long frameVersion,
        IFrameLeaseOwner owner,
        FrameLeaseIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Invalid identities are refused here, so an owner is never asked to release an identity
        // that is not valid.
        if (!identity.IsValid)
            throw new ArgumentException(
                "Lease identity must contain a non-zero token.",
                nameof(identity));
        return new FrameReadLease(frame, frameVersion, owner, identity);
    }

    internal static FrameReadLease CreateUnowned(
        FrameData frame, long frameVersion)
    {
        // With a null owner and a default identity, disposing this lease releases nothing.
        return new FrameReadLease(frame, frameVersion, null, default);
    }
}
