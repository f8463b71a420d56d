/*
 * Wraps a validated CUDA frame in a stack-only lease that hands it back to its owner by release or
 * by quarantine with a failure. CreateOwned checks the identity and frame first. Dispose and
 * Quarantine both demand the acquiring thread and clear the owner after notifying it, so repeat
 * calls on that lease do nothing.
 */
namespace CallaVia.Studio.Core.Media;

/// <summary>Borrows one published CUDA frame only on its acquiring thread until release or quarantine.</summary>
public ref struct CudaFrameReadLease
{
    private ICudaFrameLeaseOwner? _owner;
    public CudaFrameDescriptor Frame { get; }
    public long FrameVersion { get; }
    public CudaFrameLeaseIdentity Identity { get; }

    private CudaFrameReadLease(ICudaFrameLeaseOwner owner, scoped in CudaFrameDescriptor frame, long frameVersion, scoped in CudaFrameLeaseIdentity identity)
    {
        _owner = owner;
        Frame = frame;
        FrameVersion = frameVersion;
        Identity = identity;
    }

    public static CudaFrameReadLease CreateOwned(ICudaFrameLeaseOwner owner, scoped in CudaFrameDescriptor frame, long frameVersion, scoped in CudaFrameLeaseIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Token, generation and version must be positive, and creation must happen on the thread
        // recorded in the identity, which Dispose and Quarantine later require.
        if (identity.Token <= 0 || identity.ResourceGeneration <= 0 || identity.ThreadId != Environment.CurrentManagedThreadId || frameVersion <= 0)
            throw new ArgumentException("A CUDA lease requires a current-thread, positive publication identity.", nameof(identity));
        frame.Validate();
        return new CudaFrameReadLease(owner, frame, frameVersion, identity);
    }

    public void Dispose()
    {
        var owner = _owner;
        // A default lease, or one already released or quarantined, has no owner, so disposing it
        // does nothing.
        if (owner is null) return;
        if (Identity.ThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("A CUDA read lease must be released by its acquiring thread.");
        owner.ReleaseCudaFrame(Identity);
        // Cleared only after the owner returns, so if ReleaseCudaFrame throws, the lease keeps its
        // owner.
        _owner = null;
    }

    public void Quarantine(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var owner = _owner;
        if (owner is null) return;
        if (Identity.ThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("Only the acquiring thread may quarantine a CUDA lease.");
        owner.QuarantineCudaFrame(Identity, failure);
        _owner = null;
    }
}
