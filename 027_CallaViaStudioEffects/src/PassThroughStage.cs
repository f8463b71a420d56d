/*
 * Implements a camera-effect stage that always reports itself available, with zero latency and no
 * skipped frames. It accepts every listed CPU and GPU input format and produces no output format.
 * Every frame is declined: the stage returns false with an empty output surface, and it holds no
 * state between calls.
 */
using System;
using System.Threading.Tasks;

using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects;

/// <summary>
/// A camera-effect stage that does nothing — every frame passes through
/// unchanged.
/// </summary>
public sealed class PassThroughStage : ICameraEffectStage
{
    /// <inheritdoc />
    public string ProviderName =>
        "PassThrough";

    /// <inheritdoc />
    public CameraEffectStatus Status =>
        CameraEffectStatus.Available;

    /// <inheritdoc />
    public string? StatusDetail =>
        null;

    /// <inheritdoc />
    public double LastLatencyMs =>
        0.0;

    /// <inheritdoc />
    public long SkippedFrameCount =>
        0;

    /// <inheritdoc />
    public FrameSurfaceCapabilities AcceptedInputs =>
        FrameSurfaceCapabilities.CpuBgra
            | FrameSurfaceCapabilities.CpuNv12
            | FrameSurfaceCapabilities.GpuD3D11Bgra
            | FrameSurfaceCapabilities.GpuD3D11Nv12
            | FrameSurfaceCapabilities.GpuCudaBgr
            | FrameSurfaceCapabilities.GpuCudaNv12;

    /// <inheritdoc />
    public FrameSurfaceCapabilities ProducedOutputs =>
        FrameSurfaceCapabilities.None;

    /// <inheritdoc />
    public event Action<CameraEffectStatus, string?>? StatusChanged
    {
        // Handlers are discarded, so subscribers are never called; the status this stage reports
        // never changes.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public event Action<AiMaskFrame>? LowResMaskAvailable
    {
        // Subscriptions are dropped because this stage computes no mask, so this event is never
        // raised.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public ValueTask InitializeAsync(
        int width,
        int height,
        CameraEffectConfig config,
        System.Threading.CancellationToken ct)
    {
        // No-op: nothing to load GPU/CPU resources for.
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public void Reconfigure(CameraEffectConfig config)
    {
        // No-op: no state to refresh.
    }

    /// <inheritdoc />
    public bool TryProcessFrame(in FrameSurface input, out FrameSurface output)
    {
        // The out parameter must be assigned on every path; the false result signals that no
        // processed frame was produced.
        output = FrameSurface.Empty;
        return false;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Nothing was allocated, so disposal completes synchronously.
        return ValueTask.CompletedTask;
    }
}
