/*
 * Exposes a WebRTC receiver's latest BGRA frame as leased frames. Each provider gets a
 * process-wide generation number that forms the high 32 bits of the frame versions it reports.
 * ReceiverState tracks the leases it has handed out, each under a local nonzero token mapped to
 * the receiver and the receiver's own lease token. Release finds that entry and exits the receiver
 * read. Unbind clears the current state, after which FrameVersion is 0 and every acquire fails.
 * The state object is passed as the lease owner, so releases of leases it issued still go through
 * it.
 */
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Core.Media;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Engine.Providers;

public sealed class WebRtcFrameProvider(WebRtcReceiver receiver) : ILeasedFrameProvider
{
    private sealed class ReceiverState(WebRtcReceiver receiver, long generation) : IFrameLeaseOwner
    {
        private readonly Lock _leaseGate = new();
        private readonly Dictionary<long, RoutedReceiverLease> _activeLeases = [];
        private long _nextLeaseToken;

        public WebRtcReceiver Receiver { get; } = receiver;
        public long Generation { get; } = generation;

        /// <summary>
        /// A failed acquire reports token 0; successful tokens are never 0.
        /// </summary>
        public bool TryAcquire(out nint data, out int width, out int height, out int stride, out long version, out long leaseToken)
        {
            if (!Receiver.TryEnterLatestBgraReadOwned(
                    out data,
                    out width,
                    out height,
                    out stride,
                    out version,
                    out var receiverLeaseToken,
                    out var routedOwner))
            {
                leaseToken = 0;
                return false;
            }

            lock (_leaseGate)
            {
                // The local token is recorded together with the receiver-issued token and owner,
                // because release must pass those back.
                leaseToken = NextNonZero(ref _nextLeaseToken);
                _activeLeases.Add(leaseToken, new RoutedReceiverLease(routedOwner, receiverLeaseToken));
            }

            return true;
        }

        /// <summary>
        /// For generation 2 and receiver version 5 this gives (2 &lt;&lt; 32) | 5 = 8589934597. A
        /// receiver version of 0 stays 0, and only the low 32 bits of the receiver version are
        /// kept.
        /// </summary>
        public long ComposeFrameVersion(long receiverVersion)
            => receiverVersion == 0 ? 0 : (Generation << 32) | (receiverVersion & uint.MaxValue);

        public void ReleaseFrame(in FrameLeaseIdentity identity)
        {
            // A release carrying another generation's identity is ignored.
            if (identity.OwnerGeneration != Generation)
                return;

            RoutedReceiverLease lease;
            lock (_leaseGate)
            {
                // Unknown or already-released tokens return here, so a repeated release does not
                // exit the receiver read twice.
                if (!_activeLeases.Remove(identity.LeaseToken, out lease))
                    return;
            }

            // The receiver exit runs after the gate is released, so the gate is never held during
            // the receiver call.
            lease.Owner.ExitLocalLatestBgraRead(lease.ReceiverLeaseToken);
        }

        private static long NextNonZero(ref long value)
        {
            var token = Interlocked.Increment(ref value);
            // Skips 0 if the counter wraps around, keeping 0 free to mean no lease.
            return token == 0 ? Interlocked.Increment(ref value) : token;
        }

        void IFrameLeaseOwner.ReleaseFrame(in FrameLeaseIdentity identity) => ReleaseFrame(identity);

        private readonly record struct RoutedReceiverLease(WebRtcReceiver Owner, long ReceiverLeaseToken);
    }

    private static long s_generation;
    private ReceiverState? _state = CreateState(receiver);

    public long FrameVersion
    {
        get
        {
            var state = Volatile.Read(ref _state);
            return state?.ComposeFrameVersion(state.Receiver.FrameVersion) ?? 0;
        }
    }

    public long PresentationTimestampNs => 0;
    public FrameTimingMode TimingMode => FrameTimingMode.AsyncUnbuffered;

    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        var currentState = Volatile.Read(ref _state);
        if (currentState == null || !currentState.TryAcquire(
                out var data,
                out var width,
                out var height,
                out var stride,
                out var receiverVersion,
                out var leaseToken))
        {
            lease = default;
            return false;
        }

        // The same composed version is stored both in the lease and in its identity.
        var version = currentState.ComposeFrameVersion(receiverVersion);
        lease = FrameReadLease.CreateOwned(
            new FrameData(data, width, height, stride, CallaVia.Studio.Engine.SceneGraph.FrameFormat.BGRA, 0, WebRtcReceiver.OutputSurfaceDescriptor),
            version,
            currentState,
            new FrameLeaseIdentity(leaseToken, currentState.Generation, 0, version));
        return true;
    }

    public void Unbind()
    {
        System.Threading.Volatile.Write(ref _state, null);
    }

    private static ReceiverState CreateState(WebRtcReceiver receiver)
    {
        // Generations come from one static counter shared by all providers, skipping 0, so each
        // state's versions differ from those of every other state.
        var generation = Interlocked.Increment(ref s_generation);
        if (generation == 0)
            generation = Interlocked.Increment(ref s_generation);
        return new ReceiverState(receiver, generation);
    }
}
