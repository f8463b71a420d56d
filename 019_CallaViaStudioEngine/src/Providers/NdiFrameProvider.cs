/*
 * Hands out read leases on an NDI receiver's latest video frame. TryAcquireFrame enters a read on
 * the currently bound receiver. It wraps the frame, its format and a colour descriptor in a lease
 * whose owner is the per-binding ReceiverState, not the provider. Releasing the lease exits the
 * read on that same receiver, so Rebind or Unbind can swap the binding while earlier leases are
 * still out. Each binding gets a nonzero generation from a process-wide counter, and that
 * generation ties lease identities to the state that issued them.
 */
using System.Threading;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Ndi;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Source-private leased presentation of the latest NDI frame. The receiver slot remains
/// entered until the matching lease is released.
/// </summary>
public sealed class NdiFrameProvider : ILeasedFrameProvider, IFrameSource
{
    private static long s_sourceGeneration;

    /// <summary>
    /// Swapped as a whole with volatile writes, so a reader sees either the old binding or the new
    /// one; null means unbound, and TryAcquireFrame then returns false.
    /// </summary>
    private ReceiverState? _state;

    public NdiFrameProvider(NdiReceiver receiver)
    {
        _state = CreateState(receiver);
    }

    public void Rebind(NdiReceiver receiver)
    {
        Volatile.Write(ref _state, CreateState(receiver));
    }

    public void Unbind()
    {
        Volatile.Write(ref _state, null);
    }

    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        var state = Volatile.Read(in _state);
        if (state is null ||
            !state.Receiver.TryEnterLatestVideoRead(
                out var data,
                out var width,
                out var height,
                out var rowPitch,
                out var format,
                out var timecode,
                out var leaseToken,
                out var resourceGeneration,
                out var version))
        {
            lease = default;
            return false;
        }

        // The receiver's read values go into the identity together with this binding's generation.
        // ReceiverState.ReleaseFrame hands the same values back to ExitLatestVideoRead.
        var identity = new FrameLeaseIdentity(
            version,
            state.SourceGeneration,
            leaseToken,
            resourceGeneration);
        lease = FrameReadLease.CreateOwned(
            new FrameData(
                data,
                width,
                height,
                rowPitch,
                format == NdiVideoFrameFormat.Bgra ? FrameFormat.BGRA : FrameFormat.UYVY,
                0,
                ResolveSurfaceDescriptor(format, width, height)),
            timecode,
            state,
            identity);
        return true;
    }

    /// <summary>
    /// Reads 0 while unbound.
    /// </summary>
    public long FrameVersion => Volatile.Read(in _state)?.Receiver.FrameVersion ?? 0;
    public long PresentationTimestampNs => 0L;
    public FrameTimingMode TimingMode => FrameTimingMode.AsyncUnbuffered;

    private static ReceiverState CreateState(NdiReceiver receiver)
    {
        // Skips zero after the counter wraps, so a generation never equals the zero that a default
        // identity carries.
        var generation = Interlocked.Increment(ref s_sourceGeneration);
        if (generation == 0)
        {
            generation = Interlocked.Increment(ref s_sourceGeneration);
        }

        return new ReceiverState(receiver, generation);
    }

    private static VideoSurfaceDescriptor ResolveSurfaceDescriptor(NdiVideoFrameFormat format, int width, int height)
    {
        if (format == NdiVideoFrameFormat.Bgra)
        {
            return VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied;
        }

        // For UYVY, size picks the colour space: 3840x2160 gives BT.2020, 1920x1080 gives BT.709,
        // 720x480 gives BT.601 NTSC and 720x576 gives BT.601 PAL. BGRA gets the sRGB full-range
        // premultiplied descriptor at any size.
        if (width >= 3840 || height >= 2160)
        {
            return VideoSurfaceDescriptor.SdrUyvyBt2020Limited;
        }

        if (width >= 1280 || height >= 720)
        {
            return VideoSurfaceDescriptor.SdrUyvyBt709Limited;
        }

        if (height < 576)
        {
            return VideoSurfaceDescriptor.SdrUyvyBt601NtscLimited;
        }

        return VideoSurfaceDescriptor.SdrUyvyBt601PalLimited;
    }

    private sealed class ReceiverState : IFrameLeaseOwner
    {
        internal ReceiverState(NdiReceiver receiver, long sourceGeneration)
        {
            Receiver = receiver;
            SourceGeneration = sourceGeneration;
        }

        internal NdiReceiver Receiver { get; }
        internal long SourceGeneration { get; }

        public void ReleaseFrame(in FrameLeaseIdentity identity)
        {
            // An identity stamped with another binding's generation is ignored, so only identities
            // issued by this state exit a read on this receiver.
            if (identity.OwnerGeneration != SourceGeneration)
            {
                return;
            }

            Receiver.ExitLatestVideoRead(
                identity.LeaseToken,
                identity.ResourceSlot,
                identity.ResourceGeneration);
        }
    }
}
