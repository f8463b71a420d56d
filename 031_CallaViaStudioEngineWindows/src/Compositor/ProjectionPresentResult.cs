/*
 * Lists the outcomes of presenting a projection frame. Ok and Presented are distinct values,
 * alongside retryable not-ready, busy-skipped and fatal results.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Projection.Overlay;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows.Diagnostics;
using CallaVia.Studio.Engine.Windows.Components;
using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Compositor;

public enum ProjectionPresentResult
{
    Ok,
    RetryableNotReady,
    BusySkipped,
    Fatal,
    Presented,
}
