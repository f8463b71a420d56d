/*
 * Runs a small Direct3D 11 render chain that displays one shared camera source, driven by repeated
 * Tick calls, and coordinates its shutdown with an external detach delegate. Tick builds the
 * device, filter compositor, frame provider and renderer on its first run, renders only while the
 * device reports a preview consumer, and reports frame and source status changes through
 * FrameStateChanged. Closing is a handshake: RequestClose and ConfirmDetached only set flags, and
 * Tick disposes the chain and completes Closed once detach is confirmed and camera GPU reads have
 * drained. DetachForShutdownAsync runs the detach, waits for Closed, then releases the source
 * lease on the UI thread; a failure or two-second timeout instead quarantines the object and keeps
 * the lease.
 */
using Avalonia.Threading;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Engine.Windows.Model3D;
using CallaVia.Studio.Services.CameraSources;

namespace CallaVia.Studio.Services;

internal sealed class CalibrationCameraGpuPreview
{
    private readonly SharedCameraSource _source;
    private readonly Func<Task> _detach;
    /// <summary>
    /// Shared retirement run, created once under _retirementLock so every concurrent shutdown
    /// caller awaits the same work.
    /// </summary>
    private Task? _retirementTask;
    /// <summary>
    /// Inner detach-and-close task exposed through NativeRetirement; it stays null until
    /// ObserveRetirementAsync has started, so the property returns null before any shutdown
    /// request.
    /// </summary>
    private Task? _nativeRetirementTask;
    private readonly TimeProvider _clock;
    private readonly Lock _retirementLock = new();
    private readonly RecordingScene _scene = new();
    /// <summary>
    /// Continuations run asynchronously so awaiters do not resume inline on the thread that
    /// completes these sources, such as the one calling Tick.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes with a result rather than a fault, so observers receive the first exception as a
    /// value; later TrySetResult calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<Exception> _failure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IDisposable? _sourceLease;
    private CameraFrameProvider? _provider;
    private CameraFilterCompositor? _filter;
    private D3D11SceneGraphRenderer? _renderer;
    private D3D11CompositorDevice? _device;
    /// <summary>
    /// These 0/1 flags use Interlocked and Volatile because RequestClose, ConfirmDetached and the
    /// detach continuations can run on threads other than the one calling Tick.
    /// </summary>
    private int _closeRequested;
    private int _detached;
    private int _detachRequested;
    /// <summary>
    /// Only Tick reads or writes these two fields; they record when the close deadline began.
    /// </summary>
    private long _closeStarted;
    private bool _closeTimerStarted;
    private bool _initialized;
    private volatile bool _terminal;
    private Exception? _detachFailure;
    private int _hasPublishedFrame;
    private int _hasEverPublishedFrame;
    /// <summary>
    /// Last bitmask seen by ObserveSourceStatus; -1 never equals a computed mask (0 to 15), so the
    /// first status check always raises FrameStateChanged.
    /// </summary>
    private int _sourceStatus = -1;

    internal CalibrationCameraGpuPreview(SharedCameraSource source, IDisposable sourceLease,
        int width, int height, Func<Task> detach, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sourceLease);
        ArgumentNullException.ThrowIfNull(detach);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Tests the low bit of each size; for example 1280x721 is rejected because 721 & 1 is 1.
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException("Calibration preview dimensions must be even.");

        _source = source;
        _sourceLease = sourceLease;
        _detach = detach;
        // The same clock drives the two-second waits and Tick's close deadline, so a substitute
        // TimeProvider controls all of these timeouts.
        _clock = clock ?? TimeProvider.System;
        Width = width;
        Height = height;
    }

    internal int Width { get; }
    internal int Height { get; }
    internal Task Ready => _ready.Task;
    internal Task Closed => _closed.Task;
    internal async Task WaitForClosedAsync()
    {
        try
        {
            // Gives the preview two seconds to close; on timeout the object is quarantined through
            // RetainUnacknowledgedDetach and the TimeoutException is rethrown.
            await Closed.WaitAsync(TimeSpan.FromSeconds(2), _clock, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (TimeoutException error)
        {
            RetainUnacknowledgedDetach(error);
            throw;
        }
    }

    internal Task NativeRetirement => Volatile.Read(ref _nativeRetirementTask)!;
    internal Task<Exception> Failure => _failure.Task;
    internal bool HasPublishedFrame => Volatile.Read(ref _hasPublishedFrame) != 0;
    internal bool HasEverPublishedFrame => Volatile.Read(ref _hasEverPublishedFrame) != 0;
    internal event Action? FrameStateChanged;
    internal bool IsTerminal => _terminal;
    internal D3D11CompositorDevice Device => _device ?? throw new InvalidOperationException("Calibration GPU preview has not initialized.");

    internal void RequestClose()
    {
        // Only sets a flag; the next Tick sees it, starts the two-second close deadline and stops
        // rendering.
        Interlocked.Exchange(ref _closeRequested, 1);
    }

    internal void ConfirmDetached()
    {
        // Marks the external detach as finished, which is the second condition Tick needs before
        // it disposes the chain.
        Volatile.Write(ref _detached, 1);
        RequestClose();
    }

    internal void ReleaseSourceAfterClose()
    {
        // Only a successful close releases the source lease. Canceled, faulted,
        // and timed-out close paths retain the native chain and camera.
        if (!_closed.Task.IsCompletedSuccessfully)
            throw new InvalidOperationException("The calibration camera is still owned by its GPU preview.");

        // Exchange makes the release happen at most once, even if several callers reach this line.
        Interlocked.Exchange(ref _sourceLease, null)?.Dispose();
    }

    internal Task DetachForShutdownAsync()
    {
        RequestClose();
        using (_retirementLock.EnterScope())
        {
            // Disposal, close-handler cleanup, and application shutdown can all
            // race. Exactly one caller starts detach/close/source-release work.
            return _retirementTask ??= ObserveRetirementAsync();
        }
    }

    private async Task ObserveRetirementAsync()
    {
        // Started before it is published, so NativeRetirement exposes the underlying work, which
        // keeps running after this wrapper times out.
        Task retirement = DetachAndCloseAsync();
        Volatile.Write(ref _nativeRetirementTask, retirement);
        try
        {
            await retirement.WaitAsync(TimeSpan.FromSeconds(2), _clock, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A timeout cannot abort the pending work safely, so quarantine the
            // still-shared chain and source instead of reusing or releasing them.
            RetainUnacknowledgedDetach(error);
            // Discarded observer that logs a later fault of the abandoned work.
            ObserveAbandonedDetachAsync(retirement);
            throw;
        }
    }

    private async Task DetachAndCloseAsync()
    {
        // Order matters: the detach delegate must finish before ConfirmDetached lets Tick dispose
        // the chain, and the lease is released only after Closed succeeds, because
        // ReleaseSourceAfterClose throws otherwise.
        await _detach().ConfigureAwait(false);
        ConfirmDetached();
        // Closed is completed only by Tick or by a failure path, so this await depends on Tick
        // continuing to run; if Closed faults, the release step below is skipped.
        await Closed.ConfigureAwait(false);
        // Release the retained source lease on the Avalonia UI thread.
        using var releaseCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await ReleaseSourceOnUiAsync(releaseCancellation.Token).ConfigureAwait(false);
    }

    internal async Task ReleaseSourceOnUiAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Send priority places the release ahead of normally queued UI work, and the caller's
            // token bounds the wait.
            await Dispatcher.UIThread.InvokeAsync(
                ReleaseSourceAfterClose,
                DispatcherPriority.Send,
                cancellationToken).GetTask().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Any failure here, including ReleaseSourceAfterClose throwing because Closed did not
            // succeed, leaves the lease held and records the object in quarantine.
            NativeResourceQuarantine.Retain(this, error, "calibration-gpu-preview");
            throw;
        }
    }

    internal void RetainUnacknowledgedDetach(Exception error)
    {
        // TrySetException succeeds only while Closed is still pending, so after a successful close
        // or an earlier failure this call does nothing and the first failure wins.
        if (_closed.TrySetException(error))
        {
            // The next Tick reads this value and quarantines the preview instead of rendering.
            Volatile.Write(ref _detachFailure, error);
            NativeResourceQuarantine.Retain(this, error, "calibration-gpu-preview");
            _failure.TrySetResult(error);
            _ready.TrySetException(error);
        }
    }

    private static async Task ObserveAbandonedDetachAsync(Task detach)
    {
        try
        {
            await detach.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            DiagnosticsLogger.Error(nameof(CalibrationCameraGpuPreview), error);
        }
    }

    internal void Tick()
    {
        // Set after a successful close or a quarantine, so every later tick returns at once.
        if (_terminal)
            return;

        // Each tick holds the shared native graphics admission for its whole run, including any
        // disposal of the chain.
        using var frameCycle = NativeModel3DGraphicsAdmission.Shared.Enter();
        try
        {
            Exception? detachFailure = Volatile.Read(ref _detachFailure);
            if (detachFailure != null)
            {
                Quarantine(detachFailure);
                return;
            }
            // Close branch: never renders; on each tick it checks for both the detach confirmation
            // and drained camera GPU reads.
            if (Volatile.Read(ref _closeRequested) != 0)
            {
                if (!_closeTimerStarted)
                {
                    _closeStarted = _clock.GetTimestamp();
                    _closeTimerStarted = true;
                }
                // A null renderer, because initialization never ran, counts as drained.
                if (Volatile.Read(ref _detached) != 0 &&
                    (_renderer?.TryDrainCameraGpuReads() ?? true))
                {
                    DisposeChain();
                    _terminal = true;
                    // Ready is canceled rather than faulted on a normal close; the call has no
                    // effect if Ready already succeeded.
                    _ready.TrySetCanceled();
                    _closed.TrySetResult();
                }
                else if (_clock.GetElapsedTime(_closeStarted) >= TimeSpan.FromSeconds(2))
                    Quarantine(new TimeoutException("Calibration GPU preview did not detach and drain before its deadline."));
                return;
            }
            // If Initialize throws, _initialized stays false and the catch below faults Ready and
            // starts a detach.
            if (!_initialized)
            {
                Initialize();
                _initialized = true;
                _ready.TrySetResult();
            }
            // A source with no frame clears the published flag even while no consumer is
            // rendering.
            if (_source.IsFrameUnavailable)
                SetFrameReady(false);
            if (_device!.HasPreviewConsumer)
            {
                using var scope = SceneFrameCycleScope.Begin(_renderer!);
                _renderer!.RenderFrame();
                _renderer.EndFrame();
                // A frame counts as published only when the renderer holds a complete camera frame
                // and the source still reports one, for example complete frame but source
                // unavailable gives false.
                SetFrameReady(_renderer.HasCompleteCameraFrame && !_source.IsFrameUnavailable);
            }
            ObserveSourceStatus();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(CalibrationCameraGpuPreview), ex);
            // The first error becomes the failure result; TrySetResult ignores later ones.
            _failure.TrySetResult(ex);
            // Once close is in flight, a render fault quarantines the preview
            // instead of starting another detach.
            if (Volatile.Read(ref _closeRequested) != 0)
            {
                Quarantine(ex);
                return;
            }
            _ready.TrySetException(ex);
            RequestClose();
            // Exchange lets only the first fault start a detach, even if a later fault reaches
            // this point.
            if (Interlocked.Exchange(ref _detachRequested, 1) == 0)
                _ = ObserveDetachAsync();
        }
    }

    private void SetFrameReady(bool ready)
    {
        if (ready)
            Volatile.Write(ref _hasEverPublishedFrame, 1);
        // Exchange returns the previous value, so FrameStateChanged fires only on a real change,
        // for example 0 to 1, and not on every tick that repeats the same state.
        if (Interlocked.Exchange(ref _hasPublishedFrame, ready ? 1 : 0) != (ready ? 1 : 0))
            FrameStateChanged?.Invoke();
    }

    private void ObserveSourceStatus()
    {
        // Packs four status facts into bits 1, 2, 4 and 8; for example, active capture with a
        // status message gives 1 | 8 = 9.
        int status = (_source.IsCaptureActive ? 1 : 0) |
            (_source.IsFrameUnavailable ? 2 : 0) |
            (_source.InitializationFailure == null ? 0 : 4) |
            (_source.StatusMessage == null ? 0 : 8);
        if (status != _sourceStatus)
        {
            _sourceStatus = status;
            FrameStateChanged?.Invoke();
        }
    }

    private async Task ObserveDetachAsync()
    {
        try
        {
            // Runs the shared retirement; a stored failure makes the next Tick quarantine the
            // preview.
            await DetachForShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            Volatile.Write(ref _detachFailure, error);
        }
    }

    private void Initialize()
    {
        _device = new D3D11CompositorDevice();
        // A device failure throws into Tick's catch, which faults Ready and starts a detach.
        if (!_device.TryInitialize(Width, Height))
            throw new InvalidOperationException("Calibration GPU preview initialization failed.");
        _filter = new CameraFilterCompositor(_device);
        // Gives the provider the source only through the wrapper's lease and telemetry interfaces,
        // each forwarding to the shared source unchanged.
        var neutralSource = new NeutralSource(_source);
        // Color range and BT.709 flags are read through lambdas, so the provider sees the source's
        // current values each time it asks.
        _provider = new CameraFrameProvider(_source.DeviceId,
            () => neutralSource,
            () => neutralSource.FrameVersion,
            () => GpuFilterParams.Default,
            () => _source.CurrentIsFullRange,
            () => _source.CurrentIsBt709,
            null,
            null,
            neutralSource,
            isFrameUnavailableGetter: () => _source.IsFrameUnavailable);
        // One visible, fully opaque scene item with id 1 carries the camera video across the whole
        // preview area.
        _scene.AddItem(1, new SceneItem(1)
        {
            Visible = true,
            Opacity = 1f,
            Video = _provider,
            Bounds = new RectF(0, 0, Width, Height),
            Stretch = 3
        });
        _renderer = new D3D11SceneGraphRenderer(
            _scene,
            _device,
            _filter,
            Width,
            Height,
            Width,
            Height);
        _renderer.ConfigureAuxiliaryPreview();
    }

    private void DisposeChain()
    {
        // Unbinds pipeline views first, then disposes the renderer, provider and filter before the
        // device they all use; each field is set to null, so a repeated call does nothing.
        _device?.UnbindPipelineViews();
        _renderer?.Dispose();
        _renderer = null;
        _provider?.Dispose();
        _provider = null;
        _filter?.Dispose();
        _filter = null;
        _device?.Dispose();
        _device = null;
    }

    internal void Quarantine(Exception error)
    {
        // Unlike a successful close, quarantine keeps the native chain alive, and because Closed
        // faults, ReleaseSourceAfterClose will refuse to release the lease.
        NativeResourceQuarantine.Retain(this, error, "calibration-gpu-preview");
        _failure.TrySetResult(error);
        _terminal = true;
        _ready.TrySetException(error);
        _closed.TrySetException(error);
    }

    /// <summary>
    /// Forwards every member straight to the shared camera source.
    /// </summary>
    private sealed class NeutralSource(SharedCameraSource source) : ICameraFrameLeaseSource,
        ICameraD3D11FrameLeaseSource, ICameraPathTelemetrySource
    {
        public long FrameVersion => source.FrameVersion;
        public long D3D11FrameVersion => source.D3D11FrameVersion;
        public CameraGpuRouteSnapshot GpuRoute => source.GpuRoute;

        public CameraGpuPathTelemetry GpuTelemetry => source.GpuTelemetry;

        public CameraGpuPathSnapshot GetGpuPathSnapshot() => source.GetGpuPathSnapshot();

        public bool TryEnterFrameRead(long version, out CameraFrameReadAccess access) =>
            source.TryEnterFrameRead(version, out access);
        public bool TryEnterD3D11FrameRead(long version, in CameraD3D11DeviceBinding binding,
            out CameraD3D11FrameReadAccess access) =>
            source.TryEnterD3D11FrameRead(version, in binding, out access);
        /// <summary>
        /// Explicit interface implementation routes interface calls to the public method above.
        /// </summary>
        bool ICameraD3D11FrameLeaseSource.TryEnterD3D11FrameRead(
            long expectedFrameVersion, in CameraD3D11DeviceBinding consumerBinding,
            out CameraD3D11FrameReadAccess access) =>
            TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);
    }
}
