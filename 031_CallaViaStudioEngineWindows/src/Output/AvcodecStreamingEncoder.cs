/*
 * Adapts the engine's video encoder interfaces onto an AvcodecStreamingOutput, which encodes and
 * pushes to an RTMP server, so this encoder never yields packets. Initialization starts the output
 * either directly or in a provisional mode gated by a final capability check. Only when that start
 * succeeds is the flag set that lets frames, keyframe requests and audio-flush preparation reach
 * the output. Before that, or after Dispose, frame calls are dropped and report false, while
 * UpdateBitrate throws instead. Start cancellation, the running commit and the video-admission
 * freeze are forwarded without checking either flag.
 */
using System;
using System.Threading.Tasks;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components.Streaming;

namespace CallaVia.Studio.Engine.Windows.Output;

/// <summary>
/// RTMP 推流视频编码器。通过 libavcodec 直编码 h264_mf 硬编码器，输出 FLV 到 RTMP 推送服务器。
/// </summary>
public sealed class AvcodecStreamingEncoder : IVideoEncoder, ICameraProgramTimingVideoEncoder,
    IVideoEncoderAudioFlushBarrier, IVideoEncoderTerminalAdmission, IExternalCommitGatedVideoEncoder,
    IOutputStartPublication, CallaVia.Studio.Engine.Output.IOutputStartCancellation
{
    private readonly AvcodecStreamingOutput _output;
    private readonly StreamingSettings _streamingSettings;
    /// <summary>
    /// Read without locks by each frame entry point; volatile so that a change made by Initialize
    /// or Dispose is seen there.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;

    public AvcodecStreamingEncoder(StreamingSettings settings)
    {
        _streamingSettings = settings ?? throw new ArgumentNullException(nameof(settings));
        _output = new AvcodecStreamingOutput();
    }

    /// <summary>
    /// 测试专用构造函数：注入假的 AvcodecStreamingOutput 实例，绕过 FFmpeg native 库加载。
    /// </summary>
    internal AvcodecStreamingEncoder(AvcodecStreamingOutput output)
    {
        // Marks the encoder ready at once without Initialize, using default settings.
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _streamingSettings = new StreamingSettings();
        _initialized = true;
    }

    public bool SupportsGpuInput => false;

    public void Initialize(EncoderConfig config)
    {
        // Blocks the caller until the output has started; a start failure propagates and leaves
        // the encoder uninitialized.
        InitializeCoreAsync(config, finalCapabilityGate: null).GetAwaiter().GetResult();
    }

    internal void Initialize(EncoderConfig config, Action finalCapabilityGate)
    {
        ArgumentNullException.ThrowIfNull(finalCapabilityGate);
        InitializeCoreAsync(config, finalCapabilityGate).GetAwaiter().GetResult();
    }

    Task IExternalCommitGatedVideoEncoder.InitializeWithExternalCommitGateAsync(
        EncoderConfig config, Action finalCapabilityGate)
    {
        ArgumentNullException.ThrowIfNull(finalCapabilityGate);
        return InitializeCoreAsync(config, finalCapabilityGate);
    }

    void IOutputStartPublication.CommitRunning(Action publishOwnerRunning)
    {
        ArgumentNullException.ThrowIfNull(publishOwnerRunning);
        _output.CommitRunning(publishOwnerRunning);
    }

    public void RequestStartCancellation()
    {
        // There is no initialized check, so a start still running inside InitializeCoreAsync can
        // be asked to stop.
        _output.RequestTerminalStopBeforeJoin();
    }

    private async Task InitializeCoreAsync(EncoderConfig config, Action? finalCapabilityGate)
    {
        // A frame rate of zero or below is rejected before anything starts.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(config.Fps);

        // The settings are cloned so that overriding the frame rate leaves the caller's instance
        // unchanged.
        var effectiveSettings = _streamingSettings.Clone();
        // 使用编码器实际渲染帧率覆盖推流帧率，确保 FLV 时间戳与渲染 PTS 一致
        effectiveSettings.StreamingFrameRate = config.Fps;
        // 不 Dispose StreamingSettings — 调用方（RtmpStreamingCommand/RtmpStandaloneCommand）拥有它
        if (finalCapabilityGate == null)
            await _output.StartAsync(effectiveSettings, config.Width, config.Height)
                .ConfigureAwait(false);
        else
            await _output.StartProvisionalAsync(effectiveSettings, config.Width, config.Height, finalCapabilityGate)
                .ConfigureAwait(false);
        // Set only after the awaited start returns; if the start throws, every frame call stays a
        // no-op.
        _initialized = true;
    }

    public void EncodeGpuFrame(GpuTextureHandle texture, long ptsNs)
    {
    }

    public void EncodeCpuFrame(ReadOnlySpan<byte> data, int width, int height, int stride, long ptsNs)
    {
        if (!_initialized || _disposed) return;
        // The result of TryWriteBgraFrame is discarded, so a rejected BGRA frame goes unreported.
        _output.TryWriteBgraFrame(data, ptsNs);
    }

    /// <summary>
    /// 零拷贝 NV12 输入。硬件合成器的 FullFrame CopyReadback 已经窗口化到 video
    /// 区域，StreamingCommand 也不布局任何额外内容，因此 AvcodecStreamingOutput
    /// 对 NV12 采用恒等变换，不创建等价的 CPU 副本。
    /// </summary>
    public bool TryEncodeNv12Frame(ReadOnlySpan<byte> nv12Data, long ptsNs)
    {
        if (!_initialized || _disposed) return false;
        return _output.TryWriteNv12Frame(nv12Data, ptsNs);
    }

    // 合成器、相机分类器与共享 FFmpeg 编码器共用同一时间域。
    bool ICameraProgramTimingVideoEncoder.TryEncodeTimedNv12Frame(
        ReadOnlySpan<byte> data, in Nv12FrameMetadata metadata)
    {
        return _initialized && !_disposed &&
            _output.TryWriteTimedNv12Frame(data, in metadata);
    }

    public bool TryGetPacket(out EncodedPacket packet)
    {
        // This adapter is fire-and-forget: AvcodecStreamingOutput publishes
        // to the RTMP muxer internally and never exposes encoded packets.
        // The method exists to satisfy the IVideoEncoder contract.
        packet = default;
        return false;
    }

    public void ForceKeyframe()
    {
        if (!_initialized || _disposed) return;
        _output.RequestKeyframe();
    }

    public void UpdateBitrate(int bps)
    {
        if (!_initialized)
            throw new InvalidOperationException("Streaming encoder is not initialized.");
        // Checked after initialization, so an encoder that was never initialized reports that
        // state first, even when it is also disposed.
        ObjectDisposedException.ThrowIf(_disposed, this);
        _output.UpdateBitrate(bps);
    }

    public void InvalidateRefFrames(long firstPtsNs, long lastPtsNs)
    {
    }

    public void Flush()
    {
        if (!_initialized) return;
        // Stops the output synchronously, whether or not Dispose has already run.
        _output.StopAsync().GetAwaiter().GetResult();
    }

    void IVideoEncoderTerminalAdmission.FreezeVideoAdmission()
    {
        _output.FreezeVideoAdmission();
    }

    public void PrepareForAudioFlush()
    {
        if (!_initialized || _disposed) return;
        _output.PrepareForAudioFlush();
    }

    /// <summary>
    /// 暴露底层 AvcodecStreamingOutput 供外部查询运行时状态（如推流降级检测）。
    /// </summary>
    public AvcodecStreamingOutput InnerOutput => _output;

    public void Dispose()
    {
        // Set before the output is disposed, so frame calls that check the flag stop forwarding.
        _disposed = true;
        // StreamingSettings is expected to be owned/disposed by the calling
        // command — we do NOT dispose it here since the command still needs
        // the settings for its own bookkeeping.
        _output.Dispose();
    }
}
