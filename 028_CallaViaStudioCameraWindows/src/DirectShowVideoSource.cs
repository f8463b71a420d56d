/*
 * Captures video from a DirectShow camera and turns each sample into a published frame. Raw
 * samples are copied into a pinned frame ring. MJPEG and H.264 samples are decoded with FFmpeg,
 * either to a software frame that is converted to NV12 in the ring, or to a D3D11 texture handed
 * to a lease source for consumers on the bound device. Start builds the graph under _deviceLock
 * and arms a watchdog timer owned by one CameraWatchdogLifetime generation. Stalled ticks dispatch
 * reconnect or give-up work through the recovery gate. Options and the D3D11 binding are set
 * before frames flow; Stop retires the watchdog and waits for its callbacks outside the lock.
 */
using NetLibDirectshowCapture;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Sources;
using CallaVia.Studio.Camera.Windows.MediaFoundation;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Shared;
using CallaVia.Studio.Shared.FFmpeg;
using FFmpegAv = global::FFmpeg.AutoGen.ffmpeg;
using FFmpegAvCodecId = global::FFmpeg.AutoGen.AVCodecID;
using FFmpegAvFrame = global::FFmpeg.AutoGen.AVFrame;
using FFmpegAvPixelFormat = global::FFmpeg.AutoGen.AVPixelFormat;
using FFmpegD3D11Device = global::FFmpeg.AutoGen.AVD3D11VADeviceContext;
using FFmpegSwsContext = global::FFmpeg.AutoGen.SwsContext;

namespace CallaVia.Studio.Camera.Windows;

public sealed class DirectShowVideoSource : ICameraD3D11FrameLeaseSource, ICameraPathTelemetrySource,
    ICameraD3D11DeviceConfigurable, IDisposable
{
    /// <summary>
    /// Guards the device and config objects, watchdog creation and closing, and the disposed flag.
    /// Start holds it while calling BeginWatchdogGeneration, which enters it again on the same
    /// thread.
    /// </summary>
    private readonly Lock _deviceLock = new();
    private NetLibDirectshowCapture.Device? _device;
    private VideoConfig? _videoConfig;
    private readonly CameraFrameTimeline _timeline = new();
    private readonly string _deviceName;
    private readonly string _devicePath;
    private int _width;
    private int _height;
    private readonly double _fps;
    private readonly VideoFormat _requestedFormat;
    /// <summary>
    /// Set when the first encoded sample arrives in ProcessFrame and cleared by ReconnectGraph.
    /// ConvertDecodedFrameToNv12 adopts the decoded size only while it is false.
    /// </summary>
    private bool _dimensionsLocked;
    private readonly PinnedCameraFrameRing _frameRing;
    /// <summary>
    /// Last raw degree value from the device, so conversion and telemetry run only on a change. It
    /// starts at 0, so a first report of 0 leaves _rotation at its default.
    /// </summary>
    private long _reportedRotationDegrees;
    /// <summary>
    /// Holds a VideoRotation as int so CurrentRotation can read it with Volatile.Read from any
    /// thread.
    /// </summary>
    private int _rotation;
    /// <summary>
    /// Counts frames published on either the CPU or the GPU path. ReconnectGraph resets it, and the
    /// one-time first-frame debug lines test it for zero.
    /// </summary>
    private int _frameCount;
    private System.Threading.Timer? _watchdog;
    /// <summary>
    /// Tells CloseWatchdog whether the current generation already owns a timer, so a generation
    /// closed before StartGraph armed one is closed without retiring a timer.
    /// </summary>
    private bool _watchdogWasCreated;
    /// <summary>
    /// Incremented by every Stop. GiveUpRecovery compares it before and after leaving the lock to
    /// detect a Stop that raced its event invocations.
    /// </summary>
    private long _watchdogStopVersion;
    private const int WatchdogIntervalMs = 2000;
    /// <summary>
    /// Ticks come every 2000 ms and a stall needs 3000 ms without a frame, so a stall is acted on
    /// 4000 ms after the last frame. Example: last frame at 0, ticks at 2000 and 4000; only the
    /// second tick sees elapsed at or above 3000.
    /// </summary>
    private const int FrameTimeoutMs = 3000;
    /// <summary>
    /// Consecutive recovery attempts since the last healthy streak. It is incremented per stalled
    /// tick even when the dispatch is refused.
    /// </summary>
    private int _reconnectAttempt;
    private volatile bool _reconnecting;
    /// <summary>
    /// Earliest TickCount64 at which another attempt may start, derived from
    /// CaptureHealth.BackoffMs; 0 means no backoff is pending.
    /// </summary>
    private long _nextReconnectTicks;
    private int _framesSinceReconnect;
    private volatile bool _gaveUp;
    /// <summary>
    /// A 0/1 flag set by CompareExchange, so overlapping timer callbacks skip instead of running
    /// the stall check twice.
    /// </summary>
    private int _watchdogBusy;
    /// <summary>
    /// Attempt numbers 1 through 20 reconnect; the tick that produces attempt 21 gives up instead.
    /// </summary>
    private const int MaxReconnectAttempts = 20;
    /// <summary>
    /// After a reconnect or stall, 30 consecutive good frames clear the attempt counter and raise
    /// DeviceRestored.
    /// </summary>
    private const int HealthyStreakFrames = 30;
    /// <summary>
    /// Replaced by each BeginWatchdogGeneration. Callbacks carry the instance they were created
    /// for, and HasWatchdogAuthority compares it by reference, so callbacks from an older
    /// generation become no-ops.
    /// </summary>
    private CameraWatchdogLifetime _watchdogLifetime = new();
    /// <summary>
    /// Forwards recovery work to the dispatcher given in SetRecoveryDispatcher and reports whether
    /// a dispatch is still pending.
    /// </summary>
    private readonly CameraRecoveryDispatchGate _recoveryDispatch = new();
    private CameraCaptureOptions _options = CameraCaptureOptions.Default;
    /// <summary>
    /// Starts at a cast sentinel so that the first sample normally counts as a format change,
    /// restarting the timeline and reporting the input format.
    /// </summary>
    private VideoFormat _ingestFormat = (VideoFormat)(-1);

    public const CameraCaptureSettings SupportedSettings =
        CameraCaptureSettings.Resolution | CameraCaptureSettings.FrameRate |
        CameraCaptureSettings.PixelFormat | CameraCaptureSettings.DecodePreference |
        CameraCaptureSettings.ColorMetadata;

    /// <summary>
    /// The setter throws while the graph is running. StartGraph and ReconnectGraph read FpsMode and
    /// OutputFps, and ProcessFrame and the decoder read ColorRange, ColorSpace and Decode.
    /// </summary>
    public CameraCaptureOptions Options
    {
        get => _options;
        set
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("DirectShow capture options can only change before Start.");
            }
            _options = value;
        }
    }

    /// <summary>
    /// Raised on the capture callback thread after a CPU frame is published. Its arguments are the
    /// slot data pointer, width, height, full range, BT.709 and the timestamp in nanoseconds.
    /// </summary>
    public event Action<nint, int, int, bool, bool, long>? FrameCaptured;
    /// <summary>
    /// Raised after a GPU publish. Its argument is the lease source's D3D11FrameVersion, which a
    /// consumer passes back to TryEnterD3D11FrameRead.
    /// </summary>
    public event Action<long>? D3D11FrameCaptured;
    /// <summary>
    /// Carries start failures, reconnect notices, failed reconnects, refused dispatches, and the
    /// final give-up message.
    /// </summary>
    public event Action<string>? DeviceLost;
    /// <summary>
    /// Raised from ProcessFrame once the healthy streak completes, unless recovery already gave up.
    /// </summary>
    public event Action? DeviceRestored;
    /// <summary>
    /// Raised after DeviceLost when a give-up survives its checks for dispose, a newer generation,
    /// and an intervening Stop.
    /// </summary>
    public event Action<string>? RecoveryExhausted;

    /// <summary>
    /// False whenever no device exists, including the window inside ReconnectGraph where _device is
    /// null.
    /// </summary>
    public bool IsRunning => _device?.Running ?? false;
    public int Width => _width;
    public int Height => _height;
    public long FrameCount => _frameCount;

    private readonly CameraGpuPathTelemetry _telemetry = new(CameraCaptureBackend.DirectShow);
    private long _lastFrameTicks;
    private volatile bool _disposed, _stopping;
    internal long FrameVersion => _frameRing.FrameVersion;
    internal string RequestedFormatName => _requestedFormat.ToString();
    /// <summary>
    /// True when the constructor mapped the requested pixel format to something other than Any.
    /// ConfigureDeviceWithFallback then tries the exact format before the device default.
    /// </summary>
    internal bool RequiresExactFormat => _requestedFormat != VideoFormat.Any;

    /// <summary>
    /// Each entry is one configuration attempt, where true means exact format. [true, false] tries
    /// exact and then the default; [false] tries only the default.
    /// </summary>
    internal static IReadOnlyList<bool> BuildExactConfigurationAttempts(bool requiresExactFormat) =>
        requiresExactFormat ? [true, false] : [false];

    /// <summary>
    /// Consumer-side read of a ring slot, keyed by a FrameVersion the caller observed. The returned
    /// access is released through ExitFrame with its identity.
    /// </summary>
    internal bool TryEnterFrame(
        long expectedFrameVersion,
        out PinnedCameraFrameReadAccess access)
    {
        return _frameRing.TryEnterRead(
            expectedFrameVersion,
            out access);
    }

    /// <summary>
    /// The same read as TryEnterFrame but through the ring's producer read entry, for the owner of
    /// the ring.
    /// </summary>
    internal bool TryEnterOwnerFrame(
        long expectedFrameVersion,
        out PinnedCameraFrameReadAccess access)
    {
        return _frameRing.TryEnterProducerRead(
            expectedFrameVersion,
            out access);
    }

    internal void ExitFrame(
        in PinnedCameraFrameLeaseIdentity identity)
    {
        _frameRing.ExitRead(in identity);
    }

    /// <summary>
    /// Returns 0 while no D3D11 lease source exists, meaning the GPU decode path is not active.
    /// </summary>
    public long D3D11FrameVersion => Volatile.Read(in _d3d11FrameSource)?.D3D11FrameVersion ?? 0;
    public CameraGpuRouteSnapshot GpuRoute => _telemetry.CurrentRoute;
    public CameraGpuPathTelemetry GpuTelemetry => _telemetry;
    /// <summary>
    /// _rotation holds a VideoRotation value written by UpdateDeviceRotation; it is narrowed to
    /// byte before the enum cast.
    /// </summary>
    public CallaVia.Studio.Core.Media.VideoRotation CurrentRotation
        => (CallaVia.Studio.Core.Media.VideoRotation)
            (byte)Volatile.Read(in _rotation);

    /// <summary>
    /// Forwards to the current lease source. When only the CPU path is active, access is default
    /// and the result is false.
    /// </summary>
    public bool TryEnterD3D11FrameRead(long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access)
    {
        var source = Volatile.Read(in _d3d11FrameSource);
        if (source is not null)
        {
            return source.TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);
        }

        access = default;
        return false;
    }

    public CameraGpuPathSnapshot GetGpuPathSnapshot() => _telemetry.Snapshot();

    /// <summary>
    /// Ignores a binding equal to the current one. When a lease source exists, the stale flag is
    /// raised before the new binding is written, so a concurrent decode cannot publish a texture
    /// against the new binding. The flag stays set until DecodeEncodedFrame builds a new lease
    /// source. The old source is revoked with ConsumerRebound, or with DeviceLost when the new
    /// binding is unavailable.
    /// </summary>
    public void SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
    {
        var previous = Volatile.Read(in _d3d11Binding);
        if (previous.Binding == binding)
        {
            return;
        }
        if (Volatile.Read(in _d3d11FrameSource) is not null)
        {
            Volatile.Write(ref _d3d11BindingStale, 1);
        }
        Volatile.Write(ref _d3d11Binding, new DeviceBindingPublication(binding));
        Volatile.Read(in _d3d11FrameSource)?.Revoke(in binding,
            binding.IsAvailable
                ? CameraGpuFallbackReason.ConsumerRebound
                : CameraGpuFallbackReason.DeviceLost);
        // An available binding reports route None on its adapter; an unavailable one is classified
        // by CameraGpuRoutePolicy.
        var route = binding.IsAvailable
            ? new CameraGpuRouteSnapshot(CameraEncodedBackend.None, CameraGpuRoute.None,
                CameraGpuFallbackReason.None, binding.AdapterLuid, binding.AdapterLuid, binding.DeviceEpoch)
            : CameraGpuRoutePolicy.Classify(CameraEncodedBackend.None, in binding, in binding);
        _telemetry.PublishRoute(in route);
    }

    /// <summary>
    /// The dispatcher runs recovery work elsewhere and returns whether it accepted the action.
    /// DispatchWatchdogDecision maps a refusal to a DeviceLost or a give-up.
    /// </summary>
    public void SetRecoveryDispatcher(Func<Action, bool> dispatcher)
    {
        _recoveryDispatch.Configure(dispatcher);
    }

    /// <summary>
    /// Non-null only while the D3D11 decoder is attached. It is read with Volatile.Read and swapped
    /// out with Interlocked.Exchange, so readers on other threads see either the whole source or
    /// null.
    /// </summary>
    private D3D11DecodedFrameLeaseSource? _d3d11FrameSource;
    private DeviceBindingPublication _d3d11Binding = new(default);
    /// <summary>
    /// A 0/1 flag: 1 means the binding changed after the current lease source was built, and GPU
    /// frames are not published until a new source replaces it.
    /// </summary>
    private int _d3d11BindingStale;
    /// <summary>
    /// The reason reported when software-decoded frames take the CPU route. It is None only while
    /// the D3D11 decoder is attached.
    /// </summary>
    private CameraGpuFallbackReason _decoderCpuFallbackReason = CameraGpuFallbackReason.DecoderUnavailable;

    /// <summary>
    /// Creates a ring of 4 slots allowing 8 concurrent readers. Non-positive format values fall
    /// back to 1920x1080 at 30 fps, and a null path becomes an empty string. AV_PIX_FMT_NONE
    /// requests any format; other formats go through MapFormat, so an unmapped one also becomes
    /// Any.
    /// </summary>
    public DirectShowVideoSource(CallaVia.Studio.Camera.FFmpeg.Device camera, CallaVia.Studio.Camera.FFmpeg.Format format)
    {
        _frameRing = new PinnedCameraFrameRing(
            slotCount: 4,
            maxConcurrentReaders: 8,
            telemetry: _telemetry);
        _deviceName = camera.Name;
        _devicePath = camera.Path ?? "";
        _width = format.Width > 0 ? format.Width : 1920;
        _height = format.Height > 0 ? format.Height : 1080;
        _fps = format.MaxFPS > 0 ? format.MaxFPS : 30.0;
        _requestedFormat = format.PixelFormat == FFmpegAvPixelFormat.AV_PIX_FMT_NONE
            ? VideoFormat.Any : MapFormat(format.PixelFormat);
    }

    /// <summary>
    /// Returns when the graph is running and not stopping. Otherwise it checks the session
    /// reservation, which can throw, opens a new watchdog generation and builds the graph. A graph
    /// failure does not throw: its message goes out through NotifyFailure after the lock is
    /// released, so DeviceLost handlers never run under _deviceLock.
    /// </summary>
    public void Start()
    {
        CameraWatchdogLifetime watchdogOwner;
        string? error;
        using (_deviceLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_stopping || _device?.Running != true)
            {
                MfSessionDeviceReservation.ThrowIfUnavailable(_devicePath, _deviceName);
                watchdogOwner = BeginWatchdogGeneration();
                error = StartGraph(watchdogOwner);
            }
            else
            {
                return;
            }
        }
        if (error is not null)
        {
            NotifyFailure(watchdogOwner, error);
        }
    }

    /// <summary>
    /// Returns null on success or an error message. The order matters: the ring is opened before
    /// any sample can arrive, the old device and config are disposed before new ones are created,
    /// and recovery state is reset only after _device.Start succeeds, so a failed start leaves no
    /// timer armed.
    /// </summary>
    private string? StartGraph(CameraWatchdogLifetime owner)
    {
        try
        {
            _stopping = false;
            _timeline.Restart();
            var storageFormat = DirectShowRawFrameCopy.StorageFormatOf(_requestedFormat);
            // The slot size is the storage-format size for raw formats, otherwise NV12 size.
            // Example: 1920x1080 gives 2,073,600 × 3 / 2 = 3,110,400 bytes.
            _frameRing.Open(
                storageFormat != VideoPixelFormat.Unknown
                    ? DirectShowRawFrameCopy.StorageBytes(storageFormat, _width, _height)
                    : _width * _height * 3 / 2);
            // Installs a no-op log callback, so the capture library's log messages are discarded.
            DSLogger.CallBack = (_, _) => { };
            _device?.Dispose();
            _videoConfig?.Dispose();
            _device = null;
            _videoConfig = null;
            var effectiveFps = CameraFpsPlan.Resolve(
                _options.FpsMode,
                _fps,
                _options.OutputFps);
            ConfigureDeviceWithFallback(effectiveFps);
            if (_device is null || !_device.ConnectFilters())
            {
                return "Failed to connect camera filters";
            }

            _device.Start();
            // Counting from now gives the first frame a full timeout before the watchdog treats
            // the stream as stalled.
            Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
            Volatile.Write(ref _reconnectAttempt, 0);
            _reconnecting = false;
            _gaveUp = false;
            Volatile.Write(ref _nextReconnectTicks, 0L);
            Volatile.Write(ref _framesSinceReconnect, 0);
            // The lifetime is the timer state, so every tick is bound to this generation. The
            // first tick comes one interval after arming.
            _watchdog = new System.Threading.Timer(WatchdogTick, owner, WatchdogIntervalMs, WatchdogIntervalMs);
            _watchdogWasCreated = true;
            _ = _videoConfig?.InternalFormat;
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "Camera access denied";
        }
        catch (IOException)
        {
            return "Camera is in use by another application";
        }
        catch (Exception ex)
        {
            return $"Camera start failed ({_width}x{_height}@{_fps}, " +
                   $"format={_requestedFormat}, path={_devicePath}): {ex.Message}";
        }
    }

    /// <summary>
    /// Bumps the stop version first so an in-flight GiveUpRecovery notices. It then sets _stopping
    /// so OnFrame drops samples, closes ring admission, and retires the watchdog before stopping
    /// the graph. The device is not disposed here; the next StartGraph or Dispose does that.
    /// </summary>
    public void Stop()
    {
        CameraWatchdogLifetime retiredWatchdog;
        FFmpegInit.MjpegLogRetirement? logRetirement;
        using (_deviceLock.EnterScope())
        {
            Interlocked.Increment(ref _watchdogStopVersion);
            _stopping = true;
            _frameRing.CloseAdmission();
            retiredWatchdog = CloseWatchdog();
            try
            {
                if (_device?.Running == true)
                {
                    _device.Stop();
                }
                _device?.ShutdownGraph();
            }
            catch (Exception) { }
            // Frees the decoder under the lock. The returned log retirement is published only
            // after the watchdog drains.
            logRetirement = ResetEncodedDecoder();
        }
        // Waiting outside the lock lets a callback that is blocked on _deviceLock, such as
        // ReconnectGraph or GiveUpRecovery, finish so the drain can complete.
        try
        {
            retiredWatchdog.WaitForDrain();
        }
        finally
        {
            logRetirement?.Publish();
        }
    }

    internal CameraWatchdogLifetime WatchdogLifetime
        => Volatile.Read(ref _watchdogLifetime);

    /// <summary>
    /// Closes the current generation and calls RequireDrained on it before installing a fresh
    /// lifetime. _watchdogWasCreated stays false until StartGraph arms the timer.
    /// </summary>
    internal CameraWatchdogLifetime BeginWatchdogGeneration()
    {
        using var _ = _deviceLock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var previous = CloseWatchdog();
        previous.RequireDrained();
        var current = new CameraWatchdogLifetime();
        Volatile.Write(ref _watchdogLifetime, current);
        _watchdogWasCreated = false;
        return current;
    }

    /// <summary>
    /// A generation that never got a timer and is still open is closed without one. Otherwise the
    /// lifetime retires the current timer, which may be null. The closed lifetime is returned so
    /// Stop can wait for its callbacks to drain.
    /// </summary>
    private CameraWatchdogLifetime CloseWatchdog()
    {
        var current = WatchdogLifetime;
        if (!_watchdogWasCreated && !current.IsClosed)
        {
            current.CloseBeforeTimerCreation();
        }
        else
        {
            current.CloseAndRetire(_watchdog);
        }
        _watchdog = null;
        return current;
    }

    /// <summary>
    /// All three must hold: not disposed, the owner is still the installed generation, and that
    /// generation is not closed.
    /// </summary>
    private bool HasWatchdogAuthority(CameraWatchdogLifetime owner)
        => !_disposed && ReferenceEquals(owner, WatchdogLifetime) && !owner.IsClosed;

    /// <summary>
    /// Entering the owner's execution scope keeps the generation from draining while the handler
    /// runs. A closed or replaced generation makes this a no-op.
    /// </summary>
    private void NotifyFailure(CameraWatchdogLifetime owner, string message)
    {
        if (!owner.TryEnter(out var execution))
        {
            return;
        }
        using (execution)
        {
            if (HasWatchdogAuthority(owner))
            {
                DeviceLost?.Invoke(message);
            }
        }
    }

    /// <summary>
    /// The early returns go in order: wrong state or closed generation, lost authority, stopping,
    /// another tick busy, frames still fresh, backoff pending, recovery already pending. Only then
    /// is an attempt numbered.
    /// </summary>
    private void WatchdogTick(object? state)
    {
        if (state is not CameraWatchdogLifetime owner
            || !owner.TryEnter(out var execution))
        {
            return;
        }
        using (execution)
        {
            if (!HasWatchdogAuthority(owner) || _stopping
                || Interlocked.CompareExchange(ref _watchdogBusy, 1, 0) != 0)
            {
                return;
            }
            try
            {
                var now = Environment.TickCount64;
                var elapsed = now - Volatile.Read(in _lastFrameTicks);
                if (elapsed < FrameTimeoutMs)
                {
                    return;
                }
                if (now < Volatile.Read(in _nextReconnectTicks))
                {
                    return;
                }
                if (_recoveryDispatch.IsPending)
                {
                    return;
                }

                // Example: attempt 3 at now=50,000 sets the next allowed attempt to 50,000 +
                // BackoffMs(3). The counter is not rolled back if the dispatch is refused, so
                // refusals still move toward the limit of 20.
                var attempt = Interlocked.Increment(ref _reconnectAttempt);
                var delayMs = CaptureHealth.BackoffMs(attempt);
                Volatile.Write(ref _nextReconnectTicks, now + delayMs);
                if (attempt > MaxReconnectAttempts)
                {
                    DispatchWatchdogDecision(owner, CaptureWatchdogAction.GiveUp, attempt, elapsed);
                }
                else
                {
                    DispatchWatchdogDecision(owner, CaptureWatchdogAction.Reconnect, attempt, elapsed);
                }
            }
            finally
            {
                Volatile.Write(ref _watchdogBusy, 0);
            }
        }
    }

    /// <summary>
    /// Sends RunRecovery to the dispatcher. A reconnect also passes a notification that reports the
    /// attempt through NotifyFailure. None and AlreadyPending are quiet. A missing or refusing
    /// dispatcher turns a give-up into GiveUpRecovery on this thread and a reconnect into a
    /// DeviceLost message.
    /// </summary>
    internal void DispatchWatchdogDecision(
        CameraWatchdogLifetime owner,
        CaptureWatchdogAction action,
        int attempt,
        long elapsed)
    {
        if (!owner.TryEnter(out var execution))
        {
            return;
        }
        using (execution)
        {
            if (!HasWatchdogAuthority(owner) || action == CaptureWatchdogAction.None)
            {
                return;
            }
            var result = _recoveryDispatch.TryDispatch(
                () => RunRecovery(owner, action, attempt, elapsed),
                action == CaptureWatchdogAction.Reconnect
                    ? () => NotifyFailure(owner,
                        $"Camera disconnected. Reconnecting ({attempt})...")
                    : null);
            if (result == CameraRecoveryDispatchResult.None
                || result == CameraRecoveryDispatchResult.AlreadyPending)
            {
                return;
            }
            var message = result == CameraRecoveryDispatchResult.DispatcherUnavailable
                ? $"Camera reconnect has no device worker, attempt={attempt}."
                : $"Camera reconnect rejected by device worker, attempt={attempt}.";
            if (action == CaptureWatchdogAction.GiveUp)
            {
                GiveUpRecovery(owner, "Camera lost. Please reconnect and restart.");
            }
            else
            {
                NotifyFailure(owner, message);
            }
        }
    }

    /// <summary>
    /// Runs on the dispatcher's worker. Authority is checked again because a Stop or a new Start
    /// may have replaced the generation between the dispatch and this call.
    /// </summary>
    private void RunRecovery(
        CameraWatchdogLifetime owner,
        CaptureWatchdogAction action,
        int attempt,
        long elapsed)
    {
        if (!owner.TryEnter(out var execution))
        {
            return;
        }
        using (execution)
        {
            if (!HasWatchdogAuthority(owner))
            {
                return;
            }
            if (action == CaptureWatchdogAction.GiveUp)
            {
                GiveUpRecovery(owner, "Camera lost. Please reconnect and restart.");
            }
            else if (HasWatchdogAuthority(owner))
            {
                ReconnectGraph(owner, attempt, elapsed);
            }
        }
    }

    /// <summary>
    /// Gives up on whichever generation is current when called.
    /// </summary>
    internal void GiveUpRecovery(string message)
    {
        GiveUpRecovery(WatchdogLifetime, message);
    }

    /// <summary>
    /// Under the lock it checks authority, records the stop version, sets _gaveUp and closes the
    /// watchdog so no further ticks act. After that the owner is closed, so the checks after the
    /// lock compare identity and stop version instead of HasWatchdogAuthority. Each event fires
    /// only if no Dispose, Start or Stop intervened.
    /// </summary>
    internal void GiveUpRecovery(CameraWatchdogLifetime owner, string message)
    {
        if (!owner.TryEnter(out var execution))
        {
            return;
        }
        using (execution)
        {
            long authorityVersion;
            using (_deviceLock.EnterScope())
            {
                if (!HasWatchdogAuthority(owner))
                {
                    return;
                }
                authorityVersion = Interlocked.Read(in _watchdogStopVersion);
                _gaveUp = true;
                CloseWatchdog();
            }
            if (_disposed || !ReferenceEquals(owner, WatchdogLifetime)
                || authorityVersion != Interlocked.Read(in _watchdogStopVersion))
            {
                return;
            }
            DeviceLost?.Invoke(message);
            if (!_disposed && ReferenceEquals(owner, WatchdogLifetime)
                && authorityVersion == Interlocked.Read(in _watchdogStopVersion))
            {
                RecoveryExhausted?.Invoke(message);
            }
        }
    }

    /// <summary>
    /// Tears down the old graph and builds a new one under the lock. The lock is released at the
    /// end of the try block, so the failure notice in the catch runs without it. If ConnectFilters
    /// returns false nothing is reported, and the unchanged _lastFrameTicks lets a later tick try
    /// again after the backoff.
    /// </summary>
    private void ReconnectGraph(CameraWatchdogLifetime owner, int attempt, long elapsed)
    {
        try
        {
            using var _ = _deviceLock.EnterScope();
            if (!HasWatchdogAuthority(owner) || _stopping)
            {
                return;
            }
            // Drop the existing device and rebuild from scratch.
            var oldDevice = _device;
            _device = null;
            var oldConfig = _videoConfig;
            _videoConfig = null;
            try { oldDevice?.Stop(); oldDevice?.ShutdownGraph(); } catch (Exception) { }
            oldDevice?.Dispose();
            oldConfig?.Dispose();

            // Clearing these lets the rebuilt graph report a new size and restarts the first-frame
            // logging and timing.
            _dimensionsLocked = false;
            _frameCount = 0;
            _timeline.Restart();

            var effectiveFps = CameraFpsPlan.Resolve(
                _options.FpsMode,
                _fps,
                _options.OutputFps);
            ConfigureDeviceWithFallback(effectiveFps);
            if (_device is not null && _device.ConnectFilters())
            {
                // Sets the reconnecting flag and zeroes the streak, so ProcessFrame counts the 30
                // healthy frames. Resetting _lastFrameTicks gives the new graph a full timeout.
                _reconnecting = true;
                Volatile.Write(ref _framesSinceReconnect, 0);
                _device.Start();
                Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
            }
        }
        catch (Exception ex)
        {
            // Covers AggregateException from both configurations failing and a reservation
            // exception raised during reconfiguration.
            var detail = $"Camera reconnect failed, attempt={attempt}, elapsed={elapsed}ms: {ex.GetType().Name}: {ex.Message}";
            NotifyFailure(owner, detail);
        }
    }

    /// <summary>
    /// Subscribed through CreateVideoConfig. Samples are dropped while disposed or stopping, or
    /// when the buffer is empty. Bad geometry counts as received and rejected. CyAbs is the height
    /// and CyFlip tells the raw copy the rows are bottom-up.
    /// </summary>
    private unsafe void OnFrame(object? sender, VideoCapturedEventArgs args)
    {
        if (_disposed || _stopping || args.Ptr == IntPtr.Zero || args.Length <= 0)
            return;

        var config = args.Config;
        if (!TrySetCaptureGeometry(config.Cx, config.CyAbs))
        {
            _telemetry.RecordFrameReceived();
            _telemetry.RecordRejectedFrame(CameraFrameRejection.InvalidDimensions);
            return;
        }
        UpdateDeviceRotation(args.Rotation);
        ProcessFrame(config.InternalFormat, (byte*)args.Ptr, args.Length,
            args.StartTime, config.CyFlip);
    }

    /// <summary>
    /// Rejects non-positive sizes and any area above int.MaxValue / 4 = 536,870,911 pixels, so a
    /// 4-byte-per-pixel size still fits in int. Example: 16384x16384 = 268,435,456 passes, while
    /// 32768x32768 = 1,073,741,824 fails. It updates width and height only; the ring capacity set
    /// by StartGraph is not changed.
    /// </summary>
    internal bool TrySetCaptureGeometry(int width, int height)
    {
        if (width <= 0 || height <= 0 || (long)width * height > int.MaxValue / 4)
        {
            return false;
        }
        if (_width != width || _height != height)
        {
            _width = width;
            _height = height;
        }
        return true;
    }

    /// <summary>
    /// Example: 90 converts exactly to a quarter turn. A value like 45 sets exact to false and logs
    /// a warning naming the quarter turn actually stored. Telemetry records both the raw degrees
    /// and the chosen rotation.
    /// </summary>
    internal void UpdateDeviceRotation(long degrees)
    {
        if (degrees == _reportedRotationDegrees)
        {
            return;
        }
        _reportedRotationDegrees = degrees;
        var rotation = CallaVia.Studio.Core.Media.VideoRotations.FromCounterClockwiseDegrees(
            degrees, out var exact);
        if (!exact)
        {
            Trace.TraceWarning(
                $"[DirectShowCapture] {_deviceName}: rotation {degrees}° is not a quarter turn; " +
                $"shown as {CallaVia.Studio.Core.Media.VideoRotations.ToDegrees(rotation)}°.");
        }
        Volatile.Write(ref _rotation, (int)rotation);
        _telemetry.RecordDeviceRotation(rotation, degrees, exact);
    }

    /// <summary>
    /// The capture callback body. It takes the arrival timestamp, picks the route, and then either
    /// publishes a GPU frame directly or fills a ring slot by raw copy or decode-and-convert before
    /// publishing. The outer catch keeps exceptions from reaching the capture library, and the
    /// outer finally records the callback duration on every path.
    /// </summary>
    internal unsafe void ProcessFrame(VideoFormat internalFmt, byte* sample, int sampleLength,
        long startTime, bool cyFlip)
    {
        var callbackStart = Stopwatch.GetTimestamp();
        _telemetry.RecordFrameReceived();
        try
        {
        // Blackmagic DirectShow can return different internal formats after graph rebuild;
        // re-resolve timing clock when that happens.
        if (internalFmt != _ingestFormat)
        {
            _ingestFormat = internalFmt;
            _timeline.Restart();
            _telemetry.SetInputFormat(InputFormatName(internalFmt));
        }

        // Only MJPG and H264 count as encoded; every other format is copied raw.
        var encodedCodec = EncodedCodecId(internalFmt);
        var encoded = encodedCodec != FFmpegAvCodecId.AV_CODEC_ID_NONE;
        var cpuExplicitlyRequested = encoded &&
                                     _options.Decode == CameraDecodePreference.Cpu;
        // MJPEG, raw formats and a CPU preference never use the shared D3D11 decoder, so the CPU
        // route is published up front. Only an encoded stream with CPU explicitly requested
        // reports CpuRequested; everything else reports DecoderUnavailable.
        if (!UsesSharedDeviceDecoder(encodedCodec, _options.Decode))
        {
            PublishCpuFallbackRoute(internalFmt,
                cpuExplicitlyRequested
                    ? CameraGpuFallbackReason.CpuRequested
                    : CameraGpuFallbackReason.DecoderUnavailable);
        }
        var storageFormat = DirectShowRawFrameCopy.StorageFormatOf(internalFmt);
        // The first encoded sample locks the dimensions, so ConvertDecodedFrameToNv12 does not
        // resize to the decoded frame afterwards; the next lines emit a one-time debug line.
        if (!_dimensionsLocked && encoded)
        {
            _dimensionsLocked = true;
            if (_frameCount == 0)
            {
                Debug.WriteLine(_width > 0
                    ? $"[DirectShow] {_deviceName}: 参数文件 {_width}x{_height} @ {_fps:F1}fps"
                    : $"[DirectShow] {_deviceName}: 首帧已到达，采用运行时尺寸 {_width}x{_height}");
            }
        }
        var outputWidth = _width;
        var outputHeight = _height;
        // The NV12 publication size for decoded frames. Example: 1280x720 gives 921,600 × 3 / 2 =
        // 1,382,400 bytes.
        var bufferSize = outputWidth * outputHeight * 3 / 2;
        var timestampNs = CameraFrameTimeline.NanosecondsFrom100Ns(startTime);
        var arrivalTimestamp = callbackStart;
        var timing = _timeline.ObserveSample(timestampNs, arrivalTimestamp, CameraClockKind.Qpc);
        // The option wins when it is "full" or "partial"; otherwise only BGRA storage is full
        // range. For encoded input, DecodeEncodedFrame overwrites this value and the next one from
        // decoder metadata.
        var isFullRange = _options.ColorRange switch
        {
            "full" => true,
            "partial" => false,
            _ => storageFormat == VideoPixelFormat.Bgra
        };
        // Example with no option: 1280x720 picks BT.709 and 640x480 picks BT.601; "709" and "601"
        // force the choice.
        var isBt709 = _options.ColorSpace switch
        {
            "709" => true,
            "601" => false,
            _ => outputWidth >= 1280 && outputHeight >= 720
        };
        var sourceStrideBytes = 0;
        // For raw formats the source stride is derived from the sample length. A size that does
        // not fit the geometry drops the frame with the returned rejection reason.
        if (!encoded && !DirectShowRawFrameCopy.TryResolveSourceStride(
                internalFmt,
                sampleLength,
                outputWidth,
                outputHeight,
                out sourceStrideBytes,
                out var rejection))
        {
            _telemetry.RecordRejectedFrame(rejection);
            if (_frameCount == 0)
            {
                Debug.WriteLine($"[DirectShow] {_deviceName}: 首帧尺寸不匹配(实际 {sampleLength} bytes)，等待设备重建");
            }
            return;
        }
        var publicationBytes = encoded
            ? bufferSize
            : DirectShowRawFrameCopy.StorageBytes(
                storageFormat,
                outputWidth,
                outputHeight);
        PinnedCameraWriteAccess leaseAccess = default;
        var leaseOwned = false;
        var published = false;
        var discardedDecodeResult = false;
        try
        {
            // MJPEG never attaches the D3D11 decoder, so it always needs a CPU slot. Reserving the
            // slot first skips decoding when the ring is full. H.264 decodes first because a GPU
            // result needs no slot.
            if (encodedCodec == FFmpegAvCodecId.AV_CODEC_ID_MJPEG)
            {
                if (!_frameRing.TryBeginWrite(publicationBytes, out leaseAccess))
                {
                    return;
                }
                leaseOwned = true;
            }

            byte* writeDestination;
            CameraCpuFrameWork cpuWork;
            int publicationStrideBytes;
            VideoSurfaceDescriptor surface;
            if (encoded)
            {
                var codecId = encodedCodec;
                // 0 when no lease source exists. DecodeEncodedFrame replaces it with the new
                // source's generation when it builds one.
                var reconfigureGeneration = Volatile.Read(in _d3d11FrameSource)?.DecoderGeneration ?? 0;
                var decodeResult = DecodeEncodedFrame(
                    codecId, sample, sampleLength, timestampNs, reconfigureGeneration,
                    arrivalTimestamp, timing,
                    out isFullRange, out isBt709);
                // Covers bad or incomplete packets and GPU frames that could not be published. An
                // MJPEG slot reserved earlier is aborted in the finally block.
                if (decodeResult == EncodedDecodeResult.NoFrame)
                {
                    _telemetry.RecordRejectedFrame(CameraFrameRejection.DecodeFailed);
                    return;
                }
                // A GPU frame bypasses the ring but still updates liveness and the reconnect
                // streak, the same way as the CPU path below.
                if (decodeResult == EncodedDecodeResult.GpuPublished)
                {
                    Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
                    if (_reconnecting || Volatile.Read(in _reconnectAttempt) != 0)
                    {
                        if (Interlocked.Increment(ref _framesSinceReconnect) >= HealthyStreakFrames)
                        {
                            _reconnecting = false;
                            Interlocked.Exchange(ref _reconnectAttempt, 0);
                            Volatile.Write(ref _nextReconnectTicks, 0L);
                            if (!_gaveUp)
                            {
                                DeviceRestored?.Invoke();
                            }
                        }
                    }
                    _frameCount++;
                    return;
                }

                // Marks a software frame as held, so the finally block unrefs it on every exit.
                // The CPU route is reported with the reason the decoder recorded.
                discardedDecodeResult = true;
                PublishCpuFallbackRoute(internalFmt, _decoderCpuFallbackReason);
            }

            if (!leaseOwned)
            {
                // A full ring drops the frame. If a decode had already produced a frame, the
                // discard is counted separately.
                if (!_frameRing.TryBeginWrite(publicationBytes,
                        out leaseAccess))
                {
                    if (discardedDecodeResult)
                    {
                        _telemetry.RecordDiscardedDecode();
                    }
                    return;
                }
                leaseOwned = true;
            }
            writeDestination = (byte*)leaseAccess.Data;
            if (encoded)
            {
                cpuWork = CameraCpuFrameWork.SoftwareDecodeCopy;
                // Converts into the slot with both NV12 planes at stride equal to the width. A
                // failed scale rejects the frame.
                if (!ConvertDecodedFrameToNv12(_decodedFrame, writeDestination,
                        outputWidth, outputHeight, isFullRange, isBt709))
                {
                    _telemetry.RecordRejectedFrame(CameraFrameRejection.ConversionFailed);
                    return;
                }
                publicationStrideBytes = outputWidth;
                surface = VideoSurfaceDescriptor.CreateNv12Srgb(isFullRange, isBt709);
            }
            else
            {
                cpuWork = CameraCpuFrameWork.RawPublicationCopy;
                // Copies with the resolved source stride, flipping rows when cyFlip is set,
                // bounded by the slot capacity.
                DirectShowRawFrameCopy.Copy(internalFmt, sample, sourceStrideBytes,
                    outputWidth, outputHeight, cyFlip, writeDestination,
                    leaseAccess.Capacity);
                publicationStrideBytes = DirectShowRawFrameCopy.StorageStride(
                    storageFormat,
                    outputWidth);
                surface = storageFormat == VideoPixelFormat.Bgra
                    ? VideoSurfaceDescriptor.CreateRgbSrgb(isFullRange)
                    : VideoSurfaceDescriptor.CreateYuvSrgb(
                        storageFormat, isFullRange, isBt709);
            }

            Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);

            // Runs both after a reconnect and after a stall that recovered by itself, since either
            // leaves the attempt counter nonzero. Example: with attempt 3, the 30th counted frame
            // resets the attempt counter and the backoff and raises DeviceRestored unless recovery
            // gave up. The count is taken before Publish, so a frame whose publish fails still
            // counts.
            if (_reconnecting || Volatile.Read(in _reconnectAttempt) != 0)
            {
                if (Interlocked.Increment(ref _framesSinceReconnect) >= HealthyStreakFrames)
                {
                    _reconnecting = false;
                    Interlocked.Exchange(ref _reconnectAttempt, 0);
                    Volatile.Write(ref _nextReconnectTicks, 0L);
                    if (!_gaveUp)
                    {
                        DeviceRestored?.Invoke();
                    }
                }
            }

            _telemetry.RecordCpuWork(
                cpuWork,
                publicationBytes,
                internalFmt == VideoFormat.RGB24);
            // A publish failure returns; published stays false, so the finally block aborts the
            // slot.
            if (!_frameRing.Publish(
                    in leaseAccess,
                    outputWidth,
                    outputHeight,
                    publicationStrideBytes,
                    timestampNs,
                    surface,
                    arrivalTimestamp,
                    timing))
            {
                return;
            }
            published = true;
            _telemetry.RecordFramePublished(
                CameraFrameIngest.ProcessingOf(cpuWork));
            _frameCount++;

            // Subscribers are skipped once Stop has begun. Their run time is recorded separately
            // from the callback duration.
            if (!_stopping)
            {
                var callback = FrameCaptured;
                if (callback is not null)
                {
                    var dispatchStart = Stopwatch.GetTimestamp();
                    callback.Invoke(leaseAccess.Data, outputWidth, outputHeight,
                        isFullRange, isBt709, timestampNs);
                    _telemetry.RecordCallbackSubscribers(
                        Stopwatch.GetTimestamp() - dispatchStart);
                }
            }
        }
        finally
        {
            // A reserved but unpublished slot is always handed back, and a held software frame is
            // always unreferenced, whatever path left the try.
            if (leaseOwned && !published)
            {
                _frameRing.AbortWrite(in leaseAccess);
            }
            if (discardedDecodeResult)
            {
                FFmpegAv.av_frame_unref(_decodedFrame);
            }
        }
        }
        catch (Exception ex)
        {
            _telemetry.RecordCallbackFailure(ex);
            Debug.WriteLine("DirectShowVideoSource.ProcessFrame: " + ex.Message);
        }
        finally
        {
            _telemetry.RecordCallbackDuration(Stopwatch.GetTimestamp() - callbackStart);
        }
    }

    /// <summary>
    /// Telemetry names only; formats not listed map to null.
    /// </summary>
    internal static string? InputFormatName(VideoFormat format)
        => format switch
        {
            VideoFormat.RGB => "BGRA",
            VideoFormat.XRGB => "BGR",
            VideoFormat.RGB24 => "BGR24",
            VideoFormat.I420 => "I420",
            VideoFormat.NV12 => "NV12",
            VideoFormat.YV12 => "YV12",
            VideoFormat.Y800 => "Grayscale",
            VideoFormat.YVYU => "YVYU",
            VideoFormat.YUY2 => "YUY2",
            VideoFormat.UYVY => "UYVY",
            VideoFormat.HDYC => "HDYC",
            VideoFormat.MJPG => "MJPEG",
            VideoFormat.H264 => "H264",
            _ => null,
        };

    internal static FFmpegAvCodecId EncodedCodecId(VideoFormat format)
        => format switch
        {
            VideoFormat.MJPG => FFmpegAvCodecId.AV_CODEC_ID_MJPEG,
            VideoFormat.H264 => FFmpegAvCodecId.AV_CODEC_ID_H264,
            _ => FFmpegAvCodecId.AV_CODEC_ID_NONE,
        };

    /// <summary>
    /// True only for H.264 or HEVC without a CPU preference. EncodedCodecId never yields HEVC, so
    /// in this class only H.264 qualifies.
    /// </summary>
    internal static bool UsesSharedDeviceDecoder(
        FFmpegAvCodecId codec,
        CameraDecodePreference decode)
        => decode != CameraDecodePreference.Cpu
           && (codec == FFmpegAvCodecId.AV_CODEC_ID_H264
               || codec == FFmpegAvCodecId.AV_CODEC_ID_HEVC);

    // ---- Encoded DirectShow Decode --------------------------------------
    private FFmpegAvCodecId _decoderCodecId = FFmpegAvCodecId.AV_CODEC_ID_NONE;
    /// <summary>
    /// _mjpegCtx holds the decoder for whichever codec _decoderCodecId names, not only MJPEG.
    /// _decodedFrame is reused for every sample and unreferenced after each use.
    /// </summary>
    private unsafe global::FFmpeg.AutoGen.AVCodecContext* _mjpegCtx;  // MJPEG/H.264 decoder ctx
    private FfmpegD3D11CameraDecoderDevice? _d3d11DecoderDevice;
    private unsafe FFmpegD3D11Device* _d3d11HwDeviceContext;
    private unsafe FFmpegAvFrame* _decodedFrame;          // reusable decode output
    private unsafe global::FFmpeg.AutoGen.AVPacket* _decodePkt;

    private enum EncodedDecodeResult { NoFrame, GpuPublished, SoftwareFrame }

    // ---- YUV→NV12 conversion -------------------------------------
    private unsafe FFmpegSwsContext* _swsCtx;
    /// <summary>
    /// Key of the cached scaler context. The int.MinValue defaults match no real value, so the
    /// first conversion always builds a context.
    /// </summary>
    private int _swsSrcW, _swsSrcH, _swsDstW, _swsDstH;
    private int _swsSrcFormat = int.MinValue;  // AVPixelFormat of cached context
    private int _swsSrcRange = int.MinValue;   // colorspace details cached state
    private int _swsDstRange = int.MinValue;
    private int _swsSrcColorspace = int.MinValue;
    private int _swsDstColorspace = int.MinValue;

    /// <summary>
    /// Decode an encoded frame into a software frame or a device-owned D3D11 frame.
    /// Returns NoFrame for invalid/incomplete encoded data without clearing the
    /// preview's last known-good frame.
    /// </summary>
    private unsafe EncodedDecodeResult DecodeEncodedFrame(
        FFmpegAvCodecId codecId, byte* data, int size, long presentationTimestampNs,
        long producerGeneration,
        long arrivalTimestamp,
        in CameraFrameTiming timing,
        out bool isFullRange, out bool isBt709)
    {
        isFullRange = false;
        isBt709 = false;

        // A missing context or a codec change rebuilds everything. ResetEncodedDecoder also drops
        // any lease source, and its log retirement is published at once because this runs outside
        // the lock.
        if (_mjpegCtx == null || _decoderCodecId != codecId)
        {
            ResetEncodedDecoder()?.Publish();
            if (_stopping || _disposed)
            {
                return EncodedDecodeResult.NoFrame;
            }
            _decoderCpuFallbackReason = CameraGpuFallbackReason.DecoderUnavailable;

            var codec = FFmpegAv.avcodec_find_decoder(codecId);
            if (codec == null) return EncodedDecodeResult.NoFrame;
            _mjpegCtx = FFmpegAv.avcodec_alloc_context3(codec);
            if (_mjpegCtx == null) return EncodedDecodeResult.NoFrame;

            // Uses at most 4 threads: 8 cores gives 4, 2 cores gives 2.
            _mjpegCtx->thread_count = Math.Min(Environment.ProcessorCount, 4);
            _mjpegCtx->thread_type = FFmpegAv.FF_THREAD_FRAME | FFmpegAv.FF_THREAD_SLICE;
            if (codecId == FFmpegAvCodecId.AV_CODEC_ID_MJPEG)
            {
                FFmpegInit.RegisterMjpegLogAggregation((nint)_mjpegCtx);
                // AV_EF_EXPLODE makes MJPEG decode errors fail the packet instead of yielding a
                // damaged frame. The context is also registered for log aggregation, which
                // ResetEncodedDecoder retires.
                _mjpegCtx->err_recognition |= global::FFmpeg.AutoGen.ffmpeg.AV_EF_EXPLODE;
            }

            if (_options.Decode == CameraDecodePreference.Cpu)
            {
                _decoderCpuFallbackReason = CameraGpuFallbackReason.CpuRequested;
            }
            else if (UsesSharedDeviceDecoder(codecId, _options.Decode))
            {
                var binding = Volatile.Read(in _d3d11Binding).Binding;
                if (binding.IsAvailable)
                {
                    // The D3D11 device is attached before avcodec_open2, since the hardware device
                    // must be set on the context before it is opened. The lease source gets a
                    // reference store of 4 entries.
                    var candidate = new FfmpegD3D11CameraDecoderDevice();
                    var attached = candidate.TryAttach(_mjpegCtx, in binding, _telemetry);
                    if (attached)
                    {
                        _d3d11DecoderDevice = candidate;
                        var referenceStore = default(FfmpegD3D11FrameReferenceStore);
                        var published = default(D3D11DecodedFrameLeaseSource);
                        try
                        {
                            referenceStore = new FfmpegD3D11FrameReferenceStore(4);
                            published = new D3D11DecodedFrameLeaseSource(
                                referenceStore, in binding,
                                CameraEncodedBackend.None,
                                _telemetry,
                                null);
                            // Nulling the local after the source takes the store keeps the catch
                            // from disposing a store the source already owns.
                            referenceStore = null;
                            Volatile.Write(ref _d3d11FrameSource, published);
                        }
                        catch
                        {
                            referenceStore?.Dispose();
                            ResetEncodedDecoder()?.Publish();
                            return EncodedDecodeResult.NoFrame;
                        }
                        // A fresh source clears the stale flag and the fallback reason, and this
                        // frame is stamped with the new source's generation.
                        Volatile.Write(ref _d3d11BindingStale, 0);
                        _decoderCpuFallbackReason = CameraGpuFallbackReason.None;
                        producerGeneration = published.DecoderGeneration;
                    }
                    else
                    {
                        candidate.Dispose();
                        _decoderCpuFallbackReason = CameraGpuFallbackReason.ContextAttachFailed;
                    }
                }
                else
                {
                    _decoderCpuFallbackReason = CameraGpuFallbackReason.DeviceUnavailable;
                }
            }

            if (FFmpegAv.avcodec_open2(_mjpegCtx, codec, null) < 0)
            {
                ResetEncodedDecoder()?.Publish();
                return EncodedDecodeResult.NoFrame;
            }
            _decodedFrame = FFmpegAv.av_frame_alloc();
            _decodePkt = FFmpegAv.av_packet_alloc();
            if (_decodedFrame == null || _decodePkt == null)
            {
                ResetEncodedDecoder()?.Publish();
                return EncodedDecodeResult.NoFrame;
            }
            _decoderCodecId = codecId;
        }

        // The packet points straight at the capture buffer without copying. One packet goes in and
        // at most one frame comes out; any negative return from receive, including a request for
        // more input, becomes NoFrame.
        _decodePkt->data = data;
        _decodePkt->size = size;
        if (FFmpegAv.avcodec_send_packet(_mjpegCtx, _decodePkt) < 0)
        {
            return EncodedDecodeResult.NoFrame; // bad packet
        }
        if (FFmpegAv.avcodec_receive_frame(_mjpegCtx, _decodedFrame) < 0)
        {
            return EncodedDecodeResult.NoFrame;
        }
        (isFullRange, isBt709) = ResolveDecodedColor(_decodedFrame, _mjpegCtx);

        // A D3D11 frame carries the texture in data[0] and the array slice index in data[1].
        if (_decodedFrame->format == (int)FFmpegAvPixelFormat.AV_PIX_FMT_D3D11)
        {
            var source = Volatile.Read(in _d3d11FrameSource);
            var localDevice = _d3d11DecoderDevice;
            var texture = (nint)_decodedFrame->data[0];
            var frameGeneration = producerGeneration > 0
                ? producerGeneration
                : source?.DecoderGeneration ?? 0;
            var subresource = checked((int)(nint)_decodedFrame->data[1]);
            var sameDevice = source is not null && localDevice is not null
                && localDevice.IsSameDeviceTexture(texture);
            // A texture on a device other than the bound one reports an AdapterMismatch route, and
            // the frame is then not published because sameDevice is false.
            if (source is not null && localDevice is not null
                && Volatile.Read(in _d3d11BindingStale) == 0
                && !sameDevice)
            {
                var current = Volatile.Read(in _d3d11Binding).Binding;
                var mismatch = new CameraGpuRouteSnapshot(
                    CameraEncodedBackend.None,
                    CameraGpuRoute.CrossDeviceCopy,
                    CameraGpuFallbackReason.AdapterMismatch,
                    current.AdapterLuid,
                    current.AdapterLuid,
                    current.DeviceEpoch);
                source.Telemetry.PublishRouteTransitionIfChanged(in mismatch);
            }
            // Publishing needs a source, an attached device, a current binding and a same-device
            // texture. The local frame is unreferenced whether or not the publish succeeded.
            var published = source is not null && localDevice is not null
                && Volatile.Read(in _d3d11BindingStale) == 0
                && sameDevice
                && source.TryPublish(
                    new D3D11DecodedFramePublication(
                        (nint)_decodedFrame, texture, subresource,
                        _decodedFrame->width, _decodedFrame->height,
                        presentationTimestampNs, isFullRange, isBt709,
                        frameGeneration, arrivalTimestamp,
                        CameraFrameProcessing.GpuDecode) { Timing = timing },
                    null,
                    null,
                    null);
            FFmpegAv.av_frame_unref(_decodedFrame);
            // An unpublished GPU frame gives NoFrame, not a CPU fallback, so that sample is
            // dropped.
            if (!published)
            {
                return EncodedDecodeResult.NoFrame;
            }
            var dispatch = D3D11FrameCaptured;
            if (dispatch is not null)
            {
                var subscriberStart = Stopwatch.GetTimestamp();
                dispatch(source!.D3D11FrameVersion);
                _telemetry.RecordCallbackSubscribers(
                    Stopwatch.GetTimestamp() - subscriberStart);
            }
            return EncodedDecodeResult.GpuPublished;
        }

        // A software frame means the hardware path is not in use, so any lease source is revoked
        // with DecoderUnavailable and disposed. D3D11 readers then see no source.
        if (Interlocked.Exchange(ref _d3d11FrameSource, null) is { } discardedSource)
        {
            var currentBinding = Volatile.Read(in _d3d11Binding).Binding;
            discardedSource.Revoke(
                in currentBinding,
                CameraGpuFallbackReason.DecoderUnavailable);
            discardedSource.Dispose();
        }
        if (_decoderCpuFallbackReason == CameraGpuFallbackReason.None)
        {
            _decoderCpuFallbackReason = CameraGpuFallbackReason.DecoderUnavailable;
        }
        return EncodedDecodeResult.SoftwareFrame;
    }

    /// <summary>
    /// Range comes from frame metadata, then codec metadata, then the ColorRange option. BT.709
    /// also uses the frame size when the metadata does not decide.
    /// </summary>
    private unsafe (bool IsFullRange, bool IsBt709) ResolveDecodedColor(
        FFmpegAvFrame* frame,
        global::FFmpeg.AutoGen.AVCodecContext* codec)
    {
        return (FfmpegCameraColorMetadata.IsFullRange(
                    frame->color_range, codec->color_range, _options.ColorRange),
                FfmpegCameraColorMetadata.IsBt709(
                    frame->colorspace, codec->colorspace,
                    frame->width, frame->height, _options.ColorSpace));
    }

    /// <summary>
    /// Convert a software-decoded frame into the shared pinned NV12 destination.
    /// </summary>
    private unsafe bool ConvertDecodedFrameToNv12(
        FFmpegAvFrame* frame, byte* nv12Destination,
        int outputWidth, int outputHeight, bool outputFullRange, bool outputBt709)
    {
        if (frame == null || nv12Destination == null)
        {
            return false;
        }
        var width = frame->width;
        var height = frame->height;
        // Adopts the decoded size only while the dimensions are unlocked, which ProcessFrame's
        // earlier locking normally prevents.
        if (!_dimensionsLocked)
        {
            if (width != _width || height != _height)
            {
                _width = width;
                _height = height;
            }
            _dimensionsLocked = true;
        }

        var pixelFormat = (FFmpegAvPixelFormat)frame->format;
        // Source and destination use the same range and matrix, so the scaler changes only layout
        // and size, not color encoding.
        var sourceFullRange = outputFullRange ? 1 : 0;
        var destinationFullRange = outputFullRange ? 1 : 0;
        var sourceColorspace = outputBt709
            ? FFmpegAv.SWS_CS_ITU709
            : FFmpegAv.SWS_CS_SMPTE170M;
        var destinationColorspace = outputBt709
            ? FFmpegAv.SWS_CS_ITU709
            : FFmpegAv.SWS_CS_SMPTE170M;
        if (_swsCtx == null || width != _swsSrcW || height != _swsSrcH ||
            outputWidth != _swsDstW || outputHeight != _swsDstH ||
            (int)pixelFormat != _swsSrcFormat ||
            sourceFullRange != _swsSrcRange || destinationFullRange != _swsDstRange ||
            sourceColorspace != _swsSrcColorspace || destinationColorspace != _swsDstColorspace)
        {
            if (_swsCtx != null)
            {
                FFmpegAv.sws_freeContext(_swsCtx);
            }
            // Deprecated full-range pixel format aliases are normalized before the context is
            // built; range is set explicitly by sws_setColorspaceDetails below.
            var swsSource = FfmpegPixelFormatCompatibility
                .NormalizeDeprecatedFullRangeAlias(pixelFormat);
            _swsCtx = FFmpegAv.sws_getContext(
                width, height, swsSource,
                outputWidth, outputHeight,
                FFmpegAvPixelFormat.AV_PIX_FMT_NV12,
                global::FFmpeg.AutoGen.ffmpeg.SWS_BILINEAR, null, null, null);
            if (_swsCtx != null)
            {
                var sourceCoefficients = FFmpegAv.sws_getCoefficients(sourceColorspace);
                var destinationCoefficients = FFmpegAv.sws_getCoefficients(destinationColorspace);
                var sourceTable = new global::FFmpeg.AutoGen.int_array4
                {
                    [0] = sourceCoefficients[0],
                    [1] = sourceCoefficients[1],
                    [2] = sourceCoefficients[2],
                    [3] = sourceCoefficients[3],
                };
                var destinationTable = new global::FFmpeg.AutoGen.int_array4
                {
                    [0] = destinationCoefficients[0],
                    [1] = destinationCoefficients[1],
                    [2] = destinationCoefficients[2],
                    [3] = destinationCoefficients[3],
                };
                // Brightness 0, contrast 1<<16 and saturation 1<<16 are 16.16 fixed-point neutral
                // values. On failure the context is freed; the key is still stored, but the null
                // context alone makes the next frame rebuild.
                if (FFmpegAv.sws_setColorspaceDetails(
                        _swsCtx, ref sourceTable, sourceFullRange,
                        ref destinationTable, destinationFullRange,
                        0, 1 << 16, 1 << 16) < 0)
                {
                    FFmpegAv.sws_freeContext(_swsCtx);
                    _swsCtx = null;
                }
            }
            _swsSrcW = width;
            _swsSrcH = height;
            _swsDstW = outputWidth;
            _swsDstH = outputHeight;
            _swsSrcFormat = (int)pixelFormat;
            _swsSrcRange = sourceFullRange;
            _swsDstRange = destinationFullRange;
            _swsSrcColorspace = sourceColorspace;
            _swsDstColorspace = destinationColorspace;
        }
        if (_swsCtx == null)
        {
            return false;
        }

        // The NV12 layout is the Y plane followed by interleaved UV, both at stride equal to the
        // width. Example: 1920x1080 puts UV at byte 2,073,600. The method succeeds when sws_scale
        // writes at least one row.
        var destinationData = new global::FFmpeg.AutoGen.byte_ptrArray4
        {
            [0] = nv12Destination,
            [1] = nv12Destination + ((long)outputWidth * outputHeight),
        };
        var destinationStrides = new global::FFmpeg.AutoGen.int_array4
        {
            [0] = outputWidth,
            [1] = outputWidth,
        };
        return FFmpegAv.sws_scale(_swsCtx, frame->data, frame->linesize, 0, height,
            destinationData, destinationStrides) > 0;
    }

    /// <summary>
    /// Does nothing when the same CPU route is already current, so each sample does not republish
    /// it.
    /// </summary>
    private void PublishCpuFallbackRoute(VideoFormat format,
        CameraGpuFallbackReason reason = CameraGpuFallbackReason.DecoderUnavailable)
    {
        var binding = Volatile.Read(in _d3d11Binding).Binding;
        var route = new CameraGpuRouteSnapshot(
            CameraEncodedBackend.None,
            CameraGpuRoute.CpuCopy,
            reason,
            binding.AdapterLuid,
            binding.AdapterLuid,
            binding.DeviceEpoch);
        if (_telemetry.CurrentRoute == route)
        {
            return;
        }
        _telemetry.PublishRouteTransitionIfChanged(in route);
    }

    /// <summary>
    /// The log aggregation is retired while _mjpegCtx still holds the pointer it was registered
    /// under. The context field is nulled before freeing, and the decoder device is released last.
    /// _decoderCodecId is left as is; the null context alone forces a rebuild. The caller must
    /// publish the returned retirement.
    /// </summary>
    private unsafe FFmpegInit.MjpegLogRetirement? ResetEncodedDecoder()
    {
        var retirement = FFmpegInit.RetireMjpegLogAggregation((nint)_mjpegCtx);
        Interlocked.Exchange(ref _d3d11FrameSource, null)?.Dispose();
        if (_swsCtx != null)
        {
            FFmpegAv.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }
        if (_decodedFrame != null)
        {
            var f = _decodedFrame;
            FFmpegAv.av_frame_free(&f);
            _decodedFrame = null;
        }
        if (_decodePkt != null)
        {
            var p = _decodePkt;
            FFmpegAv.av_packet_free(&p);
            _decodePkt = null;
        }
        if (_mjpegCtx != null)
        {
            var c = _mjpegCtx;
            _mjpegCtx = null;
            FFmpegAv.avcodec_free_context(&c);
        }
        _d3d11DecoderDevice?.Dispose();
        _d3d11DecoderDevice = null;
        return retirement;
    }

    // ---- Format mapping -----------------------------------------

    private static VideoFormat MapFormat(FFmpegAvPixelFormat fmt) => fmt switch
    {
        FFmpegAvPixelFormat.AV_PIX_FMT_NV12 => VideoFormat.NV12,
        FFmpegAvPixelFormat.AV_PIX_FMT_YUV420P => VideoFormat.I420,
        FFmpegAvPixelFormat.AV_PIX_FMT_YUVJ420P => VideoFormat.MJPG,
        FFmpegAvPixelFormat.AV_PIX_FMT_YUVJ422P => VideoFormat.MJPG,
        FFmpegAvPixelFormat.AV_PIX_FMT_YUYV422 => VideoFormat.YUY2,
        FFmpegAvPixelFormat.AV_PIX_FMT_UYVY422 => VideoFormat.UYVY,
        FFmpegAvPixelFormat.AV_PIX_FMT_BGRA => VideoFormat.XRGB,
        _ => VideoFormat.Any
    };

    /// <summary>
    /// Tries the exact requested format first and then the device default, releasing
    /// each failed native configuration attempt before the next one. When both attempts
    /// fail, both exceptions are surfaced through an <see cref="AggregateException"/>.
    /// </summary>
    private void ConfigureDeviceWithFallback(double effectiveFps)
    {
        Exception? exactFailure = null;
        var attempts = BuildExactConfigurationAttempts(RequiresExactFormat);
        for (var attemptIndex = 0; attemptIndex < attempts.Count; attemptIndex++)
        {
            // Checked before every attempt. The exception it may throw bypasses the fallback
            // filters.
            MfSessionDeviceReservation.ThrowIfUnavailable(_devicePath, _deviceName);
            var exact = attempts[attemptIndex];
            // Releases whatever the previous attempt left, so only one native configuration exists
            // at a time.
            ReleaseConfigurationAttempt();
            try
            {
                _device = new NetLibDirectshowCapture.Device(true);
                _videoConfig = CreateVideoConfig(exact, effectiveFps);
                _device.VideoConfiguration = _videoConfig;
                return;
            }
            catch (Exception ex) when (attemptIndex + 1 < attempts.Count)
            {
                exactFailure = ex;
            }
            catch (Exception ex) when (exactFailure is not null)
            {
                throw new AggregateException(
                    "DirectShow rejected both exact and device-default camera configurations.",
                    exactFailure, ex);
            }
        }
    }

    /// <summary>
    /// Translate immutable capture options into the DirectShow video config.
    /// </summary>
    private VideoConfig CreateVideoConfig(bool exact, double effectiveFps)
    {
        var config = new VideoConfig
        {
            UseDefaultConfig = !exact,
            Name = _deviceName,
            Path = _devicePath,
            Cx = _width,
            CyAbs = _height,
            FrameInterval = (long)(10_000_000.0 / effectiveFps),
            Format = exact ? _requestedFormat : VideoFormat.Any,
        };
        if (exact)
        {
            config.InternalFormat = _requestedFormat;
        }
        config.OnVideoCaptured += OnFrame;
        return config;
    }

    /// <summary>
    /// Releases only a native configuration attempt. Unlike <see cref="Stop"/> this
    /// leaves frame admission and watchdog authority alone between negotiation attempts.
    /// </summary>
    private void ReleaseConfigurationAttempt()
    {
        // Errors while shutting down the graph are ignored, and the config is disposed before the
        // device.
        try { _device?.ShutdownGraph(); } catch (Exception) { }
        _videoConfig?.Dispose();
        _videoConfig = null;
        _device?.Dispose();
        _device = null;
    }

    public void Dispose()
    {
        // Stop waits for watchdog callbacks to drain, so calling it from one of those callbacks
        // would wait on itself.
        if (WatchdogLifetime.IsExecutingOnCurrentThread)
        {
            throw new InvalidOperationException(
                "Dispose must run after the watchdog subscriber returns; Stop may defer its own join.");
        }
        // Setting _disposed under the lock makes HasWatchdogAuthority fail for every later
        // callback before Stop runs.
        using (_deviceLock.EnterScope())
        {
            _disposed = true;
        }
        Stop();
        _frameRing.Dispose();
        // The device and config are released last, under the lock, after Stop has shut down the
        // graph.
        using var __ = _deviceLock.EnterScope();
        _device?.Dispose(); _device = null;
        _videoConfig?.Dispose(); _videoConfig = null;
    }

    bool ICameraD3D11FrameLeaseSource.TryEnterD3D11FrameRead(long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding, out CameraD3D11FrameReadAccess access)
        => TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);

    void ICameraD3D11DeviceConfigurable.SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
        => SetD3D11DeviceBinding(in binding);

    /// <summary>
    /// Wrapping the binding struct in a record lets it be read and published as a single reference
    /// with Volatile, so a reader never sees a half-written binding.
    /// </summary>
    private sealed record DeviceBindingPublication(CameraD3D11DeviceBinding Binding);
}
