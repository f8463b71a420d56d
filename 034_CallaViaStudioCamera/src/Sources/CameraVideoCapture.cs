/*
 * Captures camera video through FFmpeg and delivers each frame by one of four routes: D3D11
 * decoder textures through a lease source, NV12 planes through a frame ring, BGRA through a pinned
 * buffer, or an SKBitmap. StartCapture hands CaptureLoopWithReconnect to a worker, which opens the
 * device using SetOptions and TryEnableHwAccel, then reads, decodes and filters in CaptureLoop.
 * The renderer publishes its D3D11 binding from another thread, so the binding, frame source and
 * stale flag are exchanged through Volatile and Interlocked. UI threads edit filters under
 * _updateLock, and the capture thread rebuilds the filter graph when it sees the dirty flag.
 */
namespace CallaVia.Studio.Camera.Sources;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using global::FFmpeg.AutoGen;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Camera.Filters;
using CallaVia.Studio.Camera.Shaders;
using SkiaSharp;

/// <summary>
/// One instance covers one capture generation: once StopCapture, StopCaptureAndDrain or Dispose
/// closes admission, StartCapture throws, so a restart needs a new instance.
/// </summary>
public class CameraVideoCapture
    : VideoSourceBase,
        ICameraD3D11FramePublisher,
        ICameraD3D11FrameLeaseSource,
        ICameraPathTelemetrySource,
        ICameraD3D11DeviceConfigurable
{
    /// <summary>
    /// Raised by the reconnect loop with a user-facing message, both for each retry and when
    /// capture gives up for good.
    /// </summary>
    public event Action<string>? DeviceLost;
    /// <summary>
    /// Raised once, on the capture thread, when the first frame is delivered after at least one
    /// failed attempt.
    /// </summary>
    public event Action? DeviceRestored;
    /// <summary>Raw NV12 frame for the GPU upload path (ZeroAllocPipeline).</summary>
    public event Action<RawVideoFrame>? RawFrameCaptured;
    /// <summary>Invoked on the FFmpeg capture thread after a Windows decoder
    /// D3D11 frame passes native ownership and color-metadata validation.</summary>
    public event Action<long>? D3D11FrameCaptured;

    /// <summary>The version of the D3D11 frame last emitted by
    /// <see cref="D3D11FrameCaptured"/>. Consumers must enter through
    /// <see cref="TryEnterD3D11FrameRead"/> and must not retain the raw
    /// D3D11VA container or its array index.</summary>
    public long D3D11FrameVersion => Volatile.Read(ref _d3d11FrameSource)?.D3D11FrameVersion ?? 0;

    /// <summary>The current capture-to-renderer route.</summary>
    public CameraGpuRouteSnapshot GpuRoute => _telemetry.CurrentRoute;

    /// <summary>Live capture-route and per-frame CPU-work counters.</summary>
    public CameraGpuPathTelemetry GpuTelemetry => _telemetry;

    /// <summary>Admits one renderer-side D3D11 frame read only while the
    /// supplied frame version is still current.</summary>
    public bool TryEnterD3D11FrameRead(
        long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access)
    {
        // The source is read once into a local so a concurrent Interlocked.Exchange to null cannot
        // swap it out between the null check and the call.
        var source = Volatile.Read(ref _d3d11FrameSource);
        if (source is not null)
            return source.TryEnterD3D11FrameRead(
                expectedFrameVersion,
                consumerBinding,
                out access);

        // With no D3D11 source installed, for example on software decode or after teardown, no
        // read is admitted.
        access = default;
        return false;
    }

    /// <inheritdoc />
    public CameraGpuPathSnapshot GetGpuPathSnapshot() => _telemetry.Snapshot();

    /// <summary>Publishes the renderer-owned adapter identity. A changed or
    /// unavailable device revokes held D3D11 frames and republishes the route.</summary>
    public void SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding)
    {
        // DeviceBindingPublication is a record, but the comparison is made on the wrapped binding,
        // so republishing an equal binding costs nothing and revokes nothing.
        if (Volatile.Read(ref _d3d11Binding).Binding == binding) return;

        // An acknowledged invalidation is final for the prior renderer/device
        // generation.
        if (Volatile.Read(ref _d3d11FrameSource) is not null)
            Volatile.Write(ref _d3d11BindingStale, 1);

        // The struct binding is wrapped in a class so the capture thread always reads a whole
        // binding through one atomic reference write and never sees a torn one.
        Volatile.Write(ref _d3d11Binding, new DeviceBindingPublication(binding));
        // Held frames of the old generation are revoked. An available new binding is reported as a
        // device identity change, while an unavailable one is reported as the GPU device being
        // unavailable.
        Volatile.Read(ref _d3d11FrameSource)?.Revoke(
            binding,
            binding.IsAvailable
                ? CameraGpuFallbackReason.DeviceIdentityChanged
                : CameraGpuFallbackReason.GpuDeviceUnavailable);

        // The route is predicted rather than measured. An available device is assumed to reach the
        // native video route on its own adapter, and anything else is classified by
        // CameraGpuRoutePolicy with the binding given as both sides.
        var predictedRoute = binding.IsAvailable
            ? new CameraGpuRouteSnapshot(
                CameraEncodedBackend.D3D11Video,
                CameraGpuRoute.NativeVideo,
                CameraGpuFallbackReason.None,
                binding.AdapterLuid,
                binding.AdapterLuid,
                binding.DeviceEpoch)
            : CameraGpuRoutePolicy.Classify(
                CameraEncodedBackend.D3D11Video,
                binding,
                binding);
        // The predicted route is published even when no decoder is attached yet; the capture
        // thread overwrites it with what actually happens once frames flow.
        _telemetry.PublishRoute(predictedRoute);
    }

    /// <summary>Zero-allocation path: raw BGRA pointer + dimensions.</summary>
    public event Action<nint, int, int>? BgraFrameCaptured;

    /// <summary>
    /// Case-insensitive substring match on the device name. Matching devices get larger probe and
    /// realtime buffers in SetOptions, frame-threaded MJPEG decode, and hardware MJPEG decode in
    /// TryEnableHwAccel. A null or empty name never matches.
    /// </summary>
    private static bool IsDelayedDevice(string? name) => !string.IsNullOrEmpty(name) &&
        (name.Contains("Elgato", StringComparison.OrdinalIgnoreCase) ||
         name.Contains("Stream Engine", StringComparison.OrdinalIgnoreCase) ||
         name.Contains("DeckLink", StringComparison.OrdinalIgnoreCase) ||
         name.Contains("Blackmagic", StringComparison.OrdinalIgnoreCase));

    private static bool IsDecoupledDevice(string name) => !string.IsNullOrEmpty(name) &&
        name.Contains("GV-USB2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The input format and source string are fixed here per OS and never change, so the platform
    /// is decided once for the life of the instance; unsupported platforms throw before any native
    /// state exists.
    /// </summary>
    public unsafe CameraVideoCapture(Device camera, Format? format = null, ObservableCollection<Filter>? initialFilters = null)
    {
        // _telemetry is a field initializer, so it is already constructed when this body runs and
        // the ring receives a non-null telemetry instance.
        _rawFrameRing = new(4, _telemetry);
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
        _devicePath = camera.Path;
        _deviceName = camera.Name;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _inputFormat = "dshow";
            // On DirectShow the device is addressed by name, so an empty name is replaced by a
            // default name rather than left blank.
            _deviceName = string.IsNullOrEmpty(camera.Name) ? "Integrated Camera" : camera.Name;
            _inputSource = $"video={_deviceName}";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            _inputFormat = "v4l2";
            // V4L2 addresses the device by its node path, with a default node when the camera
            // reports none.
            _inputSource = !string.IsNullOrEmpty(camera.Path) ? camera.Path : "/dev/video0";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            _inputFormat = "avfoundation";
            _inputSource = string.IsNullOrEmpty(camera.Path) ? "0:none" : camera.Path;
        }
        else
        {
            throw new PlatformNotSupportedException("Unsupported OS platform.");
        }
        _format = format;
        // The delegate is kept in a readonly field so it stays reachable for as long as native
        // FFmpeg contexts hold a function pointer to it.
        _interruptDelegate = InterruptCallback;
        if (initialFilters != null) foreach (var f in initialFilters) _filters.AddFilter(f);
    }
    /// <summary>
    /// A compile-time flag set naming the settings groups this source supports, combined with
    /// bitwise OR.
    /// </summary>
    public const CameraCaptureSettings SupportedSettings =
        CameraCaptureSettings.Options
        | CameraCaptureSettings.Debug
        | CameraCaptureSettings.State
        | CameraCaptureSettings.Telemetry
        | CameraCaptureSettings.Filters;

    /// <summary>Camera-specific persisted knobs. Setters are allowed only
    /// before StartCapture.</summary>
    public CameraCaptureOptions Options
    {
        // Unlike the setter, the getter takes no lock; reads may see a value a concurrent setter
        // is replacing.
        get => _options;
        set
        {
            using var lifecycle = _lifecycleLock.EnterScope();
            // The check is against the worker having been created at all, so options stay frozen
            // even after the capture has stopped.
            if (_loopWorker is not null)
                throw new InvalidOperationException(
                    "FFmpeg capture options can only change before StartCapture.");
            _options = value;
        }
    }

    /// <summary>
    /// Matched against each advertised format's DisplayName in SetOptions; null, empty or "Auto"
    /// leaves every format in the candidate list.
    /// </summary>
    public string? PreferredPixelFormat { get; set; } = null;
    public void AddFilter(Filter f) => _filters.AddFilter(f);
    public void RemoveFilter(Filter f) => _filters.RemoveFilter(f);
    public void ClearFilters() => _filters.ClearFilters();

    /// <summary>Enables the NV12 raw-frame path for GPU upload.</summary>
    public void EnableGpuPipeline() => _useGpuPipeline = true;

    /// <summary>Sets the per-pixel chromakey toggle together with its
    /// color and threshold knobs.</summary>
    public void SetChromakeyParams(bool enabled, SKColor color, float similarity, float smoothness, float spill = 0.5f)
    {
        // These writes are separate and only the enabled flag is volatile, so a reader on another
        // thread may briefly see the flag with the previous color or thresholds.
        _chromakeyEnabled = enabled;
        _chromakeyColor = color;
        _chromakeySimilarity = similarity;
        _chromakeySmoothness = smoothness;
        _chromakeySpill = spill;
    }

    private (SKColor color, float similarity, float smoothness, float spill)? GetChromakeyParams()
    {
        // Null means chromakey is off; otherwise the four knobs come back together as one tuple.
        return _chromakeyEnabled
            ? (_chromakeyColor, _chromakeySimilarity, _chromakeySmoothness, _chromakeySpill)
            : null;
    }

    private readonly string _inputSource;
    private readonly string _inputFormat;
    private readonly Device _camera;
    private readonly string _devicePath;
    private readonly string _deviceName;
    private Format? _format;
    /// <summary>
    /// Set by SetOptions on each open attempt for V4L2 only. A non-null value limits the open loop
    /// to a single attempt and triggers format validation once the stream opens.
    /// </summary>
    private uint? _selectedV4L2FourCc;
    private readonly AVIOInterruptCB_callback _interruptDelegate;

    /// <summary>
    /// Native FFmpeg owners for the current attempt. Only the capture thread touches them, and
    /// CaptureLoop's finally block frees each one and resets it to null so a reconnect starts
    /// clean.
    /// </summary>
    private unsafe AVFormatContext* _fmtCtx = null;
    private unsafe AVCodecContext* _codecCtx = null;
    private unsafe AVFilterGraph* _filterGraph = null;
    private unsafe AVFilterContext* _buffersrcCtx = null;
    private unsafe AVFilterContext* _buffersinkCtx = null;
    private unsafe AVFrame* _filteredFrame = null;

    /// <summary>
    /// Holds the current filter list and the dirty flag; writers and the capture thread coordinate
    /// through _updateLock.
    /// </summary>
    private readonly FilterManager _filters = new();
    private readonly Lock _updateLock = new();

    // Capture knob controlling the BGRA pointer handoff.
    private bool _useZeroAllocBgra = true;

    // D3D11 frames are emitted on this FFmpeg capture/demux thread; the
    // renderer publishes its device binding from another thread.
    private DeviceBindingPublication _d3d11Binding =
        new(default);
    /// <summary>
    /// Record class wrapper that lets a struct binding be published with a single reference write.
    /// </summary>
    private sealed record DeviceBindingPublication(CameraD3D11DeviceBinding Binding);
    private readonly CameraGpuPathTelemetry _telemetry =
        new(CameraCaptureBackend.Ffmpeg);
    /// <summary>
    /// 1 after a binding change while a D3D11 frame source existed; D3D11 frames are then neither
    /// published nor reported until TryEnableHwAccel installs a new source and writes 0.
    /// </summary>
    private int _d3d11BindingStale;

    /// <summary>
    /// Staging buffer for the BGRA route, pinned through _pinnedBgraHandle and reallocated only
    /// when the frame width or height changes.
    /// </summary>
    private byte[]? _pinnedBgraBuffer;
    private GCHandle _pinnedBgraHandle;
    private int _pinnedBgraWidth, _pinnedBgraHeight;

    // GPU chromakey state
    private GpuChromakeyShader? _gpuChromakey;
    private volatile bool _chromakeyEnabled;
    private bool _useGpuChromakey;
    private bool _useGpuPipeline;
    private readonly RawVideoFrameRing _rawFrameRing;
    private readonly Lock _lifecycleLock = new();
    private FfmpegD3D11CameraDecoderDevice? _d3d11DecoderDevice;
    private D3D11DecodedFrameLeaseSource? _d3d11FrameSource;
    private CameraCaptureLoopWorker? _loopWorker;
    private bool _disposed;
    private bool _captureAdmissionClosed;
    /// <summary>
    /// 0 until ReleaseManagedOwners first runs; the Interlocked exchange makes the release happen
    /// at most once, even if Dispose and the worker both call it.
    /// </summary>
    private int _managedOwnersReleased;
    /// <summary>
    /// Shared between the open loop in CaptureLoop and SetOptions, which uses it to drop the size,
    /// rate and pixel-format requests on later attempts.
    /// </summary>
    private int _openAttempt;
    private int _debugFrameCount;
    private CameraCaptureOptions _options = CameraCaptureOptions.Default;
    private SKColor _chromakeyColor = SKColors.Green;
    private float _chromakeySimilarity = 0.15f;
    private float _chromakeySmoothness = 0.1f;
    private float _chromakeySpill = 0.5f;
    /// <summary>
    /// Format of the last frame a graph was built for; a mismatch with the next input frame forces
    /// a rebuild.
    /// </summary>
    private CameraFilterFrameFormat _filterFrameFormat;

    /// <summary>
    /// FFmpeg polls this during blocking I/O; returning 1 after a stop request makes open_input or
    /// read_frame give up instead of waiting on the device.
    /// </summary>
    private unsafe int InterruptCallback(void* opaque) =>
        Volatile.Read(ref _loopWorker)?.CancellationRequested == true ? 1 : 0;

    public override void StartCapture()
    {
        using var lifecycle = _lifecycleLock.EnterScope();
        // Dispose, a previous stop and a previous start are each rejected under the lifecycle
        // lock, so a generation is started at most once.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_captureAdmissionClosed)
            throw new InvalidOperationException(
                "Camera capture admission has already been closed.");
        if (_loopWorker is not null)
            throw new InvalidOperationException(
                "This camera capture generation has already been started.");
        // Checked before a worker exists, so an unavailable device fails the call itself rather
        // than the background loop.
        CameraSourceRegistry.ThrowIfDeviceUnavailable(_devicePath, _deviceName);
        // The worker receives the reconnect loop and the owner-release routine; per Dispose's
        // comment, a started worker releases the managed owners itself.
        _loopWorker = new CameraCaptureLoopWorker(
            CaptureLoopWithReconnect,
            ReleaseManagedOwners);
    }
    /// <summary>Requests cooperative capture cancellation without waiting on a
    /// device read that may currently be blocked inside native I/O.</summary>
    public override void StopCapture()
    {
        using var lifecycle = _lifecycleLock.EnterScope();
        // Admission is closed even when no worker exists, so StartCapture can never run after
        // StopCapture.
        _captureAdmissionClosed = true;
        _loopWorker?.RequestStop();
    }

    /// <summary>Stops this generation and waits until the FFmpeg thread and
    /// its native devices are joined.</summary>
    public CameraCaptureTermination StopCaptureAndDrain()
    {
        // The worker is captured under the lock and drained outside it, so waiting for the capture
        // thread does not keep other lifecycle calls blocked.
        CameraCaptureLoopWorker? worker;
        using (var lifecycle = _lifecycleLock.EnterScope())
        {
            _captureAdmissionClosed = true;
            worker = _loopWorker;
            worker?.RequestStop();
        }

        // A never-started instance reports a completed termination with no details instead of
        // null.
        return worker?.Drain() ??
            new CameraCaptureTermination(
                CameraCaptureTerminationKind.Completed,
                null);
    }

    public override void Dispose()
    {
        CameraCaptureLoopWorker? worker;
        using (var lifecycle = _lifecycleLock.EnterScope())
        {
            // Disposing twice is a no-op; the flags are set before the worker is disposed so no
            // concurrent StartCapture can slip in.
            if (_disposed) return;
            _disposed = true;
            _captureAdmissionClosed = true;
            worker = _loopWorker;
            worker?.Dispose();
        }

        // A started worker releases the managed owners itself.
        if (worker is null)
            ReleaseManagedOwners();
    }

    /// <summary>
    /// Rebuild API called by UI when filters change (add/remove/reorder)
    /// </summary>
    public void UpdateFilters(ObservableCollection<Filter> newFilters)
    {
        // The whole list is replaced inside one lock scope, so the capture thread never builds a
        // graph from a half-replaced list.
        using (_updateLock.EnterScope())
        {
            _filters.ClearFilters();
            foreach (var f in newFilters)
                _filters.AddFilter(f);

            // Notify capture thread to rebuild graph
            _filters.FilterGraphNeedsUpdate = true;
        }
    }

    #region Format Priority
    /// <summary>
    /// Higher ranks are preferred in SetOptions. Planar and semi-planar YUV rank above packed YUV,
    /// and packed RGB ranks lowest. Unlisted formats get the neutral 50, so an unknown format still
    /// outranks BGRA at 20; YUYV422 at 80 beats BGRA.
    /// </summary>
    private static int FormatPriority(AVPixelFormat fmt) => fmt switch
    {
        AVPixelFormat.AV_PIX_FMT_NV12 => 100,
        AVPixelFormat.AV_PIX_FMT_NV21 => 99,
        AVPixelFormat.AV_PIX_FMT_YUV420P => 90,
        AVPixelFormat.AV_PIX_FMT_YUVJ420P => 90,
        AVPixelFormat.AV_PIX_FMT_YUV422P => 85,
        AVPixelFormat.AV_PIX_FMT_YUVJ422P => 85,
        AVPixelFormat.AV_PIX_FMT_YUYV422 => 80,
        AVPixelFormat.AV_PIX_FMT_UYVY422 => 80,
        AVPixelFormat.AV_PIX_FMT_YVYU422 => 79,
        AVPixelFormat.AV_PIX_FMT_BGRA => 20,
        AVPixelFormat.AV_PIX_FMT_BGR0 => 20,
        AVPixelFormat.AV_PIX_FMT_RGB24 => 15,
        AVPixelFormat.AV_PIX_FMT_BGR24 => 15,
        AVPixelFormat.AV_PIX_FMT_NONE => 50,
        _ => 50
    };
    #endregion

    /// <summary>
    /// Negative FFmpeg return codes become an ApplicationException whose message joins the call
    /// site and the FFmpeg error text, for example "codec_open: " followed by that text.
    /// </summary>
    private static unsafe void ThrowIfErr(int err, string where)
    {
        if (err >= 0) return;
        // av_strerror writes a null-terminated message into a 256-byte stack buffer, which is then
        // read as ANSI; if the read yields null, the numeric code is used instead.
        byte* buf = stackalloc byte[256];
        ffmpeg.av_strerror(err, buf, 256);
        string msg = Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"code {err}";
        throw new ApplicationException(where + ": " + msg);
    }

    /// <summary>
    /// Same as ThrowIfErr, but an error that arrives after cancellation is reported as an
    /// interruption of native I/O rather than a device failure, because the interrupt callback is
    /// the likely cause.
    /// </summary>
    private static unsafe void ThrowIfCaptureErr(
        int err,
        string where,
        CancellationToken cancellationToken)
    {
        if (err >= 0) return;
        byte* buf = stackalloc byte[256];
        ffmpeg.av_strerror(err, buf, 256);
        string msg = Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"code {err}";
        // Cancellation is checked after the error text is built, so the interruption exception
        // carries the same FFmpeg message.
        if (cancellationToken.IsCancellationRequested)
            throw new CameraNativeIoInterruptedException(where, err, msg);
        throw new ApplicationException(where + ": " + msg);
    }

    /// <summary>
    /// Each owner is released inside its own try so one failure does not skip the rest; the
    /// failures are collected and thrown together at the end.
    /// </summary>
    private void ReleaseManagedOwners()
    {
        if (Interlocked.Exchange(ref _managedOwnersReleased, 1) != 0) return;
        List<Exception>? failures = null;

        try
        {
            _gpuChromakey?.Dispose();
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }
        finally
        {
            // The field is cleared in finally, so a shader whose Dispose threw is not disposed a
            // second time.
            _gpuChromakey = null;
        }

        // Disposing the lease source invalidates its generation before the
        // native decoder device closes.
        try
        {
            // The exchange takes the lease source out atomically so no reader can enter it while
            // it is being disposed.
            Interlocked.Exchange(ref _d3d11FrameSource, null)?.Dispose();
            _d3d11DecoderDevice?.Dispose();
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }
        finally
        {
            _d3d11DecoderDevice = null;
        }

        try
        {
            _rawFrameRing.Dispose();
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }

        try
        {
            // The handle is freed only if allocated, since a capture that never used the BGRA
            // route never pinned a buffer.
            if (_pinnedBgraHandle.IsAllocated)
                _pinnedBgraHandle.Free();
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }
        finally
        {
            _pinnedBgraBuffer = null;
        }

        if (failures is not null)
            throw new AggregateException(
                "One or more FFmpeg camera generation owners failed to release.",
                failures);
    }

    /// <summary>
    /// Runs on the worker thread. A clean return from CaptureLoop, such as end of stream, ends
    /// capture without retrying. Admission rejections and unsupported configurations are final. Any
    /// other exception counts as a disconnect and is retried with backoff.
    /// </summary>
    private void CaptureLoopWithReconnect(CancellationToken token)
    {
        // Captured by the callback below, so a successful frame after failures raises
        // DeviceRestored once and resets the counter.
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Reset per attempt, so the counter reflects only the frames of the current
                // connection.
                _debugFrameCount = 0;
                CaptureLoop(token, () =>
                {
                    if (attempt > 0)
                    {
                        DeviceRestored?.Invoke();
                        attempt = 0;
                    }
                });
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (CameraDeviceAdmissionException ex)
            {
                Trace.TraceError($"Camera device admission rejected: {ex}");
                DeviceLost?.Invoke(ex.Message);
                return;
            }
            catch (NotSupportedException ex)
            {
                Trace.TraceError($"Camera capture configuration is unsupported: {ex}");
                DeviceLost?.Invoke(ex.Message);
                return;
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                attempt++;
                // Attempt numbers run from 1 upward; once ShouldRetry refuses, a final DeviceLost
                // message is raised and the loop ends.
                if (!CameraReconnectPolicy.ShouldRetry(attempt, MaxReconnectAttempts))
                {
                    DeviceLost?.Invoke("Camera lost. Please reconnect and restart.");
                    return;
                }

                var delay = CameraReconnectPolicy.GetBackoffDelay(attempt);
                DeviceLost?.Invoke($"Camera disconnected. Reconnecting ({attempt})...");
                try
                {
                    // The wait observes the token, so a stop during backoff returns at once
                    // instead of sleeping out the delay.
                    Task.Delay(delay, token).Wait(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private const int MaxReconnectAttempts = 20;

    /// <summary>
    /// The open, decode and delivery pipeline for one connection. Every native owner created here
    /// is freed in the finally block, whether the method returns or throws. onDeviceAlive runs
    /// once, on the first delivered frame of either route.
    /// </summary>
    private unsafe void CaptureLoop(
        CancellationToken token,
        Action? onDeviceAlive = null)
    {
        CameraSourceRegistry.ThrowIfDeviceUnavailable(_devicePath, _deviceName);
        var wasAlive = false;
        AVPacket* pkt = null;
        AVFrame* frm = null;
        AVFrame* lastFrm = null;
        try
        {
            var inputFormat = ffmpeg.av_find_input_format(_inputFormat);
            AVFormatContext* fmt = null;

            var ret = -1;
            _openAttempt = 0;

            // Up to three opens, numbered 0, 1 and 2. SetOptions asks for less on each later
            // attempt: no pixel format after attempt 0, and no size or rate after attempt 1 unless
            // V4L2 selected a FourCC.
            while (_openAttempt <= 2)
            {
                CameraSourceRegistry.ThrowIfDeviceUnavailable(_devicePath, _deviceName);
                fmt = ffmpeg.avformat_alloc_context();
                // If allocation fails, ret is still negative, so the loop stops and
                // ThrowIfCaptureErr below throws.
                if (fmt == null) break;

                fmt->interrupt_callback.callback = _interruptDelegate;
                // The callback reads the worker through a field, so it needs no opaque context
                // pointer.
                fmt->interrupt_callback.opaque = null;

                AVDictionary* opts = null;
                try
                {
                    SetOptions(&opts);
                    ret = ffmpeg.avformat_open_input(&fmt, _inputSource, inputFormat, &opts);
                }
                finally
                {
                    // The options dictionary is freed on every path, including when SetOptions
                    // throws partway through.
                    ffmpeg.av_dict_free(&opts);
                    if (ret < 0 && fmt != null)
                    {
                        ffmpeg.avformat_free_context(fmt);
                        fmt = null;
                    }
                }

                // A V4L2 FourCC selection ends the loop after one try, since retrying with the
                // same explicit input format would ask for the same mode again.
                if (ret >= 0 || token.IsCancellationRequested || _selectedV4L2FourCc != null)
                    break;

                _openAttempt++;
            }

            // An interrupted open is reported as an interruption, which the reconnect loop's
            // filter lets escape instead of retrying.
            ThrowIfCaptureErr(ret, "open_input", token);
            _fmtCtx = fmt;

            ThrowIfCaptureErr(ffmpeg.avformat_find_stream_info(_fmtCtx, null), "stream_info", token);

            var video_stream = ffmpeg.av_find_best_stream(_fmtCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            if (video_stream < 0)
                throw new ApplicationException("video stream not found");

            // av_find_best_stream returns an index, which selects the stream pointer from the
            // context's stream array.
            AVStream* st = *(_fmtCtx->streams + video_stream);

            // When a V4L2 FourCC was requested, the opened codec and pixel format are checked
            // against it so a device that silently chose another mode is caught.
            if (_selectedV4L2FourCc is { } selectedFourCc)
                V4L2CaptureFormat.ValidateOpened(
                    selectedFourCc,
                    st->codecpar->codec_id,
                    (AVPixelFormat)st->codecpar->format);

            AVCodec* dec = ffmpeg.avcodec_find_decoder(st->codecpar->codec_id);
            if (dec == null) throw new ApplicationException("decoder not found");

            _codecCtx = ffmpeg.avcodec_alloc_context3(dec);
            if (_codecCtx == null)
                throw new OutOfMemoryException("Could not allocate camera codec context.");
            // Stream parameters are copied into the context before hardware setup, because
            // TryEnableHwAccel decides by codec_id.
            ThrowIfErr(ffmpeg.avcodec_parameters_to_context(_codecCtx, st->codecpar), "camera codec parameters");
            if (_codecCtx->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
            {
                TryEnableHwAccel(_codecCtx);

                // H264/HEVC, and MJPEG from delayed capture devices, decode
                // frames in parallel to hide decode latency.
                // Level 3 = slice + frame threading combined.
                var needsMultithreading = st->codecpar->codec_id switch
                {
                    AVCodecID.AV_CODEC_ID_H264 => true,
                    AVCodecID.AV_CODEC_ID_HEVC => true,
                    AVCodecID.AV_CODEC_ID_MJPEG => IsDelayedDevice(_camera?.Name),
                    AVCodecID.AV_CODEC_ID_RAWVIDEO => false,
                    _ => false
                };
                if (needsMultithreading)
                {
                    // At most four decode threads; on an 8-core machine this gives 4, on a 2-core
                    // machine 2.
                    _codecCtx->thread_count = Math.Min(Environment.ProcessorCount, 4);
                    _codecCtx->thread_type = 3; // FF_THREAD_FRAME | FF_THREAD_SLICE
                }
            }
            ThrowIfErr(ffmpeg.avcodec_open2(_codecCtx, dec, null), "codec_open");
            // The telemetry name is taken after codec_open, so the pixel format is the one the
            // opened decoder reports.
            _telemetry.SetInputFormat(InputFormatName(
                _codecCtx->codec_id,
                _codecCtx->pix_fmt));

            pkt = ffmpeg.av_packet_alloc();
            frm = ffmpeg.av_frame_alloc();
            lastFrm = ffmpeg.av_frame_alloc();
            _filteredFrame = ffmpeg.av_frame_alloc();
            // All four allocations are checked together; any that did succeed are freed in the
            // finally block.
            if (pkt == null || frm == null || lastFrm == null || _filteredFrame == null)
                throw new OutOfMemoryException("Could not allocate camera packet/frame owners.");
            var frame_time_base = st->time_base;

            var timeBase = frame_time_base;

            // Check existing filters for chromakey
            var hasChromakey = _filters.filters.Any(f => f is ChromakeyFilter);
            if (!hasChromakey)
            {
                var baseFilter = _useGpuPipeline ? "format=pix_fmts=nv12" : "format=pix_fmts=bgra";
                _filters.SetBaseFilter(baseFilter);
            }

            // On a successful shader creation, CPU chromakey filters are removed from the list
            // under the update lock; if creation fails, the GPU flag is turned off and the filters
            // stay.
            if (_useGpuChromakey)
            {
                _gpuChromakey = GpuChromakeyShader.Create();
                if (_gpuChromakey != null)
                {
                    using (_updateLock.EnterScope())
                        foreach (var ck in _filters.filters.OfType<ChromakeyFilter>().ToList())
                            _filters.RemoveFilter(ck);
                }
                else
                {
                    _useGpuChromakey = false;
                }
            }

            // Counts consecutive failed reads; any successful read resets it, so the 31st failure
            // in a row throws as a disconnect.
            var readRetries = 0;

            while (!token.IsCancellationRequested)
            {
                var readResult = ffmpeg.av_read_frame(_fmtCtx, pkt);
                // End of stream leaves the loop normally, which the reconnect loop treats as a
                // finished capture.
                if (readResult == ffmpeg.AVERROR_EOF) break;
                if (readResult < 0)
                {
                    // The packet is unreferenced before any throw or retry, so a failed read
                    // leaves nothing attached to it.
                    ffmpeg.av_packet_unref(pkt);
                    if (token.IsCancellationRequested)
                        ThrowIfCaptureErr(readResult, "read_frame", token);
                    readRetries++;
                    if (readRetries > 30)
                        throw new ApplicationException($"Device read failed ({readResult}), likely disconnected");
                    continue;
                }
                readRetries = 0;
                // Packets of other streams, such as audio, are released without decoding.
                if (pkt->stream_index != video_stream)
                {
                    ffmpeg.av_packet_unref(pkt);
                    continue;
                }

                // Per-packet callback time on FFmpeg's capture thread.
                var t0 = Stopwatch.GetTimestamp();
                _telemetry.RecordFrameReceived();
                // On the GPU MJPEG path, a packet is dropped before decode when the ring has no
                // writable slot, which avoids decoding a frame that would be discarded.
                if (_useGpuPipeline && _codecCtx->codec_id == AVCodecID.AV_CODEC_ID_MJPEG &&
                    !_rawFrameRing.HasWritableSlot())
                {
                    _telemetry.RecordAdmissionDrop();
                    ffmpeg.av_packet_unref(pkt);
                    _telemetry.RecordCallbackDuration(Stopwatch.GetTimestamp() - t0);
                    continue;
                }

                // The decoder generation is captured before send_packet, so frames decoded from
                // this packet carry the generation that was current when the packet went in.
                var d3d11GeneratedPacket = Volatile.Read(ref _d3d11FrameSource);
                var packetGeneration =
                    d3d11GeneratedPacket?.DecoderGeneration ?? 0;

                ThrowIfErr(ffmpeg.avcodec_send_packet(_codecCtx, pkt), "send_pkt");
                ffmpeg.av_packet_unref(pkt);
                // Drains every frame the decoder has ready; one packet may yield zero or several
                // frames.
                while (ffmpeg.avcodec_receive_frame(_codecCtx, frm) == 0)
                {
                    // Hardware D3D11 frames never enter the filter graph: they are either
                    // published as textures or dropped, and always unreferenced before the next
                    // frame.
                    if ((AVPixelFormat)frm->format == AVPixelFormat.AV_PIX_FMT_D3D11)
                    {
                        var d3d11Source = Volatile.Read(ref _d3d11FrameSource);
                        var decoderDevice = _d3d11DecoderDevice;
                        var texture = (nint)frm->data[0];
                        // The array slice index is stored in the second data pointer; the checked
                        // cast throws if it does not fit in an int.
                        var arrayIndex = checked((int)(nint)frm->data[1]);
                        var fullRange = FfmpegCameraColorMetadata.IsFullRange(
                            frm->color_range,
                            _codecCtx->color_range,
                            _options.ColorRange);
                        var bt709 = FfmpegCameraColorMetadata.IsBt709(
                            frm->colorspace,
                            _codecCtx->colorspace,
                            frm->width,
                            frm->height,
                            _options.ColorSpace);
                        // Without a pts the wall-clock time is used. Otherwise pts is rescaled to
                        // nanoseconds from the stream time base.
                        var timestampNs = frm->pts == ffmpeg.AV_NOPTS_VALUE
                            ? Stopwatch.GetTimestamp() * 1_000_000_000L / Stopwatch.Frequency
                            : ffmpeg.av_rescale_q(frm->pts, timeBase, new AVRational { num = 1, den = 1_000_000_000 });

                        // The ownership test needs both a source and a decoder; a texture from
                        // another device is never published.
                        var textureBelongsToDecoder = d3d11Source is not null &&
                            decoderDevice is not null &&
                            decoderDevice.IsSameDeviceTexture(texture);
                        // A texture outside the decoder device is reported as a CPU copy
                        // transition, and only while the binding is current; the transition is
                        // published only when it differs from the previous route.
                        if (d3d11Source is not null &&
                            decoderDevice is not null &&
                            Volatile.Read(ref _d3d11BindingStale) == 0 &&
                            !textureBelongsToDecoder)
                        {
                            var binding = Volatile.Read(ref _d3d11Binding).Binding;
                            var transition = new CameraGpuRouteSnapshot(
                                CameraEncodedBackend.D3D11Video,
                                CameraGpuRoute.CpuCopy,
                                CameraGpuFallbackReason.TextureOutsideDecoderDevice,
                                binding.AdapterLuid,
                                binding.AdapterLuid,
                                binding.DeviceEpoch);
                            d3d11Source.Telemetry
                                .PublishRouteTransitionIfChanged(transition);
                        }

                        // Only textures owned by the attached decoder device
                        // are published while the binding is current.
                        var queued = d3d11Source is not null &&
                            decoderDevice is not null &&
                            Volatile.Read(ref _d3d11BindingStale) == 0 &&
                            textureBelongsToDecoder &&
                            d3d11Source.TryPublish(new D3D11DecodedFramePublication(
                                (nint)frm,
                                texture,
                                arrayIndex,
                                frm->width,
                                frm->height,
                                timestampNs,
                                fullRange,
                                bt709,
                                packetGeneration,
                                t0,
                                CameraFrameProcessing.CpuFallback));
                        // Liveness and the subscriber callback follow only a frame the source
                        // accepted, so a refused publication neither counts as alive nor wakes
                        // subscribers.
                        if (queued)
                        {
                            if (!wasAlive)
                            {
                                wasAlive = true;
                                onDeviceAlive?.Invoke();
                            }
                            var onD3D11Frame = D3D11FrameCaptured;
                            if (onD3D11Frame is not null)
                            {
                                var callbackStart = Stopwatch.GetTimestamp();
                                // Subscribers receive the version just published and must enter
                                // through TryEnterD3D11FrameRead to read it.
                                onD3D11Frame(d3d11Source!.D3D11FrameVersion);
                                _telemetry.RecordCallbackSubscribers(
                                    Stopwatch.GetTimestamp() - callbackStart);
                            }
                        }
                        ffmpeg.av_frame_unref(frm);
                        continue;
                    }

                    // The first software frame without a graph marks this connection as
                    // CPU-decoded, so a leftover D3D11 source is retired and the CPU fallback
                    // route is reported.
                    if (_filterGraph == null)
                    {
                        // Software frames: retire any D3D11 lease source and
                        // publish the CPU route before the first graph is built.
                        Interlocked.Exchange(ref _d3d11FrameSource, null)?.Dispose();
                        PublishCpuFallbackRoute(
                            CameraGpuFallbackReason.CodecUnsupported);
                    }

                    var needsUpdate = false;
                    // Only the flag is read under the lock; the rebuild itself takes the lock
                    // again to read the description.
                    using (_updateLock.EnterScope())
                    {
                        needsUpdate = _filters.FilterGraphNeedsUpdate;
                    }
                    // PrepareCpuInput may return frm or another frame, possibly lastFrm; the code
                    // below compares against frm to tell whether a conversion took place.
                    var inputFrame = FfmpegCameraFilterGraph.PrepareCpuInput(frm, lastFrm, _telemetry);
                    // The graph is built for one input format, so a change in format or size
                    // mid-stream forces a rebuild as well as an explicit filter change.
                    if (_filterGraph == null || needsUpdate || _filterFrameFormat !=
                        CameraFilterFrameFormat.Read(inputFrame))
                        RebuildFilterGraph(inputFrame, timeBase);

                    ThrowIfErr(ffmpeg.av_buffersrc_write_frame(_buffersrcCtx, inputFrame), "buffersrc");
                    // One input frame can produce zero or more filtered frames; each is delivered
                    // and unreferenced before the next is pulled.
                    while (FfmpegCameraFilterGraph.TryGetFrame(_buffersinkCtx, _filteredFrame))
                    {
                        _debugFrameCount++;

                        if (!wasAlive)
                        {
                            wasAlive = true;
                            onDeviceAlive?.Invoke();
                        }

                        // GPU upload path: emit raw planar frame for ZeroAllocPipeline.
                        // RawFrameCaptured carries AV_PIX_FMT_NV12 after the shared
                        // convert filter.
                        var rawHandler = RawFrameCaptured;
                        // The NV12 route needs the GPU pipeline, a subscriber and NV12 graph
                        // output; without all three, a frame falls through to the BGRA and bitmap
                        // routes.
                        if (_useGpuPipeline && rawHandler != null &&
                            _filteredFrame->format == (int)AVPixelFormat.AV_PIX_FMT_NV12)
                        {
                            var w = _filteredFrame->width;
                            var h = _filteredFrame->height;
                            var fullRange = FfmpegCameraColorMetadata.IsFullRange(
                                _filteredFrame->color_range,
                                _codecCtx->color_range,
                                _options.ColorRange);
                            var bt709 = FfmpegCameraColorMetadata.IsBt709(
                                _filteredFrame->colorspace,
                                _codecCtx->colorspace,
                                w,
                                h,
                                _options.ColorSpace);
                            var timestampNs = _filteredFrame->pts == ffmpeg.AV_NOPTS_VALUE
                                ? Stopwatch.GetTimestamp() * 1_000_000_000L / Stopwatch.Frequency
                                : ffmpeg.av_rescale_q(_filteredFrame->pts, timeBase, new AVRational { num = 1, den = 1_000_000_000 });

                            // Planes are exposed only while this receive-frame
                            // iteration still owns FFmpeg's filter output frame.
                            if (inputFrame->format != _filteredFrame->format ||
                                inputFrame->width != w || inputFrame->height != h)
                                _telemetry.RecordCpuConversion((long)w * h * 3 / 2);
                            // The Y and interleaved UV planes are copied into a ring slot; when
                            // none is free, the frame is discarded, counted as a wasted decode
                            // unless the source was raw video, and the loop continues.
                            if (!_rawFrameRing.TryWriteNv12(
                                _filteredFrame->data[0], _filteredFrame->linesize[0],
                                _filteredFrame->data[1], _filteredFrame->linesize[1],
                                w, h, timestampNs, fullRange, bt709, t0,
                                out var producerLease))
                            {
                                if (_codecCtx->codec_id != AVCodecID.AV_CODEC_ID_RAWVIDEO)
                                    _telemetry.RecordDiscardedDecode();
                                ffmpeg.av_frame_unref(_filteredFrame);
                                continue;
                            }

                            // Disposing the producer lease at the end of the block returns the
                            // slot, so subscribers must finish with the frame inside the callback.
                            using (producerLease)
                            {
                                var frame = producerLease.Frame;
                                _telemetry.RecordCpuWork(
                                    CameraCpuFrameWork.PlaneSafetyClone,
                                    (long)w * h * 3 / 2,
                                    ownershipConversion: false);
                                // A different input frame means PrepareCpuInput converted it,
                                // which is reported as CPU conversion; otherwise raw video is
                                // reported as preserved and decoded video as converted.
                                if (inputFrame != frm &&
                                    _codecCtx->codec_id != AVCodecID.AV_CODEC_ID_RAWVIDEO)
                                    _telemetry.RecordFramePublished(
                                        CameraFrameProcessing.CpuFallback,
                                        CameraRouteClass.CpuConvert);
                                else
                                    _telemetry.RecordFramePublished(_codecCtx->codec_id == AVCodecID.AV_CODEC_ID_RAWVIDEO
                                        ? CameraFrameProcessing.Preserved
                                        : CameraFrameProcessing.Converted);
                                // The queued frame is synchronous and callers
                                // must not retain the shared CPU clone beyond
                                // subscriber work.
                                var callbackStart = Stopwatch.GetTimestamp();
                                rawHandler(frame);
                                _telemetry.RecordCallbackSubscribers(
                                    Stopwatch.GetTimestamp() - callbackStart);
                            }
                        }
                        // Zero-alloc path: pass raw BGRA pointer directly to caller.
                        // Uses pinned byte[] as staging buffer for managed BgraFrameHandler.
                        else if (_useZeroAllocBgra && BgraFrameCaptured != null &&
                            _filteredFrame->format == (int)AVPixelFormat.AV_PIX_FMT_BGRA)
                        {
                            var w = _filteredFrame->width;
                            var h = _filteredFrame->height;
                            var linesize = _filteredFrame->linesize[0];
                            // BGRA uses 4 bytes per pixel: a 1920x1080 frame needs 7,680 bytes per
                            // row and 8,294,400 in total.
                            var rowBytes = w * 4;
                            var totalBytes = rowBytes * h;

                            // Reuse or reallocate pinned staging buffer
                            if (_pinnedBgraBuffer == null || _pinnedBgraWidth != w || _pinnedBgraHeight != h)
                            {
                                if (_pinnedBgraHandle.IsAllocated)
                                    _pinnedBgraHandle.Free();
                                _pinnedBgraBuffer = new byte[totalBytes];
                                _pinnedBgraHandle = GCHandle.Alloc(_pinnedBgraBuffer, GCHandleType.Pinned);
                                _pinnedBgraWidth = w;
                                _pinnedBgraHeight = h;
                            }

                            // Copy FFmpeg frame (may have linesize padding) into contiguous staging
                            var srcPtr = _filteredFrame->data[0];
                            var dstPtr = (byte*)_pinnedBgraHandle.AddrOfPinnedObject();
                            // When FFmpeg's rows carry no padding, one copy moves the whole frame;
                            // otherwise each row is copied separately, skipping the padding, for
                            // example 7,744-byte source rows copied as 7,680 bytes each.
                            if (linesize == rowBytes)
                            {
                                Buffer.MemoryCopy(srcPtr, dstPtr, totalBytes, totalBytes);
                            }
                            else
                            {
                                for (var row = 0; row < h; row++)
                                    Buffer.MemoryCopy(srcPtr + row * linesize, dstPtr + row * rowBytes, rowBytes, rowBytes);
                            }

                            // The pointer refers to the shared staging buffer, which the next
                            // frame overwrites.
                            BgraFrameCaptured(_pinnedBgraHandle.AddrOfPinnedObject(), w, h);
                        }
                        else
                        {
                            // Any other output format, or a route with no subscriber, is copied
                            // into a new SKBitmap for OnFrameCaptured.
                            OnFrameCaptured(ToSkBitmap(_filteredFrame));
                        }
                        ffmpeg.av_frame_unref(_filteredFrame);
                    }

                    ffmpeg.av_frame_unref(frm);
                }

                _telemetry.RecordCallbackDuration(
                    Stopwatch.GetTimestamp() - t0);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // The lease source is retired first, so no renderer read can start while the decoder
            // device and codec context below are freed.
            Interlocked.Exchange(ref _d3d11FrameSource, null)?.Dispose();
            if (pkt != null) ffmpeg.av_packet_free(&pkt);
            if (frm != null) ffmpeg.av_frame_free(&frm);
            if (lastFrm != null) ffmpeg.av_frame_free(&lastFrm);
            if (_filteredFrame != null)
            {
                // The native free takes a pointer to a pointer, so the field is copied to a local
                // and then cleared by hand; the same pattern follows for the codec, format and
                // graph contexts.
                var f = _filteredFrame;
                ffmpeg.av_frame_free(&f);
                _filteredFrame = null;
            }
            if (_codecCtx != null)
            {
                var codecCtx = _codecCtx;
                ffmpeg.avcodec_free_context(&codecCtx);
                _codecCtx = null;
            }
            // The decoder device is disposed after the codec context is freed, and cleared so
            // ReleaseManagedOwners finds nothing left to release.
            _d3d11DecoderDevice?.Dispose();
            _d3d11DecoderDevice = null;
            if (_fmtCtx != null)
            {
                var fmtCtx = _fmtCtx;
                ffmpeg.avformat_close_input(&fmtCtx);
                _fmtCtx = null;
            }
            if (_filterGraph != null)
            {
                var fg = _filterGraph;
                ffmpeg.avfilter_graph_free(&fg);
                _filterGraph = null;
            }
        }
    }

    /// <summary>Human-readable name for the source stream, surfaced via the
    /// connection report. For RAWVIDEO we fall back to the AVPixelFormat so
    /// users can see <c>YUYV422</c> / <c>UYVY422</c> / <c>NV12</c> instead of
    /// just the opaque <c>RAWVIDEO</c> codec.</summary>
    private static string? InputFormatName(AVCodecID codec, AVPixelFormat pixelFormat)
    {
        // Raw video shows its pixel format's display name; any codec outside the named three uses
        // FFmpeg's codec name in upper case, which may be null.
        return codec switch
        {
            AVCodecID.AV_CODEC_ID_MJPEG => "MJPEG",
            AVCodecID.AV_CODEC_ID_H264 => "H264",
            AVCodecID.AV_CODEC_ID_HEVC => "HEVC",
            AVCodecID.AV_CODEC_ID_RAWVIDEO => Format.FormatDisplayName(pixelFormat),
            _ => ffmpeg.avcodec_get_name(codec)?.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Chooses software or hardware decode before codec_open. On Windows, H264 and HEVC attach a
    /// D3D11 decoder tied to the renderer's device and install a frame lease source; other eligible
    /// codecs get a generic FFmpeg hardware device. Every early return leaves software decode in
    /// place and, in most cases, publishes the route that results.
    /// </summary>
    private unsafe void TryEnableHwAccel(AVCodecContext* ctx)
    {
        if (ctx == null)
        {
            return;
        }

        // Explicit Generic keeps FFmpeg's software decode and the CPU route.
        if (_options.Decode == CameraDecodePreference.Generic)
        {
            PublishCpuFallbackRoute(CameraGpuFallbackReason.GenericRequested);
            return;
        }

        // Only H264 and HEVC on Windows can use the native D3D11 route; every other case reports
        // the codec as unsupported for it up front, though MJPEG may still receive a generic
        // hardware device below.
        var d3d11VideoCandidate = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ctx->codec_id is AVCodecID.AV_CODEC_ID_H264 or AVCodecID.AV_CODEC_ID_HEVC
            : false;
        if (!d3d11VideoCandidate)
            PublishCpuFallbackRoute(CameraGpuFallbackReason.CodecUnsupported);
        var delayedDevice = IsDelayedDevice(_camera?.Name);
        var forceHwDecode =
            _options.Decode == CameraDecodePreference.HardwareOnly;

        // Codec → hw selection. MJPEG goes to hardware only for delayed
        // capture devices or when HardwareOnly is requested.
        switch (ctx->codec_id)
        {
            case AVCodecID.AV_CODEC_ID_NONE:
            case AVCodecID.AV_CODEC_ID_RAWVIDEO:
                return;
            case AVCodecID.AV_CODEC_ID_MJPEG:
                if (!delayedDevice && !forceHwDecode) return;
                break;
            case AVCodecID.AV_CODEC_ID_H264:
            case AVCodecID.AV_CODEC_ID_HEVC:
                break; // hardware decoders on every platform we target
            default:
                // AV1, VP9, etc. would benefit too but no widely-deployed
                // capture card uses them today, and the explicit allow-list
                // makes the policy easier to reason about.
                return;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) &&
            ctx->codec_id is not AVCodecID.AV_CODEC_ID_H264 and not AVCodecID.AV_CODEC_ID_HEVC)
            return;

        // The Windows native path needs the renderer binding: with no device available, the
        // classified route is published and decoding stays in software.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) & ctx->codec_id is
                AVCodecID.AV_CODEC_ID_H264 or AVCodecID.AV_CODEC_ID_HEVC)
        {
            var consumerBinding = Volatile.Read(ref _d3d11Binding).Binding;
            if (!consumerBinding.IsAvailable)
            {
                var unavailable = CameraGpuRoutePolicy.Classify(
                    CameraEncodedBackend.D3D11Video,
                    consumerBinding,
                    consumerBinding);
                _telemetry.PublishRoute(unavailable);
                return;
            }

            var d3d11Decoder = new FfmpegD3D11CameraDecoderDevice();
            // If attaching fails, the decoder is disposed and the CPU fallback is reported as a
            // device identity mismatch.
            if (!d3d11Decoder.TryAttach(
                    ctx,
                    consumerBinding,
                    _telemetry))
            {
                d3d11Decoder.Dispose();
                var rejected = new CameraGpuRouteSnapshot(
                    CameraEncodedBackend.D3D11Video,
                    CameraGpuRoute.CpuFallback,
                    CameraGpuFallbackReason.DeviceIdentityMismatch,
                    consumerBinding.AdapterLuid,
                    consumerBinding.AdapterLuid,
                    consumerBinding.DeviceEpoch);
                _telemetry.PublishRoute(rejected);
                return;
            }

            // The decoder is stored before the source is built, so the capture loop's finally
            // block disposes it even if construction below throws.
            _d3d11DecoderDevice = d3d11Decoder;
            FfmpegD3D11FrameReferenceStore? references = null;
            try
            {
                // The store is created with capacity 4; clearing the local after the source is
                // built hands ownership to the source, so the catch block disposes the store only
                // when construction failed.
                references = new FfmpegD3D11FrameReferenceStore(4);
                var frameSource = new D3D11DecodedFrameLeaseSource(
                    references,
                    consumerBinding,
                    CameraEncodedBackend.D3D11Video,
                    _telemetry);
                references = null;
                Volatile.Write(ref _d3d11FrameSource, frameSource);
            }
            catch
            {
                references?.Dispose();
                // Returning from TryAttach leaves the AVCodecContext holding
                // D3D11VA buffer references. Do not let a source-construction
                // failure fall into software fallback with a mixed context.
                throw;
            }
            // A fresh source for the current binding clears the stale flag, which lets D3D11
            // frames be published again.
            Volatile.Write(ref _d3d11BindingStale, 0);
            return;
        }

        // Other platforms (and MJPEG on Windows): attach a generic FFmpeg
        // hardware device.
        var hwName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "d3d11va"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "vaapi"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "videotoolbox"
            : null;
        if (hwName == null) return;

        var hwType = ffmpeg.av_hwdevice_find_type_by_name(hwName);
        if (hwType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE) return;

        AVBufferRef* hwDeviceCtx = null;
        // On success the context keeps its own reference and the local one is released; on failure
        // nothing is attached and decoding stays in software without a reported route.
        if (ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, hwType, null, null, 0) == 0)
        {
            ctx->hw_device_ctx = ffmpeg.av_buffer_ref(hwDeviceCtx);
            ffmpeg.av_buffer_unref(&hwDeviceCtx);
        }
    }

    /// <summary>
    /// Reports a CPU fallback for the given reason, using the current renderer adapter for both
    /// sides of the route; an identical route is not published twice.
    /// </summary>
    private void PublishCpuFallbackRoute(CameraGpuFallbackReason reason)
    {
        var currentBinding = Volatile.Read(ref _d3d11Binding).Binding;
        var route = new CameraGpuRouteSnapshot(
            CameraEncodedBackend.D3D11Video,
            CameraGpuRoute.CpuFallback,
            reason,
            currentBinding.AdapterLuid,
            currentBinding.AdapterLuid,
            currentBinding.DeviceEpoch);
        _telemetry.PublishRouteTransitionIfChanged(route);
    }

    /// <summary>
    /// Fills the open_input dictionary for the current attempt: buffering and probe sizes first,
    /// then video size, frame rate and pixel or input format. Name-matched low-latency devices get
    /// fixed large values and skip format selection, so for them no size, rate or FourCC is
    /// requested.
    /// </summary>
    private unsafe void SetOptions(AVDictionary** options)
    {
        bool isLowLatencyDevice = _camera != null && (
            _camera.Name?.Contains("DeckLink", StringComparison.OrdinalIgnoreCase) == true ||
            _camera.Name?.Contains("Blackmagic", StringComparison.OrdinalIgnoreCase) == true);

        if (isLowLatencyDevice)
        {
            // DeckLink-class devices: larger probe for 10-bit stability and a
            // large rtbuf for 4K stall tolerance.
            ffmpeg.av_dict_set(options, "probesize", "50000000", 0);
            ffmpeg.av_dict_set(options, "analyzeduration", "10000000", 0);
            ffmpeg.av_dict_set(options, "rtbufsize", "2147480000", 0);
            return;
        }

        // Buffering mode: 1 -> large buffers, 2 -> minimal buffers,
        // anything else -> name heuristic (delayed devices get the large preset).
        var fatProbePath = _options.BufferingMode switch
        {
            1 => true,
            2 => false,
            _ => IsDelayedDevice(_camera?.Name),
        };
        if (fatProbePath)
        {
            ffmpeg.av_dict_set(options, "probesize", "10000000", 0);
            ffmpeg.av_dict_set(options, "analyzeduration", "3000000", 0);
            ffmpeg.av_dict_set(options, "rtbufsize", "256000000", 0);
        }
        else
        {
            // Generic camera: minimal buffering
            ffmpeg.av_dict_set(options, "fflags", "nobuffer", 0);
            ffmpeg.av_dict_set(options, "flags", "low_delay", 0);
            ffmpeg.av_dict_set(options, "probesize", "200000", 0);
            ffmpeg.av_dict_set(options, "analyzeduration", "100000", 0);
            ffmpeg.av_dict_set(options, "rtbufsize", "32000000", 0);
        }

        // Format: an explicit format wins. Otherwise the user's
        // PreferredPixelFormat narrows the advertised list, which is then
        // ranked by pixel-format priority, distance from 1080p and distance
        // from the target frame rate.
        Format? preferredFormat = null;
        if (_format != null)
        {
            preferredFormat = _format;
        }
        else if (_camera?.AvailableFormats is { Count: > 0 })
        {
            // A preferred pixel-format name narrows the list only when at least one format
            // matches; otherwise every advertised format stays a candidate.
            var candidates = _camera.AvailableFormats.AsEnumerable();
            if (!string.IsNullOrEmpty(PreferredPixelFormat) && PreferredPixelFormat != "Auto")
            {
                var userFormat = candidates.Where(f => f.DisplayName == PreferredPixelFormat).ToList();
                if (userFormat.Count > 0)
                    candidates = userFormat;
            }
            // Compressed V4L2 lanes (H264, JPEG, MJPG) rank as neutral;
            // raw modes rank by pixel format.
            double targetFps = _options.FpsMode == 0 ? _options.OutputFps : 999;
            // Three keys: format priority, then distance in pixel count from 1920x1080, then
            // distance from the target rate. 1280x720 is 1,152,000 pixels away from 1080p, while
            // 3840x2160 is 6,220,800 away, so 720p ranks ahead of 4K at the same priority.
            var ranked =
                from f in candidates
                orderby (f.V4L2FourCc is 0x34363248 or 0x4745504A or 0x47504A4D
                        ? 50
                        : FormatPriority(f.PixelFormat)) descending,
                    Math.Abs((long)f.Width * f.Height - 1920L * 1080) ascending,
                    Math.Abs(f.MaxFPS - targetFps) ascending
                select f;
            preferredFormat = ranked.First();
        }
        else
            preferredFormat = new Format { Width = 640, Height = 480, MinFPS = 30, PixelFormat = AVPixelFormat.AV_PIX_FMT_NONE };

        // Recomputed on every attempt; non-V4L2 inputs always end up null here.
        _selectedV4L2FourCc = _inputFormat == "v4l2"
            ? preferredFormat.V4L2FourCc
            : null;

        // Size and rate are requested on attempts 0 and 1 only, so the last attempt lets the
        // device choose, except when a V4L2 FourCC keeps them pinned.
        if (_openAttempt <= 1 || _selectedV4L2FourCc != null)
        {
            ffmpeg.av_dict_set(options, "video_size", $"{preferredFormat.Width}x{preferredFormat.Height}", 0);
            // The rate comes from CameraFpsPlan and is written with the invariant culture, so a
            // fractional rate never uses a comma decimal separator.
            var fps = CameraFpsPlan.Resolve(
                _options.FpsMode,
                preferredFormat.MaxFPS,
                _options.OutputFps);
            ffmpeg.av_dict_set(options, "framerate", fps.ToString(CultureInfo.InvariantCulture), 0);
        }

        if (_selectedV4L2FourCc is { } sourceFormat)
        {
            // A V4L2 FourCC is passed as the input format and ends the method, since pixel_format
            // does not apply on that path.
            ThrowIfErr(ffmpeg.av_dict_set(
                    options,
                    "input_format",
                    V4L2CaptureFormat.GetFfmpegInputFormat(sourceFormat),
                    0),
                "V4L2 input_format");
            return;
        }

        // Pixel format: only applied on the first open attempt, so a retry
        // lets the device fall back to its own format.
        if (_openAttempt == 0 && _inputFormat != "avfoundation")
        {
            if ((int)preferredFormat.PixelFormat != (int)AVPixelFormat.AV_PIX_FMT_NONE)
            {
                var pixFmt = ffmpeg.av_get_pix_fmt_name(preferredFormat.PixelFormat);
                if (!string.IsNullOrEmpty(pixFmt))
                    ffmpeg.av_dict_set(options, "pixel_format", pixFmt, 0);
            }
        }
    }

    /// <summary>
    /// Copies a BGRA frame into a new unpremultiplied SKBitmap of the same size; the caller
    /// receives the new bitmap.
    /// </summary>
    private static unsafe SKBitmap ToSkBitmap(AVFrame* f)
    {
        int w = f->width;
        int h = f->height;

        int linesize = f->linesize[0];

        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var skBitmap = new SKBitmap(info);

        byte* src = f->data[0];
        IntPtr dst = skBitmap.GetPixels();
        int dstPitch = skBitmap.RowBytes;

        // Matching pitches allow one bulk copy; otherwise each row copies the smaller of the two
        // pitches, so neither buffer is overrun when their row widths differ.
        if (linesize == dstPitch)
        {
            Buffer.MemoryCopy(src, (void*)dst, dstPitch * (long)h, linesize * (long)h);
        }
        else
        {
            int copy = Math.Min(dstPitch, linesize);
            for (int y = 0; y < h; y++)
                Buffer.MemoryCopy(src + y * linesize, ((byte*)dst) + y * dstPitch, dstPitch, copy);
        }

        return skBitmap;
    }

    private static bool AvFilterExists(string name)
    {
        unsafe
        {
            // Filter availability depends on how the loaded FFmpeg build was configured, so this
            // is checked at run time.
            return ffmpeg.avfilter_get_by_name(name) != null;
        }
    }

    /// <summary>
    /// Builds a new filter graph for the given frame's format and swaps it in, freeing the old one.
    /// If Create throws, the fields still point at the old graph and the exception reaches the
    /// caller.
    /// </summary>
    private unsafe void RebuildFilterGraph(AVFrame* frame, AVRational timeBase)
    {
        string desc;
        // The description is read under the lock, but the graph is built outside it, so UI threads
        // are not blocked during native graph construction.
        using (_updateLock.EnterScope())
        {
            desc = _filters.GetFilterDescription();
        }

        var newGraph = FfmpegCameraFilterGraph.Create(
            frame,
            timeBase,
            desc,
            _useGpuPipeline,
            out var newSrc,
            out var newSink);

        // Swap graph: free old, install new
        var oldGraph = _filterGraph;
        _filterGraph = newGraph;
        _buffersrcCtx = newSrc;
        _buffersinkCtx = newSink;
        // The recorded format is what the capture loop compares against to detect that the next
        // frame needs a new graph.
        _filterFrameFormat = CameraFilterFrameFormat.Read(frame);
        if (oldGraph != null)
        {
            ffmpeg.avfilter_graph_free(&oldGraph);
        }

        // Only clear the dirty flag when the requested chain was fully applied.
        using (_updateLock.EnterScope())
        {
            if (_filters.GetFilterDescription() == desc)
            {
                _filters.FilterGraphNeedsUpdate = false;
            }
        }
    }

    /// <summary>
    /// Returns a chromakey filter string for the best backend the loaded FFmpeg exposes, ending
    /// with the CPU chromakey filter when no hardware filter is found.
    /// </summary>
    private static Filter CreateGpuChromakey(SKColor key, double similarity = 0.1, double blend = 0.03)
    {
        // The color is written as six hex digits: an SKColor of red 0, green 255, blue 0 becomes
        // 0x00FF00.
        var color = $"0x{key.Red:X2}{key.Green:X2}{key.Blue:X2}";
        // Numbers use the invariant culture and at most three decimals: 0.15 stays "0.15" and
        // 0.1234 becomes "0.123".
        var similarityArg = similarity.ToString("0.###", CultureInfo.InvariantCulture);
        var blendArg = blend.ToString("0.###", CultureInfo.InvariantCulture);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
            AvFilterExists("hwupload_cuda") && AvFilterExists("chromakey_cuda"))
        {
            return new Filter(
                "hwupload_cuda," +
                $"chromakey_cuda=color={color}:similarity={similarityArg}:blend={blendArg}," +
                "hwdownload,format=yuva420p");
        }

        if (AvFilterExists("hwupload") && AvFilterExists("chromakey_opencl"))
        {
            return new Filter(
                "format=nv12,hwupload_cuda," +
                $"chromakey_cuda=color={color}:similarity={similarityArg}:blend={blendArg}," +
                "hwdownload,format=pix_fmts=nv12,format=pix_fmts=bgra");
        }

        if (AvFilterExists("chromakey_vaapi"))
        {
            return new Filter(
                "format=bgra,hwupload=derive_device=vaapi," +
                $"chromakey_vaapi=color={color}:similarity={similarityArg}:blend={blendArg}," +
                "hwdownload,format=pix_fmts=bgra");
        }

        if (AvFilterExists("chromakey_vulkan"))
        {
            return new Filter(
                "format=bgra,hwupload=derive_device=vulkan," +
                $"chromakey_vulkan=color={color}:similarity={similarityArg}:blend={blendArg}," +
                "hwdownload,format=pix_fmts=bgra");
        }

        // The CPU filter takes color, similarity and blend as positional options.
        return new Filter($"chromakey={color}:{similarityArg}:{blendArg}");
    }

    /// <summary>
    /// Builds a chromakey filter chain for the current OS from the filters that exist, with the CPU
    /// chromakey filter as the last choice.
    /// </summary>
    private static Filter CreateAdaptiveChromakey(SKColor key, double similarity = 0.1, double blend = 0.03)
    {
        var color = $"0x{key.Red:X2}{key.Green:X2}{key.Blue:X2}";
        var similarityArg = similarity.ToString("0.###", CultureInfo.InvariantCulture);
        var blendArg = blend.ToString("0.###", CultureInfo.InvariantCulture);

        // Hardware filters take named options, while the CPU filter below takes the same values
        // positionally.
        var openCLArgs = $"color={color}:similarity={similarityArg}:blend={blendArg}";
        var cpuArgs = $"{color}:{similarityArg}:{blendArg}";

        var cudaArgs = $"color=0x000000:similarity={similarityArg}:blend={blendArg}";

        // On Windows, the CUDA filters are tried first and OpenCL second before the CPU filter.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows: prefer CUDA on NVIDIA GPUs
            if (AvFilterExists("chromakey_cuda") && AvFilterExists("hwupload_cuda"))
            {
                return new Filter(
                    $"format=nv12,hwupload_cuda,chromakey_cuda={cudaArgs},hwdownload,format=pix_fmts=bgra");
            }
            if (AvFilterExists("chromakey_opencl"))
            {
                return new Filter(
                    $"format=bgra,hwupload,chromakey_opencl={openCLArgs},hwdownload");
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Linux: any available GPU chromakey backend routes through the
            // OpenCL filter.
            if (AvFilterExists("chromakey_vaapi"))
            {
                return new Filter(
                    $"format=bgra,hwupload,chromakey_opencl={openCLArgs},hwdownload");
            }
            if (AvFilterExists("chromakey_vulkan"))
            {
                return new Filter(
                    $"format=bgra,hwupload,chromakey_opencl={openCLArgs},hwdownload");
            }
            if (AvFilterExists("chromakey_opencl"))
            {
                return new Filter(
                    $"format=bgra,hwupload,chromakey_opencl={openCLArgs},hwdownload");
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS only the OpenCL filter is tried before the CPU filter.
            if (AvFilterExists("chromakey_opencl"))
            {
                return new Filter(
                    $"format=bgra,hwupload,chromakey_opencl={openCLArgs},hwdownload");
            }
        }

        // Fallback CPU - always present in standard FFmpeg build
        return new Filter($"chromakey={cpuArgs}");
    }

    /// <summary>
    /// The explicit interface implementation forwards to the public method, so both entry points
    /// share the same admission checks.
    /// </summary>
    bool ICameraD3D11FrameLeaseSource.TryEnterD3D11FrameRead(
        long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access) =>
        TryEnterD3D11FrameRead(
            expectedFrameVersion,
            consumerBinding,
            out access);

    /// <summary>
    /// Forwards to the public method, so interface callers get the same revocation and route
    /// publication.
    /// </summary>
    void ICameraD3D11DeviceConfigurable.SetD3D11DeviceBinding(
        in CameraD3D11DeviceBinding binding) =>
        SetD3D11DeviceBinding(binding);
}
