/*
 * Wraps a platform-chosen AvcodecRecordingOutputBase behind several encoder interfaces: a
 * constructor creates or adopts the output, InitializeAsync starts it, and the frame methods
 * forward CPU, NV12 and reserved program frames to it only while initialized and not disposed.
 * Flush stops the output, while TryGetPacket, ForceKeyframe, UpdateBitrate and InvalidateRefFrames
 * return nothing or do nothing. Dispose lets exactly one caller own teardown. Concurrent callers
 * block until that teardown ends and then rethrow the owner's captured failure. An async-local
 * scope chain lets calls made inside the owner's own teardown return at once instead of waiting on
 * themselves.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Кроссплатформенный видео кодировщик
/// Автоматически определяет ОС и использует правильный кодировщик
/// </summary>
public sealed class CrossPlatformVideoEncoder : IVideoEncoder, IProgramFrameCpuEncoder, IProgramFrameNv12Encoder,
    IProgramFrameGpuEncoder, IVideoEncoderAudioFlushBarrier, IPreparedProgramVideoEncoder
{
    private readonly AvcodecRecordingOutputBase _output;
    private readonly string _outputPath;
    private readonly RecorderSettings _settings;
    private readonly OutputColorPlan _colorPlan;

    /// <summary>
    /// Both flags are volatile because frame methods read them from other threads without taking a
    /// lock.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;
    /// <summary>
    /// Moved from 0 to 1 once by CompareExchange in Dispose, so only the winning caller runs
    /// teardown.
    /// </summary>
    private int _disposeState;
    // 0 = не начат; 1 = logical dispose владеет teardown-ом.
    private ExceptionDispatchInfo _disposeFailure;
    /// <summary>
    /// Invoked by a non-owning Dispose caller just before it blocks on _disposeCompletion.
    /// </summary>
    private Action _disposeJoinEnteredForTesting;
    private Stopwatch? _elapsed;
    /// <summary>
    /// Counts admitted NV12 frames, updated with Interlocked so concurrent producers are not lost.
    /// </summary>
    private long _encodeCount;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting continuations from running inline on the owner
    /// thread inside Dispose's finally block.
    /// </summary>
    private readonly TaskCompletionSource _disposeCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards _disposeFailure between the owner's write and the waiters' reads.
    /// </summary>
    private readonly Lock _disposeGate = new();

    /// <summary>
    /// One link in an async-local chain that marks the current flow as running Dispose for Owner;
    /// Parent keeps outer scopes when one encoder's teardown disposes another.
    /// </summary>
    private sealed class DisposeOwnerScope
    {
        /// <summary>
        /// 1 while the owner's Dispose runs. Child flows that inherited this scope through the
        /// AsyncLocal keep the object, so clearing the flag is what stops them from counting as
        /// owner.
        /// </summary>
        private int _active;

        public DisposeOwnerScope(CrossPlatformVideoEncoder owner, DisposeOwnerScope? parent)
        {
            _active = 1;
            Owner = owner;
            Parent = parent;
        }

        internal bool IsActive => Volatile.Read(ref _active) != 0;
        internal CrossPlatformVideoEncoder Owner { get; }
        internal DisposeOwnerScope? Parent { get; }
        internal void Deactivate() => Volatile.Write(ref _active, 0);
    }

    private static readonly AsyncLocal<DisposeOwnerScope?> s_disposeOwnerScope = new();

    /// <summary>Создает кроссплатформенный кодировщик</summary>
    public CrossPlatformVideoEncoder(string outputPath, RecorderSettings? settings = null)
    {
        _outputPath = outputPath;
        _settings = settings ?? new RecorderSettings();
        // Resolved once here; InitializeAsync resolves it again and throws if the HDR setting
        // changed in between.
        _colorPlan = OutputColorPlan.Resolve(_settings.Hdr10Output);
        _output = CreatePlatformOutput();
    }

    /// <summary>Adopt an already started recording output for offline export muxing.</summary>
    internal CrossPlatformVideoEncoder(AvcodecRecordingOutputBase output)
    {
        // The adopted output is already started, so _initialized is set at once; _elapsed stays
        // null and frame logging reports 0 seconds.
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _outputPath = string.Empty;
        _settings = new RecorderSettings();
        _colorPlan = _output.ColorPlan;
        _initialized = true;
    }

    /// <summary>
    /// Linux gets LinuxRecordingOutput and OSX gets MacRecordingOutput; any other platform also
    /// falls back to LinuxRecordingOutput.
    /// </summary>
    private static AvcodecRecordingOutputBase CreatePlatformOutput()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return new LinuxRecordingOutput();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return new MacRecordingOutput();
        return new LinuxRecordingOutput();
    }

    /// <summary>
    /// Внутренний AVCodec-based output. Экспортируется для интеграции с AudioEncoder:
    /// каждый аудио-сэмпл проходит через лок вместе с видео-кадрами, иначе видео энкодер
    /// стомпит LastPacketPts слитым PTS'ом с аудио энкодера.
    /// </summary>
    public AvcodecRecordingOutputBase InnerOutput => _output;

    /// <summary>
    /// Borrowed texture input is refused (EncodeGpuFrame throws); GPU frames go through
    /// TryCreateProgramGpuInput instead.
    /// </summary>
    public bool SupportsGpuInput => false;
    OutputColorPlan IProgramFrameGpuEncoder.ColorPlan => _colorPlan;

    internal long AcceptedNv12FrameCount => Interlocked.Read(ref _encodeCount);

    public void Initialize(EncoderConfig config) =>
        InitializeAsync(config).GetAwaiter().GetResult();

    public Task InitializeAsync(EncoderConfig config) =>
        InitializeAsync(config, null);

    /// <summary>
    /// True only for the Linux output, and only when the factory wants preparation for the
    /// configured hardware encoder settings.
    /// </summary>
    bool IPreparedProgramVideoEncoder.WantsGpuPreparation =>
        _output is LinuxRecordingOutput
        && ProgramGpuInputFactory.WantsGpuPreparation(_settings.HardwareEncoder, _settings.AutoHardwareAcceleration);

    IProgramEncoderPreparation IPreparedProgramVideoEncoder.PrepareGpuInput(
        ICompositorBackend backend, int width, int height, OutputColorPlan colorPlan)
    {
        if (colorPlan != _colorPlan)
            throw new InvalidOperationException(
                "Program and recording color plans differ before preparation.");
        // An HDR plan with a named hardware encoder must use hevc_nvenc or hevc_vaapi; an empty or
        // whitespace name skips this check.
        if (_colorPlan.IsHdr && !string.IsNullOrWhiteSpace(_settings.HardwareEncoder)
            && _settings.HardwareEncoder is not ("hevc_nvenc" or "hevc_vaapi"))
            throw new NotSupportedException("HDR10 preparation requires HEVC Main10 NVENC or VAAPI.");
        return ProgramGpuInputFactory.PrepareGpuInput(backend, width, height, colorPlan,
            _settings.HardwareEncoder, _settings.AutoHardwareAcceleration);
    }

    async Task IPreparedProgramVideoEncoder.InitializePreparedAsync(
        EncoderConfig config, IProgramEncoderPreparation preparation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IPreparedProgramVideoEncoder prepared = this;
        // A preparation is accepted only when WantsGpuPreparation is true and its color plan
        // matches; a null preparation passes both checks.
        if (preparation is not null && !prepared.WantsGpuPreparation)
            throw new NotSupportedException(
                "The selected recording output does not accept a prepared GPU context.");
        if (preparation is not null && preparation.ColorPlan != _colorPlan)
            throw new InvalidOperationException(
                "The prepared Program color plan does not match the recording encoder.");

        // The frames object lives only for the duration of the start call and is disposed in the
        // finally block whether the start succeeds or throws.
        PreparedHardwareEncoderFrames? frames =
            PreparedHardwareEncoderFrames.Create(preparation, config.Width, config.Height, _colorPlan);
        try
        {
            await InitializeAsync(config, frames, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ((IDisposable?)frames)?.Dispose();
        }
    }

    /// <summary>
    /// Starts the platform recording output for the given configuration,
    /// optionally with prepared hardware encoder frames.
    /// </summary>
    internal async Task InitializeAsync(
        EncoderConfig config,
        global::CallaVia.Studio.Engine.FFmpeg.Components.PreparedHardwareEncoderFrames? preparedFrames,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Disposal is checked before and after the awaited start, so a Dispose that lands during
        // StartAsync makes this throw and leaves _initialized false.
        if (OutputColorPlan.Resolve(_settings.Hdr10Output) != _colorPlan)
            throw new InvalidOperationException(
                "Recording color settings changed after this encoder was created.");
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _output.StartAsync(_outputPath, config.Width, config.Height, config.Fps,
                _settings, preparedFrames, _colorPlan).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _elapsed = Stopwatch.StartNew();
        _initialized = true;
    }

    public void EncodeGpuFrame(GpuTextureHandle texture, long ptsNs)
    {
        throw new NotSupportedException("Portable GPU input requires an epoch-bound program surface, not a borrowed texture handle.");
    }

    IProgramFrameGpuInput? IProgramFrameGpuEncoder.TryCreateProgramGpuInput(ICompositorBackend backend)
    {
        if (!_initialized || _disposed)
            return null;
        return _output.TryCreateProgramGpuInput(backend);
    }

    public void EncodeCpuFrame(ReadOnlySpan<byte> data, int width, int height, int stride, long ptsNs)
    {
        // Frames that arrive before initialization or after dispose are dropped silently; a size
        // or stride mismatch is reported by the output's validation.
        if (!_initialized || _disposed) return;
        _output.ValidatePackedBgraInput(width, height, stride, data.Length);
        _output.WriteFrameAsync(data, false, ptsNs);
    }

    ProgramFrameReservation IProgramFrameNv12Encoder.TryReserveProgramNv12Frame(
        int width, int height, long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        if (!_initialized || _disposed)
            return default;
        ProgramFrameReservation reservation =
            _output.TryReserveProgramNv12Frame(width, height, captureTimestampNs, programSpan);
        // Only valid reservations count toward the admission total.
        if (reservation.IsValid)
            ReportNv12Admission();
        return reservation;
    }

    /// <summary>Direct encode of an already-prepared NV12 buffer. Drops if the worker is busy.</summary>
    public bool TryEncodeNv12Frame(ReadOnlySpan<byte> nv12Data, long ptsNs)
    {
        if (!_initialized || _disposed)
            return false;

        if (!_output.TryWriteNv12Frame(nv12Data, ptsNs))
            return false;

        ReportNv12Admission();
        return true;
    }

    private void ReportNv12Admission()
    {
        // Logs on every 300th admitted frame, for example at n = 300 and n = 600, with the elapsed
        // seconds since start or 0 when there is no stopwatch.
        long n = Interlocked.Increment(ref _encodeCount);
        if (n % 300 == 0)
            DiagnosticsLogger.Frame("VideoEncoder", n, _elapsed?.Elapsed.TotalSeconds ?? 0);
    }

    ProgramFrameReservation IProgramFrameCpuEncoder.TryReserveProgramFrame(
        int width, int height, int stride, long captureTimestampNs, ProgramFrameSpan programSpan)
    {
        if (!_initialized || _disposed)
            return default;
        return _output.TryReserveProgramFrame(width, height, stride, captureTimestampNs, programSpan);
    }

    /// <summary>
    /// Always returns false with a default packet; this encoder never hands packets to the caller.
    /// </summary>
    public bool TryGetPacket(out EncodedPacket packet)
    {
        packet = default;
        return false;
    }

    public void ForceKeyframe()
    {
    }

    public void UpdateBitrate(int bps)
    {
    }

    public void InvalidateRefFrames(long firstPtsNs, long lastPtsNs)
    {
        // No-op by design.
    }

    /// <summary>
    /// Blocks on StopAsync; does nothing before initialization and does not check _disposed.
    /// </summary>
    public void Flush()
    {
        if (!_initialized) return;
        _output.StopAsync().GetAwaiter().GetResult();
    }

    void IVideoEncoderAudioFlushBarrier.PrepareForAudioFlush() =>
        _output.PrepareForAudioFlush();

    /// <summary>Join-observation seam. Production code must not set this.</summary>
    internal void SetDisposeJoinEnteredHandlerForTesting(Action handler)
    {
        _disposeJoinEnteredForTesting = handler
            ?? throw new ArgumentNullException(nameof(handler));
    }

    public void Dispose()
    {
        // Callers outside the owner's flow first go through the output's wait assertion, which can
        // throw before any dispose state changes.
        if (!IsLogicalDisposeOwner())
            _output.AssertCanWaitForTerminalVideo(allowFaultedOwnerExit: true);
        // Losing the exchange means another caller already owns teardown.
        if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
        {
            // Реентрантный аудио callback, занявший pipeline lock именно здесь,
            // владеет teardown внешнего Dispose и должен тихо отпустить lock,
            // иначе возникает ложный deadlock.
            if (IsLogicalDisposeOwner())
                return;
            // The non-owner blocks synchronously until the owner's finally block completes the
            // task.
            Volatile.Read(ref _disposeJoinEnteredForTesting)?.Invoke();
            _disposeCompletion.Task.GetAwaiter().GetResult();
            // Аудио и source/control могут одновременно войти в Dispose.
            // Невладелец обязан разделить терминальный fault, а не потерять его.
            RethrowDisposeFailureIfAny();
            return;
        }

        // The owner pushes its scope and keeps the previous one so it can restore it afterwards.
        DisposeOwnerScope? previousScope = s_disposeOwnerScope.Value;
        var ownerScope = new DisposeOwnerScope(this, previousScope);
        s_disposeOwnerScope.Value = ownerScope;
        ExceptionDispatchInfo? failure = null;
        try
        {
            // Set before the output is disposed so frame methods on other threads start returning
            // early.
            _disposed = true;
            _output.Dispose();
        }
        catch (Exception ex)
        {
            // The captured failure is rethrown to the owner and later replayed to every waiting
            // caller.
            failure = ExceptionDispatchInfo.Capture(ex);
            throw;
        }
        finally
        {
            // Order matters: the failure is stored, the scope is deactivated and restored, and
            // only then is completion signalled, so woken waiters always see the final failure
            // value.
            using (_disposeGate.EnterScope())
                _disposeFailure = failure;
            ownerScope.Deactivate();
            s_disposeOwnerScope.Value = previousScope;
            _disposeCompletion.TrySetResult();
        }
    }

    private bool IsLogicalDisposeOwner()
    {
        // Walks from the innermost scope outward. For example, if A's teardown disposes B, the
        // chain is B then A, and a reentrant A.Dispose inside it finds A's active scope.
        for (DisposeOwnerScope scope = s_disposeOwnerScope.Value; scope is not null; scope = scope.Parent)
        {
            if (scope.IsActive && ReferenceEquals(scope.Owner, this))
                return true;
        }
        return false;
    }

    private void RethrowDisposeFailureIfAny()
    {
        ExceptionDispatchInfo? failure;
        using (_disposeGate.EnterScope())
            failure = _disposeFailure;
        // ExceptionDispatchInfo.Throw keeps the owner's original stack trace.
        failure?.Throw();
    }
}
