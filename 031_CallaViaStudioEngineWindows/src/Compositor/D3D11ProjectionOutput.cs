/*
 * Presents the compositor scene to a window's swapchain, letterboxed, with the projection overlay
 * drawn on top. Presenting and disposal both run under _gate. CreateSwapChain builds the
 * swapchain, backbuffer view, overlay and backbuffer lifecycle together on first present, or when
 * a different D3D11 device presents, and ReleaseSwapChain tears them down together. Overlay config
 * set from any thread waits in a pending slot that the next present applies. Clean preview
 * subscriptions are rebound to the compositor each time the swapchain is rebuilt, and Dispose
 * hands every native object to a retryable escrow.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Compositor.Overlay;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Fullscreen projection on a window's swapchain: the compositor's scene is letterboxed into the
/// window and the projection overlay is drawn on top. The swapchain is created on the device that
/// first presents to it and rebuilt when another device presents.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class D3D11ProjectionOutput : IDisposable, IProjectionBackbufferOperations
{
    /// <summary>
    /// Used both at creation and in ResizeBuffers, so the buffers keep one format.
    /// </summary>
    private const Format BackbufferFormat = Format.B8G8R8A8_UNorm;
    /// <summary>
    /// Also passed to ResizeBuffers; a flip-model swapchain needs at least two buffers.
    /// </summary>
    private const int BufferCount = 2;

    private readonly IntPtr _hwnd;
    /// <summary>
    /// Handed to every overlay that CreateSwapChain builds.
    /// </summary>
    private readonly ProjectionCalibrationOverlayState? _calibration;
    private readonly Lock _gate = new();
    private readonly ProjectionPresentPacer _pacer = new();
    /// <summary>
    /// Read only under _gate on the presenting path; replaced by a pending config at present.
    /// </summary>
    private ProjectionOverlayConfig _config;
    /// <summary>
    /// Written by SetOverlayConfig without the lock; PresentLetterboxed takes it with an exchange.
    /// </summary>
    private ProjectionOverlayConfig? _pendingConfig;
    private D3D11CompositorDevice? _compositor;
    /// <summary>
    /// Compared by reference on each present to detect a device change.
    /// </summary>
    private ID3D11Device? _device;
    private IDXGISwapChain1? _swapChain;
    private ID3D11Texture2D? _backbuffer;
    private ID3D11RenderTargetView? _rtv;
    private ProjectionOverlay? _overlay;
    /// <summary>
    /// One per swapchain; CreateSwapChain creates it and ReleaseSwapChain clears it.
    /// </summary>
    private ProjectionBackbufferLifecycle? _lifecycle;
    /// <summary>
    /// Created by the first Dispose and kept, so later Dispose calls retry the same escrow.
    /// </summary>
    private RetryableDisposalEscrow? _retirement;
    private bool _disposed;
    /// <summary>
    /// Guarded by _gate; bound to the compositor whenever the swapchain is rebuilt.
    /// </summary>
    private readonly List<CleanPreviewSubscription> _cleanPreviews = [];

    internal D3D11ProjectionOutput(
        IntPtr hwnd, int renderWidth, int renderHeight,
        ProjectionOverlayConfig overlayConfig, ProjectionCalibrationOverlayState? calibration = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("D3D11 projection requires Windows.");
        if (hwnd == IntPtr.Zero) throw new ArgumentException("A projection window handle is required.", nameof(hwnd));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(renderWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(renderHeight);
        ArgumentNullException.ThrowIfNull(overlayConfig);
        _hwnd = hwnd;
        // The clone keeps later changes to the caller's object out of this output.
        _config = overlayConfig.Clone();
        _calibration = calibration;
    }

    /// <summary>Backbuffer size, or the window's client size before the first present.</summary>
    public int Width => _lifecycle?.Width ?? GetClientSize().W;

    public int Height => _lifecycle?.Height ?? GetClientSize().H;

    /// <summary>Raised once the GPU resources are released.</summary>
    public Action? OnDisposed { get; set; }

    /// <summary>
    /// Construction creates no native resources (the swapchain comes with the first present), so
    /// a failed construction leaves nothing to retire.
    /// </summary>
    public static bool HasPendingConstructionCleanup => false;

    public static TimeSpan? PendingConstructionRetryDelay => null;

    public static void RetryPendingConstructionCleanup(bool throwOnFailure) { }

    /// <summary>True once disposal released every native resource and signalled retirement.</summary>
    internal bool CanForgetNativeRetirementOwner
        => _retirement is { } retirement && retirement.Retirement.IsCompleted;

    /// <summary>Applied on the presenting thread at the next present.</summary>
    public void SetOverlayConfig(ProjectionOverlayConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Only the latest config is kept; one not yet applied is overwritten.
        Volatile.Write(ref _pendingConfig, config.Clone());
    }

    /// <summary>Copies the scene, without the overlay, into an operator preview target.</summary>
    internal void StageCleanPreview(
        ID3D11Texture2D source, ID3D11RenderTargetView destination, int width, int height)
        => Volatile.Read(ref _compositor)?.BlitSceneToPreview(source, destination, width, height);

    /// <summary>
    /// Subscribes an operator preview to the clean scene frames of the device presenting this
    /// projection; the subscription follows the output onto a new device.
    /// </summary>
    internal IDisposable AcquireCleanPreview(Action<PreviewFrameSource> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var subscription = new CleanPreviewSubscription(this, callback);
        lock (_gate)
        {
            // Adding under _gate means a concurrent swapchain rebuild binds this subscription too.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _cleanPreviews.Add(subscription);
            // Without a compositor yet, binding happens at the first CreateSwapChain.
            if (_compositor is { } compositor) subscription.Bind(compositor);
        }
        return subscription;
    }

    private sealed class CleanPreviewSubscription(D3D11ProjectionOutput owner, Action<PreviewFrameSource> callback) : IDisposable
    {
        private IDisposable? _lease;

        internal void Bind(D3D11CompositorDevice compositor)
        {
            // The lease on the previous compositor is dropped before one is taken on the new one.
            _lease?.Dispose();
            _lease = compositor.AcquirePreviewConsumerLease(callback);
        }

        public void Dispose()
        {
            // The owner's lock keeps removal from racing a rebind in CreateSwapChain.
            lock (owner._gate)
            {
                owner._cleanPreviews.Remove(this);
                _lease?.Dispose();
                _lease = null;
            }
        }
    }

    public ProjectionPresentResult PresentLetterboxed(D3D11CompositorDevice device, int sceneWidth, int sceneHeight)
    {
        lock (_gate)
        {
            if (_disposed) return ProjectionPresentResult.Fatal;
            // The pacer can skip a frame before any device work is done.
            if (!_pacer.TryBeginFrame()) return ProjectionPresentResult.BusySkipped;
            var (d3dDevice, context) = device.GetD3D11DeviceContext();
            if (d3dDevice is null || context is null) return ProjectionPresentResult.RetryableNotReady;
            // The same client size feeds swapchain creation and the Prepare call below.
            var (winW, winH) = GetClientSize();
            try
            {
                // A swapchain exists only for the device it was created on, so another device
                // forces a rebuild.
                if (!ReferenceEquals(_device, d3dDevice)) CreateSwapChain(device, d3dDevice, context, winW, winH);
            }
            catch (Exception ex)
            {
                // A partly built swapchain is released; the next present retries creation unless
                // the HRESULT classifies as fatal.
                ReleaseSwapChain();
                return ProjectionPresentPacer.Classify(ex.HResult, null, out _) is ProjectionPresentResult.Fatal
                    ? ProjectionPresentResult.Fatal
                    : ProjectionPresentResult.RetryableNotReady;
            }

            // Prepare gets the current client size and tick count; through the backbuffer
            // operations it can release, resize and reacquire the buffers.
            var readiness = _lifecycle!.Prepare(winW, winH, Environment.TickCount64);
            if (readiness == ProjectionBackbufferReadiness.DeviceLost) return ProjectionPresentResult.Fatal;
            if (readiness == ProjectionBackbufferReadiness.NotReady || _rtv is null)
                return ProjectionPresentResult.RetryableNotReady;

            // The exchange takes a pending config exactly once, even if SetOverlayConfig runs
            // concurrently.
            if (Interlocked.Exchange(ref _pendingConfig, null) is { } pending)
            {
                _config = pending;
                _overlay!.ApplyConfig(pending);
            }

            int targetW = _lifecycle.Width, targetH = _lifecycle.Height;
            var (vpX, vpY, vpW, vpH) = Letterbox(sceneWidth, sceneHeight, targetW, targetH);
            // With the background hidden the whole target is cleared to black, bars included.
            if (_config.ShowSceneBackground)
                device.BlitSceneToProjection(_rtv, vpX, vpY, vpW, vpH, _config.MirrorHorizontal);
            else
                device.ClearProjectionBlack(_rtv);
            if (_config.ShowGrid) device.DrawProjectionGrid(_rtv, vpX, vpY, vpW, vpH);
            _overlay!.Update(targetW, targetH);
            // The overlay receives both the full target size and the letterboxed viewport.
            _overlay.Blit(device, _rtv, targetW, targetH, vpX, vpY, vpW, vpH);

            // Sync interval 1 with DoNotWait returns at once instead of blocking when the present
            // queue is full.
            var hr = _swapChain!.Present(1, PresentFlags.DoNotWait).Code;
            // The device-removed reason is queried only for a failed HRESULT.
            var result = ProjectionPresentPacer.Classify(hr, hr < 0 ? QueryDeviceRemovedReason() : null, out _);
            // A busy result makes the pacer hold off frames.
            if (result == ProjectionPresentResult.BusySkipped) _pacer.OnBusy();
            else if (result == ProjectionPresentResult.Ok)
            {
                _pacer.OnPresented();
                // A successful present is reported to callers as Presented, not Ok.
                return ProjectionPresentResult.Presented;
            }
            return result;
        }
    }

    private void CreateSwapChain(
        D3D11CompositorDevice compositor, ID3D11Device device, ID3D11DeviceContext context, int winW, int winH)
    {
        // Old device objects go first, so nothing from a previous device remains.
        ReleaseSwapChain();
        // A minimized or failed client-size query gives 0, so each side is clamped to one pixel.
        int w = Math.Max(1, winW), h = Math.Max(1, winH);
        // The factory is taken from the device's own adapter, so the swapchain belongs to that
        // device's adapter.
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        var desc = new SwapChainDescription1
        {
            Width = (uint)w,
            Height = (uint)h,
            Format = BackbufferFormat,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = BufferCount,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore,
        };
        // Device and compositor are recorded only after creation succeeded.
        _swapChain = factory.CreateSwapChainForHwnd(device, _hwnd, desc);
        _device = device;
        _compositor = compositor;
        // Previews follow the output onto the new compositor.
        foreach (var preview in _cleanPreviews) preview.Bind(compositor);
        Acquire();
        // The lifecycle starts as acquired because Acquire has just taken the buffer and view.
        _lifecycle = new ProjectionBackbufferLifecycle(this, w, h, acquired: true);
        // The overlay's GPU objects are created on the new device with the current config.
        _overlay = new ProjectionOverlay(device, context, _config);
        _overlay.SetCalibrationOverlayState(_calibration);
    }

    /// <summary>
    /// Every backbuffer reference must be gone before DXGI can resize the buffers.
    /// </summary>
    void IProjectionBackbufferOperations.Release()
    {
        _rtv?.Dispose(); _rtv = null;
        _backbuffer?.Dispose(); _backbuffer = null;
    }

    /// <summary>
    /// CheckError turns a failed resize into an exception.
    /// </summary>
    void IProjectionBackbufferOperations.ResizeBuffers(int width, int height)
        => _swapChain!.ResizeBuffers(BufferCount, (uint)width, (uint)height, BackbufferFormat, SwapChainFlags.None).CheckError();

    void IProjectionBackbufferOperations.Acquire() => Acquire();

    private void Acquire()
    {
        // Render target view over buffer 0, the one that is drawn into before each present.
        _backbuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _rtv = _device!.CreateRenderTargetView(_backbuffer);
    }

    public int? QueryDeviceRemovedReason()
    {
        var reason = _device?.DeviceRemovedReason.Code;
        // Zero, meaning no removal, and a missing device both give null.
        return reason is null or 0 ? null : reason;
    }

    /// <summary>
    /// The compositor stays set, so clean previews keep their binding.
    /// </summary>
    private void ReleaseSwapChain()
    {
        _overlay?.Dispose(); _overlay = null;
        _rtv?.Dispose(); _rtv = null;
        _backbuffer?.Dispose(); _backbuffer = null;
        _swapChain?.Dispose(); _swapChain = null;
        // Clearing the device forces the next present to rebuild the swapchain.
        _device = null;
        _lifecycle = null;
    }

    /// <summary>
    /// Fits the scene into the target at the largest scale that keeps its aspect and centres it.
    /// Example: scene 1920x1080 in 1280x1024 gives scale min(0.667, 0.948), size 1280x720 at (0,
    /// 152).
    /// </summary>
    internal static (int X, int Y, int W, int H) Letterbox(int sceneW, int sceneH, int targetW, int targetH)
    {
        // A zero or negative scene size fills the whole target.
        if (sceneW <= 0 || sceneH <= 0) return (0, 0, targetW, targetH);
        var scale = Math.Min((double)targetW / sceneW, (double)targetH / sceneH);
        // Rounding can reach zero for extreme ratios, so each side keeps at least one pixel.
        int w = Math.Max(1, (int)Math.Round(sceneW * scale)), h = Math.Max(1, (int)Math.Round(sceneH * scale));
        return ((targetW - w) / 2, (targetH - h) / 2, w, h);
    }

    /// <summary>
    /// A failed GetClientRect reports 0x0.
    /// </summary>
    private (int W, int H) GetClientSize()
        => GetClientRect(_hwnd, out var rect) ? (rect.Right - rect.Left, rect.Bottom - rect.Top) : (0, 0);

    /// <summary>
    /// Releases the overlay, backbuffer and swapchain in that order; a failed step keeps the output
    /// queued and is retried by the next call.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Later presents see this flag and return Fatal.
            _disposed = true;
            // Only non-null objects go in, and the lease calls OnDisposed when the escrow disposes
            // it.
            _retirement ??= new RetryableDisposalEscrow(
                new IDisposable?[] { _overlay, _rtv, _backbuffer, _swapChain }.OfType<IDisposable>(),
                new CallbackLease(() => OnDisposed?.Invoke()));
            // Fields are cleared at once, so no present touches objects the escrow now owns.
            _overlay = null; _rtv = null; _backbuffer = null; _swapChain = null; _device = null;
            _compositor = null; _lifecycle = null;
            var failures = new List<Exception>();
            // An exception is thrown only when disposal failed and reported errors; failure with
            // no errors returns quietly.
            if (!_retirement.TryDispose(failures) && failures.Count > 0)
                throw new AggregateException("Projection output retirement failed.", failures);
        }
    }

    /// <summary>
    /// Turns the OnDisposed callback into a disposable for the escrow.
    /// </summary>
    private sealed class CallbackLease(Action callback) : IDisposable
    {
        public void Dispose() => callback();
    }

    /// <summary>
    /// Same field order as the Win32 RECT that GetClientRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(IntPtr hWnd, out Rect rect);
}
