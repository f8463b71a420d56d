/*
 * Adapts the engine's video encoder interfaces onto an AvcodecRecordingOutput, which writes video,
 * an optional subtitle track and audio into one MKV file. Subtitle settings are applied before the
 * output starts, and the start runs either directly or behind a final capability gate. Only after
 * the start completes are the stopwatch started and the initialized flag set. Until then, and
 * after Dispose, frame and reservation calls return false or a default reservation. Accepted NV12
 * frames are counted, and the untimed path logs a progress line every 300 frames.
 */
using System.Diagnostics;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Output;

/// <summary>
/// 视频文件编码器。通过 libavformat 直接复用同一 native MKV muxer 和
/// 视频/字幕/音频三流公开路径。
/// </summary>
public sealed class AvcodecVideoEncoder : IVideoEncoder,
    IProgramFrameNv12Encoder, IProgramFrameCpuEncoder,
    ICameraProgramTimingVideoEncoder, IVideoEncoderAudioFlushBarrier,
    IVideoEncoderTerminalAdmission, CallaVia.Studio.Engine.Interfaces.ISubtitleStreamCapable,
    IExternalCommitGatedVideoEncoder, CallaVia.Studio.Engine.Output.IOutputStartCancellation
{
    private readonly AvcodecRecordingOutput _output;
    private readonly string _outputPath;
    private readonly RecorderSettings _settings;
    /// <summary>
    /// Volatile flags read by each frame entry point without locking.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;
    /// <summary>
    /// Started when initialization completes; it supplies the elapsed seconds for progress logging.
    /// </summary>
    private Stopwatch? _elapsed;
    /// <summary>
    /// Counts NV12 frames that the output accepted on either NV12 path; updated and read with
    /// Interlocked.
    /// </summary>
    private long _encodeCount;

    public AvcodecVideoEncoder(
        string outputPath,
        RecorderSettings? settings = null)
    {
        _outputPath = outputPath;
        _settings = settings ?? new RecorderSettings();
        _output = new AvcodecRecordingOutput();
    }

    /// <summary>
    /// 测试专用构造函数：注入假的 AvcodecRecordingOutput 实例，绕过 FFmpeg native 库加载。
    /// </summary>
    internal AvcodecVideoEncoder(AvcodecRecordingOutput output)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        // No output file, default settings, and ready without Initialize; _elapsed stays null, so
        // progress logging reports 0 seconds.
        _outputPath = string.Empty;
        _settings = new RecorderSettings();
        _initialized = true;
    }

    public bool SupportsGpuInput => false;

    /// <summary>The number of NV12 frames accepted for encoding.</summary>
    internal long AcceptedNv12FrameCount => Interlocked.Read(ref _encodeCount);

    public void Initialize(EncoderConfig config)
    {
        // Blocks until the recording output has started.
        InitializeAsync(config).GetAwaiter().GetResult();
    }

    public Task InitializeAsync(EncoderConfig config)
    {
        return InitializeCoreAsync(config, finalCapabilityGate: null);
    }

    internal Task InitializeAsync(EncoderConfig config, Action finalCapabilityGate)
    {
        ArgumentNullException.ThrowIfNull(finalCapabilityGate);
        return InitializeCoreAsync(config, finalCapabilityGate);
    }

    private async Task InitializeCoreAsync(EncoderConfig config, Action? finalCapabilityGate)
    {
        // 应用字幕流配置
        // 字幕默认 idle — Software 路径调用 WriteSubtitleCue 才会激活。
        if (_settings.EnableSubtitleStream)
        {
            // Only an enabling setting is forwarded here; when it is off, the output keeps its
            // existing subtitle state, which SetSubtitleStreamEnabled can change directly.
            _output.SetSubtitleStreamEnabled(
                true, _settings.SubtitleLanguage, _settings.SubtitleTitle);
        }

        if (finalCapabilityGate == null)
            await _output.StartAsync(_outputPath, config.Width, config.Height, config.Fps, _settings)
                .ConfigureAwait(false);
        else
            await _output.StartAsync(
                    _outputPath, config.Width, config.Height, config.Fps, _settings, finalCapabilityGate)
                .ConfigureAwait(false);
        // Timing starts only once the output is running, so the logged elapsed time leaves out
        // startup.
        _elapsed = Stopwatch.StartNew();
        _initialized = true;
    }

    Task IExternalCommitGatedVideoEncoder.InitializeWithExternalCommitGateAsync(
        EncoderConfig config, Action finalCapabilityGate)
    {
        return InitializeAsync(config, finalCapabilityGate);
    }

    // Terminal adapter cancellation before the recording output has started.
    // No _initialized or _output.StopAsync/Dispose state is required.
    public void RequestStartCancellation()
    {
        _output.RequestStartCancellation();
    }

    // --- ISubtitleStreamCapable 委托方法 ---

    /// <summary>
    /// 配置软件字幕轨的可用性；字幕是否实际写入由逐事件
    /// （<see cref="WriteSubtitleCue"/>）的情况决定。
    /// </summary>
    public void SetSubtitleStreamEnabled(bool enabled,
        string language = "und",
        string title = "Subtitles")
    {
        // Forwards at any time, with no initialized or disposed check.
        _output.SetSubtitleStreamEnabled(enabled, language, title);
    }

    /// <summary>字幕流是否已有 cue 激活。</summary>
    public bool IsSubtitleStreamActive => _output.IsSubtitleStreamActive;

    /// <summary>
    /// 写入一条字幕 cue（UTF-8 text，ProgramTimeNs 起止）。
    /// </summary>
    public bool WriteSubtitleCue(string text, long startNs, long endNs)
        => _output.WriteSubtitleCue(text, startNs, endNs);

    public void EncodeGpuFrame(GpuTextureHandle texture, long ptsNs)
    {
        // CPU 编码器不处理 GPU 帧
    }

    public void EncodeCpuFrame(ReadOnlySpan<byte> data, int width, int height, int stride, long ptsNs)
    {
        if (!_initialized || _disposed) return;
        // CPU frames are neither counted nor logged, and the result of the write is not returned.
        _output.WriteFrameSpan(data, ptsNs);
    }

    /// <summary>
    /// 零拷贝 NV12 输入。NV12 作为合成器运行期唯一合格像素格式，
    /// AvcodecRecordingOutput 对它直接填充调用方 frame（恒等变换）。
    /// </summary>
    public bool TryEncodeNv12Frame(ReadOnlySpan<byte> nv12Data, long ptsNs)
    {
        if (!_initialized || _disposed) return false;
        if (!_output.TryWriteNv12Frame(nv12Data, ptsNs)) return false;
        // Only accepted frames are counted; the 300th, 600th and every later multiple of 300 log
        // their count with the seconds since initialization.
        long count = Interlocked.Increment(ref _encodeCount);
        if (count % 300 == 0)
            DiagnosticsLogger.Frame("VideoEncoder", count, _elapsed?.Elapsed.TotalSeconds ?? 0);
        return true;
    }

    bool ICameraProgramTimingVideoEncoder.TryEncodeTimedNv12Frame(
        ReadOnlySpan<byte> data, in Nv12FrameMetadata metadata)
    {
        if (!_initialized || _disposed) return false;
        // Counted like the untimed path, but this path never writes the periodic log line.
        if (!_output.TryWriteTimedNv12Frame(data, metadata)) return false;
        Interlocked.Increment(ref _encodeCount);
        return true;
    }

    CallaVia.Studio.Engine.Output.ProgramFrameReservation CallaVia.Studio.Engine.Output.IProgramFrameNv12Encoder.TryReserveProgramNv12Frame(
        int width,
        int height,
        long captureTimestampNs,
        CallaVia.Studio.Engine.Output.ProgramFrameSpan programSpan)
    {
        // Returns the default reservation without calling the output, both before initialization
        // and after Dispose.
        if (!_initialized || _disposed) return default;
        return _output.TryReserveProgramNv12Frame(
            width, height, captureTimestampNs, programSpan);
    }

    CallaVia.Studio.Engine.Output.ProgramFrameReservation
        CallaVia.Studio.Engine.Output.IProgramFrameCpuEncoder.TryReserveProgramFrame(
            int width,
            int height,
            int stride,
            long captureTimestampNs,
            CallaVia.Studio.Engine.Output.ProgramFrameSpan programSpan)
    {
        if (!_initialized || _disposed) return default;
        return _output.TryReserveProgramFrame(
            width, height, stride, captureTimestampNs, programSpan);
    }

    public bool TryGetPacket(out EncodedPacket packet)
    {
        packet = default;
        return false;
    }

    public void ForceKeyframe()
    {
        // GOP 结构由 WriteFrame 自动控制
    }

    public void UpdateBitrate(int bps)
    {
        // 录制文件输出不支持动态改变码率
    }

    public void InvalidateRefFrames(long firstPtsNs, long lastPtsNs)
    {
        // No-op for file output.
    }

    public void Flush()
    {
        if (!_initialized) return;
        // The stop task is waited on through the output's WaitForTerminalVideoTask instead of
        // being blocked on here.
        _output.WaitForTerminalVideoTask(_output.StopAsync());
    }

    void IVideoEncoderTerminalAdmission.FreezeVideoAdmission()
    {
        _output.FreezeVideoAdmission();
    }

    /// <summary>
    /// Prepares the recording output for the audio flush that follows.
    /// </summary>
    public void PrepareForAudioFlush()
    {
        // Unlike the frame methods, this forwards without checking _initialized or _disposed.
        _output.PrepareForAudioFlush();
    }

    /// <summary>
    /// 暴露底层 AvcodecRecordingOutput 供外部查询运行时状态和字幕操作。
    /// </summary>
    public AvcodecRecordingOutput InnerOutput => _output;

    public void Dispose()
    {
        // Direct encoder callers normally use Flush() or StopAsync explicitly;
        // fail closed below if neither completed first.
        _output.AssertCanWaitForTerminalVideo();
        _disposed = true;
        _output.Dispose();
    }
}
