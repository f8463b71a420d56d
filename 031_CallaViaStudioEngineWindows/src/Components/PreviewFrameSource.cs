/*
 * Pairs a rendered preview texture with its frame identity: frame id, audience, render start and
 * end QPC stamps, camera draw count and timing, and optional scene content identity. Only positive
 * frame ids count as specified, so a default identity means none.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using Vortice.Direct3D11;

namespace CallaVia.Studio.Engine.Windows.Components;

internal readonly record struct PreviewFrameIdentity(
    long FrameId,
    SceneRenderAudience Audience,
    long RenderStartedQpc,
    long RenderCompletedQpc,
    int CameraDrawCount,
    CameraProgramTimingStamp CameraTiming,
    SceneFrameIdentity? ContentIdentity = null)
{
    internal bool IsSpecified => FrameId > 0;
}

internal readonly record struct PreviewFrameSource(ID3D11Texture2D Texture, PreviewFrameIdentity Identity);
