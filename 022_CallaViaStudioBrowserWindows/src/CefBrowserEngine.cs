/*
 * Drives an off-screen Chromium browser through CefSharp and turns its paints into GPU textures,
 * CPU frames and audio callbacks. Start acquires the CEF runtime, borrows or creates a D3D11
 * device, and creates the browser with shared textures and external begin-frames; a background
 * thread then paces begin-frames at the configured rate. Accelerated paints are copied into a
 * two-texture swap with an optional staging readback, while software paints take a CPU fallback
 * path, and capture route changes are published as telemetry. Navigation and script requests wait
 * in a queue until the document is ready and retry with backoff. Observer callbacks run under an
 * epoch-based admission, so Stop or Dispose called from inside one is deferred to the thread pool,
 * and any teardown failure becomes a sticky retirement failure that disables the engine. Locks are
 * taken in a fixed order: operation gate, route publication gate, lifecycle gate, session
 * authority gate.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using CefSharp;
using CefSharp.OffScreen;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using WinThread = global::System.Threading.Thread;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>基于 CefSharp（Chromium Embedded Framework）的离屏浏览器引擎。</summary>
public sealed class CefBrowserEngine : IBrowserEngine, IDisposable, IBrowserScrollbarAppearance, IBrowserZoom, IBrowserSessionPolicy, ICpuFrameRefreshSource, ICpuReadbackTelemetrySource, ICaptureRouteTelemetrySource
{
    /// <summary>
    /// Starting URL, or about:blank when the constructor gets a blank one; Navigate overwrites it,
    /// and CurrentAddress falls back to it while no browser address exists.
    /// </summary>
    private string _url;
    private int _width;
    private int _height;
    /// <summary>
    /// Clamped to 1..240 in the constructor; it sets both CEF's windowless frame rate and the
    /// pacing of the begin-frame thread.
    /// </summary>
    private readonly int _fps;
    /// <summary>
    /// Last accepted device scale factor, already constrained for the current viewport;
    /// CreateBrowser copies it into the new browser.
    /// </summary>
    private float _renderScale = 1f;
    /// <summary>
    /// Holds the current capture route snapshot; CommitCaptureRouteObservationUnderGate only builds
    /// a notification when its Publish call reports a change.
    /// </summary>
    private readonly CaptureRouteTelemetry _routeTelemetry = new();
    /// <summary>
    /// Every native owner released through DisposeOwned goes through this delegate, so cleanup
    /// failures all take the same retirement path.
    /// </summary>
    private Action<IDisposable> _disposeNativeOwner = owner => owner.Dispose();
    /// <summary>
    /// Serializes Start, Stop, Dispose and deferred lifecycle runs; it is re-entrant for its owner,
    /// which is why the *DuringStart flags exist, and PublishRetirementFailure does nothing while
    /// the current thread holds it.
    /// </summary>
    private readonly Lock _browserOperationGate = new();
    /// <summary>
    /// Guards browser state flags, the deferred action queue and its retry fields; whenever both
    /// are needed it is taken after _routePublicationGate.
    /// </summary>
    private readonly Lock _browserLifecycleGate = new();
    /// <summary>
    /// Keeps a route commit and its snapshot read together, so two publishers cannot interleave
    /// their notifications out of order.
    /// </summary>
    private readonly Lock _routePublicationGate = new();
    /// <summary>
    /// Ties reads and writes of _browserSessionEpoch to retirement decisions, so a stale session
    /// cannot record a failure against a newer one.
    /// </summary>
    private readonly Lock _sessionAuthorityGate = new();
    /// <summary>
    /// Counts observer callbacks per lifecycle epoch: CloseAdmission stops new entries,
    /// WaitForDrain waits for running ones, and lifecycle requests made inside a callback are
    /// recorded here and returned by Exit.
    /// </summary>
    private readonly ObserverNotificationAdmission _observerAdmission = new();
    /// <summary>
    /// Default dispatcher for deferred Stop or Dispose; if the thread pool rejects the item it
    /// throws, and QueueDeferredLifecycle turns that into a retirement failure for the session.
    /// </summary>
    private Action<Action> _dispatchDeferredLifecycle = work =>
    {
        if (!ThreadPool.QueueUserWorkItem(static action => action(), work, preferLocal: false))
        {
            throw new InvalidOperationException("CEF lifecycle dispatch was rejected.");
        }
    };
    /// <summary>
    /// Upper bound for joining the begin-frame thread; the loop sleeps at most 125 ms per step, so
    /// a running loop normally exits well within it.
    /// </summary>
    private const int BeginFrameJoinTimeoutMilliseconds = 500;
    private const float DefaultRenderScale = 1f;

    // ── D3D11（仅用于 CEF 回调中打开共享纹理，不做任何渲染）──
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    /// <summary>
    /// Lease that keeps the borrowed device publication alive; VerifyGpuBinding compares its
    /// snapshot with the provider's current one.
    /// </summary>
    private GpuDeviceLease? _sharedDeviceLease;
    /// <summary>
    /// Optional binding used both to take the initial snapshot and, when it is still current, to
    /// keep a lease valid after the provider publishes a newer device.
    /// </summary>
    private readonly GpuDeviceRebuildBinding? _rebuildBinding;
    private ID3D11Device1? _device1;
    private bool _ownsDevice; // 降级时自行创建设备需手动释放
    /// <summary>
    /// Human-readable adapter description from GetAdapterIdentity, copied into every route
    /// observation.
    /// </summary>
    private string? _adapterIdentity;
    /// <summary>
    /// Set when an accelerated copy fails and cleared by the next successful accelerated frame;
    /// OnCpuFrame uses it to pick TransferFailed rather than SharedTextureUnavailable.
    /// </summary>
    private string? _acceleratedFailureDetail;
    /// <summary>
    /// These three ints mirror the last route observation as written by PublishCaptureRoute, so
    /// per-frame callbacks can compare with Volatile reads and only lock when the route actually
    /// changes.
    /// </summary>
    private int _captureRouteBackend;
    private int _captureRouteStatus;
    private int _captureRouteFallbackReason;

    // CEF 实例
    private ChromiumWebBrowser? _browser;
    /// <summary>
    /// Fresh epoch from BeginLifecycle on each successful start; deferred lifecycle work compares
    /// it by reference and does nothing when a later session has replaced it.
    /// </summary>
    private ObserverNotificationAdmission.Epoch _browserSessionEpoch;
    /// <summary>
    /// Set to 1 once a Dispose has been deferred; Start and StartUnderOperationGate refuse to start
    /// a new session after that.
    /// </summary>
    private int _deferredDisposeRequested;
    /// <summary>
    /// Pending navigations and scripts, drained only while IsDocumentReady holds.
    /// </summary>
    private readonly DeferredBrowserActionQueue _deferredActions = new();
    /// <summary>
    /// One-shot timer for the next retry; replaced or disposed whenever retry state is reset.
    /// </summary>
    private System.Threading.Timer? _deferredActionRetryTimer;
    /// <summary>
    /// Consecutive drain failures; the sixth one gives up and discards the queue.
    /// </summary>
    private int _deferredActionRetryAttempt;
    /// <summary>
    /// Incremented on every reset, schedule and give-up, so timers and failure publications
    /// carrying an older value ignore themselves.
    /// </summary>
    private int _deferredActionRetryGeneration;
    /// <summary>
    /// Detail text of the published deferred-action failure; while it is non-null,
    /// PublishCaptureRoute parks new observations in _deferredActionUnderlyingRoute instead of
    /// publishing them.
    /// </summary>
    private string? _deferredActionTerminalFailure;
    /// <summary>
    /// Route that the deferred-action failure is shown on top of;
    /// ReconcileDeferredActionFailurePublication restores it once the failure clears.
    /// </summary>
    private CaptureRouteObservation? _deferredActionUnderlyingRoute;
    /// <summary>
    /// True from the start of StartUnderOperationGate until shutdown begins; route publications and
    /// observer checks are dropped while it is false.
    /// </summary>
    private bool _browserLifecycleActive;
    /// <summary>
    /// True only during Stop or CleanupAll teardown; it blocks a new start and makes a second
    /// concurrent StopUnderOperationGate return early.
    /// </summary>
    private bool _browserLifecycleStopping;
    /// <summary>
    /// Creation tracker from the life-span handler; teardown waits up to 500 ms on its Completion
    /// before disposing the browser.
    /// </summary>
    private CefRuntimeManager.PendingBrowserCreation? _browserCreation;
    /// <summary>
    /// Because the operation gate is re-entrant for its owner, a Stop or Dispose reached on the
    /// starting thread while Start runs only sets the flags below, and Start's finally block
    /// carries them out.
    /// </summary>
    private bool _browserStartInProgress;
    private bool _stopRequestedDuringStart;
    private bool _disposeRequestedDuringStart;
    /// <summary>
    /// Paired with CefRuntimeManager.ReleaseEngine in Dispose; Stop keeps the runtime so a later
    /// Start does not initialize it again.
    /// </summary>
    private bool _cefRuntimeAcquired;
    private BrowserRenderHandler? _renderHandler;
    private BrowserAudioHandler? _audioHandler;
    private WinThread? _beginFrameThread;
    /// <summary>
    /// First teardown failure; once set, public lifecycle calls rethrow it and observer admission
    /// is refused.
    /// </summary>
    private RetirementFailure? _retirementFailure;
    /// <summary>
    /// Read without locks by the begin-frame loop and the paint callbacks; cleared before teardown
    /// so they stop issuing work.
    /// </summary>
    private volatile bool _running;
    private volatile bool _disposed;
    private bool _cpuFallbackLogged;

    // 双缓冲纹理：后台线程拷入 back，完成后原子切换 front。
    // 尺寸或格式变化时，旧纹理延迟两帧后释放。
    private ID3D11Texture2D? _textureFront;
    private ID3D11Texture2D? _textureBack;
    private volatile int _frontIndex;               // 0 = front A, 1 = front B
    /// <summary>
    /// Size and format the current pair was created with; a paint that differs in any of them
    /// recreates both textures.
    /// </summary>
    private int _texWidth, _texHeight;
    private Format _texFormat;
    /// <summary>
    /// Previous pair kept alive after a resize until TickRetiredDispose counts _retiredFramesLeft
    /// down to zero.
    /// </summary>
    private ID3D11Texture2D? _retiredFront;
    private ID3D11Texture2D? _retiredBack;
    private int _retiredFramesLeft;

    // CPU 回退
    private ID3D11Texture2D? _stagingTexture;       // Staging 纹理（CPU 可读）
    /// <summary>
    /// The counters below are updated with Interlocked by the render path and read with
    /// Interlocked.Read by the telemetry getters.
    /// </summary>
    private long _frameCount;
    private long _cpuReadbackMapCount;
    private long _cpuReadbackMappedBytes;
    private long _acceleratedCopyFlushCount;
    private long _acceleratedCopyFlushDurationTicks;

    /// <summary>
    /// Null until SetScrollbarMode is called; while null no scrollbar script is injected.
    /// </summary>
    private int? _scrollbarMode;
    private bool _useIsolatedSession;
    /// <summary>
    /// Only created for isolated sessions and disposed during teardown.
    /// </summary>
    private IRequestContext? _requestContext;
    /// <summary>
    /// Stored as a factor and converted to a CEF zoom level each time it is applied.
    /// </summary>
    private double _zoomFactor = 1d;
    /// <summary>
    /// Backing delegate for CaptureRouteChanged, invoked one subscriber at a time by
    /// NotifyCaptureRouteChanged.
    /// </summary>
    private event Action<CaptureRouteSnapshot>? _captureRouteChanged;

    // ── 公共事件 ──
    public bool IsRunning { get; private set; }
    public event Action<BrowserCpuFrame>? FrameReady;

    /// <summary>
    /// Asks CEF to repaint the view so the next paint arrives through the render handler; holding
    /// the lifecycle gate keeps TeardownBrowser, which runs under the same gate, from disposing the
    /// browser mid-call.
    /// </summary>
    public void RequestCpuFrame()
    {
        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_browserLifecycleActive || _browserLifecycleStopping)
            {
                return;
            }
            var host = Host();
            if (host is null)
            {
                return;
            }

            host.Invalidate(PaintElementType.View);
        }
    }
    /// <summary>
    /// Arguments are the native pointer of the current front texture, its width and its height.
    /// </summary>
    public event Action<nint, int, int>? GpuFrameReady;
    public event Action<CaptureRouteSnapshot>? CaptureRouteChanged
    {
        add => _captureRouteChanged += value;
        remove => _captureRouteChanged -= value;
    }
    /// <summary>
    /// Arguments are the interleaved sample pointer, frame count, channel count, sample rate and
    /// timestamp in milliseconds.
    /// </summary>
    public event Action<nint, int, int, int, long>? AudioPacketReady;
    public event Action? AudioStreamBoundary;
    public event Action<string>? AddressChanged;

    /// <summary>
    /// Returns an empty string after disposal; otherwise the browser's live address, or the last
    /// requested URL when there is no browser or it has no address yet.
    /// </summary>
    public string CurrentAddress
    {
        get
        {
            if (_disposed)
            {
                return string.Empty;
            }

            var current = _browser?.Address;
            return current ?? _url;
        }
    }

    /// <summary>
    /// Called by the audio handler and raised directly on the calling thread, without observer
    /// admission.
    /// </summary>
    internal void OnAudioPacket(nint interleaved, int frames, int channels, int sampleRate, long ptsMilliseconds)
        => AudioPacketReady?.Invoke(interleaved, frames, channels, sampleRate, ptsMilliseconds);

    internal void OnAudioStreamBoundary() => AudioStreamBoundary?.Invoke();

    /// <summary>
    /// Paint counts come from the current render handler and read as 0 when there is none, for
    /// example after Stop.
    /// </summary>
    public long AcceleratedPaints => _renderHandler?.AcceleratedPaints ?? 0;
    public long CpuPaints => _renderHandler?.CpuPaints ?? 0;
    public long AcceleratedCopyFlushCount => Interlocked.Read(ref _acceleratedCopyFlushCount);
    public long AcceleratedCopyFlushDurationTicks => Interlocked.Read(ref _acceleratedCopyFlushDurationTicks);

    /// <summary>
    /// Reads _frontIndex first and then maps 0 to _textureFront and 1 to _textureBack, matching the
    /// swap in OnAcceleratedFrame; it returns zero before the first accelerated frame.
    /// </summary>
    public nint CaptureTexturePointer
    {
        get
        {
            var texture = _frontIndex == 0 ? _textureFront : _textureBack;
            return texture?.NativePointer ?? nint.Zero;
        }
    }

    /// <summary>
    /// Viewport size goes through BrowserViewportSize.Constrain; fps is clamped, so 0 becomes 1 and
    /// 500 becomes 240.
    /// </summary>
    public CefBrowserEngine(string url, int width, int height, int fps = 30)
    {
        _url = string.IsNullOrWhiteSpace(url) ? "about:blank" : url;
        var viewport = BrowserViewportSize.Constrain(width, height);
        _width = viewport.Width;
        _height = viewport.Height;
        _fps = Math.Clamp(fps, 1, 240);
    }

    /// <summary>
    /// Same setup, plus a rebuild binding that InitializeDevice prefers over the global GPU
    /// provider.
    /// </summary>
    public CefBrowserEngine(
        string url,
        int width,
        int height,
        int fps,
        GpuDeviceRebuildBinding rebuildBinding)
        : this(url, width, height, fps)
    {
        ArgumentNullException.ThrowIfNull(rebuildBinding);
        _rebuildBinding = rebuildBinding;
    }

    // ════════════ IBrowserEngine ════════════

    public void Start()
    {
        // A Start called from inside an observer notification is ignored rather than blocking on
        // the operation gate while a callback is still running.
        if (_observerAdmission.IsEnteredOnCurrentThread())
        {
            return;
        }

        // The outer finally runs after the gate is released, because PublishRetirementFailure does
        // nothing while the current thread holds it.
        try
        {
            using (_browserOperationGate.EnterScope())
            {
                // A recorded retirement failure is sticky: every later Start rethrows it.
                ThrowRetirementFailure();
                if (Volatile.Read(ref _deferredDisposeRequested) != 0)
                {
                    return;
                }

                // A nested Start on the same thread during startup is ignored.
                if (_browserStartInProgress)
                {
                    return;
                }

                _browserStartInProgress = true;
                try
                {
                    StartUnderOperationGate();
                    return;
                }
                finally
                {
                    _browserStartInProgress = false;
                    // A pending Dispose wins over a pending Stop; both flags are cleared before
                    // acting, so the re-entrant calls see a finished start.
                    if (_disposeRequestedDuringStart)
                    {
                        _disposeRequestedDuringStart = false;
                        _stopRequestedDuringStart = false;
                        Dispose();
                    }
                    else if (_stopRequestedDuringStart)
                    {
                        _stopRequestedDuringStart = false;
                        StopUnderOperationGate();
                    }
                }
            }
        }
        finally
        {
            PublishRetirementFailure();
        }
    }

    private void StartUnderOperationGate()
    {
        // Tracks the current stage so a failure reports DeviceCreationFailed only while the device
        // is being set up and InitializationFailed otherwise.
        var fallbackReason = CaptureFallbackReason.InitializationFailed;
        using (_routePublicationGate.EnterScope())
        using (_browserLifecycleGate.EnterScope())
        {
            // Start is idempotent: a running, starting, stopping or disposed engine returns
            // without doing anything.
            if (IsRunning || _browserLifecycleActive || _browserLifecycleStopping || _disposed)
            {
                return;
            }
            using (_sessionAuthorityGate.EnterScope())
            {
                ThrowRetirementFailure();
                if (Volatile.Read(ref _deferredDisposeRequested) != 0)
                {
                    return;
                }
                // The lifecycle is marked active before anything is published, because
                // PublishCaptureRoute drops observations while it is inactive; the new epoch
                // invalidates work queued by the previous session.
                _browserLifecycleActive = true;
                Volatile.Write(ref _browserSessionEpoch, _observerAdmission.BeginLifecycle());
            }
        }

        try
        {
            // The runtime is acquired once per engine and kept across Stop, so a restart reuses
            // it.
            if (!_cefRuntimeAcquired)
            {
                CefRuntimeManager.EnsureInitialized();
                _cefRuntimeAcquired = true;
            }

            fallbackReason = CaptureFallbackReason.DeviceCreationFailed;
            // On a restart this keeps the existing device and only republishes the Selected route.
            EnsureDeviceInitialized();

            fallbackReason = CaptureFallbackReason.InitializationFailed;
            CreateBrowser();

            // _running must be true before the thread starts, since BeginFrameLoop exits as soon
            // as it reads false.
            _running = true;
            _beginFrameThread = new WinThread(BeginFrameLoop)
            {
                IsBackground = true,
                Name = "CefBeginFrame"
            };
            _beginFrameThread.Start();
            // IsRunning becomes true only after every step succeeded.
            IsRunning = true;
        }
        catch (Exception failure)
        {
            // Publishing happens while _browserLifecycleActive is still true so the failure is
            // accepted, then CleanupAll closes admission and tears everything down.
            PublishInitializationFailedRoute(failure, fallbackReason);
            try
            {
                CleanupAll();
            }
            catch (Exception cleanupFailure)
            {
                // If rollback also fails, both exceptions are surfaced together; CleanupAll will
                // already have recorded a retirement failure.
                throw new AggregateException(
                    "CEF browser start and rollback both failed.",
                    failure,
                    cleanupFailure);
            }
            // On a clean rollback the original exception propagates with its stack unchanged.
            throw;
        }
    }

    public void Navigate(string url)
    {
        // Blank URLs are ignored; requests made while not running are dropped entirely and do not
        // update _url.
        if (string.IsNullOrWhiteSpace(url)) return;

        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_running) return;

            _url = url;
            // A new request starts with a fresh attempt count and invalidates any pending retry
            // timer; the drain below runs now if the document is ready, otherwise
            // OnLoadingStateChanged drains it when loading ends.
            ResetDeferredActionRetryUnderLock();
            _deferredActions.QueueNavigation(url);
            TryDrainDeferredActions();
        }
    }

    public void ExecuteScript(string script)
    {
        // Same queueing rules as Navigate: blank scripts and calls made while not running are
        // dropped.
        if (string.IsNullOrWhiteSpace(script)) return;

        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_running) return;
            ResetDeferredActionRetryUnderLock();
            _deferredActions.QueueScript(script);
            TryDrainDeferredActions();
        }
    }

    public void SetUseIsolatedSession(bool isolated)
    {
        using (_browserLifecycleGate.EnterScope())
        {
            // An unchanged value returns even after disposal; only a real change is checked
            // against the lifecycle.
            if (_useIsolatedSession == isolated)
            {
                return;
            }

            ObjectDisposedException.ThrowIf(_disposed, this);
            // CreateBrowser reads this flag to decide on a separate request context, so it cannot
            // change once a browser session exists.
            if (_browserLifecycleActive || _browserLifecycleStopping)
            {
                throw new InvalidOperationException(
                    "Session policy must be set before browser creation.");
            }

            _useIsolatedSession = isolated;
        }
    }

    public void SetZoomFactor(double factor)
    {
        // The conversion result is discarded; running it before the lock lets any exception it
        // raises for the factor surface before any state changes.
        BrowserZoom.ToCefLevel(factor);
        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || _zoomFactor == factor)
            {
                return;
            }

            _zoomFactor = factor;
            // Applied now only if the document is ready; otherwise OnLoadingStateChanged applies
            // the stored factor when a load completes.
            ApplyZoomFactor();
        }
    }

    private void ApplyZoomFactor()
    {
        // Zoom set during a load is not lost, since the stored factor is reapplied when loading
        // finishes.
        if (!IsDocumentReady())
        {
            return;
        }

        var host = _browser?.GetBrowser()?.GetHost();
        host?.SetZoomLevel(BrowserZoom.ToCefLevel(_zoomFactor));
    }

    public void SetScrollbarMode(int mode)
    {
        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || _scrollbarMode == mode)
            {
                return;
            }
            // Out-of-range modes are clamped, so -1 is stored as 0 and 7 as 2.
            _scrollbarMode = Math.Clamp(mode, 0, 2);
            ApplyScrollbarStyle();
        }
    }

    private void ApplyScrollbarStyle()
    {
        // The style script goes to the main frame after each completed load, because a navigation
        // replaces the document that received the previous injection.
        if (_scrollbarMode is { } mode && IsDocumentReady())
        {
            _browser?.GetBrowser()?.MainFrame?.ExecuteJavaScriptAsync(
                BrowserScrollbarStyle.CreateScript(mode),
                "callavia://scrollbars");
        }
    }

    /// <summary>
    /// Callers hold the lifecycle gate. Drain runs queued work only when the document is ready and
    /// reports which kind it completed; any exception from either delegate goes to the retry
    /// scheduler instead of the caller.
    /// </summary>
    private DeferredBrowserActionKind TryDrainDeferredActions()
    {
        try
        {
            var completed = _deferredActions.Drain(
                IsDocumentReady(),
                url => (_browser ?? throw new InvalidOperationException(
                    "Browser disappeared before deferred navigation.")).Load(url),
                script =>
                {
                    var frame = _browser?.GetBrowser()?.MainFrame
                        ?? throw new InvalidOperationException(
                            "Browser main frame disappeared before deferred script execution.");
                    frame.ExecuteJavaScriptAsync(script, "callavia://settings");
                });
            // A success resets the retry counters; if a terminal failure was on display it is
            // cleared and reconciled on the thread pool, because publishing needs the route gate,
            // which must be taken before the lifecycle gate this method runs under.
            if (completed != DeferredBrowserActionKind.None)
            {
                ResetDeferredActionRetryUnderLock();
                var recoveredFromTerminalFailure = _deferredActionTerminalFailure is not null;
                _deferredActionTerminalFailure = null;
                if (recoveredFromTerminalFailure)
                {
                    var successfulGeneration = _deferredActionRetryGeneration;
                    _ = ThreadPool.QueueUserWorkItem(_ =>
                        ReconcileDeferredActionFailurePublication(successfulGeneration));
                }
            }
            return completed;
        }
        catch (Exception failure)
        {
            ScheduleDeferredActionRetryUnderLock(failure);
            return DeferredBrowserActionKind.None;
        }
    }

    private void ScheduleDeferredActionRetryUnderLock(Exception exception)
    {
        // Backoff is 50 << (attempt - 1) ms: 50, 100, 200, 400 and 800 ms for attempts 1 to 5;
        // attempt 6 gives up.
        var attempt = ++_deferredActionRetryAttempt;
        Trace.TraceWarning($"[{nameof(CefBrowserEngine)}] Deferred browser action failed: " +
            $"attempt={attempt}, exception={exception}");
        // A disposed engine or a missing browser also gives up at once, because a retry could not
        // succeed.
        if (attempt > 5 || _disposed || _browser is null)
        {
            Trace.TraceError($"[{nameof(CefBrowserEngine)}] Deferred browser action " +
                $"exhausted retries: attempts={attempt}, " +
                $"exception={exception}");
            _deferredActions.DiscardPendingActions();
            // Bumping the generation cancels any in-flight timer callback, and the failure
            // publication is bound to this new value.
            _deferredActionRetryGeneration++;
            _deferredActionRetryTimer?.Dispose();
            _deferredActionRetryTimer = null;
            if (!_disposed)
            {
                var failureGeneration = _deferredActionRetryGeneration;
                // Published from the thread pool because the caller holds the lifecycle gate and
                // publication must take the route gate first.
                _ = ThreadPool.QueueUserWorkItem(
                    _ => PublishDeferredActionFailure(failureGeneration, attempt, exception));
            }
            return;
        }

        var generation = ++_deferredActionRetryGeneration;
        var delay = 50 << (attempt - 1);
        _deferredActionRetryTimer?.Dispose();
        // One-shot timer; the captured generation lets RetryDeferredActions ignore it if anything
        // resets retries first.
        _deferredActionRetryTimer = new System.Threading.Timer(_ =>
        {
            RetryDeferredActions(generation);
        }, null, delay, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Timer callback; it runs only if the engine still runs and no newer reset or schedule has
    /// happened since the timer was armed.
    /// </summary>
    private void RetryDeferredActions(int generation)
    {
        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_running || _browser is null || generation !=
                _deferredActionRetryGeneration)
            {
                return;
            }

            _deferredActionRetryTimer?.Dispose();
            _deferredActionRetryTimer = null;
            TryDrainDeferredActions();
        }
    }

    /// <summary>
    /// Disposes the timer after clearing the field, and the generation bump makes a callback that
    /// already fired return without draining.
    /// </summary>
    private void ResetDeferredActionRetryUnderLock()
    {
        _deferredActionRetryGeneration++;
        _deferredActionRetryAttempt = 0;
        var timer = _deferredActionRetryTimer;
        _deferredActionRetryTimer = null;
        timer?.Dispose();
    }


    /// <summary>
    /// Runs on the thread pool after retries are exhausted, taking the route gate before the
    /// lifecycle gate as all publishers do; a newer generation means the failure is obsolete.
    /// </summary>
    private void PublishDeferredActionFailure(int generation, int attempts, Exception failure)
    {
        CaptureRoutePublication? publication;
        using (_routePublicationGate.EnterScope())
        {
            CaptureRouteObservation observation;
            using (_browserLifecycleGate.EnterScope())
            {
                if (_disposed || !_browserLifecycleActive || !_running || _browser is null ||
                    generation != _deferredActionRetryGeneration)
                {
                    return;
                }

                var current = _routeTelemetry.GetSnapshot();
                // The underlying route is captured only the first time: if a deferred failure is
                // already showing and a route was saved, that saved route is kept instead of being
                // replaced by the failure snapshot itself.
                if (_deferredActionTerminalFailure is null &&
                    !(current.Status == CaptureRouteStatus.Failed &&
                      current.Detail is { } currentDetail &&
                      currentDetail.StartsWith("Deferred browser action failed after ",
                          StringComparison.Ordinal) &&
                      _deferredActionUnderlyingRoute is not null))
                {
                    _deferredActionUnderlyingRoute = ToObservation(current);
                }
                _deferredActionTerminalFailure =
                    $"Deferred browser action failed after {attempts} attempts: " +
                    $"{failure.GetType().Name}: {failure.Message}";
                var terminal = _deferredActionUnderlyingRoute ?? ToObservation(current);
                // Backend None becomes AcceleratedTexture, so the failure is always attributed to
                // a concrete backend.
                observation = terminal with
                {
                    Backend = terminal.Backend == CaptureRouteBackend.None ?
                        CaptureRouteBackend.AcceleratedTexture : terminal.Backend,
                    Status = CaptureRouteStatus.Failed,
                    Detail = _deferredActionTerminalFailure
                };
            }

            publication = CommitCaptureRouteObservationUnderGate(observation);
        }

        // Subscribers are notified outside both gates, then reconciliation checks whether the
        // published state is still the current one.
        NotifyCaptureRouteChanged(publication);
        ReconcileDeferredActionFailurePublication(generation);
    }

    /// <summary>
    /// Loops until telemetry matches the current terminal failure state: a set failure is
    /// republished if telemetry differs, a cleared one restores the saved route. After each
    /// notification it rechecks generation and failure text and starts over if either changed
    /// meanwhile.
    /// </summary>
    private void ReconcileDeferredActionFailurePublication(int generation)
    {
        while (true)
        {
            CaptureRouteObservation observation;
            int currentGeneration;
            string? failureSnapshot;
            CaptureRoutePublication? publication;
            using (_routePublicationGate.EnterScope())
            {
                using (_browserLifecycleGate.EnterScope())
                {
                    if (_disposed || !_browserLifecycleActive || !_running || _browser is null)
                    {
                        return;
                    }

                    currentGeneration = _deferredActionRetryGeneration;
                    failureSnapshot = _deferredActionTerminalFailure;
                    var current = _routeTelemetry.GetSnapshot();
                    if (failureSnapshot is not null)
                    {
                        // Already showing this exact failure text, so nothing needs publishing.
                        if (current.Status == CaptureRouteStatus.Failed &&
                            string.Equals(current.Detail, failureSnapshot, StringComparison.Ordinal))
                        {
                            return;
                        }
                        observation = new CaptureRouteObservation(
                            current.Backend == CaptureRouteBackend.None ?
                                CaptureRouteBackend.AcceleratedTexture : current.Backend,
                            CaptureRouteStatus.Failed,
                            current.Transfer,
                            current.DeviceRelationship,
                            current.FallbackReason,
                            current.AdapterIdentity,
                            failureSnapshot);
                    }
                    else
                    {
                        // No deferred failure is on display, so the saved route is just discarded.
                        if (current.Status != CaptureRouteStatus.Failed ||
                            current.Detail?.StartsWith("Deferred browser action failed after ",
                                StringComparison.Ordinal) != true)
                        {
                            _deferredActionUnderlyingRoute = null;
                            return;
                        }

                        // Restores the saved route, or if none was saved, the current snapshot
                        // marked Selected with its detail removed.
                        observation = _deferredActionUnderlyingRoute ?? ToObservation(current) with
                        {
                            Status = CaptureRouteStatus.Selected,
                            Detail = null
                        };
                    }
                }

                publication = CommitCaptureRouteObservationUnderGate(observation);
            }

            NotifyCaptureRouteChanged(publication);
            using (_routePublicationGate.EnterScope())
            using (_browserLifecycleGate.EnterScope())
            {
                // Retry/dispose may make this exact publication obsolete while it is being emitted.
                if (currentGeneration == _deferredActionRetryGeneration &&
                    string.Equals(failureSnapshot, _deferredActionTerminalFailure, StringComparison.Ordinal))
                {
                    if (failureSnapshot is null)
                    {
                        _deferredActionUnderlyingRoute = null;
                    }
                    return;
                }
                generation = currentGeneration;
            }
        }
    }

    private static CaptureRouteObservation ToObservation(CaptureRouteSnapshot snapshot)
        => new(
            snapshot.Backend, snapshot.Status, snapshot.Transfer,
            snapshot.DeviceRelationship, snapshot.FallbackReason,
            snapshot.AdapterIdentity, snapshot.Detail);

    /// <summary>
    /// False while disposed, before CEF finished creating the browser, during a load, or when there
    /// is no main frame; deferred actions, zoom and scrollbar style all wait for it.
    /// </summary>
    private bool IsDocumentReady()
    {
        var browser = _browser;
        if (_disposed || browser is null || !browser.IsBrowserInitialized || browser.IsLoading)
        {
            return false;
        }

        return browser.GetBrowser()?.MainFrame is not null;
    }

    /// <summary>
    /// Only load-finished events on the current browser count. Completing the navigation and
    /// draining may start another queued navigation; in that case the address, zoom and scrollbar
    /// style wait for that load to finish.
    /// </summary>
    private void OnLoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
    {
        if (_disposed || e.IsLoading)
        {
            return;
        }
        string? address = null;

        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_browserLifecycleActive || !_running || !ReferenceEquals(sender, _browser))
            {
                return;
            }

            var completedNavigation = _deferredActions.CompleteNavigation();
            var drained = TryDrainDeferredActions();
            if (drained != DeferredBrowserActionKind.Navigation &&
                _deferredActions.CanPublishAddress(completedNavigation))
            {
                address = GetCurrentAddressUnderLock();
                ApplyZoomFactor();
                ApplyScrollbarStyle();
            }
        }

        // Raised outside the lifecycle gate because subscribers may call back into the engine.
        if (address is not null)
        {
            PublishAddressChangedIfCurrentBrowser(sender, address);
        }
    }

    /// <summary>
    /// Blank or missing addresses become null so no empty AddressChanged is raised.
    /// </summary>
    private string? GetCurrentAddressUnderLock()
    {
        var address = _browser?.Address;
        return _disposed || string.IsNullOrWhiteSpace(address) ? null : address;
    }

    /// <summary>
    /// Live address updates pass only while the deferred queue allows publishing the current
    /// address; empty addresses are dropped.
    /// </summary>
    private void OnBrowserAddressChanged(object? sender, AddressChangedEventArgs e)
    {
        string? address = null;
        using (_browserLifecycleGate.EnterScope())
        {
            if (!_disposed && _browserLifecycleActive && _running &&
                ReferenceEquals(sender, _browser) && _deferredActions.CanPublishCurrentAddress())
            {
                if (!string.IsNullOrEmpty(e.Address))
                {
                    address = e.Address;
                }
            }
        }

        if (address is not null)
        {
            PublishAddressChangedIfCurrentBrowser(sender, address);
        }
    }

    /// <summary>
    /// Rechecks under both gates that the sender is still the live browser and captures the epoch,
    /// so subscribers never see an address from a torn-down session.
    /// </summary>
    private void PublishAddressChangedIfCurrentBrowser(object? sender, string address)
    {
        ObserverNotificationAdmission.Epoch lifecycleEpoch;
        using (_routePublicationGate.EnterScope())
        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_browserLifecycleActive || !_running ||
                !ReferenceEquals(sender, _browser))
            {
                return;
            }

            lifecycleEpoch = _observerAdmission.CurrentEpoch;
        }

        PublishAddressChanged(address, lifecycleEpoch);
    }

    /// <summary>
    /// Each subscriber is entered separately under the captured epoch; once admission is refused,
    /// for example after Stop closed it or a new session began, the remaining subscribers are
    /// skipped, and a throwing subscriber is logged without stopping the others.
    /// </summary>
    private void PublishAddressChanged(
        string address,
        ObserverNotificationAdmission.Epoch lifecycleEpoch)
    {
        var subscribers = AddressChanged;
        if (subscribers is null)
        {
            return;
        }

        foreach (Action<string> subscriber in subscribers.GetInvocationList())
        {
            if (!TryEnterObserverNotification(lifecycleEpoch))
            {
                return;
            }

            try
            {
                subscriber(address);
            }
            catch (Exception failure)
            {
                Trace.TraceWarning($"[{nameof(CefBrowserEngine)}] AddressChanged observer " +
                    $"failed: {failure}");
            }
            finally
            {
                // Exit may hand back a Stop or Dispose requested during this callback, which
                // ExitObserverNotification queues to the thread pool.
                ExitObserverNotification();
            }
        }
    }

    /// <summary>
    /// Navigation history calls are silently dropped before the browser exists or after disposal.
    /// </summary>
    public void GoBack()
    {
        if (!_disposed) _browser?.GetBrowser()?.GoBack();
    }

    public void GoForward()
    {
        if (!_disposed) _browser?.GetBrowser()?.GoForward();
    }

    public void Reload(bool ignoreCache)
    {
        if (!_disposed) _browser?.GetBrowser()?.Reload(ignoreCache);
    }

    /// <summary>
    /// Sizes are constrained first; an unchanged result returns, otherwise the render scale is
    /// re-constrained because its allowed range depends on the new viewport.
    /// </summary>
    public void Resize(int width, int height)
    {
        if (_disposed) return;
        var viewport = BrowserViewportSize.Constrain(width, height);
        if (_width == viewport.Width && _height == viewport.Height)
        {
            return;
        }

        _width = viewport.Width;
        _height = viewport.Height;
        SetRenderScale(_renderScale);
        if (_browser is not null) _browser.Size = new Size(_width, _height);
    }

    public void SetRenderScale(float scale)
    {
        // The scale is constrained against the current viewport even when disposed, and then
        // discarded in that case.
        scale = new BrowserViewportSize(_width, _height).ConstrainRenderScale(scale);
        if (_disposed)
        {
            return;
        }
        _renderScale = scale;
        if (_browser is not null)
        {
            _browser.DeviceScaleFactor = scale;
        }
    }

    public int ViewportWidth => _width;
    public int ViewportHeight => _height;

    /// <summary>
    /// Null until CEF reports the browser initialized, so input sent earlier is dropped without
    /// queuing.
    /// </summary>
    private IBrowserHost? Host()
    {
        if (_disposed) return null;
        if (_browser is { IsBrowserInitialized: true }) return _browser.GetBrowserHost();
        return null;
    }

    public void SendMouseMove(int x, int y, BrowserInputModifiers modifiers, bool leave)
        => Host()?.SendMouseMoveEvent(new MouseEvent(x, y, MapFlags(modifiers)), leave);

    public void SendMouseButton(int x, int y, BrowserMouseButton button, bool isUp, int clickCount, BrowserInputModifiers modifiers)
        => Host()?.SendMouseClickEvent(new MouseEvent(x, y, MapFlags(modifiers)),
                                     MapButton(button), isUp, clickCount);

    public void SendMouseWheel(int x, int y, int deltaX, int deltaY, BrowserInputModifiers modifiers)
        => Host()?.SendMouseWheelEvent(new MouseEvent(x, y, MapFlags(modifiers)), deltaX, deltaY);

    /// <summary>
    /// Touch kinds map one to one; any other value throws before an event is sent.
    /// </summary>
    public void SendTouch(int id, BrowserTouchKind kind, float x, float y, float pressure, BrowserInputModifiers modifiers)
    {
        if (Host() is not { } host) return;
        host.SendTouchEvent(new CefSharp.Structs.TouchEvent
        {
            Id = id,
            X = x,
            Y = y,
            Pressure = pressure,
            PointerType = CefSharp.Enums.PointerType.Touch,
            Modifiers = MapFlags(modifiers),
            Type = kind switch
            {
                BrowserTouchKind.Released => CefSharp.Enums.TouchEventType.Released,
                BrowserTouchKind.Moved => CefSharp.Enums.TouchEventType.Moved,
                BrowserTouchKind.Cancelled => CefSharp.Enums.TouchEventType.Cancelled,
                BrowserTouchKind.Pressed => CefSharp.Enums.TouchEventType.Pressed,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            }
        });
    }

    public void SendKey(BrowserKeyEventKind kind, int windowsKeyCode, int nativeKeyCode, char character, BrowserInputModifiers modifiers)
    {
        if (Host() is not { } host) return;
        // Character events carry the character code in WindowsKeyCode, so 'a' sends 97; other
        // kinds send the supplied virtual key code.
        var key = kind == BrowserKeyEventKind.Character ? (int)character : windowsKeyCode;
        host.SendKeyEvent(new KeyEvent
        {
            Type = MapKeyType(kind),
            WindowsKeyCode = key,
            NativeKeyCode = nativeKeyCode,
            Modifiers = MapFlags(modifiers),
            IsSystemKey = false,
            FocusOnEditableField = false
        });
    }

    public void SetFocus(bool focused)
        => Host()?.SendFocusEvent(focused);

    /// <summary>
    /// Each modifier bit is tested separately, so Control plus LeftMouse yields ControlDown |
    /// LeftMouseButton; modifiers with no mapping are dropped.
    /// </summary>
    private static CefEventFlags MapFlags(BrowserInputModifiers modifiers)
    {
        var flags = CefEventFlags.None;
        if ((modifiers & BrowserInputModifiers.Control) != 0) flags |= CefEventFlags.ControlDown;
        if ((modifiers & BrowserInputModifiers.Shift) != 0) flags |= CefEventFlags.ShiftDown;
        if ((modifiers & BrowserInputModifiers.Alt) != 0) flags |= CefEventFlags.AltDown;
        if ((modifiers & BrowserInputModifiers.LeftMouse) != 0) flags |= CefEventFlags.LeftMouseButton;
        if ((modifiers & BrowserInputModifiers.MiddleMouse) != 0) flags |= CefEventFlags.MiddleMouseButton;
        if ((modifiers & BrowserInputModifiers.RightMouse) != 0) flags |= CefEventFlags.RightMouseButton;
        return flags;
    }

    /// <summary>
    /// Any button other than Middle or Right is sent as Left.
    /// </summary>
    private static MouseButtonType MapButton(BrowserMouseButton button) => button switch
    {
        BrowserMouseButton.Middle => MouseButtonType.Middle,
        BrowserMouseButton.Right => MouseButtonType.Right,
        _ => MouseButtonType.Left,
    };

    /// <summary>
    /// Any kind not listed, including Character, becomes a Char event.
    /// </summary>
    private static KeyEventType MapKeyType(BrowserKeyEventKind kind) => kind switch
    {
        BrowserKeyEventKind.RawKeyDown => KeyEventType.RawKeyDown,
        BrowserKeyEventKind.KeyDown => KeyEventType.KeyDown,
        BrowserKeyEventKind.KeyUp => KeyEventType.KeyUp,
        _ => KeyEventType.Char,
    };

    public void Stop()
    {
        // Called from inside an observer notification, Stop is recorded and later run on the
        // thread pool instead of waiting here for the notification to drain.
        if (TryDeferLifecycleOperationDuringNotification(ObserverLifecycleRequest.Stop))
        {
            return;
        }

        try
        {
            using (_browserOperationGate.EnterScope())
            {
                ThrowRetirementFailure();
                // The starting thread re-entered Stop; Start's finally block performs it once
                // startup returns.
                if (_browserStartInProgress)
                {
                    _stopRequestedDuringStart = true;
                    return;
                }

                StopUnderOperationGate();
            }
        }
        finally
        {
            PublishRetirementFailure();
        }
    }

    /// <summary>
    /// Shutdown order matters: admission closes first, then the begin-frame thread is joined,
    /// running notifications drain and creation completes, so nothing can touch the browser while
    /// TeardownBrowser disposes it.
    /// </summary>
    private void StopUnderOperationGate()
    {
        ThrowRetirementFailure();
        IsRunning = false;
        using (_routePublicationGate.EnterScope())
        using (_browserLifecycleGate.EnterScope())
        {
            // Another teardown is already in progress, so this call returns without waiting.
            if (_browserLifecycleStopping)
            {
                return;
            }

            _running = false;
            _browserLifecycleActive = false;
            _browserLifecycleStopping = true;
            _observerAdmission.CloseAdmission();
        }

        JoinBeginFrameThreadBeforeTeardown();
        WaitForObserverNotificationsToDrain();
        WaitForBrowserCreationBeforeTeardown();

        using (_routePublicationGate.EnterScope())
        using (_browserLifecycleGate.EnterScope())
        {
            try
            {
                TeardownBrowser();
            }
            finally
            {
                // Cleared even if teardown throws; such a throw has already recorded a retirement
                // failure that blocks any restart.
                _browserLifecycleStopping = false;
            }
        }
    }

    // ════════════ D3D11 初始化 ════════════

    private void InitializeDevice()
    {
        // The rebuild binding's snapshot is preferred; without a binding the provider's current
        // publication is used.
        var snapshot = _rebuildBinding?.Snapshot ?? GpuDeviceProvider.Current;
        if (snapshot.IsAvailable)
        {
            // Leases come from the snapshot itself when it is the provider's current one or there
            // is no binding, and otherwise from the binding.
            var borrowed = ReferenceEquals(snapshot, GpuDeviceProvider.Current) ||
                _rebuildBinding is null
                    ? snapshot.TryAcquire(out var lease)
                    : _rebuildBinding.TryAcquire(out lease);
            if (!borrowed)
            {
                throw new InvalidOperationException(
                    "The current GPU publication cannot issue a native browser lifetime lease.");
            }
            _sharedDeviceLease = lease;
            VerifyGpuBinding();
            // Each wrapper takes its own COM reference, so disposing it later releases only that
            // reference and leaves the lease holder's intact.
            _device = OwnBorrowedDevice(lease.Snapshot.DevicePointer);
            _context = OwnBorrowedContext(lease.Snapshot.ContextPointer);
            _ownsDevice = false;
        }
        else
        {
            // A frozen recovery refuses the browser instead of letting it create a separate
            // device.
            if (snapshot.Reason == GpuDeviceChangeReason.RecoveryFrozen)
            {
                throw new InvalidOperationException(
                    "GPU recovery has closed browser device admission.");
            }
            // Set before creation so a failure publication reports the isolated relationship; the
            // device is hardware, BGRA-capable, and prefers feature level 11.1 over 11.0.
            _ownsDevice = true;
            D3D11.D3D11CreateDevice(
                null,
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
                out _device,
                out _context);
        }

        // Verification is repeated around each step because the GPU publication can be revoked
        // while the adapter is queried and the route is published.
        VerifyGpuBinding();
        _adapterIdentity = GetAdapterIdentity(_device!);
        PublishSelectedAcceleratedRoute();
        VerifyGpuBinding();
        // ID3D11Device1 is required for OpenSharedResource1 on CEF's shared texture handles.
        _device1 = _device!.QueryInterface<ID3D11Device1>();
        VerifyGpuBinding();
    }

    /// <summary>
    /// Applies only to borrowed devices: it throws when the lease's snapshot is no longer the
    /// provider's current one and no current binding still vouches for it.
    /// </summary>
    private void VerifyGpuBinding()
    {
        var lease = _sharedDeviceLease;
        if (lease is not null && !ReferenceEquals(
                lease.Snapshot,
                GpuDeviceProvider.Current) &&
            (_rebuildBinding is null || !_rebuildBinding.IsCurrent))
        {
            throw new InvalidOperationException(
                "The browser GPU publication was revoked during initialization.");
        }
    }

    /// <summary>
    /// If wrapping fails, the reference added above is released before rethrowing.
    /// </summary>
    private static ID3D11Device OwnBorrowedDevice(nint pointer)
    {
        Marshal.AddRef(pointer);
        try
        {
            return new ID3D11Device(pointer);
        }
        catch
        {
            Marshal.Release(pointer);
            throw;
        }
    }

    private static ID3D11DeviceContext OwnBorrowedContext(nint pointer)
    {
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
    /// On a restart the device survives Stop, so only the binding check and the Selected route
    /// publication are repeated for the new lifecycle.
    /// </summary>
    private void EnsureDeviceInitialized()
    {
        if (_device != null && _context != null && _device1 != null)
        {
            VerifyGpuBinding();
            PublishSelectedAcceleratedRoute();
            VerifyGpuBinding();
            return;
        }

        InitializeDevice();
    }

    // ════════════ CEF 浏览器创建 ════════════

    private void CreateBrowser()
    {
        // An isolated session gets its own request context over a fresh profile directory, with
        // session cookies not persisted.
        if (_useIsolatedSession)
        {
            var settings = new RequestContextSettings
            {
                CachePath = CefRuntimeManager.CreateIsolatedProfileDirectory(),
                PersistSessionCookies = false,
            };
            _requestContext = new RequestContext(settings);
        }
        // Automatic creation is off so the handlers, scale and events can be attached before the
        // native browser exists.
        _browser = new ChromiumWebBrowser(
            _url,
            requestContext: _requestContext,
            automaticallyCreateBrowser: false,
            useLegacyRenderHandler: false)
        {
            Size = new Size(_width, _height),
        };
        // Paints reach OnAcceleratedFrame or OnCpuFrame through this handler.
        _renderHandler = new BrowserRenderHandler(_browser, this);
        _browser.RenderHandler = _renderHandler;
        _browser.RequestHandler = new BrowserRequestHandler(this);
        _browser.JsDialogHandler = new BrowserJsDialogHandler();
        _browser.PermissionHandler = new BrowserPermissionHandler();
        var lifeSpan = new BrowserLifeSpanHandler(this);
        _browser.LifeSpanHandler = lifeSpan;
        _audioHandler = new BrowserAudioHandler(this);
        _browser.AudioHandler = _audioHandler;
        _browser.DeviceScaleFactor = _renderScale;

        // Windowless with shared textures routes paints through the accelerated path, and external
        // begin-frames mean CEF renders only when BeginFrameLoop asks.
        var windowInfo = new WindowInfo();
        windowInfo.SetAsWindowless(nint.Zero);
        windowInfo.WindowlessRenderingEnabled = true;
        windowInfo.SharedTextureEnabled = true;
        windowInfo.ExternalBeginFrameEnabled = true;

        var browserSettings = new BrowserSettings(false)
        {
            WindowlessFrameRate = _fps,
        };

        // Events are attached and creation tracking begins before CreateBrowser, so no early event
        // or completion is missed.
        _browser.AddressChanged += OnBrowserAddressChanged;
        _browser.LoadingStateChanged += OnLoadingStateChanged;
        _browserCreation = lifeSpan.BeginCreation(_browser);
        _browser.CreateBrowser(windowInfo, browserSettings);
    }

    // ════════════ 外部 BeginFrame ════════════

    private void BeginFrameLoop()
    {
        // The schedule is anchored at the current timestamp and yields per-frame delays for the
        // configured rate.
        var schedule = new BrowserBeginFrameSchedule(
            _fps,
            Stopwatch.GetTimestamp(),
            Stopwatch.Frequency);

        // Each pass requests one frame from an initialized browser, then sleeps until the
        // schedule's next slot; both loops recheck _running so Stop is noticed between steps.
        while (_running && !_disposed)
        {
            var browser = _browser;
            if (browser?.IsBrowserInitialized == true)
            {
                try
                {
                    // Exceptions are ignored so the producer keeps pacing while the browser is
                    // being replaced or torn down.
                    _browser!.GetBrowserHost()?.SendExternalBeginFrame();
                }
                catch { }
            }

            var frameStarted = schedule.Advance(Stopwatch.GetTimestamp());

            while (_running && !_disposed)
            {
                var delay = schedule.GetDelayMilliseconds(frameStarted, Stopwatch.GetTimestamp());
                if (delay == 0)
                {
                    break;
                }

                // Sleeps in steps of at most 125 ms, so a stop request is seen well inside the 500
                // ms join timeout.
                Thread.Sleep(Math.Min(delay, 125));
            }
        }
    }

    // ════════════ 加速帧处理 ════════════

    /// <summary>由 BrowserRenderHandler 跨 CEF 渲染线程调用 — 打开共享纹理 + 拷贝 + 回调。</summary>
    internal void OnAcceleratedFrame(nint sharedHandle, CefSharp.Enums.ColorType colorType)
    {
        // 停止或 Dispose 可能与 CEF 渲染回调竞争。
        var device = _device1;
        // The local copy is used throughout this call; a missing device or handle means no
        // accelerated path is set up.
        if (_disposed || sharedHandle == nint.Zero || device == null)
            return;

        try
        {
            // Each frame counts down textures retired by a resize before any new swap happens.
            TickRetiredDispose();
            // ─── 打开 CEF 共享纹理 ───
            using var cefTexture = device.OpenSharedResource1<ID3D11Texture2D>(sharedHandle);

            // ─── 获取尺寸并切换双缓冲 ───
            var desc = cefTexture.Description;
            // The color type must match the texture format, Rgba8888 with R8G8B8A8_UNorm or
            // Bgra8888 with B8G8R8A8_UNorm; anything else throws and publishes a TransferFailed
            // route.
            var isRgba = colorType switch
            {
                CefSharp.Enums.ColorType.Rgba8888 when desc.Format == Format.R8G8B8A8_UNorm => true,
                CefSharp.Enums.ColorType.Bgra8888 when desc.Format == Format.B8G8R8A8_UNorm => false,
                _ => throw new NotSupportedException(
                    $"CEF accelerated frame format mismatch or unsupported format: {colorType}/{desc.Format}.")
            };
            EnsureDoubleBuffer((int)desc.Width, (int)desc.Height, desc.Format);

            // ─── 拷贝到后台缓冲（原子切换前最后一次写入）───
            var backTexture = _frontIndex == 0 ? _textureBack : _textureFront;
            // The back texture is whichever of the two is not currently exported by _frontIndex.
            if (backTexture == null) return;
            _context!.CopyResource(backTexture, cefTexture);
            // D3D11 不保证仅执行 CopyResource 后当前上下文即提交；
            // 显式刷新后再切换对外暴露的纹理。
            var flushStarted = Stopwatch.GetTimestamp();
            _context.Flush();
            // Flush time is accumulated in Stopwatch ticks, so consumers divide by
            // Stopwatch.Frequency to get seconds.
            var flushElapsed = Stopwatch.GetTimestamp() - flushStarted;
            Interlocked.Increment(ref _acceleratedCopyFlushCount);
            Interlocked.Add(ref _acceleratedCopyFlushDurationTicks, flushElapsed);

            // ─── 原子切换（导出方获取到最新纹理）───
            _frontIndex = _frontIndex == 0 ? 1 : 0;

            // ─── 通知帧就绪 ───
            var frontTexture = _frontIndex == 0 ? _textureFront : _textureBack;
            // After the swap the texture just written is the one exported through
            // CaptureTexturePointer.
            if (frontTexture == null) return;

            // An isolated device is expected to report AdapterMismatch; the Active route is
            // republished only when the cached backend, status or reason differ, so steady frames
            // take no lock.
            var route = _ownsDevice
                ? CaptureFallbackReason.AdapterMismatch
                : CaptureFallbackReason.None;
            if (Volatile.Read(ref _captureRouteBackend) != (int)CaptureRouteBackend.AcceleratedTexture ||
                Volatile.Read(ref _captureRouteStatus) != (int)CaptureRouteStatus.Active ||
                Volatile.Read(ref _captureRouteFallbackReason) != (int)route)
            {
                PublishActiveAcceleratedRoute();
            }

            // 公开回调前确认仍处于运行状态。
            if (_disposed || !_running)
            {
                // Stop may have started while this frame was being copied; no callbacks are raised
                // then.
                return;
            }
            // A successful accelerated frame clears the failure detail, so a later CPU paint
            // reports SharedTextureUnavailable again.
            _acceleratedFailureDetail = null;
            GpuFrameReady?.Invoke(frontTexture.NativePointer, (int)desc.Width, (int)desc.Height);

            // ─── CPU 回退消费者 ───
            var cpuFrameReady = FrameReady;
            // CPU consumers get the front texture copied to staging and mapped for reading; the
            // pointer is valid only during the callback, because Unmap runs in finally. A
            // 1920-pixel BGRA row with pitch 7680 over 1080 rows adds 8,294,400 mapped bytes.
            if (cpuFrameReady != null)
            {
                EnsureStagingTexture((int)desc.Width, (int)desc.Height, desc.Format);
                _context.CopyResource(_stagingTexture!, frontTexture);

                var mapped = _context.Map(_stagingTexture!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    Interlocked.Increment(ref _cpuReadbackMapCount);
                    Interlocked.Add(ref _cpuReadbackMappedBytes,
                        checked((long)mapped.RowPitch * desc.Height));
                    cpuFrameReady(new BrowserCpuFrame(
                        mapped.DataPointer,
                        (int)desc.Width,
                        (int)desc.Height,
                        (int)mapped.RowPitch,
                        isRgba));
                }
                finally
                {
                    _context.Unmap(_stagingTexture!, 0);
                }
            }

            _frameCount++;
        }
        catch (Exception e)
        {
            // A failure publishes the Failed route only when it is not already showing
            // AcceleratedTexture, Failed and TransferFailed, so repeated failures keep the first
            // detail and avoid republishing every frame.
            if (Volatile.Read(ref _captureRouteBackend) !=
                    (int)CaptureRouteBackend.AcceleratedTexture ||
                Volatile.Read(ref _captureRouteStatus) !=
                    (int)CaptureRouteStatus.Failed ||
                Volatile.Read(ref _captureRouteFallbackReason) !=
                    (int)CaptureFallbackReason.TransferFailed)
            {
                _acceleratedFailureDetail = $"{e.GetType().Name}: {e.Message}";
                PublishFailedAcceleratedRoute(e);
            }
        }
    }

    public CpuReadbackTelemetrySnapshot GetCpuReadbackTelemetrySnapshot()
        => new(
            Interlocked.Read(ref _cpuReadbackMapCount),
            Interlocked.Read(ref _cpuReadbackMappedBytes));

    public CaptureRouteSnapshot GetCaptureRouteSnapshot()
        => _routeTelemetry.GetSnapshot();

    /// <summary>CPU 回退：由 BrowserRenderHandler 的 OnPaint 回调调用。</summary>
    internal void OnCpuFrame(nint buffer, int width, int height)
    {
        // Software paints land here; null buffers and empty sizes are ignored.
        if (_disposed || buffer == nint.Zero || width <= 0 || height <= 0)
        {
            return;
        }

        // The fallback reason depends on whether an accelerated copy has failed since the last
        // successful accelerated frame.
        var reason = _acceleratedFailureDetail is null
            ? CaptureFallbackReason.SharedTextureUnavailable
            : CaptureFallbackReason.TransferFailed;
        if (Volatile.Read(ref _captureRouteBackend) != (int)CaptureRouteBackend.SharedMemoryCpu ||
            Volatile.Read(ref _captureRouteStatus) != (int)CaptureRouteStatus.Active ||
            Volatile.Read(ref _captureRouteFallbackReason) != (int)reason)
        {
            PublishCpuRoute(reason);
        }

        if (_disposed || !_running)
        {
            return;
        }

        if (!_cpuFallbackLogged)
        {
            _cpuFallbackLogged = true;
        }

        // The buffer is passed as tightly packed BGRA, so width 1280 gives a stride of 5120 bytes;
        // checked arithmetic throws rather than wrapping.
        FrameReady?.Invoke(new BrowserCpuFrame(
            buffer, width, height, checked(width * 4), false));
    }

    /// <summary>
    /// Keeps the current backend and device relationship but marks the route Failed with
    /// RendererProcessDied and the termination details.
    /// </summary>
    internal void OnRendererProcessTerminated(
        CefSharp.CefTerminationStatus status,
        int errorCode,
        string? errorString)
    {
        var current = _routeTelemetry.GetSnapshot();
        PublishCaptureRoute(new CaptureRouteObservation(
            current.Backend, CaptureRouteStatus.Failed,
            CaptureTransferKind.None, current.DeviceRelationship,
            CaptureFallbackReason.RendererProcessDied,
            _adapterIdentity, $"CEF renderer terminated: {status}/{errorCode}: " +
            $"{errorString}"));
    }

    /// <summary>
    /// Published when the device is ready; the shared relationship is reported as not verified, and
    /// only an isolated device carries AdapterMismatch and an explanation.
    /// </summary>
    private void PublishSelectedAcceleratedRoute()
    {
        PublishCaptureRoute(new CaptureRouteObservation(
            CaptureRouteBackend.AcceleratedTexture,
            CaptureRouteStatus.Selected,
            CaptureTransferKind.Bgra8Texture,
            _ownsDevice
                ? CaptureDeviceRelationship.CefIsolated
                : CaptureDeviceRelationship.SharedNotVerified,
            _ownsDevice ? CaptureFallbackReason.AdapterMismatch : CaptureFallbackReason.None,
            _adapterIdentity,
            _ownsDevice
                ? "CEF host created an isolated D3D11 device because the compositor device was unavailable."
                : null));
    }

    /// <summary>
    /// Same attributes as the Selected route but Active and without detail; published from the
    /// first accelerated frame onward.
    /// </summary>
    private void PublishActiveAcceleratedRoute()
    {
        PublishCaptureRoute(new CaptureRouteObservation(
            CaptureRouteBackend.AcceleratedTexture,
            CaptureRouteStatus.Active,
            CaptureTransferKind.Bgra8Texture,
            _ownsDevice
                ? CaptureDeviceRelationship.CefIsolated
                : CaptureDeviceRelationship.SharedNotVerified,
            _ownsDevice ? CaptureFallbackReason.AdapterMismatch : CaptureFallbackReason.None,
            _adapterIdentity,
            null));
    }

    private void PublishFailedAcceleratedRoute(Exception failure)
    {
        PublishCaptureRoute(new CaptureRouteObservation(
            CaptureRouteBackend.AcceleratedTexture,
            CaptureRouteStatus.Failed,
            CaptureTransferKind.None,
            _ownsDevice
                ? CaptureDeviceRelationship.CefIsolated
                : CaptureDeviceRelationship.SharedNotVerified,
            CaptureFallbackReason.TransferFailed,
            _adapterIdentity,
            _acceleratedFailureDetail));
    }

    /// <summary>
    /// The relationship is Unknown when failure happened before any device existed.
    /// </summary>
    private void PublishInitializationFailedRoute(
        Exception failure,
        CaptureFallbackReason fallbackReason)
    {
        PublishCaptureRoute(new CaptureRouteObservation(
            CaptureRouteBackend.AcceleratedTexture,
            CaptureRouteStatus.Failed,
            CaptureTransferKind.None,
            _ownsDevice
                ? CaptureDeviceRelationship.CefIsolated
                : _device is not null
                    ? CaptureDeviceRelationship.SharedNotVerified
                    : CaptureDeviceRelationship.Unknown,
            fallbackReason,
            _adapterIdentity,
            $"{failure.GetType().Name}: {failure.Message}"));
    }

    /// <summary>
    /// CPU routes carry no device relationship but keep the accelerated failure detail when one
    /// caused the fallback.
    /// </summary>
    private void PublishCpuRoute(CaptureFallbackReason fallbackReason)
    {
        PublishCaptureRoute(new CaptureRouteObservation(
            CaptureRouteBackend.SharedMemoryCpu,
            CaptureRouteStatus.Active,
            CaptureTransferKind.WicOrSharedMemorySoftwareBitmap,
            CaptureDeviceRelationship.NotApplicable,
            fallbackReason,
            _adapterIdentity,
            _acceleratedFailureDetail));
    }

    /// <summary>
    /// Dropped while disposed or inactive. The cached route ints are updated either way, so the
    /// per-frame checks settle; while a deferred-action failure is on display the observation is
    /// only saved as the underlying route, keeping that failure visible.
    /// </summary>
    private void PublishCaptureRoute(CaptureRouteObservation observation)
    {
        CaptureRoutePublication? publication;
        using (_routePublicationGate.EnterScope())
        {
            using (_browserLifecycleGate.EnterScope())
            {
                if (_disposed || !_browserLifecycleActive)
                {
                    return;
                }

                Volatile.Write(ref _captureRouteBackend, (int)observation.Backend);
                Volatile.Write(ref _captureRouteStatus, (int)observation.Status);
                Volatile.Write(ref _captureRouteFallbackReason, (int)observation.FallbackReason);
                if (_deferredActionTerminalFailure is not null)
                {
                    _deferredActionUnderlyingRoute = observation;
                    return;
                }
            }

            publication = CommitCaptureRouteObservationUnderGate(observation);
        }

        NotifyCaptureRouteChanged(publication);
    }

    /// <summary>
    /// Caller holds the route gate; the epoch is read together with the lifecycle check, and a
    /// publication is returned only when telemetry actually changed.
    /// </summary>
    private CaptureRoutePublication? CommitCaptureRouteObservationUnderGate(
        CaptureRouteObservation observation)
    {
        ObserverNotificationAdmission.Epoch lifecycleEpoch;
        using (_browserLifecycleGate.EnterScope())
        {
            if (_disposed || !_browserLifecycleActive)
            {
                return null;
            }

            lifecycleEpoch = _observerAdmission.CurrentEpoch;
        }

        return _routeTelemetry.Publish(observation)
            ? new CaptureRoutePublication(
                _routeTelemetry.GetSnapshot(), lifecycleEpoch)
            : null;
    }

    /// <summary>
    /// Same per-subscriber admission as PublishAddressChanged: a refused entry stops the remaining
    /// subscribers, and a throwing subscriber is logged.
    /// </summary>
    private void NotifyCaptureRouteChanged(CaptureRoutePublication? publication)
    {
        if (publication is not { } notification)
        {
            return;
        }

        var subscribers = _captureRouteChanged;
        if (subscribers is null)
        {
            return;
        }

        foreach (Action<CaptureRouteSnapshot> subscriber in subscribers.GetInvocationList())
        {
            if (!TryEnterObserverNotification(notification.LifecycleEpoch))
            {
                return;
            }

            try
            {
                subscriber(notification.Snapshot);
            }
            catch (Exception failure)
            {
                Trace.TraceWarning($"[{nameof(CefBrowserEngine)}] CaptureRouteChanged observer " +
                    $"failed: {failure}");
            }
            finally
            {
                ExitObserverNotification();
            }
        }
    }

    /// <summary>
    /// Epoch read by the handlers, which pass it back to TryEnterObserverNotification.
    /// </summary>
    internal ObserverNotificationAdmission.Epoch CallbackEpoch =>
        _observerAdmission.CurrentEpoch;

    /// <summary>
    /// Refused after disposal or a retirement failure, otherwise delegated to the admission's epoch
    /// check.
    /// </summary>
    internal bool TryEnterObserverNotification(ObserverNotificationAdmission.Epoch lifecycleEpoch)
    {
        if (_disposed || Volatile.Read(ref _retirementFailure) is not null)
        {
            return false;
        }
        return _observerAdmission.TryEnter(lifecycleEpoch);
    }

    internal void ExitObserverNotification()
    {
        // The session is read before Exit, so a request handed back is bound to the session in
        // which the notification ended.
        var session = Volatile.Read(ref _browserSessionEpoch);
        var request = _observerAdmission.Exit();
        if (request != ObserverLifecycleRequest.None)
        {
            QueueDeferredLifecycle(session, request);
        }
    }

    private void QueueDeferredLifecycle(
        ObserverNotificationAdmission.Epoch session,
        ObserverLifecycleRequest request)
    {
        try
        {
            // The queued work carries the session, and RunDeferredLifecycle drops it if a newer
            // session exists by the time it runs.
            _dispatchDeferredLifecycle(() => RunDeferredLifecycle(session, request));
        }
        catch (Exception failure)
        {
            Trace.TraceError($"[{nameof(CefBrowserEngine)}] Deferred lifecycle dispatch " +
                $"request {request} failed: {failure}");
            // Only the current session records the dispatch failure; a stale session
            // cannot publish it into a successor.
            if (TrySetSessionRetirementFailure(
                    session, failure, "cef-deferred-lifecycle-dispatch"))
            {
                PublishRetirementFailure(deferNotification: true);
            }
        }
    }

    /// <summary>
    /// Runs on the thread pool under the operation gate. Dispose and Stop re-enter that gate, and
    /// since this thread is not inside a notification they run directly instead of deferring again.
    /// </summary>
    private void RunDeferredLifecycle(
        ObserverNotificationAdmission.Epoch session,
        ObserverLifecycleRequest request)
    {
        try
        {
            using (_browserOperationGate.EnterScope())
            {
                if (!ReferenceEquals(_browserSessionEpoch, session))
                {
                    return;
                }
                try
                {
                    ThrowRetirementFailure();
                    if (request == ObserverLifecycleRequest.Dispose)
                    {
                        Dispose();
                    }
                    else if (request == ObserverLifecycleRequest.Stop)
                    {
                        Stop();
                    }
                }
                catch (Exception failure)
                {
                    // Any failure is recorded before leaving the gate; the outer catch repeats it
                    // for the session, where the first recorded failure is kept.
                    SetRetirementFailure(failure, "cef-deferred-lifecycle-retirement");
                    throw;
                }
            }
        }
        catch (Exception failure)
        {
            TrySetSessionRetirementFailure(
                session, failure, "cef-deferred-lifecycle-retirement");
            Trace.TraceError($"[CefBrowser] Deferred lifecycle request {request} failed: {failure}");
            return;
        }
        finally
        {
            // Runs after the gate is released so the retirement failure can be handed to
            // NativeResourceQuarantine.
            PublishRetirementFailure();
        }
    }

    /// <summary>
    /// Only records the failure if the given session is still current, checked under the session
    /// authority gate.
    /// </summary>
    private bool TrySetSessionRetirementFailure(
        ObserverNotificationAdmission.Epoch session,
        Exception failure,
        string category)
    {
        using (_sessionAuthorityGate.EnterScope())
        {
            if (!ReferenceEquals(_browserSessionEpoch, session))
            {
                return false;
            }

            SetRetirementFailure(failure, category);
            return true;
        }
    }

    private bool TryDeferLifecycleOperationDuringNotification(ObserverLifecycleRequest request)
    {
        // When the current thread is inside one of this engine's notifications, the request is
        // stored and returned by Exit; a deferred Dispose also blocks any later Start.
        var deferred = _observerAdmission.TryDefer(request);
        if (deferred && request == ObserverLifecycleRequest.Dispose)
        {
            Interlocked.Exchange(ref _deferredDisposeRequested, 1);
        }
        if (deferred)
        {
            return true;
        }

        // This thread owns a CEF callback, but can reach this reentry through non-notification control.
        // The epoch comparison in RunDeferredLifecycle still forbids old work from reaching a successor.
        if (!ObserverNotificationAdmission.IsAnyEnteredOnCurrentThread())
        {
            return false;
        }

        ObserverNotificationAdmission.Epoch session;
        using (_sessionAuthorityGate.EnterScope())
        {
            session = _browserSessionEpoch;
            if (request == ObserverLifecycleRequest.Dispose)
            {
                Interlocked.Exchange(ref _deferredDisposeRequested, 1);
            }
        }
        // Re-entrancy from another CEF callback on this same thread must not block; queue
        // the request through the deferred lifecycle dispatcher.
        QueueDeferredLifecycle(session, request);
        return true;
    }

    /// <summary>
    /// Waits up to 500 ms for callbacks already admitted; a timeout becomes a sticky retirement
    /// failure and is rethrown, so teardown stops before disposing anything those callbacks might
    /// use.
    /// </summary>
    private void WaitForObserverNotificationsToDrain()
    {
        ThrowRetirementFailure();
        try
        {
            if (!_observerAdmission.WaitForDrain(
                TimeSpan.FromMilliseconds(500)))
            {
                throw new TimeoutException(
                    "CEF observers did not drain; native owners remain retained until process exit.");
            }
        }
        catch (Exception failure)
        {
            // SetRetirementFailure returns the first recorded failure, so the rethrown exception
            // may be an earlier one than this.
            SetRetirementFailure(failure, "cef-observer-retirement").Receipt.Throw();
        }
    }

    /// <summary>
    /// Builds the adapter description with vendor and device IDs as four hex digits plus the LUID;
    /// any failure yields "unavailable" with the exception type name instead of throwing.
    /// </summary>
    private static string GetAdapterIdentity(ID3D11Device device)
    {
        try
        {
            using var dxgiDevice = device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using var adapter1 = adapter.QueryInterface<Vortice.DXGI.IDXGIAdapter1>();
            var desc = adapter1.Description1;
            return $"{desc.Description} vendor=0x{desc.VendorId:X4} " +
                   $"device=0x{desc.DeviceId:X4} LUID={desc.Luid}";
        }
        catch (Exception failure)
        {
            return $"unavailable ({failure.GetType().Name})";
        }
    }

    // ════════════ 资源管理 ════════════

    /// <summary>创建或在尺寸/格式变化时重新创建双缓冲纹理。</summary>
    private void EnsureDoubleBuffer(int width, int height, Format format)
    {
        // Reuses the pair while size and format match. On a change, any earlier retired pair is
        // freed now and the current pair is retired: with the countdown at 2, the ticks of the
        // next two frames bring it to 0 and dispose it, since exported pointers may still be in
        // use until then.
        if (_textureFront != null && _texWidth == width && _texHeight == height && _texFormat == format)
            return;

        // 尺寸变化时：释放更早退役的纹理，当前纹理延迟两帧后释放
        if (_textureFront != null || _textureBack != null)
        {
            _retiredFront?.Dispose();
            _retiredBack?.Dispose();
            _retiredFront = _textureFront;
            _retiredBack = _textureBack;
            _retiredFramesLeft = 2;
        }

        // Default-usage textures with one mip level and no multisampling, bindable as shader
        // resources so consumers can sample the exported front texture.
        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
        };

        _textureFront = _device!.CreateTexture2D(desc);
        _textureBack = _device!.CreateTexture2D(desc);
        _texWidth = width;
        _texHeight = height;
        _texFormat = format;
        // A new pair starts with _textureFront as front, so the first copy goes into _textureBack.
        _frontIndex = 0;
    }

    private void TickRetiredDispose()
    {
        if (_retiredFramesLeft <= 0) return;
        _retiredFramesLeft--;
        if (_retiredFramesLeft == 0)
        {
            _retiredFront?.Dispose();
            _retiredFront = null;
            _retiredBack?.Dispose();
            _retiredBack = null;
        }
    }

    /// <summary>
    /// The staging texture is recreated only when size or format changed, and is CPU-readable for
    /// the Map in OnAcceleratedFrame.
    /// </summary>
    private void EnsureStagingTexture(int width, int height, Format format)
    {
        if (_stagingTexture != null)
        {
            var existingDesc = _stagingTexture.Description;
            if (existingDesc.Width == width && existingDesc.Height == height && existingDesc.Format == format)
                return;
            _stagingTexture.Dispose();
        }

        _stagingTexture = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
    }

    /// <summary>
    /// Unlike Stop, this closes the lifecycle unconditionally and then also releases GPU resources:
    /// textures first, then the device interfaces, and the lease last; a failed dispose throws and
    /// leaves the remaining owners in place.
    /// </summary>
    private void CleanupAll()
    {
        using (_routePublicationGate.EnterScope())
        using (_browserLifecycleGate.EnterScope())
        {
            _running = false;
            _browserLifecycleActive = false;
            _browserLifecycleStopping = true;
            _observerAdmission.CloseAdmission();
        }

        JoinBeginFrameThreadBeforeTeardown();
        WaitForObserverNotificationsToDrain();
        WaitForBrowserCreationBeforeTeardown();

        using (_routePublicationGate.EnterScope())
        using (_browserLifecycleGate.EnterScope())
        {
            try
            {
                TeardownBrowser();
            }
            finally
            {
                _browserLifecycleStopping = false;
            }
        }

        DisposeOwned(ref _retiredFront, nameof(_retiredFront));
        DisposeOwned(ref _retiredBack, nameof(_retiredBack));
        DisposeOwned(ref _textureFront, nameof(_textureFront));
        DisposeOwned(ref _textureBack, nameof(_textureBack));
        DisposeOwned(ref _stagingTexture, nameof(_stagingTexture));
        DisposeOwned(ref _device1, nameof(_device1));
        DisposeOwned(ref _context, nameof(_context));
        DisposeOwned(ref _device, nameof(_device));
        DisposeOwned(ref _sharedDeviceLease, nameof(_sharedDeviceLease));
        _ownsDevice = false;
    }

    /// <summary>
    /// Caller holds both gates. Deferred state is cleared so no retry or failure reaches the next
    /// session, and the events are detached before the browser is disposed so late events cannot
    /// reach this engine.
    /// </summary>
    private void TeardownBrowser()
    {
        try
        {
            ResetDeferredActionRetryUnderLock();
            _deferredActionTerminalFailure = null;
            _deferredActionUnderlyingRoute = null;
            _deferredActions.Clear();
            if (_browser is { } browser)
            {
                browser.AddressChanged -= OnBrowserAddressChanged;
                browser.LoadingStateChanged -= OnLoadingStateChanged;
                DisposeOwned(ref _browser, nameof(_browser));
            }
            _browserCreation = null;
            DisposeOwned(ref _renderHandler, nameof(_renderHandler));
            DisposeOwned(ref _audioHandler, nameof(_audioHandler));
            DisposeOwned(ref _requestContext, nameof(_requestContext));
        }
        catch (Exception failure)
        {
            // Any cleanup failure becomes the sticky retirement failure and is rethrown.
            SetRetirementFailure(failure, "cef-native-owner-cleanup").Receipt.Throw();
        }
    }

    /// <summary>
    /// WaitAsync throws TimeoutException after 500 ms, which becomes a retirement failure rather
    /// than disposing a browser that is still being created.
    /// </summary>
    private void WaitForBrowserCreationBeforeTeardown()
    {
        ThrowRetirementFailure();
        try
        {
            var creation = _browserCreation;
            creation?.Completion.WaitAsync(
                TimeSpan.FromMilliseconds(500))
                .GetAwaiter().GetResult();
        }
        catch (Exception failure)
        {
            SetRetirementFailure(failure, "cef-browser-creation-retirement").Receipt.Throw();
        }
    }

    private void JoinBeginFrameThreadBeforeTeardown()
    {
        ThrowRetirementFailure();
        var producer = _beginFrameThread;
        if (producer is null)
        {
            return;
        }

        try
        {
            // A thread that was never started is not joined; the field is cleared only after a
            // successful join, so a timed-out thread stays referenced.
            if ((producer.ThreadState & System.Threading.ThreadState.Unstarted) == 0 &&
                !producer.Join(BeginFrameJoinTimeoutMilliseconds))
            {
                throw new TimeoutException(
                    "CEF begin-frame producer did not exit; native owners remain retained until process exit.");
            }
            _beginFrameThread = null;
        }
        catch (Exception failure)
        {
            SetRetirementFailure(failure, "cef-begin-frame-retirement").Receipt.Throw();
        }
    }

    private void ThrowRetirementFailure()
    {
        Volatile.Read(ref _retirementFailure)?.Receipt.Throw();
    }

    /// <summary>
    /// The first failure wins; recording any failure also marks the engine disposed and not
    /// running, so later operations stop.
    /// </summary>
    private RetirementFailure SetRetirementFailure(Exception failure, string category)
    {
        var latest = new RetirementFailure(
            ExceptionDispatchInfo.Capture(failure), category);
        var current = Interlocked.CompareExchange(
            ref _retirementFailure, latest, null) ?? latest;
        _disposed = true;
        IsRunning = false;
        return current;
    }

    /// <summary>
    /// Skipped while the operation gate is held; callers invoke it from finally blocks after
    /// releasing it. The deferred variant is used when called from the thread pool dispatch failure
    /// path.
    /// </summary>
    private void PublishRetirementFailure(bool deferNotification = false)
    {
        if (_browserOperationGate.IsHeldByCurrentThread)
        {
            return;
        }

        var failure = Volatile.Read(ref _retirementFailure);
        if (failure is null)
        {
            return;
        }

        if (deferNotification
            ? NativeResourceQuarantine.RetainDeferredNotification(
                this, failure.Receipt.SourceException, failure.Category)
            : NativeResourceQuarantine.Retain(
                this, failure.Receipt.SourceException, failure.Category))
        {
            Trace.TraceError($"[CefBrowser] Retirement failed ({failure.Category}): {failure.Receipt.SourceException}");
        }
    }

    /// <summary>
    /// The field is cleared only after a successful dispose, so an owner whose dispose threw stays
    /// referenced.
    /// </summary>
    private void DisposeOwned<T>(ref T? owner, string ownerName)
        where T : class, IDisposable
    {
        var retired = owner;
        if (retired is null)
        {
            return;
        }

        try
        {
            _disposeNativeOwner(retired);
            owner = null;
        }
        catch (Exception failure)
        {
            SetRetirementFailure(failure, "cef-native-owner-cleanup").Receipt.Throw();
        }
    }

    public void Dispose()
    {
        // Called inside a notification, Dispose is deferred and also marks the engine so no later
        // Start begins.
        if (TryDeferLifecycleOperationDuringNotification(ObserverLifecycleRequest.Dispose))
        {
            return;
        }

        try
        {
            using (_browserOperationGate.EnterScope())
            {
                ThrowRetirementFailure();
                if (_browserStartInProgress)
                {
                    _disposeRequestedDuringStart = true;
                    return;
                }

                // Repeated calls return without doing anything.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                IsRunning = false;
                CleanupAll();
                // A recorded failure stops here, so the CEF runtime reference is not released
                // while native owners are still held.
                ThrowRetirementFailure();

                if (_cefRuntimeAcquired)
                {
                    try
                    {
                        CefRuntimeManager.ReleaseEngine();
                        _cefRuntimeAcquired = false;
                    }
                    catch (Exception failure)
                    {
                        SetRetirementFailure(
                            failure, "cef-runtime-release").Receipt.Throw();
                    }

                }
            }
        }
        finally
        {
            PublishRetirementFailure();
        }
    }
    /// <summary>
    /// Pairs a snapshot with the epoch it was committed under, so notification is refused if that
    /// lifecycle has ended.
    /// </summary>
    private readonly record struct CaptureRoutePublication(
        CaptureRouteSnapshot Snapshot,
        ObserverNotificationAdmission.Epoch LifecycleEpoch);

    /// <summary>
    /// ExceptionDispatchInfo keeps the original stack when the failure is rethrown later; Category
    /// labels the teardown step that failed.
    /// </summary>
    private sealed record RetirementFailure(
        ExceptionDispatchInfo Receipt,
        string Category);
}
