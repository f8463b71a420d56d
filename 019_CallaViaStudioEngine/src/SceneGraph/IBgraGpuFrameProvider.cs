/*
 * A frame source that also exposes a BGRA GPU texture with size and epoch, a settable capture
 * route, and read leases. The provider is its own lease owner and releases each read by a long
 * token.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.SceneGraph;

public interface IBgraGpuFrameProvider : IFrameSource, ICpuReadbackDemandProvider, IBgraGpuFrameReadLeaseOwner
{
    IntPtr GpuTexturePointer { get; }

    bool TryAcquireGpuFrame(out BgraGpuFrameReadLease lease);

    void SetCaptureRoute(CaptureRouteSnapshot route);

    CaptureRouteSnapshot CaptureRoute { get; }

    int GpuWidth { get; }

    int GpuHeight { get; }

    long GpuTextureEpoch { get; }
}

public interface IBgraGpuFrameReadLeaseOwner
{
    void ReleaseGpuFrameRead(long leaseToken);
}
