using System.Diagnostics;
using CallaVia.Studio.Core;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.ScreenCapture.Windows.Interop;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using global::Windows.Graphics.Capture;
using global::Windows.Graphics.DirectX;
using global::Windows.Graphics.DirectX.Direct3D11;
using static Vortice.Direct3D11.D3D11;

namespace CallaVia.Studio.ScreenCapture.Windows;

/// <summary>
/// Windows Graphics Capture of one monitor or one window. Frames arrive on the free-threaded frame
/// pool, are admitted at TargetFps, copied into a staging texture and handed out as mapped BGRA.
/// Input for an explicitly selected window is posted through the captured-window dispatcher.
/// </summary>
public sealed class WindowsGraphicsCaptureEngine :
    IScreenCaptureEngine, ICaptureRouteTelemetrySource, ICpuReadbackTelemetrySource,
    ICapturedWindowInputSink, ICapturedWindowInputTargetSelector
{
    private readonly ScreenCaptureDevice? _monitor;
    private readonly CaptureWindow? _window;
    private readonly CaptureRouteTelemetry _routeTelemetry = new();
    private readonly FrameRateAdmissionGate _admission = new();
    private readonly CapturedWindowInputTargetLedger _inputLedger = new();
    private readonly CapturedWindowPointerDispatcher _dispatcher;
    private readonly CapturedWindowInputTargetReconciler _reconciler;
    private readonly ICapturedWindowPointerNativeApi _native = WindowsCapturedWindowPointerNativeApi.Instance;
    private readonly Lock _sync = new();
    private long _inputEpoch;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDirect3DDevice? _winRtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private ID3D11Texture2D? _staging;
    private int _width;
    private int _height;
    private long _cpuReadbackMapCount;
    private long _cpuReadbackMappedBytes;
    private bool _disposed;

    public WindowsGraphicsCaptureEngine(ScreenCaptureDevice monitor)
        : this(monitor, null)
    {
        ArgumentNullException.ThrowIfNull(monitor);
    }

    public WindowsGraphicsCaptureEngine(CaptureWindowResolution resolution)
        : this(null, resolution.Window ??
            throw new ArgumentException("Window resolution must carry a video target.", nameof(resolution)))
    {
        SetCapturedWindowInputTarget(resolution);
    }

    private WindowsGraphicsCaptureEngine(ScreenCaptureDevice? monitor, CaptureWindow? window)
    {
        _monitor = monitor;
        _window = window;
        _dispatcher = new CapturedWindowPointerDispatcher(_inputLedger, _native);
        _reconciler = new CapturedWindowInputTargetReconciler(_inputLedger, _dispatcher);
        // The item is created up front so an unsupported target fails in the constructor and
        // the factory can fall back to the older engines.
        _item = window is not null
            ? WgcInterop.CreateItemForWindow(window.Handle)
            : WgcInterop.CreateItemForMonitor(monitor!.NativeHandle);
    }

    public bool IsCapturing { get; private set; }
    public bool CaptureCursor { get; set; } = true;
    public int TargetFps { get; set; } = 30;

    public event Action<MappedBgraFrame>? FrameReady;
    public event Action<string>? StatusMessage;

    public event Action<CaptureRouteSnapshot>? CaptureRouteChanged
    {
        add => _routeTelemetry.Changed += value;
        remove => _routeTelemetry.Changed -= value;
    }

    public event Action<CapturedWindowInputTargetSnapshot>? CapturedWindowInputTargetChanged
    {
        add => _inputLedger.CapturedWindowInputTargetChanged += value;
        remove => _inputLedger.CapturedWindowInputTargetChanged -= value;
    }

    public void Start()
    {
        using var scope = _sync.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsCapturing) return;
        PublishRoute(CaptureRouteStatus.Selected, CaptureFallbackReason.None, null);
        try
        {
            D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_0 }, out ID3D11Device device, out ID3D11DeviceContext context);
            _device = device;
            _context = context;
            using (var dxgiDevice = device.QueryInterface<IDXGIDevice>())
                _winRtDevice = WgcInterop.CreateWinRtDevice(dxgiDevice);
            _item ??= _window is not null
                ? WgcInterop.CreateItemForWindow(_window.Handle)
                : WgcInterop.CreateItemForMonitor(_monitor!.NativeHandle);
            _width = _item.Size.Width;
            _height = _item.Size.Height;
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _winRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _item.Size);
            _framePool.FrameArrived += OnFrameArrived;
            _item.Closed += OnItemClosed;
            _session = _framePool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = CaptureCursor;
            _admission.Reset();
            _session.StartCapture();
            IsCapturing = true;
        }
        catch (Exception ex)
        {
            ReleaseCaptureResources();
            PublishRoute(CaptureRouteStatus.Failed, CaptureFallbackReason.NativeCaptureFailed, ex.Message);
            StatusMessage?.Invoke($"Windows Graphics Capture failed to start: {ex.Message}");
            throw;
        }
    }

    public void Stop()
    {
        using var scope = _sync.EnterScope();
        if (!IsCapturing) return;
        IsCapturing = false;
        ReleaseCaptureResources();
        _dispatcher.CloseAdmissionAndReleasePressedInput();
        _inputLedger.Revoke(CapturedWindowInputRevocationReason.CaptureStopped);
    }

    public void Dispose()
    {
        using var scope = _sync.EnterScope();
        if (_disposed) return;
        Stop();
        _dispatcher.Dispose();
        _inputLedger.Revoke(CapturedWindowInputRevocationReason.Disposed);
        _item = null;
        _disposed = true;
    }

    private void OnItemClosed(GraphicsCaptureItem sender, object args)
    {
        _dispatcher.CloseAdmissionAndReleasePressedInput();
        _inputLedger.Revoke(CapturedWindowInputRevocationReason.CaptureLost);
        PublishRoute(CaptureRouteStatus.Failed, CaptureFallbackReason.CaptureUnavailable, "Capture target closed.");
        StatusMessage?.Invoke("The captured target was closed.");
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var scope = _sync.EnterScope();
        if (!IsCapturing || _device is null || _context is null) return;
        using var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        if (!_admission.ShouldAdmit(Stopwatch.GetTimestamp(), Stopwatch.Frequency, TargetFps)) return;

        // A resized target recreates the pool at the new size; the frame in hand still has the
        // old size and is dropped.
        var size = frame.ContentSize;
        if (size.Width != _width || size.Height != _height)
        {
            _width = size.Width;
            _height = size.Height;
            _staging?.Dispose();
            _staging = null;
            sender.Recreate(_winRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            return;
        }
        if (_width <= 0 || _height <= 0) return;

        var frameReady = FrameReady;
        if (frameReady is null) return;
        using var source = new ID3D11Texture2D(WgcInterop.GetTextureFromSurface(frame.Surface));
        _staging ??= _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_width,
            Height = (uint)_height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
        // The pool surface can be larger than the content after a resize; only the content
        // rectangle is copied.
        _context.CopySubresourceRegion(_staging, 0, 0, 0, 0, source, 0,
            new Vortice.Mathematics.Box(0, 0, 0, _width, _height, 1));
        var mapped = _context.Map(_staging, 0, MapMode.Read);
        try
        {
            Interlocked.Increment(ref _cpuReadbackMapCount);
            Interlocked.Add(ref _cpuReadbackMappedBytes, (long)mapped.RowPitch * _height);
            if (_routeTelemetry.CurrentStatus != CaptureRouteStatus.Active)
                PublishRoute(CaptureRouteStatus.Active, CaptureFallbackReason.None, null);
            frameReady(new MappedBgraFrame(mapped.DataPointer, _width, _height, (int)mapped.RowPitch,
                WindowsCaptureSurfaceDescriptors.OpaqueSdrBgra));
        }
        finally
        {
            _context.Unmap(_staging, 0);
        }
    }

    private void ReleaseCaptureResources()
    {
        if (_framePool is not null) _framePool.FrameArrived -= OnFrameArrived;
        if (_item is not null) _item.Closed -= OnItemClosed;
        _session?.Dispose();
        _framePool?.Dispose();
        _session = null;
        _framePool = null;
        _staging?.Dispose();
        _staging = null;
        _context?.Dispose();
        _device?.Dispose();
        _context = null;
        _device = null;
        _winRtDevice = null;
    }

    private void PublishRoute(CaptureRouteStatus status, CaptureFallbackReason reason, string? detail) =>
        _routeTelemetry.Publish(new CaptureRouteObservation(
            CaptureRouteBackend.WindowsGraphicsCapture,
            status,
            status == CaptureRouteStatus.Failed ? CaptureTransferKind.None : CaptureTransferKind.GpuToCpuFullFrame,
            CaptureDeviceRelationship.SeparateDeviceCpuBoundary,
            reason,
            FallbackDetail: detail));

    public CaptureRouteSnapshot GetCaptureRouteSnapshot() => _routeTelemetry.GetSnapshot();

    public CpuReadbackTelemetrySnapshot GetCpuReadbackTelemetrySnapshot() =>
        new(Interlocked.Read(ref _cpuReadbackMapCount), Interlocked.Read(ref _cpuReadbackMappedBytes));

    /// <summary>
    /// Only an explicit user selection grants input; a window capture accepts only its own
    /// window, a monitor capture any live window.
    /// </summary>
    public bool SetCapturedWindowInputTarget(CaptureWindowResolution resolution)
    {
        var current = _inputLedger.GetSnapshot();
        long epoch = Interlocked.Increment(ref _inputEpoch);
        if (!resolution.CanGrantInputAuthority || resolution.Window is not { } window ||
            (_window is not null && window.Handle != _window.Handle))
        {
            _dispatcher.CloseAdmissionAndReleasePressedInput();
            _inputLedger.Revoke(CapturedWindowInputRevocationReason.PersistedIdentityNotAuthoritative);
            return false;
        }
        var observation = CaptureTargetMatcher.HasMatchingNativeWindowProcess(window, _native) &&
            _native.TryGetClientSize(window.Handle, out int width, out int height)
                ? new CapturedWindowInputTargetObservation(window.Handle, window.Pid, width, height)
                : default;
        var result = _reconciler.Reconcile(current, epoch, window.Handle, window.Pid, observation);
        return result.Outcome is CapturedWindowInputTargetReconcileOutcome.Refreshed
            or CapturedWindowInputTargetReconcileOutcome.Unchanged;
    }

    public void ClearCapturedWindowInputTarget()
    {
        _dispatcher.CloseAdmissionAndReleasePressedInput();
        _inputLedger.Revoke(CapturedWindowInputRevocationReason.TargetChanged);
    }

    public CapturedWindowInputTargetSnapshot GetCapturedWindowInputTargetSnapshot() => _inputLedger.GetSnapshot();

    public bool TryMapCapturedPointToClient(CapturedWindowInputTargetSnapshot target, double normalizedX,
        double normalizedY, out int clientX, out int clientY)
    {
        clientX = clientY = 0;
        if (!_native.TryClientToScreen(target.WindowHandle, 0, 0, out int clientScreenX, out int clientScreenY, out _))
            return false;
        if (_monitor is not null)
            return CapturedMonitorInputMapping.TryMapToWindowClient(_monitor, target, clientScreenX, clientScreenY,
                normalizedX, normalizedY, out clientX, out clientY);
        // Window capture covers the extended frame bounds, not only the client area.
        if (NativeMethods.DwmGetWindowRectAttribute(target.WindowHandle, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out var frame, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>()) != 0)
            return false;
        return CapturedWindowFrameInputMapping.TryMapToWindowClient(target, frame.Left, frame.Top, frame.Width,
            frame.Height, clientScreenX, clientScreenY, normalizedX, normalizedY, out clientX, out clientY);
    }

    public CapturedWindowPointerDispatchResult TryMove(CapturedWindowInputTargetSnapshot target, int clientX,
        int clientY, CapturedWindowPointerModifiers modifiers) =>
        _dispatcher.TryMove(target, clientX, clientY, modifiers);

    public CapturedWindowPointerDispatchResult TryPress(CapturedWindowInputTargetSnapshot target, int clientX,
        int clientY, CapturedWindowPointerButton button, int clickCount, CapturedWindowPointerModifiers modifiers) =>
        _dispatcher.TryPress(target, clientX, clientY, button, clickCount, modifiers);

    public CapturedWindowPointerDispatchResult TryRelease(CapturedWindowInputTargetSnapshot target, int clientX,
        int clientY, CapturedWindowPointerButton button, CapturedWindowPointerModifiers modifiers) =>
        _dispatcher.TryRelease(target, clientX, clientY, button, modifiers);

    public CapturedWindowPointerDispatchResult ReleasePressedButtons() => _dispatcher.ReleasePressedButtons();

    public CapturedWindowPointerTelemetrySnapshot GetTelemetrySnapshot() => _dispatcher.GetTelemetrySnapshot();

    public CapturedWindowInputDispatchResult TryWheel(CapturedWindowInputTargetSnapshot target, int clientX,
        int clientY, CapturedWindowWheelAxis axis, int delta, CapturedWindowPointerModifiers modifiers) =>
        _dispatcher.TryWheel(target, clientX, clientY, axis, delta, modifiers);

    public CapturedWindowInputDispatchResult TryNavigationKeyDown(CapturedWindowInputTargetSnapshot target,
        CapturedWindowNavigationKey key, bool isRepeat) =>
        _dispatcher.TryNavigationKeyDown(target, key, isRepeat);

    public CapturedWindowInputDispatchResult TryNavigationKeyUp(CapturedWindowInputTargetSnapshot target,
        CapturedWindowNavigationKey key) =>
        _dispatcher.TryNavigationKeyUp(target, key);

    public CapturedWindowInputDispatchResult TryPrintableText(CapturedWindowInputTargetSnapshot target, string text) =>
        _dispatcher.TryPrintableText(target, text);

    public CapturedWindowInputDispatchResult ReleasePressedKeys() => _dispatcher.ReleasePressedKeys();

    public CapturedWindowInputDispatchResult ReleasePressedInput() => _dispatcher.ReleasePressedInput();

    public CapturedWindowInputTelemetrySnapshot GetInputTelemetrySnapshot() => _dispatcher.GetInputTelemetrySnapshot();
}
