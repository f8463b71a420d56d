using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Explicit read lease for the current GPU-completed IOSurface. The publisher remains
/// its sole owner; use its typed Frame request to obtain a separate retained lifetime.
/// The instance is acquired and disposed only on its immutable owning thread.
/// </summary>
public ref struct IosurfaceFrameReadLease
{
    private IIosurfaceFrameLeaseOwner? _owner;

    public IosurfaceFrameDescriptor Frame { get; }
    public IosurfaceFrameLeaseIdentity Identity { get; }
    public long FrameVersion => Identity.FrameVersion;

    private IosurfaceFrameReadLease(
        IIosurfaceFrameLeaseOwner owner,
        scoped in IosurfaceFrameDescriptor frame,
        scoped in IosurfaceFrameLeaseIdentity identity
    )
    {
        _owner = owner;
        Frame = frame;
        Identity = identity;
    }

    public static IosurfaceFrameReadLease CreateOwned(
        IIosurfaceFrameLeaseOwner owner,
        scoped in IosurfaceFrameDescriptor frame,
        scoped in IosurfaceFrameLeaseIdentity identity
    )
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The identity must be positive throughout and name the calling thread, so Dispose and
        // Quarantine can later require that same thread.
        if (
            identity.Token <= 0
            || identity.OwnerGeneration <= 0
            || identity.FrameVersion <= 0
            || identity.ThreadId != Environment.CurrentManagedThreadId
        )
            throw new ArgumentException(
                "An IOSurface lease requires an exact current-thread positive publication identity.",
                nameof(identity)
            );
        // The frame is validated before any lease exists, so a lease never holds a malformed
        // descriptor.
        frame.Validate();
        return new IosurfaceFrameReadLease(owner, frame, identity);
    }

    /// <summary>
    /// Releases the read gate. A fence timeout must instead use Quarantine.
    /// </summary>
    public void Dispose()
    {
        // A cleared owner makes a repeated Dispose or Quarantine a no-op, so the owner is called
        // at most once.
        var owner = _owner;
        if (owner is null)
            return;
        var identity = Identity;
        // The thread check runs before release, so a call from the wrong thread throws and leaves
        // the lease still open.
        if (identity.ThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException(
                "Only the acquiring thread may release an IOSurface lease."
            );
        owner.ReleaseIosurfaceFrame(in identity);
        // Cleared only after the owner call returns; if the release throws, the lease stays open.
        _owner = null;
    }

    public void Quarantine(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var owner = _owner;
        if (owner is null)
            return;
        var identity = Identity;
        if (identity.ThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException(
                "Only the acquiring thread may quarantine an IOSurface lease."
            );
        // Hands the frame and failure to the owner in place of a normal release; afterwards the
        // lease is spent.
        owner.QuarantineIosurfaceFrame(in identity, failure);
        _owner = null;
    }
}

/// <summary>Typed command-buffer failure recorded inside the exact GPU fence Wait gate.</summary>
public sealed class IosurfaceGpuCompletionException : Exception
{
    public IosurfaceGpuCompletionException(string message, Exception innerException)
        : base(message, innerException) { }
}
