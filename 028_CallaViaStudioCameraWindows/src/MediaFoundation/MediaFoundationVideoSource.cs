using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Core.Media;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

/// <summary>
/// The capture graph that does not go through FFmpeg or DirectShow: Media Foundation opens the device
/// through <see cref="MediaFactory.MFCreateDeviceSource"/>, takes the format from the camera's native
/// types, applies rotation declared by MF_MT_VIDEO_ROTATION, and takes the frames through the
/// reader's async callback.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MediaFoundationVideoSource : ICameraD3D11FrameLeaseSource,
    ICameraPathTelemetrySource, ICameraD3D11DeviceConfigurable, IDisposable
{
    public const CameraCaptureSettings SupportedSettings = CameraCaptureSettings.Resolution
        | CameraCaptureSettings.FrameRate
        | CameraCaptureSettings.WhiteBalance
        | CameraCaptureSettings.Exposure
        | CameraCaptureSettings.ColorCorrection
        | CameraCaptureSettings.Vignetting;

    private const int WatchdogIntervalMs = 1000;
    private const int DrainTimeoutMs = 2000;
    // DXGI formats of a texture the reader may hand out.
    private const int DxgiFormatNv12 = 103;
    private const int DxgiFormatB8G8R8A8 = 87;
    private const int DxgiFormatB8G8R8X8 = 88;
    // The OS refused this process access to the camera.
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    private const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    private const int MF_E_SHUTDOWN = unchecked((int)0xC00D3E85);

    private readonly string _name;
    private readonly string _symbolicLink;
    private readonly string _devicePath;
    // What the caller asked for, and what the format's UVC frame descriptor advertises (0 when
    // unknown): MfCapturePolicy takes a native type that matches both, and FPS is the fallback
    // when the render rate has to be resolved against the cadence the camera can pace.
    private readonly int _requestedWidth;
    private readonly int _requestedHeight;
    private readonly double _formatFps;
    private readonly string _requestedSubtype;
    private readonly PinnedCameraFrameRing _ring;
    private readonly CameraGpuPathTelemetry _telemetry = new(CameraCaptureBackend.MediaFoundation);
    private readonly CaptureHealth _health = new();
    private long _reportedRotation;
    private int _rotation;
    private MfReaderTuning _readerTuning;

    /// <summary>The binding this source renders on, packaged so publication is one atomic step.</summary>
    private sealed record BindingPublication(CameraD3D11DeviceBinding Binding);

    private readonly CameraRecoveryDispatchGate _recoveryDispatch = new();
    private MfCaptureSession? _session;
    private CameraCaptureOptions _options = CameraCaptureOptions.Default;
    private readonly Lock _controlLock = new();
    private Timer? _watchdog;
    private bool _watchdogWasCreated;
    private long _watchdogStopVersion;
    // One lifetime per watchdog generation. Dispose's stop ticket is waited after the control lock,
    // so the previous timer can no longer replace a closed ticket or overlap a disposed native state.
    private CameraWatchdogLifetime _watchdogLifetime = new();
    private int _watchdogBusy;
    private volatile bool _started;
    private volatile bool _disposed;
    private int _width;
    private int _height;
    private long _frameCount;
    private volatile bool _retirementBlocked;

    public MediaFoundationVideoSource(Camera.FFmpeg.Device device, Format format, string symbolicLink)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentException.ThrowIfNullOrWhiteSpace(symbolicLink);
        _name = device.Name;
        _symbolicLink = symbolicLink;
        _devicePath = device.Path;
        _requestedWidth = format.Width;
        _requestedHeight = format.Height;
        _formatFps = format.MaxFPS;
        _requestedSubtype = MfCapturePolicy.SubtypeOf(format);
        // Until a type is negotiated, the size defaults to 1920x1080 when the format gives none,
        // so the ring gets a nonzero size.
        _width = format.Width > 0 ? format.Width : 1920;
        _height = format.Height > 0 ? format.Height : 1080;
        // The ring is created once here and reopened on each Start, so readers keep one ring
        // object across restarts.
        _ring = new PinnedCameraFrameRing(4, 8, _telemetry);
    }

    public CameraCaptureOptions Options
    {
        get => _options;
        set
        {
            using var _ = _controlLock.EnterScope();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Options are read only while opening, so a change after Start would not reach the
            // running session.
            if (_started) throw new InvalidOperationException(
                "Media Foundation capture options can only change before Start.");
            _options = value;
        }
    }

    public MfReaderTuning ReaderTuning
    {
        get => _readerTuning;
        set
        {
            using var _ = _controlLock.EnterScope();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started) throw new InvalidOperationException(
                "Media Foundation reader tuning can only change before Start.");
            _readerTuning = value;
        }
    }

    public event Action<nint, int, int, bool, bool, long>? FrameCaptured;
    public event Action<long>? D3D11FrameCaptured;
    private BindingPublication _binding = new(default);
    public event Action<string>? DeviceLost;
    public event Action? DeviceRestored;
    // The watchdog has stopped trying — the user must restart the source.
    public event Action<string>? RecoveryExhausted;

    public bool IsRunning => _started;
    public int Width => Volatile.Read(ref _width);
    public int Height => Volatile.Read(ref _height);
    public long FrameCount => Interlocked.Read(ref _frameCount);
    public CameraGpuPathTelemetry GpuTelemetry => _telemetry;
    public VideoRotation CurrentRotation => (VideoRotation)Volatile.Read(ref _rotation);
    public CameraGpuRouteSnapshot GpuRoute => _telemetry.CurrentRoute;
    /// <summary>
    /// Reads the session once; a null session or null GPU frames gives version 0.
    /// </summary>
    public long D3D11FrameVersion => Volatile.Read(ref _session)?.GpuFrames?.D3D11FrameVersion ?? 0;
    internal long FrameVersion => _ring.FrameVersion;
    internal bool TryEnterFrame(long expectedFrameVersion,
        out PinnedCameraFrameReadAccess access) =>
        _ring.TryEnterRead(expectedFrameVersion, out access);
    internal bool TryEnterOwnerFrame(long expectedFrameVersion,
        out PinnedCameraFrameReadAccess access) =>
        _ring.TryEnterProducerRead(expectedFrameVersion, out access);
    internal void ExitFrame(in PinnedCameraFrameLeaseIdentity identity) => _ring.ExitRead(identity);

    public bool TryEnterD3D11FrameRead(long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding, out CameraD3D11FrameReadAccess access)
    {
        var session = Volatile.Read(ref _session);
        if (session?.GpuFrames is { } gpu)
            return gpu.TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);
        access = default;
        return false;
    }

    public CameraGpuPathSnapshot GetGpuPathSnapshot() => _telemetry.Snapshot();

    public void SetRecoveryDispatcher(Func<Action, bool>? dispatcher) =>
        _recoveryDispatch.Configure(dispatcher);

    public void SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
    {
        // An unchanged binding is ignored; publishing a new record lets readers take binding and
        // device in one read.
        if (Volatile.Read(ref _binding).Binding == binding) return;
        Volatile.Write(ref _binding, new BindingPublication(binding));
        if (!_started) return;
        // Frames from the old device are revoked before reconnecting; an unavailable binding is
        // reported as device removal, otherwise as a runtime fault.
        Volatile.Read(ref _session)?.GpuFrames?.Revoke(
            binding, binding.IsAvailable
                ? CameraGpuFallbackReason.RuntimeFault
                : CameraGpuFallbackReason.DeviceRemoved);
        var owner = WatchdogLifetime;
        // The reconnect goes through the same dispatch gate as the watchdog, so it cannot overlap
        // a watchdog reconnect on the same session.
        var result = _recoveryDispatch.TryDispatch(
            () => RunRecovery(owner, CaptureWatchdogAction.Reconnect, attempt: 0));
        if (result is CameraRecoveryDispatchResult.Rejected or CameraRecoveryDispatchResult.Rejoined)
            Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: device change not applied " +
                $"({result}); frames resume after the next reopen.");
    }

    public void Start()
    {
        CameraWatchdogLifetime watchdogLifetime;
        string? openError;
        lock (_controlLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second Start while running is a no-op and opens nothing.
            if (_started) return;
            // BeginWatchdogGeneration first closes this source's prior timer or ticket — including a
            // failed reopen watchdog — so a parked subscriber cannot replace the ticket below.
            watchdogLifetime = BeginWatchdogGeneration();
            _health.Reset(Environment.TickCount64);
            openError = OpenSession(openRing: true);
            if (openError is null)
            {
                _started = true;
                // The timer's state is the generation taken above, so ticks of an older generation
                // cannot act on this one.
                _watchdog = new Timer(WatchdogTick, watchdogLifetime,
                    WatchdogIntervalMs, WatchdogIntervalMs);
                _watchdogWasCreated = true;
            }
            else
                // A failed activation owns no frame publication for its lifetime. Block re-entry
                // until Start/Stop closes a fresh ring generation.
                _ring.CloseAdmission();
        }
        if (openError != null)
        {
            // Retirement blocked by a session that did not stop in time cannot clear within a
            // reconnect ladder, so the source gives up at once.
            if (_retirementBlocked)
            {
                // Retirement authority has the stated two-second bound. Escalate immediately instead
                // of waiting two seconds for each clean and blocked open attempt in the last ladder.
                GiveUpRecovery(watchdogLifetime, openError);
                return;
            }
            Trace.TraceWarning("[MediaFoundationVideoSource] " + openError);
            NotifyFailure(watchdogLifetime, openError);
        }
    }

    public void Stop()
    {
        CameraWatchdogLifetime watchdogLifetime;
        ExceptionDispatchInfo? captured = null;
        lock (_controlLock)
        {
            // Reopen also rechecks this version while holding the lock. Advance it before taking
            // the watchdog ticket so GiveUpRecovery cannot later reclose and complete a shutdown.
            Interlocked.Increment(ref _watchdogStopVersion);
            _started = false;
            // A busy reopen-ladder tick may resume before CloseSession acquires the lock. Closing
            // ring admission and invalidating its generation first makes that tick's start check fail.
            _ring.CloseAdmission();
            watchdogLifetime = CloseWatchdog();
            try { CloseSession(); }
            catch (Exception ex) { captured = ExceptionDispatchInfo.Capture(ex); }
        }
        // The drain runs outside the control lock, so a tick blocked on the lock can finish and
        // the wait does not deadlock.
        try { watchdogLifetime.WaitForDrain(); }
        catch (Exception ex) when (captured != null)
        {
            Trace.TraceError("[MediaFoundationVideoSource] Watchdog drain also failed: {0}", ex);
        }
        // A close failure is rethrown after the drain, with its original stack; a drain failure is
        // only logged when a close failure exists.
        captured?.Throw();
    }

    public void Dispose()
    {
        // Disposing from a watchdog callback would wait for its own execution to drain and never
        // return.
        if (WatchdogLifetime.IsExecutingOnCurrentThread)
            throw new InvalidOperationException(
                "Dispose must run after the watchdog subscriber returns; Stop may defer its own join.");
        // _disposed is set under the lock before Stop, so any generation check afterwards fails
        // authority and no recovery reopens the device.
        using (_controlLock.EnterScope()) _disposed = true;
        Stop();
        _ring.Dispose();
    }

    internal CameraWatchdogLifetime WatchdogLifetime =>
        Volatile.Read(ref _watchdogLifetime);

    // The documented activation and recovery points retire every earlier owner/timer before a
    // generation can be replaced. Stop deliberately remains closed until the next Start/restart.
    internal CameraWatchdogLifetime BeginWatchdogGeneration()
    {
        using var _ = _controlLock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The previous generation must be fully drained before a new one is published;
        // RequireDrained throws otherwise.
        CloseWatchdog().RequireDrained();
        var next = new CameraWatchdogLifetime();
        Volatile.Write(ref _watchdogLifetime, next);
        _watchdogWasCreated = false;
        return next;
    }

    private CameraWatchdogLifetime CloseWatchdog()
    {
        var watchdogLifetime = WatchdogLifetime;
        // A generation closed before its timer existed only needs its ticket closed; otherwise the
        // timer is retired with the ticket.
        if (!_watchdogWasCreated && !watchdogLifetime.IsClosed)
            watchdogLifetime.CloseBeforeTimerCreation();
        else
            watchdogLifetime.CloseAndRetire(_watchdog);
        _watchdog = null;
        return watchdogLifetime;
    }
    private bool HasWatchdogAuthority(CameraWatchdogLifetime owner) =>
        !_disposed && owner == WatchdogLifetime && !owner.IsClosed;

    /// <summary>Reports a failure iff the watchdog generation still owns this source.</summary>
    private void NotifyFailure(CameraWatchdogLifetime owner, string message)
    {
        // Failures are reported only while the generation still owns the source, so a stale reopen
        // never raises DeviceLost after Stop or a restart.
        if (!owner.TryEnter(out var execution)) return;
        using (execution)
            if (HasWatchdogAuthority(owner)) DeviceLost?.Invoke(message);
    }

    private string? OpenSession(bool openRing = false
    )
    {
        // A rejected reservation is ambiguous after a close timeout. Re-evaluate the retained
        // generation on every recovery attempt; the registry clears this once its deadline elapses.
        _retirementBlocked = false;
        // The reservation is taken before any native work; a device held by another session or a
        // retained earlier session fails here without opening the camera.
        if (!MfSessionDeviceReservation.TryReserve(
                _symbolicLink, _devicePath, _name, out var deviceReservation, out bool retirementBlocked))
        {
            // The flag is reset on each attempt and set only from this reservation, so Start and
            // Reopen read the result of the latest open.
            _retirementBlocked = retirementBlocked;
            return Message(retirementBlocked
                ? "предыдущая сессия не завершила остановку; восстановление Media Foundation " +
                  "прекращено."
                : "устройство уже открыто другой сессией Media Foundation.");
        }
        _telemetry.BeginMfReaderSession(deviceReservation.Diagnostics.Id);
        _telemetry.ObserveMfReaderMilestone(
            deviceReservation.Diagnostics.Id, CameraMfReaderMilestone.Open);
        if (openRing)
        {
            // NV12 needs width × height × 3 / 2 bytes, so 1920x1080 reserves 3,110,400 bytes per
            // slot; checked turns an overflowing product into an exception that releases the
            // reservation and rethrows.
            try { _ring.Open(checked(_width * _height * 3) / 2); }
            catch (Exception ex)
            {
                _telemetry.RecordMfReaderFailure(deviceReservation.Diagnostics.Id, ex.HResult, Stopwatch.GetTimestamp());
                deviceReservation.Dispose(); _telemetry.ObserveMfReaderMilestone(deviceReservation.Diagnostics.Id,
                    CameraMfReaderMilestone.Failure); throw;
            }
        }

        int hr = MfInterop.EnsureStarted();
        if (hr < 0)
        {
            _telemetry.RecordMfReaderFailure(deviceReservation.Diagnostics.Id, hr, Stopwatch.GetTimestamp());
            deviceReservation.Dispose(); _telemetry.ObserveMfReaderMilestone(deviceReservation.Diagnostics.Id,
                CameraMfReaderMilestone.Failure); return Message($"Media Foundation недоступен (0x{hr:X8}).");
        }
        _telemetry.ObserveMfReaderMilestone(
            deviceReservation.Diagnostics.Id, CameraMfReaderMilestone.Startup);

        var session = new MfCaptureSession(deviceReservation, OnReadSample,
            static current => current.Reader.Flush(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM), ReleaseSession)
            { Telemetry = _telemetry };
        _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.Reservation);

        var gpu = Volatile.Read(ref _binding).Binding;
        // The GPU route needs an available device binding and is skipped when the options ask for
        // CPU RGB decoding.
        bool wantGpu = gpu.IsAvailable && _options.Decode != CameraDecodePreference.RgbCpu;
        string step = "MFCreateDeviceSource";
        IMFMediaSource? source = null;
        IMFSourceReader? reader = null;
        IMFDXGIDeviceManager? manager = null;
        D3D11DecodedFrameLeaseSource? cameraGpuFrames = null;
        bool opened = false;
        bool admissionStarted = false;
        SharpGen.Runtime.Result result;
        try
        {
            if (wantGpu)
                session.DeviceLifetime = gpu.AcquireDeviceLifetime();
            using (var attributes = MediaFactory.MFCreateAttributes(2))
            {
                result = attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap);
                result.CheckError();
                result = attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, _symbolicLink);
                result.CheckError();
                source = MediaFactory.MFCreateDeviceSource(attributes);
                _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.DeviceSource);
            }

            step = "attributes";
            var readerAttributes = MediaFactory.MFCreateAttributes(3);
            try
            {
                using (var callback = new ComObject(MfInterop.CreateCallback(session)))
                {
                    result = readerAttributes.Set(SourceReaderAttributeKeys.AsyncCallback, callback);
                    result.CheckError();
                }
                readerAttributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
                var tuning = ReaderTuning;
                tuning.ApplyTo(readerAttributes);
                if (wantGpu)
                {
                    step = "MFCreateDXGIDeviceManager";
                    manager = MediaFactory.MFCreateDXGIDeviceManager();
                    // The device reference is raised before ResetDevice so the manager's reference
                    // survives disposal of this wrapper.
                    using (var device = new ComObject(gpu.DevicePointer)) // +1 holder reference for the manager
                    {
                        device.AddRef();
                        result = manager.ResetDevice(device);
                        result.CheckError();
                    }
                    result = readerAttributes.Set(SourceReaderAttributeKeys.D3DManager, manager);
                    result.CheckError();
                }

                step = "MFCreateSourceReaderFromMediaSource";
                reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, readerAttributes);
                _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.Reader);

                step = "GetNativeMediaType";
                var nativeTypes = NativeTypes(reader);
                double preferredFps = CameraFpsPlan.Resolve(_options.FpsMode,
                    _formatFps, _options.OutputFps);
                var chosen = MfCapturePolicy.ChooseNativeType(nativeTypes,
                    _requestedWidth, _requestedHeight, _requestedSubtype, preferredFps);
                // The finally below retires the reserved session on this return as well, because
                // opened is still false.
                if (chosen is not { } native) return Message(
                    "нет форматов камеры.");

                step = "SetNativeMediaType";
                // The output plan is derived from the native subtype; the current type below asks
                // the reader for either RGB32 or NV12 at the native size and rate.
                var output = MfCapturePolicy.OutputOf(native.Subtype, _options, native.Height);
                SelectNativeType(session.DiagnosticsId, reader, native.Index, native.Subtype, output);
                step = output.Rgb ? "SetCurrentMediaType(RGB32)" : "SetCurrentMediaType(NV12)";
                using (var type = MediaFactory.MFCreateMediaType())
                {
                    result = type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                    result.CheckError();
                    result = type.Set(MediaTypeAttributeKeys.Subtype,
                        output.Rgb ? VideoFormatGuids.Rgb32 : VideoFormatGuids.NV12);
                    result.CheckError();
                    result = MediaFactory.MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize,
                        (uint)native.Width, (uint)native.Height);
                    result.CheckError();
                    result = MediaFactory.MFSetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate,
                        native.RateNumerator, native.RateDenominator);
                    result.CheckError();
                    if (output.Rgb)
                    {
                        // A 32-bit packed layout has no padding on a width the capture format
                        // accepts (32 divides by 4), so the declared stride is width × 4.
                        type.SetUInt32(MediaTypeAttributeKeys.DefaultStride, (uint)native.Width * 4);
                    }
                    else
                    {
                        type.SetUInt32(MediaTypeAttributeKeys.YuvMatrix, output.YuvMatrix);
                        type.SetUInt32(MediaTypeAttributeKeys.VideoNominalRange, output.NominalRange);
                    }
                    reader.SetCurrentMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM, type);
                    _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.OutputType);
                }
                session.NativeSubtype = native.Subtype;
                session.OutputRgb = output.Rgb;
                session.FullRange = output.IsFullRange;
                session.Bt709 = output.IsBt709;
                session.Width = native.Width;
                session.Height = native.Height;
                // Width and Height expose the negotiated size only after the output type was
                // accepted; the constructor values stay in place if opening fails earlier.
                Volatile.Write(ref _width, native.Width);
                Volatile.Write(ref _height, native.Height);
                _telemetry.SetInputFormat(native.Subtype);
                if (wantGpu)
                    cameraGpuFrames = new D3D11DecodedFrameLeaseSource(new MfSampleReferenceStore(),
                        ref gpu, CameraEncodedBackend.MediaFoundation, _telemetry);
                else
                    _telemetry.PublishRoute(new CameraGpuRouteSnapshot(
                        CameraEncodedBackend.MediaFoundation, CameraGpuRoute.CpuRgbExplicit,
                        _options.Decode == CameraDecodePreference.RgbCpu
                            ? CameraGpuFallbackReason.CpuPixelWorkRequired
                            : CameraGpuFallbackReason.DeviceUnavailable,
                        gpu.AdapterLuid, gpu.AdapterLuid, gpu.DeviceEpoch));

                session.Reader = reader;
                session.Source = source;
                session.Manager = manager;
                session.Binding = gpu;
                session.GpuFrames = cameraGpuFrames;
                _telemetry.SetMfReaderDecoderGeneration(
                    session.DiagnosticsId, cameraGpuFrames?.DecoderGeneration);
                // A consumer must never inherit the route before copying the current binding.
                if (wantGpu)
                    gpu.VerifyDevicePublication();
                CaptureInitialReaderTypes(session, reader);

                // Only now that every capture-callback dependency is non-null is the current path
                // reader-owned. Publishing here makes Stop/LiveView exit retirement into a drain wait
                // instead of racing the async read below.
                Volatile.Write(ref _session, session);
                session.OpenAdmission();
                // Admission must be visible before the async read can synchronously deliver its
                // first callback, because callback validation reads the active session slot.
                step = "ReadSample";
                // Set before the read call so the failed-open path drains a callback that the read
                // may already have started.
                admissionStarted = true;
                int startHr = ReadSampleAsync(session, reader);
                if (startHr < 0)
                {
                    _telemetry.RecordMfReaderFailure(session.DiagnosticsId, startHr, Stopwatch.GetTimestamp(), readRequest: true);
                    return Message(step + $": 0x{startHr:X8}.");
                }
                opened = true;

                Trace.TraceInformation($"[MediaFoundationVideoSource] {_name}: {native.Subtype} " +
                    $"{native.Width}x{native.Height}@{native.FramesPerSecond:0.###} → " +
                    $"{(output.Rgb ? "RGB32" : "NV12")} {(wantGpu ? "texture of the compositor device" : "system memory")}, " +
                    $"{(output.IsBt709 ? "BT.709" : "BT.601")} {(output.IsFullRange ? "full" : "limited")}");
                return null;
            }
            finally
            {
                // The COM callback owns the IMFAttributes reference. Dispose only this local holder.
                readerAttributes?.Dispose();
            }
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            int code = ex.ResultCode.Code;
            _telemetry.RecordMfReaderFailure(session.DiagnosticsId, code, Stopwatch.GetTimestamp());
            // E_ACCESSDENIED gets a message pointing to the Windows camera privacy setting; other
            // codes report the failing step and HRESULT.
            return Message(code == E_ACCESSDENIED
                ? "доступ к камере запрещён (Параметры Windows → Конфиденциальность → Камера)."
                : $"{step}: 0x{code:X8} {ex.ResultCode.ApiCode}.");
        }
        finally
        {
            // Any exit before a running read, including an exception, hands every native object to
            // the session and retires it with a bounded drain.
            if (!opened)
            {
                // Callback failure injection can rethrow into the async read before MF stores a
                // reference. Keep the source alive until native callbacks fully drain.
                session.Reader = reader; session.Source = source;
                session.Manager = manager; session.GpuFrames = cameraGpuFrames;
                // The exchange clears the slot only if it still holds this session, so a session
                // published elsewhere in the meantime is left alone.
                session.CloseAdmission(); Interlocked.CompareExchange(ref _session, null, session);
                // A started read keeps native work in flight, so the drain covers its callback too.
                if (!session.Retire(DrainTimeoutMs, admissionStarted))
                    Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: failed-open session " +
                        "retained until callback drain");
            }
        }
    }

    private void ShutdownSource(IMFMediaSource source)
    {
        try { source.Shutdown(); }
        catch (SharpGen.Runtime.SharpGenException ex) when (ex.ResultCode.Code == MF_E_SHUTDOWN) { }
    }

    private void SelectNativeType(long sessionId, IMFSourceReader reader, int index, string subtype,
        in MfOutputPlan plan)
    {
        using var readerEx = reader.QueryInterface<IMFSourceReaderEx>();
        if (!plan.Rgb)
        {
            // For YUV the native type is set with the planned matrix and range, so the converter
            // is told the input colour instead of assuming it.
            using var colourType = reader.GetNativeMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM, index);
            colourType.SetUInt32(MediaTypeAttributeKeys.YuvMatrix, plan.YuvMatrix);
            colourType.SetUInt32(MediaTypeAttributeKeys.VideoNominalRange, plan.NominalRange);
            try
            {
                readerEx.SetNativeMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM, colourType);
                _telemetry.ObserveMfReaderMilestone(sessionId, CameraMfReaderMilestone.NativeType,
                    Stopwatch.GetTimestamp());
                return;
            }
            catch (SharpGen.Runtime.SharpGenException failure)
            {
                // Only subtypes the reader converts get the colour warning; for other subtypes the
                // refusal is silent and the exact type is used.
                if (MfCapturePolicy.ConvertsYuv(subtype))
                    Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: the source refused its " +
                        $"{subtype} type with a colour (0x{failure.ResultCode.Code:X8}); " +
                        "Media Foundation assumes the input colour when converting, the frame colour is not guaranteed.");
            }
        }
        // RGB32 carries no colorimetry, and a refused YUV type falls back to the exact native type.
        using var exact = reader.GetNativeMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM, index);
        readerEx.SetNativeMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM, exact);
        _telemetry.ObserveMfReaderMilestone(sessionId, CameraMfReaderMilestone.NativeType,
            Stopwatch.GetTimestamp());
    }

    /// <summary>Reads and releases every native type of the first video stream.</summary>
    internal static List<MfNativeType> NativeTypes(IMFSourceReader reader)
    {
        var result = new List<MfNativeType>();
        // The loop stops at MF_E_NO_MORE_TYPES; 512 bounds a reader that never returns it. Other
        // failing indexes are skipped, so the list may have gaps in Index.
        for (int i = 0; i < 512; i++)
        {
            IMFMediaType type;
            try { type = reader.GetNativeMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM, i); }
            catch (SharpGen.Runtime.SharpGenException ex) when (ex.ResultCode.Code == MF_E_NO_MORE_TYPES)
            { break; }
            catch (SharpGen.Runtime.SharpGenException) { continue; }
            using (type)
            {
                MediaFactory.MFGetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, out uint width, out uint height);
                MediaFactory.MFGetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, out uint rateNumerator,
                    out uint rateDenominator);
                // Each native type keeps its reader index so the chosen entry can be fetched again
                // when selecting it.
                result.Add(new MfNativeType(i, MfCapturePolicy.SubtypeName(type.Get<Guid>(MediaTypeAttributeKeys.Subtype)),
                    (int)width, (int)height, rateNumerator, rateDenominator));
            }
        }
        return result;
    }
    private void CloseSession()
    {
        // Detach before Retire: a callback racing the flush sees _session == null and stays silent.
        var session = Interlocked.Exchange(ref _session, null);
        if (session is null) return;
        // On timeout the session is not freed here; it stays retained until native callbacks drain
        // and then releases itself.
        if (!session.Retire(DrainTimeoutMs, true))
            Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: session quarantined after {DrainTimeoutMs} ms; " +
                "native resources await OnFlush and callback drain");
    }

    /// <summary>The last adopter's idempotent release of MF-owned resources.</summary>
    private void ReleaseSession(MfCaptureSession session)
    {
        try { session.GpuFrames?.Dispose(); }
        finally
        {
            try { session.Reader?.Dispose(); }
            finally
            {
                try
                {
                    if (session.Source is { } source)
                    {
                        // The source is shut down before its wrapper is disposed; MF_E_SHUTDOWN
                        // from a source already shut down is ignored.
                        ShutdownSource(source);
                        source.Dispose();
                    }
                }
                finally { session.Manager?.Dispose(); }
            }
        }
        // The device lifetime is released last, after every Media Foundation object that may use
        // the device.
        session.DeviceLifetime?.Dispose();
        session.DeviceLifetime = null;
    }

    private string Message(string detail) => $"Media Foundation: камера «{_name}» — {detail}";
    private void WatchdogTick(object? state)
    {
        // The callback retains only its captured ticket. A stale or closed ticket acquires 0 and
        // returns before examining Timer.Dispose completion or disturbing the replacement timer.
        if (state is not CameraWatchdogLifetime owner ||
            !owner.TryEnter(out var execution)) return;
        using (execution)
        {
            if (!HasWatchdogAuthority(owner) || !_started) return;
            // _watchdogBusy skips a tick that overlaps a slower previous one, so health decisions
            // never run concurrently.
            if (Interlocked.CompareExchange(ref _watchdogBusy, 1, 0) != 0) return;
            try
            {
                // A recovery already pending on the dispatcher suppresses new health decisions
                // until it runs.
                if (_recoveryDispatch.IsPending) return;
                var action = _health.OnWatchdogTick(
                    Environment.TickCount64, out int attempt);
                if (action == CaptureWatchdogAction.None) return;
                DispatchWatchdogDecision(owner, action, attempt);
            }
            finally { Volatile.Write(ref _watchdogBusy, 0); }
        }
    }

    internal void DispatchWatchdogDecision(CameraWatchdogLifetime owner,
            CaptureWatchdogAction action, int attempt)
    {
        // Track this callback execution before reading authority, so Dispose and the dispatcher
        // enqueue below exclude the same generation.
        if (!owner.TryEnter(out var execution)) return;
        using (execution)
        {
            if (!HasWatchdogAuthority(owner) ||
                    action == CaptureWatchdogAction.None) return;
            // The watchdog is not the only recovery originator. A device binding revocation can
            // request reconnect concurrently, so the pending claim must cover this delegate too: two
            // reconnects otherwise close each other's session and strand the source reconnecting.
            var reconnectThrottle = action == CaptureWatchdogAction.Reconnect
                ? new Action(() => NotifyFailure(owner,
                    Message($"reconnect {attempt}…")))
                : null;
            var dispatch = _recoveryDispatch.TryDispatch(() =>
                    RunRecovery(owner, action, attempt),
                reconnectThrottle);
            // Reconnect's escape-hatch clear is intentionally ordered after the watchdog function
            // returns. Keep its execution ticket outside that deferred clear so Dispose waits for
            // the recovery DeviceLost call as well.
            if (dispatch is CameraRecoveryDispatchResult.Rejected
                or CameraRecoveryDispatchResult.Rejoined)
            {
                // A GiveUp that cannot be dispatched is carried out inline; a rejected reconnect
                // is reported as deferred and the next tick retries.
                if (action == CaptureWatchdogAction.GiveUp)
                {
                    GiveUpRecovery(owner,
                        Message("не отвечает. Проверьте подключение камеры и перезапустите источник."));
                    return;
                }
                NotifyFailure(owner,
                    Message($"device-thread recovery dispatch unavailable ({dispatch}); reconnect {attempt} deferred."));
            }
        }
    }

    private void RunRecovery(CameraWatchdogLifetime owner,
            CaptureWatchdogAction action, int attempt)
    {
        // The recovery delegate can sit behind the device thread which Dispose is joining.
        // Keep execution ownership across generation validation and the close/open operation;
        // a queued delegate from an old owner must not reclose the current timer or session.
        if (!owner.TryEnter(out var execution)) return;
        using (execution)
        {
            // A queued delegate from an older generation returns here without touching the current
            // timer or session.
            if (!HasWatchdogAuthority(owner)) return;
            if (action == CaptureWatchdogAction.GiveUp)
            {
                GiveUpRecovery(owner,
                    Message("не отвечает. Проверьте подключение камеры и перезапустите источник."));
                return;
            }
            // Authority is rechecked right before reopening because GiveUp or Stop may have closed
            // the generation since the first check.
            if (HasWatchdogAuthority(owner)) Reopen(owner, attempt);
        }
    }

    /// <summary>The ladder has run out: the source is down until the user restarts it.</summary>
    internal void GiveUpRecovery(string message) => GiveUpRecovery(WatchdogLifetime, message);

    internal void GiveUpRecovery(CameraWatchdogLifetime owner, string message)
    {
        // A terminal report must not preempt concurrent device-loss without exclusion or race past
        // a final recovery attempt. Bind execution and authority before closing this generation.
        if (!owner.TryEnter(out var execution)) return;
        using (execution)
        {
            long stopVersion;
            lock (_controlLock)
            {
                // Authority is checked under the control lock, so Stop or Start cannot swap the
                // generation between the check and CloseWatchdog.
                if (!HasWatchdogAuthority(owner)) return;
                stopVersion = Interlocked.Read(ref _watchdogStopVersion);
                // CloseAndRetire waits for callback exclusion; an old owner must exit before invoking
                // terminal actions on behalf of a later source generation.
                CloseWatchdog();
            }
            Trace.TraceWarning("[MediaFoundationVideoSource] " + message);
            // If Dispose has raised the version, it may retire the execution thread synchronously.
            // A reconnect can publish after RunRecovery validated authority, so re-check both.
            if (_disposed || owner != WatchdogLifetime ||
                stopVersion != Interlocked.Read(ref _watchdogStopVersion)) return;
            DeviceLost?.Invoke(message);
            if (_disposed || owner != WatchdogLifetime ||
                stopVersion != Interlocked.Read(ref _watchdogStopVersion)) return;
            RecoveryExhausted?.Invoke(message);
        }
    }

    // Each step of the reopen ladder now runs detached, so only the watchdog's owner may reconnect.
    private void Reopen(CameraWatchdogLifetime owner, int attempt)
    {
        string? openError;
        lock (_controlLock)
        {
            // Recovery stops if Stop has run since the dispatch; _started false means the user
            // closed the source.
            if (!HasWatchdogAuthority(owner) || !_started) return;
            // The old session is closed before the new one opens, because the device reservation
            // allows one Media Foundation session per device.
            CloseSession();
            openError = OpenSession();
            // The health ladder is reset only when the reopen succeeds; a failure keeps counting
            // toward give-up.
            if (openError is null) _health.OnReopened(Environment.TickCount64);
        }
        if (openError != null)
        {
            // A blocked retirement cannot clear within this ladder, so it ends recovery at once
            // instead of retrying.
            if (_retirementBlocked)
            {
                GiveUpRecovery(owner, openError);
                return;
            }
            Trace.TraceWarning($"[MediaFoundationVideoSource] reopen {attempt} failed: {openError}");
            NotifyFailure(owner, openError);
        }
    }

    /// <summary>
    /// Admission and the published slot must both agree; either one alone is not enough during open
    /// and close.
    /// </summary>
    private bool IsCurrent(MfCaptureSession session) =>
        session.AdmissionOpen && Volatile.Read(ref _session) == session;


    private void OnReadSample(MfCaptureSession session, int status, int streamFlags, long timestamp, nint sample)
    {
        // The current session is checked again after each step that can block or call out, because
        // Stop or Reopen may detach it at any point.
        if (!IsCurrent(session)) return;
        long start = Stopwatch.GetTimestamp();
        try
        {
            if (!IsCurrent(session)) return;
            if (!session.TryEnterPublication(out var callbackPublication)) return;
            using (callbackPublication)
            {
                if (!IsCurrent(session)) return;
                // Callback telemetry is recorded under publication, so a session being retired
                // cannot record after its drain completes.
                var callback = ReaderCallbackOf(status, streamFlags, timestamp, start, sample != 0);
                _telemetry.RecordMfReaderCallback(session.DiagnosticsId, callback,
                    session.GpuFrames?.DecoderGeneration);
            }
            // An error status or error flag ends this session's read loop: no new read is issued
            // and recovery is left to the DeviceLost subscriber.
            if (status < 0 || (streamFlags & MfInterop.MF_SOURCE_READERF_ERROR) != 0)
            {
                // Session publication is complete and released before device recovery begins.
                ReportReadFailure(session, status, streamFlags); return;
            }

            if ((streamFlags & (MfInterop.MF_SOURCE_READERF_NATIVEMEDIATYPECHANGED
                              | MfInterop.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED)) != 0)
            {
                // Native status is returned on the callback thread, but the unbounded COM introspection
                // must not hold the publication latch. Later unchanged buffers therefore proceed while
                // this change is read. Preserve the no-overtaking invariant by closing admission,
                // waiting for read-only publications already entered to finish, and having those waits
                // abort after a newer owner takes the session mutex. Only then may complete evidence
                // advance the timeline version and rebind the D3D11 manager.
                bool typeMatches = false;
                CameraMfReaderMediaType? currentType = default;
                CameraMfReaderMediaType? nativeType = null;
                try
                {
                    if (session.Reader is { } reader)
                    {
                        using var current = reader.GetCurrentMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM);
                        typeMatches = MatchesSessionOutput(session, current);
                        currentType = ReaderMediaTypeOf(current);
                        nativeType = ReadDeviceRotation(reader, session, applyRotation: false);
                    }
                }
                catch (Exception ex)
                {
                    _telemetry.RecordCallbackFailure(ex);
                    RecordReaderDiagnosticFailure(session, ex.HResult);
                }
                // A false return means the session is no longer current; the sample is dropped and
                // no new read is submitted.
                if (!CommitReaderTypeChange(
                    session, currentType, nativeType, typeMatches, Stopwatch.GetTimestamp())) return;
                if (!typeMatches)
                {
                    // A changed type's fetch failing must be reportable: silent dead frames
                    // with no recovery left nothing but the watchdog. Retain the failure
                    // for this completion, but a caller ending a later buffer as clean cannot erase
                    // the earlier mid-stream type change.
                    ReportReadFailure(session, unchecked((int)0x80004005), streamFlags);
                    session.CloseAdmission();
                    return;
                }
            }

            // Stream ticks mark gaps and carry no frame, so they are neither counted nor
            // processed.
            if (sample != 0 && (streamFlags & MfInterop.MF_SOURCE_READERF_STREAMTICK) == 0)
            {
                _telemetry.RecordFrameReceived();
                ProcessSample(session, sample, timestamp, start);
            }

            // A new read is issued only while this session is still current; once it is detached
            // the loop ends and the drain can complete.
            if (IsCurrent(session))
            {
                if (session.Reader is { } currentReader)
                {
                    int resubmit = ReadSampleAsync(session, currentReader);
                    // A failed resubmit leaves no read in flight, so it is reported as a read
                    // failure for recovery.
                    if (resubmit < 0)
                    {
                        RecordReaderDiagnosticFailure(session, resubmit, readRequest: true);
                        ReportReadFailure(session, resubmit, 0);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are recorded and never thrown back into Media Foundation's callback
            // thread.
            _telemetry.RecordCallbackFailure(ex);
        }
        finally { _telemetry.RecordCallbackDuration(Stopwatch.GetTimestamp() - start); }
    }

    private int ReadSampleAsync(MfCaptureSession session, IMFSourceReader reader)
    {
        long token = _telemetry.BeginMfReaderReadRequest(session.DiagnosticsId, Stopwatch.GetTimestamp());
        int hr = MfInterop.ReadSampleAsync(reader.NativePointer);
        _telemetry.CompleteMfReaderReadRequest(session.DiagnosticsId, token, Stopwatch.GetTimestamp(), hr);
        return hr;
    }

    private bool ObserveValidInput(MfCaptureSession session)
    {
        // Checked before and after raising DeviceRestored, because the handler may close this
        // session.
        if (!IsCurrent(session)) return false;
        _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.FirstValidInput,
            Stopwatch.GetTimestamp());
        // Only a transition back to healthy raises DeviceRestored; ordinary frames return no
        // notice.
        if (_health.OnCallback(hasInput: true, Environment.TickCount64)
                == CaptureHealthNotice.Restored && IsCurrent(session)) DeviceRestored?.Invoke();
        return IsCurrent(session);
    }

    /// <summary>
    /// True when the format now current on the reader is the one the session was built for.
    /// </summary>
    internal static bool MatchesSessionOutput(MfCaptureSession session, IMFMediaType currentType)
    {
        MediaFactory.MFGetAttributeSize(currentType, MediaTypeAttributeKeys.FrameSize,
            out uint width, out uint height).CheckError();
        Guid subtype = currentType.Get<Guid>(MediaTypeAttributeKeys.Subtype);
        // Matches on frame size and the output subtype chosen at open; frame rate and colour
        // attributes are not compared.
        return width == session.Width && height == session.Height
            && subtype == (session.OutputRgb ? VideoFormatGuids.Rgb32 : VideoFormatGuids.NV12);
    }

    /// <summary>
    /// Records the reader's current and native media types under the session's publication; a
    /// matching type also restarts the timeline and applies the native rotation.
    /// </summary>
    internal bool CommitReaderTypeChange(MfCaptureSession session,
        CameraMfReaderMediaType? currentType, CameraMfReaderMediaType? nativeType,
        bool matches, long qpc)
    {
        // Type evidence is recorded only while this session still owns publication; a replaced
        // session returns false and the callback stops there.
        if (!session.TryEnterPublication(out var committed)) return false;
        using (committed)
        {
            if (!IsCurrent(session)) return false;
            int? currentFailure = currentType?.ExtractionFailureHResult;
            if (currentFailure is int currentHr)
                _telemetry.RecordMfReaderFailure(session.DiagnosticsId, currentHr, qpc);
            int? nativeFailure = nativeType?.ExtractionFailureHResult;
            if (nativeFailure is int nativeHr)
                _telemetry.RecordMfReaderFailure(session.DiagnosticsId, nativeHr, qpc);
            _telemetry.ObserveMfReaderTypes(session.DiagnosticsId, currentType, nativeType, qpc);
            // A mismatched type is recorded but does not restart the timeline or change rotation;
            // the caller reports it as a read failure.
            if (!matches) return true;
            // A matching type change starts a fresh timeline so timestamps across the change are
            // not compared.
            session.Timeline.Restart();
            if (nativeType is { } native)
                UpdateDeviceRotation(native.Rotation ?? 0u);
        }
        return true;
    }

    /// <summary>Describes one reader callback from its status and stream flags.</summary>
    internal static CameraMfReaderCallback ReaderCallbackOf(int status, int streamFlags,
        long timestamp, long qpc, bool samplePresent)
    {
        // Flags are kept as unsigned so the high bits survive the masking; the masked field holds
        // only flags the known set does not cover.
        uint flags = unchecked((uint)streamFlags);
        return new CameraMfReaderCallback(
            status, flags, timestamp, qpc, samplePresent,
            flags & ~(MfInterop.MF_SOURCE_READERF_ERROR
                | MfInterop.MF_SOURCE_READERF_ENDOFSTREAM
                | MfInterop.MF_SOURCE_READERF_NEWSTREAM
                | MfInterop.MF_SOURCE_READERF_NATIVEMEDIATYPECHANGED
                | MfInterop.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED
                | MfInterop.MF_SOURCE_READERF_STREAMTICK
                | MfInterop.MF_SOURCE_READERF_ALLEFFECTSREMOVED),
            (streamFlags & MfInterop.MF_SOURCE_READERF_STREAMTICK) != 0,
            (streamFlags & (MfInterop.MF_SOURCE_READERF_NATIVEMEDIATYPECHANGED
                | MfInterop.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED)) != 0,
            (streamFlags & MfInterop.MF_SOURCE_READERF_ERROR) != 0,
            (streamFlags & MfInterop.MF_SOURCE_READERF_ENDOFSTREAM) != 0);
    }

    internal static CameraMfReaderMediaType ReaderMediaTypeOf(IMFMediaType type)
    {
        int? failure = null;
        Guid? subtype = ReaderSubtype(type, ref failure);
        ulong? size = ReaderUInt64(type, MediaTypeAttributeKeys.FrameSize, ref failure);
        ulong? rate = ReaderUInt64(type, MediaTypeAttributeKeys.FrameRate, ref failure);
        uint? stride = ReaderUInt32(type, MediaTypeAttributeKeys.DefaultStride, ref failure);
        // Size and rate pack two 32-bit halves into one 64-bit value: the high half is width or
        // numerator, the low half height or denominator. 1920x1080 is (1920 << 32) | 1080.
        return new CameraMfReaderMediaType(
            subtype,
            (uint?)(size >> 32),
            (uint?)size,
            (uint?)(rate >> 32),
            (uint?)rate,
            (int?)stride,
            ReaderUInt32(type, MediaTypeAttributeKeys.YuvMatrix, ref failure),
            ReaderUInt32(type, MediaTypeAttributeKeys.VideoNominalRange, ref failure),
            ReaderUInt32(type, MediaTypeAttributeKeys.VideoPrimaries, ref failure),
            ReaderUInt32(type, MediaTypeAttributeKeys.TransferFunction, ref failure),
            ReaderUInt32(type, MediaTypeAttributeKeys.VideoRotation, ref failure))
        {
            ExtractionFailureHResult = failure,
        };
    }

    private static Guid? ReaderSubtype(IMFMediaType type, ref int? failureHResult)
    {
        try { return type.Get<Guid>(MediaTypeAttributeKeys.Subtype); }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            // A missing attribute is normal and leaves the value null without marking a failure;
            // only other errors are recorded, and ??= keeps the first one.
            if (ex.ResultCode.Code != Vortice.MediaFoundation.ResultCode.Attributenotfound.Code)
                failureHResult ??= ex.ResultCode.Code;
            return null;
        }
    }

    private static uint? ReaderUInt32(IMFMediaType type, Guid key, ref int? failureHResult)
    {
        var hr = type.GetUInt32(key, out uint value);
        if (hr.Success) return value;
        if (hr.Code != Vortice.MediaFoundation.ResultCode.Attributenotfound.Code)
            failureHResult ??= hr.Code;
        return null;
    }

    private static ulong? ReaderUInt64(IMFMediaType type, Guid key, ref int? failureHResult)
    {
        var hr = type.GetUInt64(key, out ulong value);
        if (hr.Success) return value;
        if (hr.Code != Vortice.MediaFoundation.ResultCode.Attributenotfound.Code)
            failureHResult ??= hr.Code;
        return null;
    }

    private void RecordReaderDiagnosticFailure(MfCaptureSession session, int hresult,
        bool readRequest = false)
    {
        if (!session.TryEnterPublication(out var committed)) return;
        using (committed)
            if (IsCurrent(session))
                _telemetry.RecordMfReaderFailure(session.DiagnosticsId, hresult,
                    Stopwatch.GetTimestamp(), readRequest);
    }

    private void CaptureInitialReaderTypes(MfCaptureSession session, IMFSourceReader reader)
    {
        CameraMfReaderMediaType? current = default;
        try
        {
            using var type = reader.GetCurrentMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM);
            current = ReaderMediaTypeOf(type);
            if (current.Value.ExtractionFailureHResult is int hr)
                _telemetry.RecordMfReaderFailure(
                    session.DiagnosticsId, hr, Stopwatch.GetTimestamp());
        }
        catch (Exception ex)
        {
            _telemetry.RecordMfReaderFailure(session.DiagnosticsId, ex.HResult, Stopwatch.GetTimestamp());
            Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: actual current type unreadable " +
                $"(0x{ex.HResult:X8}).");
        }
        // The native type also carries the rotation the device declares.
        var native = ReadDeviceRotation(reader, session);
        _telemetry.ObserveMfReaderTypes(session.DiagnosticsId, current, native,
            Stopwatch.GetTimestamp());
    }

    private CameraMfReaderMediaType? ReadDeviceRotation(
        IMFSourceReader reader,
        MfCaptureSession session,
        bool applyRotation = true)
    {
        try
        {
            // The current-type index reads the type actually in use on the native side, which
            // carries the rotation the device declares.
            using var type = reader.GetNativeMediaType(MfInterop.MF_SOURCE_READER_FIRST_VIDEO_STREAM,
                MfInterop.MF_SOURCE_READER_CURRENT_TYPE_INDEX);
            var evidence = ReaderMediaTypeOf(type);
            // With applyRotation false the caller is on the callback thread and commits the result
            // under publication itself; failures here then go through
            // RecordReaderDiagnosticFailure.
            if (applyRotation && evidence.ExtractionFailureHResult is int hr)
                _telemetry.RecordMfReaderFailure(
                    session.DiagnosticsId, hr, Stopwatch.GetTimestamp());
            if (applyRotation) UpdateDeviceRotation(evidence.Rotation ?? 0u);
            return evidence;
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: current native type unreadable " +
                $"(0x{ex.ResultCode.Code:X8}); rotation unchanged.");
            if (applyRotation)
                _telemetry.RecordMfReaderFailure(
                    session.DiagnosticsId, ex.ResultCode.Code, Stopwatch.GetTimestamp());
            else
                RecordReaderDiagnosticFailure(session, ex.ResultCode.Code);
            return null;
        }
    }

    /// <summary>
    /// Publishes a reader-advertised rotation.
    /// </summary>
    internal void UpdateDeviceRotation(uint rotatedCounterClockwise)
    {
        // An unchanged angle is ignored, so repeated type-change callbacks do not re-publish the
        // same rotation or flood telemetry.
        if (rotatedCounterClockwise == _reportedRotation) return;
        _reportedRotation = rotatedCounterClockwise;
        // Angles that are not quarter turns are mapped to the nearest supported rotation and
        // logged as inexact.
        var rotation = VideoRotations.FromMediaFoundation(rotatedCounterClockwise, out bool exact);
        if (!exact)
            Trace.TraceWarning($"[MediaFoundationVideoSource] {_name}: rotation {rotatedCounterClockwise}° " +
                $"is not a quarter turn; shown as {VideoRotations.ToDegrees(rotation)}°.");
        Volatile.Write(ref _rotation, (int)rotation);
        _telemetry.RecordDeviceRotation(rotation, rotatedCounterClockwise, exact);
    }

    // Runs on a Media Foundation thread; each session reports its read failure once.
    private void ReportReadFailure(MfCaptureSession session, int status, int streamFlags)
    {
        // The exchange on ReadFailureReported lets only the first failure of a session raise
        // DeviceLost, however many callbacks report an error.
        if (!IsCurrent(session) || Interlocked.Exchange(
            ref session.ReadFailureReported, 1) != 0) return;
        string message = Message($"чтение остановилось (0x{status:X8}, флаги 0x{streamFlags:X}); переподключение.");
        _telemetry.RecordCallbackFailure(new COMException(message, status));
        Trace.TraceWarning($"[MediaFoundationVideoSource] {message}");
        DeviceLost?.Invoke(message);
    }

    private void ProcessSample(MfCaptureSession session, nint sample, long timestamp, long arrival)
    {
        // The sample's own time wins; the callback timestamp is used only when the sample has
        // none. Both are 100 ns units, so 333,333 becomes 33,333,300 ns.
        long pts = CameraFrameTimeline.NanosecondsFrom100Ns(
            MfInterop.TryGetSampleTime(sample, out long native) ? native : timestamp);
        var timing = session.Timeline.ObserveSample(
            pts, arrival, CameraClockKind.QueryPerformanceCounter);
        if (session.TryEnterPublication(out var telemetryPublication))
        {
            using (telemetryPublication)
                if (IsCurrent(session))
                    _telemetry.ObserveMfReaderTiming(session.DiagnosticsId, timing);
        }
        // The sample can carry several buffers (NV12 across separate planes); a capture device
        // hands out one contiguous buffer per frame, so the first one is the whole frame.
        int indexHresult = MfInterop.GetBufferByIndex(sample, 0, out nint buffer);
        if (indexHresult < 0 || buffer == 0)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.NoBuffer);
            return;
        }
        try
        {
            // A DXGI buffer takes the texture route; anything else falls back to a system-memory
            // copy into the ring.
            nint dxgiBuffer = MfInterop.QueryOrNull(buffer, MfInterop.IidDxgiBuffer);
            if (dxgiBuffer != 0)
            {
                try { PublishTexture(session, sample, dxgiBuffer, pts, arrival, timing); }
                finally { Marshal.Release(dxgiBuffer); }
            }
            else
                CopyToRing(session, buffer, pts, arrival, timing);
        }
        finally { Marshal.Release(buffer); }
    }

    /// <summary>The same sample, as the decoder's texture, on the capture thread.</summary>
    private void PublishTexture(MfCaptureSession session, nint sample, nint dxgiBuffer, long ptsNs,
        long arrival, in CameraFrameTiming timing)
    {
        var gpu = session.GpuFrames;
        // A zero texture pointer or a failing GetTexture is a rejected frame, not an error; the
        // read loop continues.
        if (gpu == null || MfInterop.GetTexture(dxgiBuffer, out nint texture) < 0 || texture == 0)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.NoNativeTexture);
            return;
        }
        // Capture sources may copy late on their own device. Validate the exact texture instance so a
        // throwaway device with a colliding adapter/serial still moves to StagingCopy explicitly.
        bool sameDevice;
        try { sameDevice = IsCompositorTexture(session, texture); }
        finally { Marshal.Release(texture); }
        // A negative subresource index is treated as unusable, as is a texture from another
        // device.
        if (!sameDevice ||
            MfInterop.GetSubresourceIndex(dxgiBuffer, out int subresource) < 0 || subresource < 0)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.NotSameD3D11Device);
            return;
        }

        int width = session.Width;
        int height = session.Height;
        // Odd or non-positive sizes are rejected before publishing; the NV12 texture route needs
        // even dimensions.
        if (width <= 0 || height <= 0 || ((width | height) & 1) != 0)
        {
            _telemetry.RecordRejectedFrame(CameraFrameRejection.NativeLayoutUnavailable);
            return;
        }
        var publication = new D3D11DecodedFramePublication(
            sample, texture, subresource, width, height, ptsNs, session.FullRange, session.Bt709,
            gpu.DecoderGeneration, arrival, MfCapturePolicy.ProcessingOf(session.NativeSubtype, true))
            {
                Timing = timing,
            };
        // Health is updated only after the texture passes every check, so a rejected frame never
        // reports the device as restored.
        if (!ObserveValidInput(session)) return;
        if (!gpu.TryPublish(ref publication)) return;

        _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.Publication);
        // The session may have been replaced during TryPublish; a stale session must neither count
        // the frame nor raise the event.
        if (!IsCurrent(session)) return;

        // The sequence named here is the lease source's frame version after this publication.
        Interlocked.Increment(ref _frameCount);
        long sequence = gpu.D3D11FrameVersion;
        if (IsCurrent(session)) D3D11FrameCaptured?.Invoke(sequence);
    }

    /// <summary>The same object as the capture session's device, under the COM identity rule.</summary>
    private bool IsCompositorTexture(MfCaptureSession session, nint texture)
    {
        bool isCompositorTexture;
        // Results are cached per texture pointer so the COM identity query runs once per texture
        // the reader cycles through, not once per frame.
        for (int i = 0; i < session.CheckedTextures.Length; i++)
            if (session.CheckedTextures[i] == texture)
                return session.CheckedValid[i];

        var d3d11 = new ID3D11Texture2D(texture);
        var textureDesc = d3d11.Description;
        int format = (int)textureDesc.Format;
        // A texture of the wrong pixel format, or smaller than the negotiated frame, never counts
        // as the compositor's texture even on the same device.
        bool formatMatches = session.OutputRgb
            ? format is DxgiFormatB8G8R8A8 or DxgiFormatB8G8R8X8
            : format == DxgiFormatNv12;
        // Width and height only need to be at least the frame size; a decoder pool may hand out
        // textures with padding.
        formatMatches &= textureDesc.Width >= (uint)session.Width
            && textureDesc.Height >= (uint)session.Height;
        // Compares the texture's device with the bound device by COM identity, so two wrappers of
        // one device still match.
        using (var textureDevice = d3d11.Device)
            isCompositorTexture = formatMatches && MfInterop.IsSameObject(
                textureDevice.NativePointer, session.Binding.DevicePointer);
        if (!isCompositorTexture)
            // The route header must name the device the frame actually arrived on, not the one the
            // capture was built for: otherwise a telemetry read reports a frozen device_epoch/
            // adapter_luid/device_id while frame_count keeps climbing.
            _telemetry.PublishRouteTransitionIfChanged(new(CameraEncodedBackend.MediaFoundation,
                CameraGpuRoute.StagingCopy, CameraGpuFallbackReason.DeviceMismatch,
                session.Binding.AdapterLuid, session.Binding.AdapterLuid, session.Binding.DeviceEpoch));
        // The cache is a ring; when full the oldest entry is overwritten, and an evicted texture
        // is simply checked again.
        int slot = session.CheckedNext++ % session.CheckedTextures.Length;
        session.CheckedTextures[slot] = texture;
        session.CheckedValid[slot] = isCompositorTexture;
        return isCompositorTexture;
    }

    private void CopyToRing(MfCaptureSession session, nint buffer, long ptsNs, long arrival,
        in CameraFrameTiming timing)
    {
        // Same even strides for both layouts, as in the DirectShow converter.
        int width = session.Width;
        int height = session.Height;
        // Both layouts need even dimensions; NV12 chroma is subsampled 2x2 and a frame with an odd
        // size is rejected rather than copied with a torn chroma plane.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
        { _telemetry.RecordRejectedFrame(CameraFrameRejection.NativeLayoutUnavailable); return; }
        // RGB32 packs 4 bytes per pixel; NV12 stores a full-height luma plane and a half-height
        // chroma plane at one byte per column, so 1920x1080 gives 1920 × 1620 rows.
        int outStride = session.OutputRgb ? width * 4 : width;
        int outBufferHeight = session.OutputRgb ? height : height * 3 / 2;
        int needed = outStride * outBufferHeight;
        // Prefer the 2D buffer's own stride over the declared one; the
        // device may pad each row.
        nint buffer2D = MfInterop.QueryOrNull(buffer, MfInterop.Iid2DBuffer);
        int lockHr;
        nint source;
        int stride;
        if (buffer2D != 0)
            lockHr = MfInterop.Lock2D(buffer2D, out source, out stride);
        else
        {
            lockHr = MfInterop.Lock(buffer, out source, out int current);
            // Without a 2D interface the row stride is inferred from the locked length: a
            // 1920x1080 NV12 buffer of 3,110,400 bytes over 1620 rows gives 1920. A buffer shorter
            // than the output leaves stride 0, which the check below rejects.
            stride = current >= needed ? current / outBufferHeight : 0;
        }
        if (lockHr < 0 || source == 0)
        {
            if (buffer2D != 0) Marshal.Release(buffer2D);
            _telemetry.RecordRejectedFrame(CameraFrameRejection.NoBuffer);
            return;
        }
        try
        {
            // The write slot is taken inside the publication the invalidation drains; the pixel copy
            // itself runs outside it.
            if (Math.Abs(stride) < outStride || (!session.OutputRgb && stride < 0))
            { _telemetry.RecordRejectedFrame(CameraFrameRejection.DimensionsUnchanged); return; }
            if (!ObserveValidInput(session)) return;
            if (!session.TryEnterPublication(out var publication)) return;
            bool committed = false;
            PinnedCameraWriteAccess write;
            try
            {
                // The write slot is reserved while the publication is held, so an invalidation
                // that drains publications also waits for this reservation; the publication is
                // released before the pixel copy.
                if (!_ring.TryBeginWrite(needed, out write)) return;
            }
            finally { publication.Dispose(); }
            try
            {
                unsafe
                {
                    byte* src = (byte*)source;
                    byte* dst = (byte*)write.Data;
                    // Copies row by row so source padding is dropped; the ring frame always has a
                    // stride of exactly outStride.
                    for (int row = 0; row < outBufferHeight; row++)
                        Buffer.MemoryCopy(src + (nint)row * stride, dst + (nint)row * outStride,
                            outStride, outStride);
                }
                _telemetry.RecordCpuWork(CameraCpuFrameWork.RingCopy, needed, ownershipConversion: false);
                var surface = session.OutputRgb ? VideoSurfaceDescriptor.CreateRgbSrgb(isFullRange: true)
                    : VideoSurfaceDescriptor.CreateNv12Srgb(session.FullRange, session.Bt709);
                // Commit needs the publication again: if the session was closed during the copy,
                // the write is aborted in the outer finally instead of being published.
                if (!session.TryEnterPublication(out publication)) return;
                bool enteredRead = false;
                PinnedCameraFrameReadAccess read = default;
                try
                {
                    if (!_ring.Publish(write, width, height, outStride, ptsNs, surface,
                        arrival, timing)) return;
                    committed = true;
                    _telemetry.ObserveMfReaderMilestone(session.DiagnosticsId, CameraMfReaderMilestone.Publication);
                    // Enters a producer read of the version just published so FrameCaptured sees a
                    // slot the ring cannot recycle until ExitRead below.
                    enteredRead = _ring.TryEnterProducerRead(_ring.FrameVersion, out read);
                    _telemetry.RecordFramePublished(
                        MfCapturePolicy.ProcessingOf(session.NativeSubtype, gpuTexture: false));
                    Interlocked.Increment(ref _frameCount);
                }
                finally { publication.Dispose(); }
                try
                {
                    if (enteredRead && IsCurrent(session))
                    {
                        var callback = FrameCaptured;
                        if (callback != null)
                        {
                            long callbackStart = Stopwatch.GetTimestamp();
                            callback(read.Data, width, height, session.FullRange, session.Bt709, ptsNs);
                            _telemetry.RecordCallbackSubscribers(
                                Stopwatch.GetTimestamp() - callbackStart);
                        }
                    }
                }
                finally
                {
                    if (enteredRead)
                    {
                        var identity = read.Identity;
                        _ring.ExitRead(identity);
                    }
                }
            }
            finally { if (!committed) _ring.AbortWrite(write); }
        }
        finally
        {
            // Unlock must match the interface that took the lock: Unlock2D on the 2D buffer,
            // otherwise Unlock on the plain buffer.
            if (buffer2D != 0)
            {
                MfInterop.Unlock2D(buffer2D);
                Marshal.Release(buffer2D);
            }
            else
                MfInterop.Unlock(buffer);
        }
    }
}
