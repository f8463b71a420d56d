/*
 * Owns one opened capture device and the newest CPU frame it produced, shared by its consumers
 * through a reference count. Device operations (Open, Reconfigure, ActivateIfShowing,
 * DeactivateIfHidden, Dispose) are run through the enqueue delegate the owner supplies. Activity
 * leases of three kinds decide whether capture should run, and the first or last showing lease
 * raises ShowingDemandChanged. The capture callback copies each frame into a managed BGRA buffer.
 * Readers pin that buffer through a token-keyed lease and release it with ExitFrameRead. Lifecycle
 * state lives under _gate and frame state under _frameGate. The D3D11 and GPU-route members only
 * return empty results.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// One opened camera device shared by every element, preview and calibration that shows it.
/// Device work (open, start, stop, close) runs on the device's own worker; consumers hold
/// references and activity leases, and read the newest CPU frame (BGRA) under a read lease.
/// </summary>
public sealed class SharedCameraSource : ICameraFrameLeaseSource, ICameraFrameLeaseOwner,
    ICameraD3D11FrameLeaseSource, ICpuReadbackDemandProvider
{
    private readonly object _gate = new();
    private readonly object _frameGate = new();
    private readonly Action<Action> _enqueue;
    private readonly CameraEffectsRuntimeService? _effects;
    private readonly CameraCaptureStatusHub? _captureStatus;
    /// <summary>
    /// Compared by reference, so each owner object keeps its own entry even if two owners are equal
    /// by value.
    /// </summary>
    private readonly Dictionary<object, (CameraEffectsDto Effects, string BasePath)> _aiEffects =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Lease token to the pinned handle of the buffer it reads; while any entry exists, the capture
    /// path writes new frames into a fresh buffer.
    /// </summary>
    private readonly Dictionary<long, GCHandle> _frameReads = [];
    /// <summary>
    /// One counter per activity kind, indexed by the enum's integer value: Active, Showing and
    /// Calibration.
    /// </summary>
    private readonly int[] _activityCounts = new int[3];
    /// <summary>
    /// Process-wide increasing number; ExitFrameRead ignores lease identities carrying another
    /// instance's generation.
    /// </summary>
    private readonly long _ownerGeneration = Interlocked.Increment(ref s_ownerGenerations);
    private static long s_ownerGenerations;

    private int _referenceCount;
    private int _cpuReadbackLeases;
    private INativeCameraSource? _native;
    private CameraHardwareDto? _hardware;
    private int _formatWidth, _formatHeight, _formatFps;
    private bool _closing;
    private bool _disposed;
    private Exception? _initializationFailure;
    private Exception? _terminalTeardownFailure;
    private string? _statusMessage;

    private byte[]? _frame;
    private int _frameWidth, _frameHeight;
    private long _frameVersion;
    private long _frameTimestampNs;
    private long _frameResourceGeneration;
    private long _nextLeaseToken;
    /// <summary>
    /// Volatile because capture callbacks and device events write it outside any lock while
    /// IsFrameUnavailable reads it.
    /// </summary>
    private volatile bool _frameUnavailable;

    internal SharedCameraSource(string deviceId, string friendlyName, CameraEffectsRuntimeService? effects,
        Action<Action> enqueue, CameraCaptureStatusHub? captureStatus)
    {
        DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        // An empty or null name falls back to the device id.
        FriendlyName = string.IsNullOrEmpty(friendlyName) ? deviceId : friendlyName;
        _effects = effects;
        _enqueue = enqueue ?? throw new ArgumentNullException(nameof(enqueue));
        _captureStatus = captureStatus;
    }

    public string DeviceId { get; }
    public string FriendlyName { get; }
    internal CameraOpenCatalog OpenCatalog { get; init; } = CameraOpenCatalog.Platform;

    /// <summary>Raised when showing demand turns on (true) or off (false).</summary>
    internal event Action<SharedCameraSource, bool>? ShowingDemandChanged;
    internal event Action<SharedCameraSource>? EmbeddedAudioAvailable;
    /// <summary>Raised on the capture thread after a new frame is published.</summary>
    public event Action? FrameArrived;

    /// <summary>Audio carried by the device itself; the sources opened here deliver video only.</summary>
    internal CameraAudioCaptureSession? EmbeddedAudio { get; private set; }

    public long FrameVersion => Interlocked.Read(ref _frameVersion);
    public long D3D11FrameVersion => 0;
    public bool IsFrameUnavailable => _frameUnavailable;
    public bool CurrentIsFullRange => true;
    public bool CurrentIsBt709 => false;
    public VideoRotation PublishedRotation => VideoRotation.Rotate0;
    public Exception? InitializationFailure => Volatile.Read(ref _initializationFailure);
    public string? StatusMessage => Volatile.Read(ref _statusMessage);
    public bool IsCaptureActive => Volatile.Read(ref _native)?.IsCapturing == true;
    public int RefCount => Volatile.Read(ref _referenceCount);
    public bool IsTerminalTeardownCompleted { get { lock (_gate) return _disposed; } }
    public Exception? TerminalTeardownFailure => Volatile.Read(ref _terminalTeardownFailure);

    public CameraGpuRouteSnapshot GpuRoute => default;
    public CameraGpuPathTelemetry GpuTelemetry => default;
    public CameraGpuPathSnapshot GetGpuPathSnapshot() => default;

    // ─────────────────────── References and activity ───────────────────────

    public void AddRef() => Interlocked.Increment(ref _referenceCount);

    /// <summary>Drops one reference; true when it was the last one.</summary>
    public bool Release()
    {
        // On underflow the decrement is undone before throwing, so the count never stays negative.
        var remaining = Interlocked.Decrement(ref _referenceCount);
        if (remaining < 0)
        {
            Interlocked.Increment(ref _referenceCount);
            throw new InvalidOperationException($"Camera '{DeviceId}' released more often than referenced.");
        }
        return remaining == 0;
    }

    /// <summary>Drops the final reference only if it is the last one.</summary>
    public bool TryReleaseLastReference() => Interlocked.CompareExchange(ref _referenceCount, 0, 1) == 1;

    internal CameraSourceActivityLease AcquireActive() => AcquireActivity(CameraSourceActivityKind.Active);
    internal CameraSourceActivityLease AcquireShowing() => AcquireActivity(CameraSourceActivityKind.Showing);
    /// <summary>Calibration reads pixels on the CPU, so its lease also holds CPU readback demand.</summary>
    internal CameraSourceActivityLease AcquireCalibrationShowing() =>
        AcquireActivity(CameraSourceActivityKind.Calibration, AcquireCpuReadbackLease());

    public int ActiveCpuReadbackLeaseCount => Volatile.Read(ref _cpuReadbackLeases);

    public IDisposable AcquireCpuReadbackLease()
    {
        // The count is exposed through ActiveCpuReadbackLeaseCount; each returned lease takes it
        // back down once.
        Interlocked.Increment(ref _cpuReadbackLeases);
        return new CpuReadbackLease(this);
    }

    private sealed class CpuReadbackLease(SharedCameraSource owner) : IDisposable
    {
        private SharedCameraSource? _owner = owner;
        public void Dispose()
        {
            // Exchanging the owner for null makes a second Dispose a no-op.
            if (Interlocked.Exchange(ref _owner, null) is { } source)
                Interlocked.Decrement(ref source._cpuReadbackLeases);
        }
    }

    private CameraSourceActivityLease AcquireActivity(CameraSourceActivityKind kind, IDisposable? cpuReadback = null)
    {
        bool showingStarted;
        lock (_gate)
        {
            if (_disposed || _closing)
            {
                // Disposes the calibration lease's readback demand on rejection, so the count does
                // not stay raised for a lease that was never returned.
                cpuReadback?.Dispose();
                throw new ObjectDisposedException(nameof(SharedCameraSource), $"Camera '{DeviceId}' is closing.");
            }
            // Measured before the increment: true only on the step from zero to one across Showing
            // and Calibration. Active leases never count as showing.
            showingStarted = ShowingDemandLocked() == 0 && kind != CameraSourceActivityKind.Active;
            _activityCounts[(int)kind]++;
        }
        // Only Active leases enqueue a capture start; a showing lease only raises the event, and
        // both happen outside the gate.
        if (kind == CameraSourceActivityKind.Active) _enqueue(ActivateIfShowing);
        if (showingStarted) ShowingDemandChanged?.Invoke(this, true);
        return new CameraSourceActivityLease(this, kind, cpuReadback);
    }

    internal void ReleaseActivity(CameraSourceActivityKind kind)
    {
        bool showingEnded;
        bool idle;
        lock (_gate)
        {
            // A release with no matching lease of that kind is ignored.
            if (_activityCounts[(int)kind] == 0) return;
            _activityCounts[(int)kind]--;
            // Showing ends only when the last Showing or Calibration lease goes; Active releases
            // never end it.
            showingEnded = kind != CameraSourceActivityKind.Active && ShowingDemandLocked() == 0;
            idle = !HasDemandLocked();
        }
        // When showing ends, only the event is raised; otherwise deactivation is enqueued once no
        // lease of any kind remains.
        if (showingEnded) ShowingDemandChanged?.Invoke(this, false);
        else if (idle && !_disposed) _enqueue(DeactivateIfHidden);
    }

    private int ShowingDemandLocked() =>
        _activityCounts[(int)CameraSourceActivityKind.Showing] + _activityCounts[(int)CameraSourceActivityKind.Calibration];

    private bool HasDemandLocked() => _activityCounts.Any(count => count > 0);

    /// <summary>Worker operation: starts capture while anything shows or uses the camera.</summary>
    internal void ActivateIfShowing()
    {
        INativeCameraSource? native;
        lock (_gate)
        {
            // Any demand, including an Active lease alone, is enough to start capture here.
            if (_disposed || _closing || !HasDemandLocked()) return;
            native = _native;
        }
        // No device exists after a failed open or while Reconfigure has detached the old one.
        if (native is null || native.IsCapturing) return;
        try
        {
            native.Start();
            SetStatus(null);
        }
        catch (Exception error)
        {
            // Rethrown after recording the status, so the caller running this operation also sees
            // the failure.
            SetStatus($"Камера не запускается: {error.Message}");
            throw;
        }
    }

    /// <summary>Worker operation: stops capture once nothing shows or uses the camera.</summary>
    internal void DeactivateIfHidden()
    {
        INativeCameraSource? native;
        lock (_gate)
        {
            if (HasDemandLocked()) return;
            native = _native;
        }
        if (native is { IsCapturing: true }) native.Stop();
    }

    /// <summary>
    /// Worker operation: calibration reads the configured format; a camera no consumer shows is
    /// stopped unless the project keeps it capturing.
    /// </summary>
    internal void ReconcileCalibrationFormat(bool keepCapturingWhenHidden)
    {
        bool idle;
        // Idle means no lease of any kind; DeactivateIfHidden checks demand again under the gate
        // before stopping.
        lock (_gate) idle = ShowingDemandLocked() == 0 && _activityCounts[(int)CameraSourceActivityKind.Active] == 0;
        if (idle && !keepCapturingWhenHidden) DeactivateIfHidden();
    }

    // ─────────────────────── Device lifecycle (worker thread) ───────────────────────

    internal void Open(CameraHardwareDto hardware, int formatWidth, int formatHeight, int formatFps,
        CameraEffectsDto effects, string resourceBasePath)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        lock (_gate)
        {
            // Ignored once closing has begun; the requested format is recorded before the device
            // opens.
            if (_disposed || _closing) return;
            _hardware = hardware;
            _formatWidth = formatWidth;
            _formatHeight = formatHeight;
            _formatFps = formatFps;
        }
        try
        {
            var native = OpenNative(hardware, formatWidth, formatHeight, formatFps);
            lock (_gate)
            {
                // Closing may have begun while the device opened outside the lock; the new device
                // is then disposed instead of published.
                if (_disposed || _closing)
                {
                    native.Dispose();
                    return;
                }
                _native = native;
            }
            // The settings dialog shows which backend captures and what it can change.
            _captureStatus?.Publish(DeviceId, this, new CameraCaptureStatus(native.Backend, native.SupportedSettings));
            Volatile.Write(ref _initializationFailure, null);
            SetStatus(null);
            // Starts capture straight away if leases were taken before the device finished
            // opening.
            ActivateIfShowing();
        }
        catch (Exception error)
        {
            // An open failure is recorded and reported, not thrown: the frame is marked
            // unavailable and _native stays null.
            Volatile.Write(ref _initializationFailure, error);
            _frameUnavailable = true;
            SetStatus($"Камера недоступна: {error.Message}");
            DiagnosticsLogger.Warn(nameof(SharedCameraSource), $"Camera '{DeviceId}' did not open: {error.Message}");
        }
    }

    /// <summary>Worker operation: reopens the device when the capture configuration changed.</summary>
    internal void Reconfigure(CameraHardwareDto hardware, int formatWidth, int formatHeight, int formatFps,
        CameraEffectsDto effects, string resourceBasePath)
    {
        INativeCameraSource? previous;
        lock (_gate)
        {
            if (_disposed || _closing) return;
            // Comparing with every setting flag means any field in the key counts; an unchanged
            // key keeps the open device untouched.
            if (_hardware is not null && _native is not null
                && BuildConfigKey(_hardware, _formatWidth, _formatHeight, _formatFps, CameraCaptureSettings.All)
                   == BuildConfigKey(hardware, formatWidth, formatHeight, formatFps, CameraCaptureSettings.All))
                return;
            previous = _native;
            // Detached under the gate, so ActivateIfShowing and Dispose cannot reach the device
            // while it is being closed.
            _native = null;
        }
        CloseNative(previous);
        Open(hardware, formatWidth, formatHeight, formatFps, effects, resourceBasePath);
    }

    private INativeCameraSource OpenNative(CameraHardwareDto hardware, int width, int height, int fps)
    {
        // Matches the device path first, then its name, both ordinal and case-sensitive; an absent
        // device throws into Open's handler.
        var device = OpenCatalog.Devices().FirstOrDefault(d =>
                         string.Equals(d.Path, DeviceId, StringComparison.Ordinal))
                     ?? OpenCatalog.Devices().FirstOrDefault(d =>
                         string.Equals(d.Name, DeviceId, StringComparison.Ordinal))
                     ?? throw new InvalidOperationException($"Camera device '{DeviceId}' is not connected.");
        // Fallback chain: the exact constraints; then the same size, rate and input connection
        // with any pixel format; then the device's largest mode by area, highest rate first;
        // finally a format built from the requested values.
        var format = ResolveFormat(device, width, height, fps, hardware.PixelFormat, hardware.DeckLinkModeId,
                         hardware.DeckLinkFieldDominance, hardware.FrameRateNumerator, hardware.FrameRateDenominator,
                         hardware.InputConnection, hardware.ExactFrameRate)
                     ?? ResolveFormat(device, width, height, fps, "Auto", null, null, null, null,
                         hardware.InputConnection)
                     ?? device.AvailableFormats.OrderByDescending(f => (long)f.Width * f.Height)
                         .ThenByDescending(f => f.MaxFPS).FirstOrDefault()
                     ?? new Format { Width = width, Height = height, MinFPS = fps, MaxFPS = fps };
        Exception? lastFailure = null;
        // Candidates are tried in order, and the first one whose handlers attach is returned. A
        // throwing candidate is disposed, and if none succeeds its last error becomes the inner
        // exception.
        foreach (var candidate in OpenCatalog.CreateSources(device, format, CameraCaptureBackend.Auto, []))
        {
            try
            {
                candidate.FrameCaptured += OnFrameCaptured;
                candidate.DeviceLost += OnDeviceLost;
                candidate.DeviceRestored += OnDeviceRestored;
                return candidate;
            }
            catch (Exception error)
            {
                lastFailure = error;
                candidate.Dispose();
            }
        }
        throw new InvalidOperationException($"No capture backend can open camera '{DeviceId}'.", lastFailure);
    }

    private void CloseNative(INativeCameraSource? native)
    {
        if (native is null) return;
        // Handlers are detached before stopping, so this source no longer handles events from the
        // closing device.
        native.FrameCaptured -= OnFrameCaptured;
        native.DeviceLost -= OnDeviceLost;
        native.DeviceRestored -= OnDeviceRestored;
        // The device is disposed even if Stop throws.
        try { if (native.IsCapturing) native.Stop(); }
        finally { native.Dispose(); }
    }

    /// <summary>Closes admission: no new activity leases; the worker disposes the device next.</summary>
    internal void BeginClose()
    {
        lock (_gate) _closing = true;
    }

    /// <summary>Worker operation: stops and releases the device once reads have drained.</summary>
    public void Dispose()
    {
        INativeCameraSource? native;
        lock (_gate)
        {
            // Only the first Dispose tears down; closing is set at once so new activity leases are
            // refused.
            if (_disposed) return;
            _closing = true;
            native = _native;
            _native = null;
        }
        try
        {
            CloseNative(native);
            _captureStatus?.Remove(DeviceId, this);
        }
        catch (Exception error)
        {
            // A teardown failure is recorded and logged, and teardown still drops the frame and
            // marks the source disposed.
            Volatile.Write(ref _terminalTeardownFailure, error);
            DiagnosticsLogger.Error(nameof(SharedCameraSource), error);
        }
        lock (_frameGate)
        {
            // A reader still inside the frame keeps its pinned copy; the buffer is only dropped.
            _frame = null;
            _frameUnavailable = true;
        }
        // Set last, so IsTerminalTeardownCompleted turns true only after the device and the frame
        // buffer are gone.
        lock (_gate) _disposed = true;
    }

    private void OnDeviceLost(string reason)
    {
        _frameUnavailable = true;
        // The frame stays unavailable until the device is restored or a new frame arrives.
        SetStatus($"Камера отключена: {reason}");
    }

    private void OnDeviceRestored()
    {
        _frameUnavailable = false;
        SetStatus(null);
    }

    private void SetStatus(string? message) => Volatile.Write(ref _statusMessage, message);

    // ─────────────────────── Frames ───────────────────────

    private void OnFrameCaptured(nint data, int width, int height, bool isGpu, bool is10Bit, long frameVersion)
    {
        // GPU (shared texture) frames are not readable on the CPU path.
        if (isGpu || data == 0 || width <= 0 || height <= 0) return;
        // Checked so an oversized frame throws instead of wrapping; 1920x1080 needs 8,294,400
        // bytes.
        var bytes = checked(width * height * 4);
        lock (_frameGate)
        {
            // A buffer under a read lease is never overwritten: the new frame takes a new one.
            if (_frame is null || _frame.Length != bytes || _frameReads.Count != 0)
            {
                // Each new buffer advances the resource generation that lease identities carry, so
                // reads of different buffers stay distinguishable.
                _frame = GC.AllocateUninitializedArray<byte>(bytes);
                _frameResourceGeneration++;
            }
            // Copies width*height*4 contiguous bytes, so rows are taken as packed with a stride of
            // width*4.
            Marshal.Copy(data, _frame, 0, bytes);
            _frameWidth = width;
            _frameHeight = height;
            _frameTimestampNs = MonotonicClock.NowNs;
            _frameUnavailable = false;
            // The version rises inside _frameGate, so a reader who checks it there always sees the
            // buffer and size of that version.
            Interlocked.Increment(ref _frameVersion);
        }
        // Raised outside the lock on the capture thread.
        FrameArrived?.Invoke();
    }

    public (int Width, int Height) GetCurrentFrameSize()
    {
        lock (_frameGate) return _frame is null ? (0, 0) : (_frameWidth, _frameHeight);
    }

    /// <summary>The colour of one pixel of the newest frame, or null outside it.</summary>
    public SkiaSharp.SKColor? TryGetPixelAt(int x, int y)
    {
        lock (_frameGate)
        {
            if (_frame is null || x < 0 || y < 0 || x >= _frameWidth || y >= _frameHeight) return null;
            // BGRA layout: for x=3, y=2 in a 640-wide frame the offset is (2*640+3)*4 = 5132, with
            // blue at +0, green at +1, red at +2 and alpha at +3.
            var offset = (y * _frameWidth + x) * 4;
            return new SkiaSharp.SKColor(_frame[offset + 2], _frame[offset + 1], _frame[offset], _frame[offset + 3]);
        }
    }

    public bool TryEnterFrameRead(long expectedFrameVersion, out CameraFrameReadAccess access)
    {
        lock (_frameGate)
        {
            // Fails when a newer frame has been published since the caller read FrameVersion.
            if (_frame is null || Interlocked.Read(ref _frameVersion) != expectedFrameVersion)
            {
                access = default;
                return false;
            }
            return EnterFrameReadLocked(out access);
        }
    }

    public bool TryEnterLatestCpuFrameRead(out CameraFrameReadAccess access)
    {
        lock (_frameGate)
        {
            if (_frame is null)
            {
                access = default;
                return false;
            }
            return EnterFrameReadLocked(out access);
        }
    }

    private bool EnterFrameReadLocked(out CameraFrameReadAccess access)
    {
        // Pinning keeps the address stable for the reader; the capture path writes no frames into
        // a buffer while reads are open.
        var handle = GCHandle.Alloc(_frame!, GCHandleType.Pinned);
        // Tokens are unique per instance and key the pinned handle until ExitFrameRead.
        var token = ++_nextLeaseToken;
        _frameReads.Add(token, handle);
        var identity = new CameraFrameLeaseIdentity(token, _ownerGeneration, 0, _frameResourceGeneration);
        // The stride passed is width*4, matching the packed copy made in OnFrameCaptured.
        access = new CameraFrameReadAccess(handle.AddrOfPinnedObject(), _frameWidth, _frameHeight, _frameWidth * 4,
            _frameTimestampNs, Interlocked.Read(ref _frameVersion),
            VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied, this, identity);
        return true;
    }

    public void ExitFrameRead(in CameraFrameLeaseIdentity identity)
    {
        lock (_frameGate)
        {
            // A token from another instance, or one already exited, is ignored, so a repeated exit
            // frees nothing twice.
            if (identity.OwnerGeneration != _ownerGeneration || !_frameReads.Remove(identity.LeaseToken, out var handle))
                return;
            handle.Free();
        }
    }

    /// <summary>D3D11 frames exist only on the Windows capture path; this source publishes CPU frames.</summary>
    public bool TryEnterD3D11FrameRead(long expectedFrameVersion, in CameraD3D11DeviceBinding binding,
        out CameraD3D11FrameReadAccess access)
    {
        access = default;
        return false;
    }

    public bool TryEnterLatestD3D11FrameRead(out CameraD3D11FrameReadAccess access)
    {
        access = default;
        return false;
    }

    // ─────────────────────── AI effects ───────────────────────

    internal void UpdateAiEffects(object owner, CameraEffectsDto effects, string resourceBasePath)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(effects);
        // One entry per owner; a later update from the same owner replaces its entry.
        lock (_gate) _aiEffects[owner] = (effects.Clone(), resourceBasePath);
    }

    internal void RemoveAiEffects(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        lock (_gate) _aiEffects.Remove(owner);
    }

    // ─────────────────────── Formats ───────────────────────

    public static CameraVideoConnection VideoConnectionOf(CameraInputConnection connection) => connection switch
    {
        CameraInputConnection.Sdi => CameraVideoConnection.Sdi,
        CameraInputConnection.Hdmi => CameraVideoConnection.Hdmi,
        CameraInputConnection.OpticalSdi => CameraVideoConnection.OpticalSdi,
        CameraInputConnection.Component => CameraVideoConnection.Component,
        CameraInputConnection.Composite => CameraVideoConnection.Composite,
        CameraInputConnection.SVideo => CameraVideoConnection.SVideo,
        _ => CameraVideoConnection.None,
    };

    /// <summary>
    /// The device mode that matches geometry, rate and every given constraint; among several the
    /// highest rate wins. Null when none matches.
    /// </summary>
    public static Format? ResolveFormat(Device device, int width, int height, int fps, string? pixelFormat,
        uint? deckLinkModeId, uint? deckLinkFieldDominance, long? frameRateNumerator, long? frameRateDenominator,
        CameraInputConnection inputConnection, double? exactFrameRate = null)
    {
        // Null when the device is null or lists no modes.
        if (device?.AvailableFormats is not { Count: > 0 } formats) return null;
        var connection = VideoConnectionOf(inputConnection);
        // Null, empty or "Auto" accepts any pixel format.
        var anyPixelFormat = string.IsNullOrEmpty(pixelFormat) || string.Equals(pixelFormat, "Auto", StringComparison.OrdinalIgnoreCase);
        return formats
            .Where(f => f.Width == width && f.Height == height)
            .Where(f => fps <= 0 || (fps >= Math.Floor(f.MinFPS) && fps <= Math.Ceiling(f.MaxFPS)))
            .Where(f => anyPixelFormat || string.Equals(f.DisplayName, pixelFormat, StringComparison.OrdinalIgnoreCase))
            .Where(f => deckLinkModeId is null || f.DeckLinkModeId == deckLinkModeId)
            .Where(f => deckLinkFieldDominance is null || f.DeckLinkFieldDominance == deckLinkFieldDominance)
            .Where(f => frameRateNumerator is not { } num || frameRateDenominator is not { } den || den == 0
                        || f.FrameRateDenominator == 0 || num * f.FrameRateDenominator == f.FrameRateNumerator * den)
            .Where(f => exactFrameRate is not { } rate || Math.Abs(f.MaxFPS - rate) < 0.01)
            .Where(f => connection == CameraVideoConnection.None || f.InputConnections == CameraVideoConnection.None
                        || (f.InputConnections & connection) != 0)
            .OrderByDescending(f => f.MaxFPS)
            .FirstOrDefault();
    }

    /// <summary>The capture configuration that needs the device reopened when it changes.</summary>
    public static string BuildConfigKey(CameraHardwareDto hardware, int formatWidth, int formatHeight, int formatFps,
        CameraCaptureSettings supportedSettings)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        // Size, rate, pixel format and capture backend always form the key's base.
        var key = $"{formatWidth}x{formatHeight}@{formatFps}|{hardware.PixelFormat}|{hardware.CaptureBackend}";
        // Frame-rate and input-connection fields are added only when supportedSettings includes
        // those flags; Reconfigure passes every flag.
        if ((supportedSettings & CameraCaptureSettings.FpsMode) != 0)
            key += $"|{hardware.FrameRateNumerator}/{hardware.FrameRateDenominator}|{hardware.ExactFrameRate}";
        if ((supportedSettings & CameraCaptureSettings.InputConnection) != 0)
            key += $"|{hardware.InputConnection}|{hardware.DeckLinkModeId}|{hardware.DeckLinkFieldDominance}";
        return key;
    }
}
