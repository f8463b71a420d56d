/*
 * Adapts a platform StreamingOutputBase to the program's video-encoder interfaces. The output does
 * the actual encoding and sending, so this class mostly checks state and forwards calls.
 * Initialization starts the output with a cloned copy of the settings and the config frame rate,
 * and it can optionally pass hardware frames from a GPU preparation step. The volatile
 * _initialized and _disposed flags gate every frame path: before start or after disposal, frames
 * are dropped or reservations come back empty rather than throwing. The color plan is resolved
 * once at construction, and it must match again at preparation and initialization time.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

/// <summary>
/// Packets are written by the output itself, so this encoder never hands packets back to the
/// caller.
/// </summary>
public sealed class CrossPlatformStreamingEncoder : IVideoEncoder,
    IOutputStartCancellation, IProgramFrameCpuEncoder,
    IProgramFrameNv12Encoder, IProgramFrameGpuEncoder,
    IVideoEncoderAudioFlushBarrier,
    IPreparedProgramVideoEncoder
{
    private readonly StreamingOutputBase _output;
    private readonly StreamingSettings _settings;
    private readonly OutputColorPlan _colorPlan;
    /// <summary>
    /// This flag is set only after the output has started. The internal constructor sets it
    /// immediately.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;
    private Stopwatch? _elapsed;
    /// <summary>
    /// Counts NV12 frames accepted through either NV12 path. It is updated with Interlocked so
    /// frame threads and readers of AcceptedNv12FrameCount agree on the value.
    /// </summary>
    private long _encodeCount;
    /// <summary>
    /// Invoked after Flush has stopped the output, if a hook is set.
    /// </summary>
    private Action? _flushStopCompletedForTesting;

    public CrossPlatformStreamingEncoder(StreamingSettings settings)
    {
        _settings = settings;
        _colorPlan = OutputColorPlan.Resolve(settings.Hdr10Output);
        _output = CreatePlatformOutput();
    }

    /// <summary>
    /// Takes an output that has already been built and treats it as started, so frames are accepted
    /// without StartAsync. In that case _elapsed stays null.
    /// </summary>
    internal CrossPlatformStreamingEncoder(
        StreamingOutputBase output,
        StreamingSettings? settings = null)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _settings = settings ?? new StreamingSettings();
        _colorPlan = OutputColorPlan.Resolve(_settings.Hdr10Output);
        _initialized = true;
    }

    /// <summary>
    /// Any platform that is neither Linux nor macOS also gets the Linux output.
    /// </summary>
    private static StreamingOutputBase CreatePlatformOutput()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return new LinuxStreamingOutput();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return new MacStreamingOutput();
        return new LinuxStreamingOutput();
    }

    public StreamingOutputBase InnerOutput => _output;
    public bool SupportsGpuInput => false;
    OutputColorPlan IProgramFrameGpuEncoder.ColorPlan => _colorPlan;

    internal long AcceptedNv12FrameCount => Interlocked.Read(ref _encodeCount);

    public void Initialize(EncoderConfig config)
    {
        InitializeAsync(config).GetAwaiter().GetResult();
    }

    public Task InitializeAsync(EncoderConfig config)
    {
        return InitializeAsync(config, default, default);
    }

    /// <summary>
    /// GPU preparation is offered only on the Linux output and only when the preferred encoder
    /// calls for it, with H.264 allowed.
    /// </summary>
    bool IPreparedProgramVideoEncoder.WantsGpuPreparation =>
        _output is LinuxStreamingOutput &&
        ProgramGpuInputFactory.WantsGpuPreparation(_settings.PreferredEncoder, allowH264: true);

    IProgramEncoderPreparation? IPreparedProgramVideoEncoder.PrepareGpuInput(
        ICompositorBackend backend,
        int width,
        int height,
        OutputColorPlan colorPlan)
    {
        // The plan is checked here, before any GPU resources are created, and HDR is refused at
        // this stage as well.
        if (colorPlan != _colorPlan)
        {
            throw new InvalidOperationException(
                "Program and streaming color plans differ before preparation.");
        }
        if (colorPlan.IsHdr)
        {
            throw new NotSupportedException(
                "Portable HDR10 streaming transport remains unqualified; refusing preparation before connect.");
        }
        return ProgramGpuInputFactory.PrepareGpuInput(
            backend, width, height, colorPlan, _settings.PreferredEncoder, allowH264: true);
    }

    async Task IPreparedProgramVideoEncoder.InitializePreparedAsync(
        EncoderConfig config,
        IProgramEncoderPreparation? preparation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A preparation is accepted only when this encoder would have asked for one. A null
        // preparation always passes.
        if (preparation != null && !((IPreparedProgramVideoEncoder)this).WantsGpuPreparation)
        {
            throw new NotSupportedException(
                "The selected streaming output does not accept a prepared GPU context.");
        }
        if (preparation != null && preparation.ColorPlan != _colorPlan)
        {
            throw new InvalidOperationException(
                "The prepared Program color plan does not match the streaming encoder.");
        }
        // The prepared frames are disposed when this method returns, after the output's start has
        // completed.
        using var frames = PreparedHardwareEncoderFrames.Create(
            preparation, config.Width, config.Height, _colorPlan);
        await InitializeAsync(config, frames, cancellationToken).ConfigureAwait(false);
    }

    internal async Task InitializeAsync(
        EncoderConfig config,
        PreparedHardwareEncoderFrames? preparedFrames,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(config.Fps);
        // Working on a clone means setting StreamingFrameRate below does not change the shared
        // settings object. The color plan is checked again in case Hdr10Output changed since
        // construction.
        var settings = _settings.Clone();
        if (OutputColorPlan.Resolve(settings.Hdr10Output) != _colorPlan)
        {
            throw new InvalidOperationException(
                "Streaming color settings changed after this encoder was created.");
        }
        settings.StreamingFrameRate = config.Fps;
        // Start is requested before cancellation is registered, so a token that is cancelled
        // during the start asks the output to abort via RequestStartCancellation. The registration
        // is removed when the method exits.
        var startTask = _output.StartAsync(
            settings, config.Width, config.Height, preparedFrames);
        using var cancellationRegistration = cancellationToken.UnsafeRegister(
            static state =>
            {
                ((StreamingOutputBase)state!).RequestStartCancellation();
            },
            _output);
        await startTask.ConfigureAwait(false);
        // If the token was cancelled while the start completed successfully, this throws, and the
        // encoder stays uninitialized.
        cancellationToken.ThrowIfCancellationRequested();
        _elapsed = Stopwatch.StartNew();
        _initialized = true;
    }

    public void EncodeGpuFrame(GpuTextureHandle texture, long ptsNs)
    {
        throw new NotSupportedException(
            "Portable GPU input requires an epoch-bound program surface, not a borrowed texture handle.");
    }

    IProgramFrameGpuInput? IProgramFrameGpuEncoder.TryCreateProgramGpuInput(
        ICompositorBackend backend)
    {
        // Returns null instead of throwing, so callers can fall back to CPU frames when not
        // running.
        if (!_initialized || _disposed)
        {
            return null;
        }
        return _output.TryCreateProgramGpuInput(backend);
    }

    /// <summary>
    /// Frames that arrive before initialization or after disposal are dropped silently. The BGRA
    /// buffer size is validated before the write is queued.
    /// </summary>
    public void EncodeCpuFrame(ReadOnlySpan<byte> data, int width, int height, int stride, long ptsNs)
    {
        if (!_initialized || _disposed) return;
        _output.ValidatePackedBgraInput(width, height, stride, data.Length);
        _output.WriteFrameAsync(data, false, ptsNs);
    }

    ProgramFrameReservation IProgramFrameCpuEncoder.TryReserveProgramFrame(
        int width,
        int height,
        int stride,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        if (!_initialized || _disposed)
        {
            return default;
        }
        return _output.TryReserveProgramFrame(
            width, height, stride, captureTimestampNs, programSpan);
    }

    /// <summary>
    /// Only reservations that are valid count as accepted frames.
    /// </summary>
    ProgramFrameReservation IProgramFrameNv12Encoder.TryReserveProgramNv12Frame(
        int width,
        int height,
        long captureTimestampNs,
        ProgramFrameSpan programSpan)
    {
        if (!_initialized || _disposed)
        {
            return default;
        }
        var reservation = _output.TryReserveProgramNv12Frame(
            width, height, captureTimestampNs, programSpan);
        if (reservation.IsValid)
        {
            ReportNv12Admission();
        }
        return reservation;
    }

    public bool TryEncodeNv12Frame(ReadOnlySpan<byte> nv12Data, long ptsNs)
    {
        if (!_initialized || _disposed)
            return false;
        if (!_output.TryWriteNv12Frame(nv12Data, ptsNs))
            return false;
        ReportNv12Admission();
        return true;
    }

    /// <summary>
    /// A log line is written at counts of 300, 600, 900 and so on. The elapsed time reads as 0 when
    /// no stopwatch exists.
    /// </summary>
    private void ReportNv12Admission()
    {
        var count = Interlocked.Increment(ref _encodeCount);
        if (count % 300 == 0)
        {
            DiagnosticsLogger.Frame("StreamEncoder", count, _elapsed?.Elapsed.TotalSeconds ?? 0);
        }
    }

    public bool TryGetPacket(out EncodedPacket packet)
    {
        packet = default;
        return false;
    }

    public void ForceKeyframe()
    {
        if (!_initialized || _disposed) return;
        _output.RequestKeyframe();
    }

    /// <summary>
    /// Unlike the frame paths, this throws when disposed or not yet started rather than ignoring
    /// the call.
    /// </summary>
    public void UpdateBitrate(int bps)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_initialized)
        {
            throw new InvalidOperationException(
                "The streaming encoder has not been initialized.");
        }
        _output.UpdateBitrate(bps);
    }

    public void InvalidateRefFrames(long firstPtsNs, long lastPtsNs) { }

    /// <summary>
    /// Does nothing before initialization. Otherwise it blocks until the output has stopped, then
    /// runs the hook if one is set.
    /// </summary>
    public void Flush()
    {
        if (!_initialized)
        {
            return;
        }
        _output.StopAsync().GetAwaiter().GetResult();
        Volatile.Read(ref _flushStopCompletedForTesting)?.Invoke();
    }

    void IVideoEncoderAudioFlushBarrier.PrepareForAudioFlush()
    {
        _output.PrepareForAudioFlush();
    }

    public void RequestStartCancellation()
    {
        _output.RequestStartCancellation();
    }

    /// <summary>
    /// The output's check runs before _disposed is set. After that point, the frame paths drop
    /// their input.
    /// </summary>
    public void Dispose()
    {
        _output.AssertCanWaitForTerminalVideo(true);
        _disposed = true;
        _output.Dispose();
    }
}
