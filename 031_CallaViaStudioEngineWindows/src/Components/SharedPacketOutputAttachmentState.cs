/*
 * Lists the states of a shared packet-output attachment, from waiting for a key frame through
 * running, stop requested, faulted and drained.
 */
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;

internal enum SharedPacketOutputAttachmentState
{
    WaitingForKeyFrame,
    Running,
    StopRequested,
    Faulted,
    Drained,
}
