/*
 * A thread-bound read lease that holds a validated frame descriptor and hands its identity back to
 * its owner through either Dispose or Quarantine. CreateOwned is the only constructor path with an
 * owner. It requires a positive token, generation and version and the calling thread's id, then
 * validates the frame. Clearing the owner afterwards makes later calls no-ops.
 */
using System;
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Core.Media;

/// <summary>A thread-confined borrowed DMA-BUF publication.</summary>
public ref struct DmaBufFrameReadLease
{
    /// <summary>
    /// Null for a default lease or after the lease has ended.
    /// </summary>
    private IDmaBufFrameLeaseOwner? _owner;

    private DmaBufFrameReadLease(
        IDmaBufFrameLeaseOwner owner,
        scoped in DmaBufFrameDescriptor frame,
        long frameVersion,
        scoped in DmaBufFrameLeaseIdentity identity)
    {
        _owner = owner;
        Frame = frame;
        FrameVersion = frameVersion;
        Identity = identity;
    }

    public DmaBufFrameDescriptor Frame { get; }
    public long FrameVersion { get; }
    public DmaBufFrameLeaseIdentity Identity { get; }

    public static DmaBufFrameReadLease CreateOwned(
        IDmaBufFrameLeaseOwner owner,
        scoped in DmaBufFrameDescriptor frame,
        long frameVersion,
        scoped in DmaBufFrameLeaseIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (identity.Token <= 0 || identity.ResourceGeneration <= 0 ||
            identity.ThreadId != Environment.CurrentManagedThreadId ||
            frameVersion <= 0)
            throw new ArgumentException(
                "A DMA-BUF lease requires a current-thread, positive publication identity.",
                nameof(identity));
        frame.Validate();
        return new(owner, in frame, frameVersion, in identity);
    }

    /// <summary>Release the unchanged owned payload after the borrower is finished.</summary>
    public void Dispose()
    {
        var owner = _owner;
        if (owner is null) return;
        // _owner is cleared only after the owner call returns, so if that call throws, the lease
        // still holds its owner.
        if (Identity.ThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException(
                "A DMA-BUF read lease must be released by its acquiring thread.");
        owner.ReleaseDmaBufFrame(Identity);
        _owner = null;
    }

    /// <summary>
    /// Permanently retain a lease after a consumer cannot prove completion.
    /// </summary>
    public void Quarantine(Exception failure)
    {
        // A null failure throws even when the lease has already ended, since this check comes
        // first.
        ArgumentNullException.ThrowIfNull(failure);
        var owner = _owner;
        if (owner is null) return;
        if (Identity.ThreadId != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException(
                "Only the acquiring thread may quarantine a DMA-BUF lease.");
        // The owner receives the failure with the identity, so the frame is retained rather than
        // released.
        owner.QuarantineDmaBufFrame(Identity, failure);
        _owner = null;
    }
}

public sealed class DmaBufGpuCompletionException : Exception
{
    public DmaBufGpuCompletionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
