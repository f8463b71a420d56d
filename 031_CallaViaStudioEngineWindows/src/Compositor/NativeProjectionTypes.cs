/*
 * Declares the keep, build or release choice for a native projection stack, projection backbuffer
 * readiness and stages, and the operations interface for releasing, resizing and acquiring the
 * backbuffer and querying the device-removed reason.
 */
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Compositor;

internal enum NativeProjectionStackAction
{
    Keep,
    Build,
    Release,
}

internal enum ProjectionBackbufferReadiness
{
    Ready,
    NotReady,
    DeviceLost,
}

internal enum ProjectionBackbufferStage
{
    Release,
    Resize,
    Acquire,
}

internal interface IProjectionBackbufferOperations
{
    void Release();

    void ResizeBuffers(int width, int height);

    void Acquire();

    int? QueryDeviceRemovedReason();
}
