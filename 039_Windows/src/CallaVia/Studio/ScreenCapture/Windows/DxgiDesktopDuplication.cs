/*
 * Captures one monitor through DXGI Desktop Duplication on a dedicated background thread and
 * delivers each frame as a GPU texture pointer, as a CPU-mapped BGRA buffer, or both. Start spawns
 * the loop, which builds the device and duplication when they are missing, acquires a frame, and
 * copies it into a two-slot texture ring when it shares the process-wide compositor device. It
 * optionally reads the frame back through a staging texture, then releases the frame and waits to
 * pace itself to TargetFps. Any failure tears down all DXGI state and the loop retries, so while
 * the thread runs, the device, context, duplication and textures are created and destroyed on it
 * alone. Compositor device changes arrive on other threads as a pending snapshot plus a wake
 * signal, and the caller blocks until the loop drops everything bound to the old device. Route
 * telemetry is published at each selection, activation and failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core;
using CallaVia.Studio.ScreenCapture.Models;
using static Vortice.Direct3D11.D3D11;

namespace CallaVia.Studio.ScreenCapture.Windows;

/// <summary>
/// DXGI Desktop Duplication capture — zero-copy GPU capture for a single monitor.
/// When a process-wide compositor device is available and belongs to the same
/// adapter as the monitor output, frames stay on the GPU. Otherwise the engine
/// uses a private CPU-readback device.
/// </summary>
public sealed class DxgiDesktopDuplication : IScreenCaptureEngine, IDisposable, ICpuReadbackTelemetrySource, ICaptureRouteTelemetrySource
{
    /// <summary>
    /// Set to true just before the thread starts, and cleared by Stop and by the loop's exit.
    /// </summary>
    public bool IsCapturing => _isCapturing;
    public bool CaptureCursor { get; set; } = true;
    /// <summary>
    /// Read on every loop iteration, so changes apply to the next frame; values below 1 are treated
    /// as 1.
    /// </summary>
    public int TargetFps { get; set; } = 30;

    // Retry policy: when capture fails (RDP session, monitor disconnect, device
    // removed during driver/HDR/res switch), retry every 3s instead of giving up.
    private const int RetryIntervalMs = 3000;
    /// <summary>
    /// Bounds how long a device-change callback waits for the loop to drain, and how long Dispose
    /// waits for callbacks still in flight.
    /// </summary>
    private const int DeviceTransitionTimeoutMs = 5000;

    private readonly ScreenCaptureDevice _monitor;
    private readonly CaptureFallbackReason _fallbackReason;
    private readonly string? _fallbackDetail;
    private readonly CaptureRouteTelemetry _routeTelemetry = new CaptureRouteTelemetry();
    private readonly object _lifecycleSync = new object();
    /// <summary>
    /// Wakes the loop early from its retry, backoff and pacing waits when Stop or a device change
    /// needs attention.
    /// </summary>
    private readonly AutoResetEvent _controlSignal = new AutoResetEvent(false);
    /// <summary>
    /// Starts signaled so a first wait passes; a device-change callback closes it, and the loop
    /// opens it after processing the change or on exit.
    /// </summary>
    private readonly ManualResetEvent _deviceTransitionAcknowledged = new ManualResetEvent(true);
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// Two-slot ring used only with the shared device; volatile because CaptureTexturePointer reads
    /// it from other threads.
    /// </summary>
    private volatile ID3D11Texture2D? _textureFront;
    private volatile ID3D11Texture2D? _textureBack;
    /// <summary>
    /// Created lazily on the first frame that has a FrameReady listener, and sized from the current
    /// capture geometry.
    /// </summary>
    private ID3D11Texture2D? _stagingTexture;
    private Thread? _captureThread;
    /// <summary>
    /// Hand-off slot from the device-change callback to the capture thread; it holds only the
    /// newest unprocessed snapshot.
    /// </summary>
    private GpuDeviceSnapshot? _pendingDeviceSnapshot;
    /// <summary>
    /// -1 means no epoch has been observed yet; InitializeDxgi overwrites it with the current
    /// provider epoch.
    /// </summary>
    private long _observedGpuDeviceEpoch = -1;
    private volatile bool _stopRequested;
    private volatile bool _isCapturing;
    /// <summary>
    /// 0 means _textureFront holds the latest finished frame, and 1 means _textureBack holds it.
    /// </summary>
    private volatile int _frontIndex;
    private int _captureThreadId;
    /// <summary>
    /// 0 while live; Dispose swaps it to 1 once, which makes Start throw afterwards.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// 1 once a GPU frame pointer has been handed out; InvalidateGpuConsumers resets it and tells
    /// listeners to drop the pointer.
    /// </summary>
    private int _gpuFramePublished;
    /// <summary>
    /// Number of device-change callbacks currently executing; Dispose waits for zero before
    /// disposing the wait handles.
    /// </summary>
    private int _deviceCallbackCount;
    private bool _gpuDeviceSubscribed;
    private volatile bool _usesSharedDevice;
    private int _captureWidth;
    private int _captureHeight;
    private string? _adapterIdentity;
    private string? _routeDetail;
    private CaptureFallbackReason _routeFallbackReason;
    private long _cpuReadbackMapCount;
    private long _cpuReadbackMappedBytes;
    private long _captureAdapterLuid;
    private long _duplicationGeneration;
    private long _gpuResourceEpoch;
    private long _geometryChangeCount;
    /// <summary>
    /// Last allocated frame size; unlike _captureWidth, CleanupDxgi does not clear it, so a size
    /// change is still counted across a reinitialization.
    /// </summary>
    private int _lastResourceWidth;
    private int _lastResourceHeight;

    public event Action<MappedBgraFrame>? FrameReady;
    /// <summary>
    /// Arguments are the texture pointer, width and height; a zero pointer with 0x0 means the
    /// previous pointer must no longer be used.
    /// </summary>
    public event Action<nint, int, int>? GpuFrameReady;
    public event Action<string>? StatusMessage;
    /// <summary>
    /// Forwards subscriptions straight to the route telemetry object, which raises the event on
    /// each publish.
    /// </summary>
    public event Action<CaptureRouteSnapshot>? CaptureRouteChanged
    {
        add => _routeTelemetry.Changed += value;
        remove => _routeTelemetry.Changed -= value;
    }

    public nint CaptureTexturePointer
    {
        get
        {
            // The index selects the slot written by the most recent copy.
            var t = _frontIndex == 0 ? _textureFront : _textureBack;
            // Returns zero in CPU-readback mode, and in shared mode until a frame has been
            // published since the last invalidation.
            if (!_usesSharedDevice || Volatile.Read(ref _gpuFramePublished) == 0)
            {
                return nint.Zero;
            }

            return t != null ? t.NativePointer : nint.Zero;
        }
    }

    public DxgiDesktopDuplication(
        ScreenCaptureDevice monitor,
        CaptureFallbackReason fallbackReason = CaptureFallbackReason.None,
        string? fallbackDetail = null)
    {
        _monitor = monitor;
        _fallbackReason = fallbackReason;
        _fallbackDetail = fallbackDetail;
    }

    public void Start()
    {
        // A disposed engine cannot be restarted.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        lock (_lifecycleSync)
        {
            var existing = _captureThread;
            // Start is a no-op while a capture thread is still alive, so repeated calls do not
            // spawn a second loop.
            if (existing != null && existing.IsAlive)
            {
                return;
            }

            _stopRequested = false;
            // Clears any signal left by an earlier Stop so the new loop's first wait is not cut
            // short.
            _controlSignal.Reset();
            // Subscribes before the thread exists so a device change that arrives during the first
            // initialization is not missed.
            SubscribeToGpuDeviceChangesLocked();
            var thread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Name = $"DXGI-DD-{_monitor.Id}",
                Priority = ThreadPriority.AboveNormal,
            };
            _captureThread = thread;
            _isCapturing = true;
            try
            {
                // If the thread cannot start, the state and subscription set above are rolled back
                // before rethrowing.
                thread.Start();
            }
            catch
            {
                _captureThread = null;
                _isCapturing = false;
                UnsubscribeFromGpuDeviceChangesLocked();
                throw;
            }
        }
    }

    public void Stop()
    {
        // Stop ignores whether the thread actually finished; Dispose uses the result.
        _ = StopCore();
    }

    /// <summary>
    /// Returns true when no thread remains or it joined within 2 s. Returns false when called on
    /// the capture thread itself, for example from a frame handler, or when the join timed out.
    /// </summary>
    private bool StopCore()
    {
        Thread? thread;
        lock (_lifecycleSync)
        {
            _stopRequested = true;
            _isCapturing = false;
            // Breaks the loop out of any pending wait so it sees _stopRequested promptly.
            _controlSignal.Set();
            thread = _captureThread;
        }

        if (thread == null)
        {
            return true;
        }

        // Joining the current thread would deadlock; the loop exits by itself after the handler
        // returns, because _stopRequested is already set.
        if (thread.ManagedThreadId == Environment.CurrentManagedThreadId)
        {
            return false;
        }

        if (thread.Join(TimeSpan.FromSeconds(2)))
        {
            lock (_lifecycleSync)
            {
                // A new thread may have been registered after the old one ended, so only the
                // joined thread is cleared.
                if (ReferenceEquals(_captureThread, thread))
                {
                    _captureThread = null;
                }

                UnsubscribeFromGpuDeviceChangesLocked();
            }
            return true;
        }

        StatusMessage?.Invoke("DXGI DD: capture thread is taking longer than 2s to stop; native resources remain owned by the capture thread");
        return false;
    }

    private void CaptureLoop()
    {
        // Lets OnGpuDeviceChanged tell whether it is running on this thread and must process the
        // transition inline.
        _captureThreadId = Environment.CurrentManagedThreadId;
        // Each flag limits status messages to one per outage and is cleared once capture is
        // restored.
        bool warnedInit = false, warnedFrame = false;
        try
        {
            while (!_stopRequested)
            {
                // A pending device change is handled before the duplication is touched, so no
                // frame is acquired on a device the compositor has replaced.
                ProcessPendingDeviceTransition();
                if (_stopRequested) break;

                // ---- Ensure DXGI is up. If init fails (reason: RDP session locked desktop,
                // monitor transitioning through HDR/res change, device momentarily removed),
                // sleep 3s and retry. Never give up while the engine is running. ----
                if (_duplication == null)
                {
                    // Drops leftovers from a partly successful earlier attempt, such as a device
                    // that was created while duplication failed.
                    CleanupDxgi();
                    if (!InitializeDxgi())
                    {
                        if (!warnedInit)
                        {
                            StatusMessage?.Invoke(
                                $"DXGI DD: monitor '{_monitor.Id}' is unavailable (RDP/disconnected/device transition); retry every 3s");
                            warnedInit = true;
                        }
                        // Wait on the control signal so Stop() exits promptly.
                        _controlSignal.WaitOne(RetryIntervalMs);
                        continue;
                    }
                    if (warnedInit || warnedFrame)
                    {
                        StatusMessage?.Invoke("DXGI DD: monitor capture restored");
                    }
                    warnedInit = warnedFrame = false;
                }

                var loopStartTimestamp = Stopwatch.GetTimestamp();

                // Acquire and deliver a frame synchronously. DXGI frame lifetime has
                // to end before AcquireNextFrame is called again, so this path keeps
                // acquisition and release in the same loop iteration.
                bool ok = AcquireAndDeliverFrame();
                if (!ok)
                {
                    // The null duplication after cleanup makes the next iteration reinitialize
                    // after a short 100 ms backoff instead of the 3 s retry.
                    PublishFailedRoute(
                        CaptureFallbackReason.CaptureFailure,
                        "Desktop Duplication frame acquisition was lost.");
                    CleanupDxgi();
                    if (!warnedFrame)
                    {
                        StatusMessage?.Invoke("DXGI DD: capture lost; retrying until the target returns");
                        warnedFrame = true;
                    }
                    _controlSignal.WaitOne(100);
                    continue;
                }

                // Rate limit to target FPS
                var targetMs = 1000 / Math.Max(TargetFps, 1);
                // Example: TargetFps 30 gives targetMs 33; an iteration that took 10 ms waits 23
                // ms, and one that took 40 ms does not wait at all.
                var elapsedMs = (int)Stopwatch.GetElapsedTime(loopStartTimestamp).TotalMilliseconds;
                var waitMs = targetMs - elapsedMs;
                if (waitMs > 0) _controlSignal.WaitOne(waitMs);
            }
        }
        catch (Exception ex)
        {
            // An unhandled exception ends the loop for good; it is reported but not restarted.
            PublishFailedRoute(CaptureFallbackReason.CaptureFailure, $"Capture thread failed: {ex.Message}");
            StatusMessage?.Invoke($"DXGI DD: capture thread failed ({ex.Message})");
        }
        finally
        {
            CleanupDxgi();
            // Opens the gate so a device-change caller that is still waiting is released even
            // though the loop is gone.
            _deviceTransitionAcknowledged.Set();
            _isCapturing = false;
            _captureThreadId = 0;
            lock (_lifecycleSync)
            {
                // Clears the field only if it still refers to this thread, so a newer registration
                // is never erased.
                if (ReferenceEquals(_captureThread, Thread.CurrentThread))
                {
                    _captureThread = null;
                }

                UnsubscribeFromGpuDeviceChangesLocked();
            }
        }
    }

    /// <summary>
    /// Resolves the monitor, finds its adapter, picks the shared or private device, and creates the
    /// duplication. Every false return has already published a failed route.
    /// </summary>
    private bool InitializeDxgi()
    {
        try
        {
            // Find the DXGI output BY HMONITOR — do NOT assume EnumAdapters/EnumOutputs(0,0).
            // Multi-GPU systems often enumerate the virtual adapter (WARP/Basic) first, which
            // has no outputs, or attach the secondary GPU's monitor as output(0,1).
            // Desktop Duplication must run on the adapter that owns the monitor.
            var actual = ResolveMonitor(_monitor);
            if (actual == null)
            {
                PublishFailedRoute(CaptureFallbackReason.CaptureFailure,
                    $"Monitor '{_monitor.Id}' is not currently attached.");
                return false;
            }

            // Yields the adapter index and the output index within that adapter; a negative
            // adapter index means the handle was not found.
            var (dxgiIndex, outputSubIndex) = DxgiMonitorEnumerator.GetDxgiOutputIndex(actual.NativeHandle);
            if (dxgiIndex < 0)
            {
                PublishFailedRoute(CaptureFallbackReason.CaptureFailure,
                    $"Monitor '{_monitor.Id}' was not found in DXGI outputs.");
                return false;
            }

            var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            try
            {
                factory.EnumAdapters1((uint)dxgiIndex, out var adapter);
                using (adapter)
                {
                    var ad = adapter.Description1;
                    _adapterIdentity =
                        $"{ad.Description} " +
                        $"vendor=0x{ad.VendorId:X4} " +
                        $"device=0x{ad.DeviceId:X4} " +
                        $"LUID={ad.Luid}";
                    // The LUID is written atomically because telemetry snapshots read it from
                    // other threads.
                    Interlocked.Exchange(ref _captureAdapterLuid, (long)ad.Luid);
                    var gpuDeviceSnapshot = GpuDeviceProvider.Current;
                    // Remembers the epoch the device choice was based on, so a later callback
                    // carrying the same epoch is ignored.
                    Interlocked.Exchange(ref _observedGpuDeviceEpoch, gpuDeviceSnapshot.Epoch);
                    // The GPU path is chosen only when the compositor device lives on the very
                    // adapter that owns this monitor.
                    if (CanUseSharedDevice((long)ad.Luid, gpuDeviceSnapshot))
                    {
                        BindSharedDevice(gpuDeviceSnapshot);
                        _usesSharedDevice = true;
                        _routeFallbackReason = _fallbackReason;
                        _routeDetail = _fallbackDetail;
                        PublishSelectedGpuRoute();
                    }
                    else
                    {
                        CreatePrivateDevice(adapter);
                        _usesSharedDevice = false;
                        // The fallback reason and detail explain why the private CPU-readback
                        // device was chosen instead.
                        _routeFallbackReason = GetCpuFallbackReason((long)ad.Luid, gpuDeviceSnapshot);
                        _routeDetail = BuildCpuRouteDetail((long)ad.Luid, gpuDeviceSnapshot);
                        PublishSelectedCpuRoute();
                    }
                }

                // If duplication fails, the device stays bound until the next iteration's
                // CleanupDxgi releases it.
                if (RecreateDuplication(actual))
                {
                    return true;
                }

                PublishFailedRoute(CaptureFallbackReason.CaptureFailure,
                    $"Desktop Duplication could not be created for monitor '{_monitor.Id}'.");
                return false;
            }
            finally
            {
                factory.Dispose();
            }
        }
        catch (Exception ex)
        {
            PublishFailedRoute(CaptureFallbackReason.CaptureFailure, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Re-enumerates monitors on every call so a monitor that reattached with a new native handle
    /// is still found by its Id.
    /// </summary>
    private static ScreenCaptureDevice? ResolveMonitor(ScreenCaptureDevice desired)
    {
        return CaptureTargetMatcher.ResolveMonitor(new DxgiMonitorEnumerator().GetMonitors(), desired.Id);
    }

    /// <summary>
    /// A zero LUID on either side counts as unknown and rules out sharing.
    /// </summary>
    private static bool CanUseSharedDevice(
        long captureAdapterLuid,
        GpuDeviceSnapshot deviceSnapshot)
    {
        return captureAdapterLuid != 0 &&
               deviceSnapshot.IsAvailable &&
               deviceSnapshot.AdapterLuid != 0 &&
               captureAdapterLuid == deviceSnapshot.AdapterLuid;
    }

    /// <summary>
    /// Each wrapper holds its own added reference. The locals are nulled after assignment, so the
    /// finally disposes only a wrapper created before a later step threw.
    /// </summary>
    private void BindSharedDevice(GpuDeviceSnapshot deviceSnapshot)
    {
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        try
        {
            device = OwnBorrowedDevice(deviceSnapshot.DevicePointer);
            context = OwnBorrowedContext(deviceSnapshot.ContextPointer);
            _device = device;
            _context = context;
            device = null;
            context = null;
        }
        finally
        {
            context?.Dispose();
            device?.Dispose();
        }
    }

    private void CreatePrivateDevice(IDXGIAdapter1 adapter)
    {
        // DriverType.Unknown is the value D3D11 requires when an explicit adapter is passed;
        // BgraSupport allows the BGRA desktop format.
        D3D11CreateDevice(
            adapter,
            DriverType.Unknown,
            DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 },
            out ID3D11Device createdDevice,
            out ID3D11DeviceContext createdContext);
        _device = createdDevice;
        _context = createdContext;
    }

    /// <summary>
    /// AddRef gives the wrapper a reference of its own, so disposing it releases only that
    /// reference and leaves the compositor's reference intact.
    /// </summary>
    private static ID3D11Device OwnBorrowedDevice(nint pointer)
    {
        if (pointer == nint.Zero)
        {
            throw new ArgumentException("A borrowed D3D11 device pointer cannot be zero.", nameof(pointer));
        }

        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Device(pointer);
        }
        catch
        {
            // Undoes the AddRef if the wrapper could not be built, so no reference leaks.
            Marshal.Release(pointer);
            throw;
        }
    }

    private static ID3D11DeviceContext OwnBorrowedContext(nint pointer)
    {
        if (pointer == nint.Zero)
        {
            throw new ArgumentException("A borrowed D3D11 context pointer cannot be zero.", nameof(pointer));
        }

        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11DeviceContext(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    /// <summary>
    /// Looks up the monitor's adapter and output again from its native handle and duplicates that
    /// output on the current _device. Returns false on any failure.
    /// </summary>
    private bool RecreateDuplication(ScreenCaptureDevice monitor)
    {
        IDXGIOutputDuplication? newDuplication = null;
        try
        {
            var (dxgiIndex, outputSubIndex) = DxgiMonitorEnumerator.GetDxgiOutputIndex(monitor.NativeHandle);
            if (dxgiIndex < 0) return false;

            var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            try
            {
                factory.EnumAdapters1((uint)dxgiIndex, out var adapter);
                using (adapter)
                {
                    adapter.EnumOutputs((uint)outputSubIndex, out var output);
                    using (output)
                    {
                        // Duplication needs IDXGIOutput1; an output without that interface is
                        // reported as a failure.
                        using var output1 = output.QueryInterfaceOrNull<IDXGIOutput1>();
                        if (output1 == null) return false;

                        newDuplication = output1.DuplicateOutput(_device!);
                    }
                }

                // Ownership moves to the field; nulling the local keeps the outer finally from
                // disposing it.
                _duplication = newDuplication;
                newDuplication = null;
                // A new duplication starts reading from slot 0.
                _frontIndex = 0;
                Interlocked.Increment(ref _duplicationGeneration);
                return true;
            }
            finally
            {
                factory.Dispose();
            }
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            newDuplication?.Dispose();
        }
    }

    /// <summary>
    /// Accepts only non-empty B8G8R8A8 sources. A false return makes the frame fail, which triggers
    /// a full teardown and reinitialization.
    /// </summary>
    private bool EnsureFrameResources(Texture2DDescription sourceDescription)
    {
        if (sourceDescription.Width <= 0 ||
            sourceDescription.Height <= 0 ||
            sourceDescription.Format != Format.B8G8R8A8_UNorm)
        {
            return false;
        }

        ID3D11Texture2D? newFront = null;
        ID3D11Texture2D? newBack = null;
        try
        {
            // In CPU mode no ring is allocated, so both ring fields become null below.
            if (_usesSharedDevice)
            {
                    var ringDescription = new Texture2DDescription
                    {
                        Width = sourceDescription.Width,
                        Height = sourceDescription.Height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = sourceDescription.Format,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource,
                    };
                    newFront = _device!.CreateTexture2D(ringDescription);
                    newBack = _device.CreateTexture2D(ringDescription);
            }

            // True when frame resources existed before, including before a reinitialization. The
            // route is then re-published as Selected and consumers are told to drop the old
            // pointer before the textures change.
            var hadResources = Volatile.Read(ref _lastResourceWidth) > 0 &&
                               Volatile.Read(ref _lastResourceHeight) > 0;
            if (hadResources)
            {
                if (_usesSharedDevice)
                {
                    PublishSelectedGpuRoute();
                }
                else
                {
                    PublishSelectedCpuRoute();
                }

                InvalidateGpuConsumers();
            }

            // The old textures are swapped out first and disposed only after the new ones are
            // installed.
            var oldFront = _textureFront;
            var oldBack = _textureBack;
            var oldStaging = _stagingTexture;
            _textureFront = newFront;
            newFront = null;
            _textureBack = newBack;
            newBack = null;
            // Staging is dropped so it is recreated lazily at the new size.
            _stagingTexture = null;
            _frontIndex = 0;
            Volatile.Write(ref _captureWidth, (int)sourceDescription.Width);
            Volatile.Write(ref _captureHeight, (int)sourceDescription.Height);
            if (hadResources)
            {
                // Example: going from 1920x1080 to 2560x1440 increments the counter; the same size
                // after a reinitialization does not.
                if (Volatile.Read(ref _lastResourceWidth) != sourceDescription.Width ||
                    Volatile.Read(ref _lastResourceHeight) != sourceDescription.Height)
                {
                    Interlocked.Increment(ref _geometryChangeCount);
                }
            }

            Volatile.Write(ref _lastResourceWidth, (int)sourceDescription.Width);
            Volatile.Write(ref _lastResourceHeight, (int)sourceDescription.Height);
            if (_usesSharedDevice)
            {
                // Counts ring reallocations so observers can tell that GPU texture pointers
                // changed.
                Interlocked.Increment(ref _gpuResourceEpoch);
            }
            oldStaging?.Dispose();
            oldBack?.Dispose();
            oldFront?.Dispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Non-null only if an exception occurred before ownership moved to the fields.
            newBack?.Dispose();
            newFront?.Dispose();
        }
    }

    /// <summary>
    /// Returns true on success, on a timeout or when there is no surface, and false on a failure
    /// that should tear DXGI down. The frame is released in every acquired case.
    /// </summary>
    private bool AcquireAndDeliverFrame()
    {
        var dup = _duplication;
        var ctx = _context;
        if (dup == null || ctx == null) return false;

        bool frameAcquired = false;
        try
        {
            // Waits at most 16 ms for a new desktop frame; a static desktop usually yields a
            // timeout.
            var acquireResult = dup.AcquireNextFrame(16, out var frameInfo, out var screenResource);
            if (acquireResult.Failure)
            {
                screenResource?.Dispose();
                // A timeout counts as success with nothing delivered; any other failure code, such
                // as lost access, returns false.
                return acquireResult.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code; // timeout is normal
            }

            // From here on the finally block must call ReleaseFrame before the next acquire.
            frameAcquired = true;
            using (screenResource)
            {
                // No surface still means a frame was acquired, and it is released without
                // delivery.
                if (screenResource == null) return true;

                var screenResource11 = screenResource.QueryInterface<ID3D11Texture2D>();
                using (screenResource11)
                {
                    var sourceDescription = screenResource11.Description;
                    // The first frame after initialization always reallocates, because CleanupDxgi
                    // set the capture size to 0x0.
                    if (sourceDescription.Width != _captureWidth ||
                        sourceDescription.Height != _captureHeight ||
                        sourceDescription.Format != Format.B8G8R8A8_UNorm ||
                        (_usesSharedDevice &&
                         (_textureFront == null || _textureBack == null)))
                    {
                        if (!EnsureFrameResources(sourceDescription))
                        {
                            return false;
                        }
                    }

                    ID3D11Texture2D? gpuFrame = null;
                    if (_usesSharedDevice)
                    {
                        // The front slot is the one handed to GPU consumers. The other slot
                        // is always writable, eliminating copy/present contention.
                        var target = _frontIndex == 0 ? _textureBack : _textureFront;
                        if (target == null)
                        {
                            return false;
                        }
                        ctx.CopyResource(target, screenResource11);
                        _frontIndex = _frontIndex == 0 ? 1 : 0;
                        gpuFrame = _frontIndex == 0 ? _textureFront : _textureBack;
                        if (gpuFrame == null)
                        {
                            return false;
                        }

                        // Active is published only on a change of state, not on every frame.
                        if (_routeTelemetry.CurrentBackend != CaptureRouteBackend.DesktopDuplication ||
                            _routeTelemetry.CurrentStatus != CaptureRouteStatus.Active ||
                            _routeTelemetry.CurrentFallbackReason != _routeFallbackReason)
                        {
                            PublishActiveGpuRoute();
                        }
                        // Set before the event fires so CaptureTexturePointer already returns the
                        // new texture during the callback.
                        Interlocked.Exchange(ref _gpuFramePublished, 1);
                        GpuFrameReady?.Invoke(
                            gpuFrame.NativePointer,
                            _captureWidth,
                            _captureHeight);
                    }

                    // CPU readback only runs when a FrameReady listener is attached.
                    var frameReady = FrameReady;
                    if (frameReady != null)
                    {
                        // In shared mode the readback copies from the ring slot; otherwise it
                        // copies straight from the duplication surface.
                        var stagingSource = gpuFrame ?? screenResource11;
                        var staging = _stagingTexture;
                        if (staging == null)
                        {
                            var cpuDesc = new Texture2DDescription
                            {
                                Width = (uint)_captureWidth,
                                Height = (uint)_captureHeight,
                                MipLevels = 1,
                                ArraySize = 1,
                                Format = Format.B8G8R8A8_UNorm,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Staging,
                                CPUAccessFlags = CpuAccessFlags.Read,
                            };
                            staging = _device!.CreateTexture2D(cpuDesc);
                            _stagingTexture = staging;
                        }

                        // Map with Read returns only after the preceding copy has finished, so the
                        // mapped bytes belong to this frame.
                        ctx.CopyResource(staging, stagingSource);
                        var mapped = ctx.Map(staging, 0, MapMode.Read);
                        try
                        {
                            Interlocked.Increment(ref _cpuReadbackMapCount);
                            // Example: a 1920-wide frame has a RowPitch of at least 7680 bytes, so
                            // 1080 rows add at least 8,294,400 bytes. An overflow throws and fails
                            // the frame.
                            Interlocked.Add(
                                ref _cpuReadbackMappedBytes,
                                checked((long)mapped.RowPitch * _captureHeight));
                            if (!_usesSharedDevice &&
                                (_routeTelemetry.CurrentBackend != CaptureRouteBackend.DesktopDuplication ||
                                 _routeTelemetry.CurrentStatus != CaptureRouteStatus.Active ||
                                 _routeTelemetry.CurrentFallbackReason != _routeFallbackReason))
                            {
                                PublishActiveCpuRoute();
                            }
                            // The data pointer is valid only during this call, because the texture
                            // is unmapped right after the handler returns.
                            frameReady(new MappedBgraFrame(
                                mapped.DataPointer,
                                _captureWidth,
                                _captureHeight,
                                (int)mapped.RowPitch,
                                WindowsCaptureSurfaceDescriptors.OpaqueSdrBgra));
                        }
                        finally
                        {
                            ctx.Unmap(staging, 0);
                        }
                    }
                }
            }

            return true;
        }
        catch (SharpGenException ex) when (ex.HResult == Vortice.DXGI.ResultCode.WaitTimeout.Code)
        {
            // Timeout surfaced as an exception instead of a result code; treated the same as the
            // result-code timeout.
            return true; // normal timeout
        }
        catch (Exception)
        {
            // Any other error returns false, so the loop tears down DXGI and reinitializes.
            return false;
        }
        finally
        {
            if (frameAcquired)
            {
                try
                {
                    // Release errors are swallowed so they do not replace the result already
                    // decided above.
                    dup.ReleaseFrame();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Counters accumulate across reinitializations and are never reset.
    /// </summary>
    public CpuReadbackTelemetrySnapshot GetCpuReadbackTelemetrySnapshot()
    {
        return new CpuReadbackTelemetrySnapshot(
            Interlocked.Read(ref _cpuReadbackMapCount),
            Interlocked.Read(ref _cpuReadbackMappedBytes));
    }

    public DxgiDesktopDuplicationTelemetrySnapshot GetDesktopDuplicationTelemetrySnapshot()
    {
        return new DxgiDesktopDuplicationTelemetrySnapshot(
            Interlocked.Read(ref _duplicationGeneration),
            Interlocked.Read(ref _gpuResourceEpoch),
            Interlocked.Read(ref _geometryChangeCount),
            Volatile.Read(ref _captureWidth),
            Volatile.Read(ref _captureHeight),
            Interlocked.Read(ref _captureAdapterLuid));
    }

    public CaptureRouteSnapshot GetCaptureRouteSnapshot()
    {
        return _routeTelemetry.GetSnapshot();
    }

    private void PublishSelectedGpuRoute()
    {
        PublishGpuRoute(CaptureRouteStatus.Selected);
    }

    private void PublishActiveGpuRoute()
    {
        PublishGpuRoute(CaptureRouteStatus.Active);
    }

    /// <summary>
    /// The GPU route always reports shared transfer on the exact compositor device.
    /// </summary>
    private void PublishGpuRoute(CaptureRouteStatus status)
    {
        _routeTelemetry.Publish(new CaptureRouteObservation(
            CaptureRouteBackend.DesktopDuplication,
            status,
            CaptureTransferKind.GpuShared,
            CaptureDeviceRelationship.ExactDevice,
            _routeFallbackReason,
            _adapterIdentity,
            _routeDetail));
    }

    private void PublishSelectedCpuRoute()
    {
        PublishCpuRoute(CaptureRouteStatus.Selected);
    }

    private void PublishActiveCpuRoute()
    {
        PublishCpuRoute(CaptureRouteStatus.Active);
    }

    /// <summary>
    /// The CPU route always reports readback with an incompatible device relationship.
    /// </summary>
    private void PublishCpuRoute(CaptureRouteStatus status)
    {
        _routeTelemetry.Publish(new CaptureRouteObservation(
            CaptureRouteBackend.DesktopDuplication,
            status,
            CaptureTransferKind.CpuReadback,
            CaptureDeviceRelationship.Incompatible,
            _routeFallbackReason,
            _adapterIdentity,
            _routeDetail));
    }

    /// <summary>
    /// The adapter identity from the last initialization is kept, so a failure still shows which
    /// adapter was involved.
    /// </summary>
    private void PublishFailedRoute(CaptureFallbackReason reason, string? detail)
    {
        _routeTelemetry.Publish(new CaptureRouteObservation(
            CaptureRouteBackend.DesktopDuplication,
            CaptureRouteStatus.Failed,
            CaptureTransferKind.None,
            CaptureDeviceRelationship.None,
            reason,
            _adapterIdentity,
            detail));
    }

    /// <summary>
    /// Returns AdapterMismatch only when the device is available, both LUIDs are known, and they
    /// differ; every other case maps to SharedDeviceUnavailable.
    /// </summary>
    private static CaptureFallbackReason GetCpuFallbackReason(
        long captureAdapterLuid,
        GpuDeviceSnapshot deviceSnapshot)
    {
        if (!deviceSnapshot.IsAvailable ||
            captureAdapterLuid == 0 ||
            deviceSnapshot.AdapterLuid == 0 ||
            captureAdapterLuid == deviceSnapshot.AdapterLuid)
        {
            return CaptureFallbackReason.SharedDeviceUnavailable;
        }

        return CaptureFallbackReason.AdapterMismatch;
    }

    /// <summary>
    /// Example output: "captureSelection=None; captureLuid=0x..., consumerLuid=0x...", with ",
    /// detail=..." added after the selection when a fallback detail was given.
    /// </summary>
    private string BuildCpuRouteDetail(
        long captureAdapterLuid,
        GpuDeviceSnapshot deviceSnapshot)
    {
        var adapterState = deviceSnapshot.IsAvailable
            ? $"captureLuid=0x{captureAdapterLuid:X16}, " +
              $"consumerLuid=0x{deviceSnapshot.AdapterLuid:X16}"
            : "process-wide compositor device is unavailable";

        var selectionState = $"captureSelection={_fallbackReason}";
        if (!string.IsNullOrWhiteSpace(_fallbackDetail))
        {
            selectionState += $", detail={_fallbackDetail}";
        }

        return selectionState + "; " + adapterState;
    }

    /// <summary>
    /// Idempotent; the caller holds _lifecycleSync, and the flag keeps the handler from being
    /// attached twice.
    /// </summary>
    private void SubscribeToGpuDeviceChangesLocked()
    {
        if (_gpuDeviceSubscribed)
        {
            return;
        }

        GpuDeviceProvider.Changed += OnGpuDeviceChanged;
        _gpuDeviceSubscribed = true;
    }

    private void UnsubscribeFromGpuDeviceChangesLocked()
    {
        if (!_gpuDeviceSubscribed)
        {
            return;
        }

        GpuDeviceProvider.Changed -= OnGpuDeviceChanged;
        _gpuDeviceSubscribed = false;
    }

    /// <summary>
    /// Runs on the notifier's thread. It ignores the call when no capture thread is alive or the
    /// epoch was already seen; otherwise it posts the snapshot, wakes the loop, and blocks until
    /// the loop drains.
    /// </summary>
    private void OnGpuDeviceChanged(GpuDeviceSnapshot snapshot)
    {
        Thread? thread;
        lock (_lifecycleSync)
        {
            thread = _captureThread;
        }

        if (thread == null || !thread.IsAlive)
        {
            return;
        }

        if (snapshot.Epoch == Interlocked.Read(ref _observedGpuDeviceEpoch))
        {
            return;
        }

        // Counted so Dispose does not dispose the wait handles while this callback still uses
        // them.
        Interlocked.Increment(ref _deviceCallbackCount);
        try
        {
            _deviceTransitionAcknowledged.Reset();
            // A newer snapshot overwrites one not yet processed; the loop handles only the latest.
            Volatile.Write(ref _pendingDeviceSnapshot, snapshot);
            _controlSignal.Set();

            // Manual reset is used so a second callback observes the same closed
            // gate immediately instead of racing an auto-reset event's timeout.
            if (_captureThreadId == Environment.CurrentManagedThreadId)
            {
                // On the capture thread, waiting for itself would deadlock, so the transition is
                // processed inline.
                ProcessPendingDeviceTransition();
            }
            else if (!_deviceTransitionAcknowledged.WaitOne(DeviceTransitionTimeoutMs))
            {
                // The timeout propagates to whoever raised the device change, so the compositor
                // learns this engine did not release the old device in time.
                throw new TimeoutException(
                    $"DXGI Desktop Duplication did not drain GPU epoch {Interlocked.Read(ref _observedGpuDeviceEpoch)} " +
                    $"before epoch {snapshot.Epoch}.");
            }
        }
        finally
        {
            Interlocked.Decrement(ref _deviceCallbackCount);
        }
    }

    /// <summary>
    /// Takes and clears the pending snapshot atomically, so each snapshot is processed at most
    /// once.
    /// </summary>
    private void ProcessPendingDeviceTransition()
    {
        var snapshot = Interlocked.Exchange(ref _pendingDeviceSnapshot, null);
        if (snapshot == null)
        {
            return;
        }

        try
        {
            PublishFailedRoute(
                CaptureFallbackReason.CaptureFailure,
                $"Compositor device epoch changed to {snapshot.Epoch} " +
                $"({snapshot.Reason}).");
            // With every resource dropped, the next iteration reinitializes and chooses between
            // shared and private again against the new device.
            CleanupDxgi();
            Interlocked.Exchange(ref _observedGpuDeviceEpoch, snapshot.Epoch);
        }
        finally
        {
            // The gate opens even if cleanup throws, so a waiting callback is never left hanging.
            _deviceTransitionAcknowledged.Set();
        }
    }

    /// <summary>
    /// Sends the zero-pointer notice at most once for each period in which a frame was published.
    /// </summary>
    private void InvalidateGpuConsumers()
    {
        if (Interlocked.Exchange(ref _gpuFramePublished, 0) != 0)
        {
            GpuFrameReady?.Invoke(nint.Zero, 0, 0);
        }
    }

    /// <summary>
    /// Consumers are told first; then the duplication and textures go before the context and device
    /// they were created on.
    /// </summary>
    private void CleanupDxgi()
    {
        InvalidateGpuConsumers();

        _duplication?.Dispose();
        _duplication = null;
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _textureFront?.Dispose();
        _textureFront = null;
        _textureBack?.Dispose();
        _textureBack = null;
        _frontIndex = 0;
        Volatile.Write(ref _captureWidth, 0);
        Volatile.Write(ref _captureHeight, 0);

        // In shared mode these disposals release only the references added by the OwnBorrowed
        // helpers.
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
        _usesSharedDevice = false;
    }

    /// <summary>
    /// Runs once. When the capture thread could not be stopped, cleanup is left to that thread.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        if (!StopCore())
        {
            // The native resources still belong to the capture thread. It will
            // release them in its normal finally block when it notices _stopRequested.
            return;
        }

        // The thread is gone at this point, so cleanup here does not race the loop.
        CleanupDxgi();
        // Disposes the wait handles only after every in-flight device callback has finished using
        // them; if they have not finished within the timeout, the handles are left undisposed.
        if (!SpinWait.SpinUntil(
                () => Volatile.Read(ref _deviceCallbackCount) == 0,
                DeviceTransitionTimeoutMs))
        {
            // The shared epoch may still be draining its callback invocation.
            // Leaking these tiny synchronization primitives is safer than
            // disposing them from under the callback.
            return;
        }

        _deviceTransitionAcknowledged.Dispose();
        _controlSignal.Dispose();
    }
}
