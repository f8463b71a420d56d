/*
 * Declares the camera-side stage contract: InitializeAsync sets frame size and config, Reconfigure
 * swaps config, TryProcessFrame submits frames, and status, latency, skip counts and
 * low-resolution masks are reported through properties and events; disposal is asynchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>
/// 相机侧处理阶段。注意：<see cref="TryProcessFrame"/> 是同步非阻塞；
/// 推理必须由内部异步管道承担。
/// </summary>
public interface ICameraEffectStage : IAsyncDisposable
{
    string ProviderName { get; }
    CameraEffectStatus Status { get; }
    string? StatusDetail { get; }
    event Action<CameraEffectStatus, string?>? StatusChanged;

    /// <summary>
    /// AcceptedInputs should match the provider's AcceptedInputs for the same stage.
    /// </summary>
    FrameSurfaceCapabilities AcceptedInputs { get; }
    FrameSurfaceCapabilities ProducedOutputs { get; }

    ValueTask InitializeAsync(
        int width,
        int height,
        CameraEffectConfig config,
        CancellationToken ct);

    void Reconfigure(CameraEffectConfig config);

    /// <summary>
    /// 提交一帧给处理阶段。pass-through 实现 <paramref name="output"/> 可设为 input。
    /// 返回 true 表示已接受提交，不表示 output 已是当前处理结果。
    /// </summary>
    bool TryProcessFrame(in FrameSurface input, out FrameSurface output);

    double LastLatencyMs { get; }
    long SkippedFrameCount { get; }

    event Action<AiMaskFrame>? LowResMaskAvailable;
}
