/*
 * Runs a touchscreen calibration session in a window placed on one monitor. When the window opens
 * it captures a surface descriptor and lays out a cols×rows grid of targets. It accepts one touch
 * per target, and only from the board id frozen at construction, whether the touch arrives as an
 * Avalonia pointer event or as a physical contact from the tracker. Each sample is checked against
 * partial grid topology; after the last one, board and surface are rechecked before the grid is
 * computed and applied. An optional camera background prefers a GPU compositor preview, and
 * closing waits until that preview is retired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.Input;
using Monitor = CallaVia.Studio.Camera.Monitor;

namespace CallaVia.Studio.Controls
{
    /// <summary>
    /// Fullscreen overlay for the touchscreen calibration flow.
    ///
    /// Shows a grid of calibration targets (optionally over a live camera
    /// preview), records one touch per target from the assigned board,
    /// validates the touched grid and applies the resulting calibration.
    /// </summary>
    public partial class CalibrationOverlay : Window, ICalibrationSession
    {
        private readonly ITouchCalibrationService _calibrationService;
        private readonly AppSettings _appSettings;
        private readonly IPointerSourceTracker _pointerSourceTracker;
        /// <summary>
        /// Optional broker. When it is set, OnOpened holds its routing for the assigned board and
        /// OnClosed releases it, and its status drives the broker label and the check button.
        /// </summary>
        internal WindowsTouchBrokerClient? TouchBroker { get; set; }
        private readonly int _cols;
        private readonly int _rows;
        /// <summary>
        /// Holds the monitor Path, which the constructor requires to be non-blank.
        /// </summary>
        private readonly string _monitorId;
        /// <summary>
        /// Board id frozen at construction. IsFrozenBoardIdentityCurrent compares live settings
        /// against it, so a reassignment mid-session stops every acceptance path.
        /// </summary>
        private readonly string _boardInputDeviceId;
        private readonly Monitor _targetMonitor;
        private readonly string? _backgroundCameraDeviceId;
        private readonly FrameSourceService? _frameSourceService;
        /// <summary>
        /// Injected so descriptor capture can be replaced; the public constructor passes
        /// CreateProductionSurfaceDescriptor. It is called on open, at finish and on every screen
        /// change.
        /// </summary>
        private readonly Func<Monitor, Avalonia.Controls.Screens?, CalibrationSurfaceDescriptor?> _surfaceDescriptorProvider;
        /// <summary>
        /// Targets in window coordinates, empty until OnOpened fills them. _touchedPoints holds
        /// samples in screen pixels, and _currentIndex always equals its count because every path
        /// that changes one changes the other.
        /// </summary>
        private Point[] _expectedPoints = [];
        private readonly List<Point> _touchedPoints = [];
        /// <summary>
        /// Pointers bound through the tracker, keyed by Id. The stored reference is compared by
        /// identity, so a recycled Id on a new pointer object completes the old binding first.
        /// </summary>
        private readonly Dictionary<int, Avalonia.Input.IPointer> _boundPointers = [];
        internal bool CanRetrySave { get; private set; }
        private int _currentIndex;
        /// <summary>
        /// Id of the one contact allowed to produce the next sample, null between touches. Undo,
        /// restart and save retry refuse to run while it is set.
        /// </summary>
        private int? _activeCalibrationPointerId;
        private bool _isPointerSourceAttached;
        private bool _isScreensChangedAttached;
        private IDisposable? _physicalPointerCapture;
        private CalibrationSurfaceDescriptor? _surfaceDescriptor;
        private string? _surfaceDescriptorRejectionReason;
        private string? _lastCalibrationFailure;
        private string? _lastCameraPreviewFailure;
        /// <summary>
        /// Volatile because frame-arrival callbacks and thread-pool reads see it while the UI
        /// thread swaps it.
        /// </summary>
        private volatile SharedCameraSource? _backgroundCameraSource;
        private IDisposable? _backgroundCameraPreviewLease;
        private DispatcherTimer? _cameraPreviewTimer;
        /// <summary>
        /// 0/1 flags changed with Interlocked. Running gates all preview work, Queued allows at
        /// most one posted ProcessCameraPreviewUpdateAsync, and Pending records frames that arrive
        /// while one is queued, so they cause one rerun rather than one per frame.
        /// </summary>
        private int _cameraPreviewRunning;
        private int _cameraPreviewUpdateQueued;
        private int _cameraPreviewUpdatePending;
        /// <summary>
        /// Cancels the start path on stop. It is disposed only at the end of
        /// RetireCameraPreviewAsync, after every task that reads its token has been awaited.
        /// </summary>
        private readonly CancellationTokenSource _cameraPreviewCancellation = new();
        private readonly TimeProvider _cameraPreviewClock;
        /// <summary>
        /// Set by CloseAsync, so the next OnClosing lets the window close without waiting on the
        /// preview again.
        /// </summary>
        private bool _cameraPreviewUiCloseAuthorized;
        private Task? _cameraPreviewReadTask;
        private Task _cameraPreviewStartTask = Task.CompletedTask;
        private Task? _cameraPreviewStopTask;
        private Task? _cameraPreviewRetirementTask;
        private bool _closeAfterPreviewStopRequested;
        /// <summary>
        /// Reused buffers for BGRA output, NV12 converted from other formats, and rotated NV12.
        /// Each is reallocated only when the required length changes.
        /// </summary>
        private byte[] _cameraPreviewPixels = Array.Empty<byte>();
        private byte[] _cameraPreviewNv12 = Array.Empty<byte>();
        private byte[] _cameraPreviewUpright = Array.Empty<byte>();
        private WriteableBitmap? _cameraPreviewBitmap;
        private ICameraD3D11FrameReader? _d3d11CameraReadback;
        private string? _cameraPreviewStatus;
        private Ellipse? _crosshairOuter;
        private Ellipse? _crosshairInner;
        private Line? _crosshairH;
        private Line? _crosshairV;
        private bool _cameraPreviewUsesCpuFallback;
        private CalibrationCameraGpuPreview? _gpuCameraPreview;
        private Task? _gpuCameraAttachTask;
        private Action? _gpuCameraStatusUpdate;
        /// <summary>
        /// Last readiness resolved for the GPU preview. UpdateGpuCameraPreviewStatus treats 1, 2
        /// and 3 specially and treats anything else, including the starting -1, as starting.
        /// </summary>
        private int _gpuCameraStatus = -1;
        /// <summary>
        /// Set to 1 while an UpdateGpuCameraPreviewStatus is posted, which coalesces bursts of
        /// status changes.
        /// </summary>
        private int _gpuCameraStatusQueued;

        /// <summary>
        /// Production entry point. It forwards to the internal constructor with
        /// CreateProductionSurfaceDescriptor and the system clock.
        /// </summary>
        public CalibrationOverlay(
            ITouchCalibrationService calibrationService,
            AppSettings appSettings,
            IPointerSourceTracker pointerSourceTracker,
            Monitor targetMonitor,
            int cols = 3,
            int rows = 2,
            string? backgroundCameraDeviceId = null,
            FrameSourceService? frameSourceService = null)
            : this(calibrationService, appSettings, pointerSourceTracker, targetMonitor,
                CreateProductionSurfaceDescriptor, cols, rows,
                backgroundCameraDeviceId, frameSourceService)
        {
        }

        internal CalibrationOverlay(
            ITouchCalibrationService calibrationService,
            AppSettings appSettings,
            IPointerSourceTracker pointerSourceTracker,
            Monitor targetMonitor,
            Func<Monitor, Avalonia.Controls.Screens?, CalibrationSurfaceDescriptor?> surfaceDescriptorProvider,
            int cols = 3,
            int rows = 2,
            string? backgroundCameraDeviceId = null,
            FrameSourceService? frameSourceService = null,
            TimeProvider? previewClock = null)
        {
            ArgumentNullException.ThrowIfNull(calibrationService);
            ArgumentNullException.ThrowIfNull(appSettings);
            ArgumentNullException.ThrowIfNull(pointerSourceTracker);
            ArgumentNullException.ThrowIfNull(targetMonitor);
            ArgumentNullException.ThrowIfNull(surfaceDescriptorProvider);
            // Both dimensions need at least two, because GenerateExpectedPoints divides by cols-1
            // and rows-1. The default 3×2 grid has six targets.
            if (cols < 2)
                throw new ArgumentOutOfRangeException(nameof(cols), cols, "Calibration grid needs at least two columns.");
            if (rows < 2)
                throw new ArgumentOutOfRangeException(nameof(rows), rows, "Calibration grid needs at least two rows.");
            // Position is set below from these pixel bounds, so an empty rectangle is refused
            // here.
            if (targetMonitor.Rect.Width <= 0 || targetMonitor.Rect.Height <= 0)
                throw new ArgumentException("Calibration monitor must have positive pixel bounds.", nameof(targetMonitor));
            if (string.IsNullOrWhiteSpace(targetMonitor.Path))
                throw new ArgumentException("Calibration monitor must expose a strong physical Path.", nameof(targetMonitor));
            // Calibration data is stamped with this id, so a session without an assigned board
            // cannot start.
            if (string.IsNullOrWhiteSpace(appSettings.BoardInputDeviceId))
                throw new ArgumentException("Calibration requires an assigned physical board input device.", nameof(appSettings));

            _calibrationService = calibrationService;
            _appSettings = appSettings;
            _pointerSourceTracker = pointerSourceTracker;
            _cols = cols;
            _rows = rows;
            _monitorId = targetMonitor.Path;
            _boardInputDeviceId = appSettings.BoardInputDeviceId;
            _surfaceDescriptorProvider = surfaceDescriptorProvider;
            _cameraPreviewClock = previewClock ?? TimeProvider.System;
            // Blank camera ids become null, which StartCameraPreviewAsync reads as no camera
            // background.
            _backgroundCameraDeviceId = string.IsNullOrWhiteSpace(backgroundCameraDeviceId)
                ? null
                : backgroundCameraDeviceId;
            _frameSourceService = frameSourceService;
            // Copies the monitor's fields into a new instance, so later edits to the caller's
            // object do not change what the descriptor provider receives.
            _targetMonitor = new Monitor
            {
                Name = targetMonitor.Name,
                FriendlyName = targetMonitor.FriendlyName,
                Path = targetMonitor.Path,
                Rect = targetMonitor.Rect,
                Primary = targetMonitor.Primary
            };
            InitializeComponent();
            // Registered on the tunnel with handledEventsToo, so Escape still reaches
            // OnCalibrationEscape even when a child marked the key handled.
            AddHandler(InputElement.KeyDownEvent, OnCalibrationEscape, RoutingStrategies.Tunnel, true);

            // Manual placement puts the window's top-left corner at the monitor's pixel origin.
            // ToScreenPixels relies on Position to map window points into the same screen space as
            // physical contacts.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(targetMonitor.Rect.X, targetMonitor.Rect.Y);
            // Tunnel handlers with handledEventsToo see every press and release before children
            // do; the handlers mark them handled.
            AddHandler(InputElement.PointerPressedEvent, OnCalibrationPointerPressed, RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.PointerReleasedEvent, OnCalibrationPointerReleased, RoutingStrategies.Tunnel, true);
            // Losing capture ends the pointer binding just as a release would, but records no
            // sample.
            AddHandler(InputElement.PointerCaptureLostEvent, OnCalibrationPointerCaptureLost,
                RoutingStrategies.Direct, true);
        }

        internal string TargetMonitorId => _monitorId;
        internal int CollectedPointCount => _touchedPoints.Count;
        /// <summary>
        /// Null once every target has a sample, and also before points are generated, since the
        /// array is empty until then.
        /// </summary>
        internal Point? CurrentTarget
        {
            get
            {
                var targets = CurrentTargets();
                return _currentIndex < targets.Length ? targets[_currentIndex] : null;
            }
        }
        internal string? SurfaceDescriptorRejectionReason => _surfaceDescriptorRejectionReason;

        /// <summary>
        /// Order matters here. The descriptor must exist before GenerateExpectedPoints, which
        /// throws without it, and the tracker is attached before targets are shown. If the
        /// descriptor cannot be captured, the method returns early with no targets, no pointer
        /// attachment and no camera, so the window only shows the unavailable message.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            if (!TryCaptureSurfaceDescriptor(out _surfaceDescriptor) || _surfaceDescriptor is null)
            {
                _lastCalibrationFailure = _surfaceDescriptorRejectionReason
                    ?? "Display surface descriptor is unavailable.";
                DiagnosticsLogger.Warn(nameof(CalibrationOverlay), _lastCalibrationFailure);
                SetInstructionText(GetLocalizedString("CalibrationOverlay_DisplayUnavailable"));
                return;
            }
            if (Screens is not null)
            {
                Screens.Changed += OnScreensChanged;
                _isScreensChangedAttached = true;
            }
            try
            {
                // Contact capture comes before Attach. If either throws, the capture is disposed
                // and _isPointerSourceAttached stays false, which makes the press handler ignore
                // all input.
                _physicalPointerCapture = _pointerSourceTracker.CapturePhysicalPointerContacts(OnPhysicalPointerContact);
                _pointerSourceTracker.Attach(this);
                _isPointerSourceAttached = true;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
                _physicalPointerCapture?.Dispose();
                _physicalPointerCapture = null;
                SetInstructionText(GetLocalizedString("CalibrationOverlay_PointerAttachFailed"));
            }
            // Bounds are read here, after opening, so the grid uses the laid-out window size.
            GenerateExpectedPoints();
            CreateCrosshairVisuals();
            // The task is stored rather than awaited. RetireCameraPreviewAsync awaits it before
            // disposing anything the start path may still assign.
            _cameraPreviewStartTask = StartCameraPreviewAsync();
            ShowCurrentPoint();

            if (TouchBroker != null)
                TouchBroker.StatusChanged += OnTouchBrokerStatusChanged;
            TouchBroker?.HoldRoutingForCalibration(_boardInputDeviceId);
            // Called once directly, so the broker label and button show the current status even if
            // no change event follows.
            OnTouchBrokerStatusChanged(this, EventArgs.Empty);
        }

        internal string? LastCalibrationFailure => _lastCalibrationFailure;

        /// <summary>
        /// Teardown mirrors OnOpened: broker routing is released and the screen and pointer hooks
        /// are removed. The bound pointers are copied into a new list first because
        /// CompleteBoundPointer removes entries from the dictionary being iterated.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (TouchBroker != null)
                TouchBroker.StatusChanged -= OnTouchBrokerStatusChanged;
            TouchBroker?.ReleaseCalibrationRouting();
            if (_isScreensChangedAttached && Screens is not null)
            {
                Screens.Changed -= OnScreensChanged;
                _isScreensChangedAttached = false;
            }
            foreach (var pointer in new List<Avalonia.Input.IPointer>(_boundPointers.Values))
                CompleteBoundPointer(pointer);
            _physicalPointerCapture?.Dispose();
            _physicalPointerCapture = null;
            // Detach runs only when Attach succeeded. A failure is logged so the rest of closing
            // still runs.
            if (_isPointerSourceAttached)
            {
                try { _pointerSourceTracker.Detach(this); }
                catch (Exception exception) { DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception); }
                _isPointerSourceAttached = false;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Any close not authorized by CloseAsync first starts or reuses the preview stop. Until
        /// that task finishes successfully, the close is cancelled and one deferred close is
        /// posted; the flag stops repeated close requests from posting more. A faulted stop also
        /// cancels here, and the deferred CloseAsync then closes anyway in its finally block.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_cameraPreviewUiCloseAuthorized)
            {
                base.OnClosing(e);
                return;
            }
            _cameraPreviewStopTask ??= StopCameraPreviewAsync();
            if (!_cameraPreviewStopTask.IsCompletedSuccessfully)
            {
                e.Cancel = true;
                if (!_closeAfterPreviewStopRequested)
                {
                    _closeAfterPreviewStopRequested = true;
                    Dispatcher.UIThread.Post(() => _ = CompleteDeferredCloseAsync());
                }
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Awaits the single shared stop task, then authorizes and closes even if stopping threw,
        /// so OnClosing passes straight through next time. IsVisible skips Close on a window that
        /// is no longer shown.
        /// </summary>
        internal async Task CloseAsync()
        {
            try
            {
                await (_cameraPreviewStopTask ??= StopCameraPreviewAsync());
            }
            finally
            {
                _cameraPreviewUiCloseAuthorized = true;
                if (IsVisible)
                    Close();
            }
        }

        Task ICalibrationSession.CloseAsync() => CloseAsync();

        /// <summary>
        /// Preview readiness waits use the preview cancellation token, so stopping the preview ends
        /// the wait instead of leaving it pending.
        /// </summary>
        internal Task WaitForCameraPreviewReadyAsync(Task ready) =>
            ready.WaitAsync(_cameraPreviewCancellation.Token);

        /// <summary>
        /// Fire-and-forget wrapper for the posted close. Exceptions from CloseAsync, such as a stop
        /// timeout, are logged rather than left unobserved.
        /// </summary>
        private async Task CompleteDeferredCloseAsync()
        {
            try
            {
                await CloseAsync();
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
            }
        }

        /// <summary>
        /// Without a camera id or frame source the preview never runs and Running stays 0.
        /// Otherwise the GPU path is tried first, and only if it returns false does the CPU path
        /// acquire its own lease. Cancellation during stop ends the method quietly; other
        /// acquisition failures show the unavailable text only while the preview is still running.
        /// </summary>
        private async Task StartCameraPreviewAsync()
        {
            if (string.IsNullOrWhiteSpace(_backgroundCameraDeviceId) || _frameSourceService is null)
                return;
            Volatile.Write(ref _cameraPreviewRunning, 1);
            try
            {
                if (await TryStartGpuCameraPreviewAsync())
                    return;
                _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (_cameraPreviewCancellation.IsCancellationRequested) { return; }
            try
            {
                _backgroundCameraPreviewLease = await _frameSourceService.AcquireCalibrationCameraPreviewAsync(
                    _backgroundCameraDeviceId,
                    _cameraPreviewCancellation.Token);
                _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
                when (_cameraPreviewCancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
                if (Volatile.Read(ref _cameraPreviewRunning) != 0)
                {
                    SetCameraPreviewStatus(
                        GetLocalizedString("CalibrationOverlay_CameraUnavailable"));
                }
                return;
            }
            // A null lease still goes on to look up the source, but with the unavailable text
            // shown.
            SetCameraPreviewStatus(_backgroundCameraPreviewLease is null
                ? GetLocalizedString("CalibrationOverlay_CameraUnavailable")
                : GetLocalizedString("CalibrationOverlay_CameraStarting"));
            // If the source is not registered yet, a 250 ms timer polls for it. Otherwise a first
            // read is queued without waiting for the next frame event.
            SetCameraPreviewSource(_frameSourceService.TryGetCameraSource(_backgroundCameraDeviceId));
            if (_backgroundCameraSource is null)
                StartCameraPreviewPolling();
            else QueueCameraPreviewUpdate();
        }

        /// <summary>
        /// Clears Running first, so frame callbacks and queued updates stop producing work. Then it
        /// cancels the start, asks the GPU preview to close, drops the polling timer and
        /// unsubscribes from the source before emptying the image. Retirement is created once and
        /// awaited for at most two seconds on the injected clock.
        /// </summary>
        private async Task StopCameraPreviewAsync()
        {
            Volatile.Write(ref _cameraPreviewRunning, 0);
            _cameraPreviewCancellation.Cancel();
            Volatile.Read(ref _gpuCameraPreview)?.RequestClose();
            if (_cameraPreviewTimer is not null)
            {
                _cameraPreviewTimer.Stop();
                _cameraPreviewTimer.Tick -= OnCameraPreviewTimerTick;
                _cameraPreviewTimer = null;
            }
            SetCameraPreviewSource(null);
            if (this.FindControl<Image>("CameraBackgroundImage") is { } image)
                image.Source = null;

            _cameraPreviewRetirementTask ??= RetireCameraPreviewAsync();
            try
            {
                await _cameraPreviewRetirementTask.WaitAsync(
                    TimeSpan.FromSeconds(2),
                    _cameraPreviewClock);
            }
            catch (Exception exception)
            {
                // On timeout or failure, the GPU preview and this window go to quarantine so their
                // native resources are kept alive. The late retirement is still observed so its
                // exception is logged, and the exception is rethrown to CloseAsync.
                Volatile.Read(ref _gpuCameraPreview)?.RetainUnacknowledgedDetach(exception);
                NativeResourceQuarantine.Retain(
                    this,
                    exception,
                    "calibration-overlay-preview");
                ObserveLateCameraPreviewRetirementAsync(_cameraPreviewRetirementTask);
                throw;
            }
        }

        /// <summary>
        /// GPU shutdown starts at once but is awaited only after the start and attach tasks settle.
        /// The read task is awaited before the CPU resources it uses are disposed, and the
        /// cancellation source is disposed last because every task above may read its token.
        /// Failures in the start, attach and read tasks are logged and do not stop the disposals.
        /// </summary>
        private async Task RetireCameraPreviewAsync()
        {
            var gpuRetirement = StopGpuCameraPreviewAsync();
            try { await _cameraPreviewStartTask; }
            catch (Exception exception) { DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception); }
            if (_gpuCameraAttachTask is { } attach)
            {
                try { await attach; }
                catch (Exception exception) { DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception); }
            }
            await gpuRetirement;
            if (_cameraPreviewReadTask is { } completed)
            {
                try { await completed; }
                catch (Exception exception) { DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception); }
            }
            _backgroundCameraPreviewLease?.Dispose();
            _backgroundCameraPreviewLease = null;
            _d3d11CameraReadback?.Dispose();
            _d3d11CameraReadback = null;
            _cameraPreviewBitmap?.Dispose();
            _cameraPreviewBitmap = null;
            _cameraPreviewPixels = Array.Empty<byte>();
            _cameraPreviewCancellation.Dispose();
        }

        /// <summary>
        /// Keeps an abandoned retirement task observed, so a later failure is logged instead of
        /// going unobserved.
        /// </summary>
        private static async Task ObserveLateCameraPreviewRetirementAsync(Task retirement)
        {
            try { await retirement; }
            catch (Exception exception) { DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception); }
        }

        /// <summary>
        /// Stops polling once a source is known. The tick that first finds one also queues an
        /// immediate read.
        /// </summary>
        private void OnCameraPreviewTimerTick(object? sender, EventArgs e)
        {
            if (_backgroundCameraSource is not null)
            {
                StopCameraPreviewPolling();
                return;
            }
            SetCameraPreviewSource(_frameSourceService?.TryGetCameraSource(_backgroundCameraDeviceId));
            if (_backgroundCameraSource is not null)
            {
                StopCameraPreviewPolling();
                QueueCameraPreviewUpdate();
            }
        }

        /// <summary>
        /// Does nothing if a timer already exists. Background priority keeps polling below
        /// rendering and input work.
        /// </summary>
        private void StartCameraPreviewPolling()
        {
            if (_cameraPreviewTimer is not null) return;
            _cameraPreviewTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _cameraPreviewTimer.Tick += OnCameraPreviewTimerTick;
            _cameraPreviewTimer.Start();
        }

        private void StopCameraPreviewPolling()
        {
            if (_cameraPreviewTimer is null) return;
            _cameraPreviewTimer.Stop();
            _cameraPreviewTimer.Tick -= OnCameraPreviewTimerTick;
            _cameraPreviewTimer = null;
        }

        /// <summary>
        /// Moves the FrameArrived subscription to the new source. Passing the same instance does
        /// nothing, and passing null only unsubscribes.
        /// </summary>
        private void SetCameraPreviewSource(SharedCameraSource? source)
        {
            if (ReferenceEquals(_backgroundCameraSource, source)) return;
            if (_backgroundCameraSource is not null)
                _backgroundCameraSource.FrameArrived -= OnCameraPreviewFrameArrived;
            _backgroundCameraSource = source;
            if (_backgroundCameraSource is not null)
                _backgroundCameraSource.FrameArrived += OnCameraPreviewFrameArrived;
        }

        /// <summary>
        /// Raised from the camera side; checking Running means frames after a stop create no work.
        /// </summary>
        private void OnCameraPreviewFrameArrived()
        {
            if (Volatile.Read(ref _cameraPreviewRunning) == 0) return;
            QueueCameraPreviewUpdate();
        }

        /// <summary>
        /// With a GPU preview active, only its status is refreshed and no CPU readback is queued.
        /// Otherwise Pending is set before the checks so a request during a queued update is
        /// remembered, and the Queued exchange lets only the first caller post. Example: three
        /// frames during one read set Pending three times but cause one follow-up read.
        /// </summary>
        private void QueueCameraPreviewUpdate()
        {
            if (TryQueueGpuCameraStatus()) return;
            Interlocked.Exchange(ref _cameraPreviewUpdatePending, 1);
            if (Volatile.Read(ref _cameraPreviewRunning) == 0 ||
                Interlocked.Exchange(ref _cameraPreviewUpdateQueued, 1) != 0)
                return;
            Dispatcher.UIThread.Post(() => _ = ProcessCameraPreviewUpdateAsync(),
                DispatcherPriority.Render);
        }

        /// <summary>
        /// Clears Pending before reading, so frames during the read trigger a rerun. The read runs
        /// on the thread pool and its task is kept so retirement can await it. Publishing and
        /// status changes happen on the UI thread after the await, and Running is rechecked because
        /// stop may have run meanwhile.
        /// </summary>
        private async Task ProcessCameraPreviewUpdateAsync()
        {
            try
            {
                Interlocked.Exchange(ref _cameraPreviewUpdatePending, 0);
                if (Volatile.Read(ref _cameraPreviewRunning) == 0) return;
                if (_backgroundCameraSource is not { } source) return;
                var readTask = Task.Run(() => ReadCameraPreview(source));
                _cameraPreviewReadTask = readTask;
                var frame = await readTask;
                if (Volatile.Read(ref _cameraPreviewRunning) == 0) return;
                if (frame.Pixels is not null) PublishCameraPreview(frame);
                // Only a change in the failure text is logged, so a persistent failure is reported
                // once rather than on every frame.
                if (!string.Equals(frame.Failure, _lastCameraPreviewFailure, StringComparison.Ordinal))
                {
                    _lastCameraPreviewFailure = frame.Failure;
                    if (!string.IsNullOrEmpty(frame.Failure))
                        DiagnosticsLogger.Warn(
                            nameof(CalibrationOverlay),
                            "Camera preview unavailable: " + frame.Failure);
                }
                SetCameraPreviewStatus(frame.StatusKey is null
                    ? null
                    : GetLocalizedString(frame.StatusKey));
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
                if (Volatile.Read(ref _cameraPreviewRunning) != 0)
                    SetCameraPreviewStatus(GetLocalizedString("CalibrationOverlay_CameraReadbackFailed"));
            }
            finally
            {
                // Queued is cleared before Pending is checked, so a frame that set Pending during
                // this run reposts exactly once.
                Interlocked.Exchange(ref _cameraPreviewUpdateQueued, 0);
                if (Volatile.Read(ref _cameraPreviewUpdatePending) != 0)
                    QueueCameraPreviewUpdate();
            }
        }

        /// <summary>
        /// Runs on the thread pool. A valid GPU frame is preferred and read back to CPU memory
        /// through a lazily created reader bound to a snapshot of the current GPU device; otherwise
        /// the latest CPU frame is used. Each read sits between Enter and Exit calls with the frame
        /// identity, and the finally blocks exit even if conversion throws. With no frame, the
        /// status message or capture state chooses the status key.
        /// </summary>
        internal CalibrationPreviewFrame ReadCameraPreview(SharedCameraSource source)
        {
            if (source.TryEnterLatestD3D11FrameRead(out var d3d11) && d3d11.IsValid)
            {
                var identity = d3d11.Identity;
                try
                {
                    _d3d11CameraReadback ??= CameraSourceRegistry.CreateD3D11FrameReader();
                    var deviceSnapshot = GpuDeviceProvider.Current;
                    var device = new CameraD3D11DeviceBinding(
                        deviceSnapshot.DevicePointer,
                        deviceSnapshot.ContextPointer,
                        deviceSnapshot.AdapterLuid,
                        deviceSnapshot.Epoch);
                    // This detail remains only when no reader could be created. TryRead assigns
                    // its out parameter whenever it is called.
                    var failureDetail = "GPU-кадры камеры на этой платформе не читаются.";
                    if (_d3d11CameraReadback is not null &&
                        _d3d11CameraReadback.TryRead(
                            ref d3d11,
                            ref device,
                            out var readback,
                            out failureDetail))
                    {
                        return PreviewFromCpuFrame(
                            readback.Data,
                            readback.Width,
                            readback.Height,
                            readback.Stride,
                            readback.Surface,
                            d3d11.Rotation);
                    }
                    return new CalibrationPreviewFrame(
                        null, 0, 0,
                        "CalibrationOverlay_CameraReadbackFailed",
                        failureDetail);
                }
                finally { d3d11.Owner.ExitD3D11FrameRead(in identity); }
            }
            else if (source.TryEnterLatestCpuFrameRead(out var lease) && lease.IsValid)
            {
                var identity = lease.Identity;
                try
                {
                    return PreviewFromCpuFrame(lease.Data, lease.Width, lease.Height, lease.Stride,
                        lease.SurfaceDescriptor, lease.Rotation);
                }
                finally { lease.Owner.ExitFrameRead(in identity); }
            }
            var message = source.StatusMessage;
            if (!string.IsNullOrEmpty(message))
            {
                return new CalibrationPreviewFrame(
                    null, 0, 0,
                    "CalibrationOverlay_CameraReadbackFailed",
                    message);
            }
            // No frame and no message: an active capture means waiting for the first frame, and an
            // inactive one means still starting.
            return new CalibrationPreviewFrame(
                null, 0, 0,
                source.IsCaptureActive
                    ? "CalibrationOverlay_CameraWaitingForFrame"
                    : "CalibrationOverlay_CameraStarting");
        }

        /// <summary>
        /// Every path ends in NV12 and then BGRA. Unrotated NV12 is read in place with its own
        /// stride, while rotated NV12 is first wrapped in a span of exactly the required byte
        /// count. Other formats are converted into the reused NV12 buffer before rotating or
        /// converting. Layouts whose size or conversion is unknown return the unknown-readback
        /// status with no pixels.
        /// </summary>
        internal unsafe CalibrationPreviewFrame PreviewFromCpuFrame(
            nint data,
            int width,
            int height,
            int stride,
            CallaVia.Studio.Core.Media.VideoSurfaceDescriptor surface,
            CallaVia.Studio.Core.Media.VideoRotation rotation)
        {
            // The desktop preview image is software BGRA, so it decodes by hand.
            // NV12 planes carry explicit MF_MT_VIDEO_PRIMARIES/MF_MT_VIDEO_NOMINAL_RANGE
            // stamps: treating a BT.709 feed as BT.601 skews blue->red and
            // green->cyan. Unstamped stays BT.601/limited.
            var (isFullRange, isBt709) = surface.IsSpecified
                ? Core.Media.CpuVideoFrameConverter.PlaneColorOf(surface)
                : (false, false);
            if (surface.PixelFormat == CallaVia.Studio.Core.Media.VideoPixelFormat.Nv12)
            {
                if (rotation == CallaVia.Studio.Core.Media.VideoRotation.None)
                    return ConvertPreviewImageFromNv12((byte*)data, width, height, stride, isFullRange, isBt709);
                if (!Core.Media.CpuVideoFrameLayout.TryGetRequiredBytes(width, height, stride, surface, out var nv12Bytes))
                {
                    return new CalibrationPreviewFrame(
                        null, 0, 0,
                        "CalibrationOverlay_CameraReadbackUnknown");
                }
                return TurnUprightAndConvert(
                    new ReadOnlySpan<byte>((void*)data, nv12Bytes),
                    width, height, stride, rotation, isFullRange, isBt709);
            }
            if (!Core.Media.CpuVideoFrameConverter.CanConvertToNv12(surface) ||
                !Core.Media.CpuVideoFrameLayout.TryGetRequiredBytes(width, height, stride, surface, out var sourceBytes))
            {
                return new CalibrationPreviewFrame(
                    null, 0, 0,
                    "CalibrationOverlay_CameraReadbackUnknown");
            }
            // Converted NV12 is tightly packed, so the width is passed as its stride below.
            var nv12Length = Core.Media.CpuVideoFrameConverter.Nv12Bytes(width, height);
            if (_cameraPreviewNv12.Length != nv12Length)
                _cameraPreviewNv12 = new byte[nv12Length];
            Core.Media.CpuVideoFrameConverter.ConvertToNv12(
                new ReadOnlySpan<byte>((void*)data, sourceBytes),
                width,
                height,
                stride,
                surface,
                _cameraPreviewNv12);
            if (rotation != CallaVia.Studio.Core.Media.VideoRotation.None)
            {
                return TurnUprightAndConvert(
                    _cameraPreviewNv12, width, height, width, rotation, isFullRange, isBt709);
            }
            fixed (byte* pixels = _cameraPreviewNv12)
                return ConvertPreviewImageFromNv12(pixels, width, height, width, isFullRange, isBt709);
        }

        /// <summary>
        /// Draws a rotated camera capture after NV12 has been rotated as one
        /// Y plane followed by one UV plane. The caller keeps ownership of the
        /// source frame lease while this method runs.
        /// </summary>
        private unsafe CalibrationPreviewFrame TurnUprightAndConvert(
            ReadOnlySpan<byte> nv12,
            int width,
            int height,
            int stride,
            CallaVia.Studio.Core.Media.VideoRotation rotation,
            bool isFullRange,
            bool isBt709)
        {
            // Odd width or height is refused because each chroma sample covers a 2×2 luma block.
            if (((width | height) & 1) != 0)
                return new CalibrationPreviewFrame(
                    null, 0, 0,
                    "CalibrationOverlay_CameraReadbackUnknown");
            // Gives the size after rotation. The rotated buffer is packed with displayWidth as its
            // stride.
            var (displayWidth, displayHeight) =
                Core.Media.VideoRotations.VisibleSize(rotation, width, height);
            var uprightLength = Core.Media.CpuVideoFrameConverter.Nv12Bytes(displayWidth, displayHeight);
            if (_cameraPreviewUpright.Length != uprightLength)
                _cameraPreviewUpright = new byte[uprightLength];
            Core.Media.CpuFrameRotation.RotateNv12(nv12, width, height, stride, rotation, _cameraPreviewUpright);
            fixed (byte* pixels = _cameraPreviewUpright)
                return ConvertPreviewImageFromNv12(
                    pixels, displayWidth, displayHeight, displayWidth, isFullRange, isBt709);
        }

        /// <summary>
        /// Null means no status, except on the CPU fallback path, where the fallback notice takes
        /// its place. Unchanged text skips the control lookup, and blank text hides the label.
        /// </summary>
        private void SetCameraPreviewStatus(string? status)
        {
            if (status is null && _cameraPreviewUsesCpuFallback)
            {
                status = GetLocalizedString("CalibrationOverlay_CameraCpuFallback");
            }
            if (string.Equals(_cameraPreviewStatus, status, StringComparison.Ordinal))
            {
                return;
            }
            _cameraPreviewStatus = status;
            if (this.FindControl<TextBlock>("CameraBackgroundStatus") is not { } label)
            {
                return;
            }
            label.Text = status ?? string.Empty;
            label.IsVisible = !string.IsNullOrWhiteSpace(status);
        }

        /// <summary>
        /// Converts NV12 preview pixels into a reused BGRA buffer.
        /// </summary>
        private unsafe CalibrationPreviewFrame ConvertPreviewImageFromNv12(
            byte* sourcePixels,
            int sourceWidth,
            int sourceHeight,
            int sourceStride,
            bool isFullRange,
            bool isBt709)
        {
            // Rejects null data, non-positive sizes, a stride shorter than one row, and odd
            // dimensions before any pointer arithmetic.
            if (sourcePixels == null || sourceWidth <= 0 || sourceHeight <= 0 ||
                sourceStride < sourceWidth || (sourceWidth & 1) != 0 || (sourceHeight & 1) != 0)
            {
                return new CalibrationPreviewFrame(
                    null, 0, 0,
                    "CalibrationOverlay_CameraReadbackUnknown");
            }
            var resultWidth = sourceWidth;
            var resultHeight = sourceHeight;
            // checked makes an oversized frame throw instead of wrapping. A 1920×1080 frame needs
            // 8,294,400 bytes.
            var byteCount = checked(resultWidth * resultHeight * 4);
            if (_cameraPreviewPixels.Length != byteCount)
                _cameraPreviewPixels = new byte[byteCount];
            fixed (byte* resultPixels = _cameraPreviewPixels)
            {
                for (var row = 0; row < resultHeight; row++)
                {
                    var sourceRow = row;
                    // Example with stride 1920 and height 1080: row 3 reads luma from offset 5760
                    // and chroma from UV row 1, at offset 1920×1080 + 1920.
                    var sourceY = sourcePixels + (sourceRow * sourceStride);
                    // The interleaved UV plane sits after the full-resolution Y
                    // plane. One U/V pair corresponds to each 2x2 luma square.
                    var sourceUvRow = sourcePixels + (sourceStride * sourceHeight) + ((sourceRow >> 1) * sourceStride);
                    var resultRow = resultPixels + (row * resultWidth * 4);
                    for (var column = 0; column < resultWidth; column++)
                    {
                        // Rounds down to an even byte so both pixels of a pair read the same U/V
                        // bytes; column 5 uses bytes 4 and 5.
                        var chromaColumn = (column >> 1) << 1;
                        // Limited-range example: luma 16 gives 0, and luma 235 gives 219×298 =
                        // 65262, which becomes 255 after adding the rounding term 128 and shifting
                        // right by 8. Full-range luma is shifted left by 8, so the same shift
                        // restores it.
                        var rawLuma = sourceY[column];
                        // Video-range luma spans 16-235; expand it to the full
                        // 0-255 ramp (8.8 fixed point).
                        var luma = isFullRange ? rawLuma << 8 : (rawLuma - 16) * 298;
                        // NV12 component order is U then V. The colour matrix
                        // follows the colour-primaries tag: BT.709 frames use
                        // the BT.709 coefficients, BT.601-tagged (or untagged)
                        // frames the BT.601 ones.
                        var u = sourceUvRow[chromaColumn] - 128;
                        var v = sourceUvRow[chromaColumn + 1] - 128;
                        // Shift binds more loosely than addition, so each sum is complete before
                        // the right shift by 8, and the +128 rounds to nearest. Results can fall
                        // outside 0..255 and are clamped below.
                        var red = isBt709 ? luma + 459 * v + 128 >> 8 : luma + 409 * v + 128 >> 8;
                        var green = isBt709 ? luma - 55 * u - 136 * v + 128 >> 8 : luma - 100 * u - 208 * v + 128 >> 8;
                        var blue = isBt709 ? luma + 541 * u + 128 >> 8 : luma + 516 * u + 128 >> 8;
                        var resultPixel = resultRow + (column * 4);
                        // BGRA byte order: blue, green, red, alpha
                        resultPixel[0] = (byte)Math.Clamp(blue, 0, 255);
                        resultPixel[1] = (byte)Math.Clamp(green, 0, 255);
                        resultPixel[2] = (byte)Math.Clamp(red, 0, 255);
                        // Alpha is always fully opaque, matching the Unpremul bitmap format.
                        resultPixel[3] = 255;
                    }
                }
            }
            // The returned frame shares _cameraPreviewPixels, so it must be published before the
            // next conversion overwrites the buffer. ProcessCameraPreviewUpdateAsync publishes
            // before clearing Queued, so the next read cannot start first.
            return new CalibrationPreviewFrame(_cameraPreviewPixels, resultWidth, resultHeight);
        }

        /// <summary>
        /// A new bitmap is created only when the frame size changes. The image source is cleared
        /// before the old bitmap is disposed, so the control never shows a disposed bitmap.
        /// </summary>
        private unsafe void PublishCameraPreview(CalibrationPreviewFrame frame)
        {
            if (this.FindControl<Image>("CameraBackgroundImage") is not { } image || frame.Pixels is null)
                return;
            if (_cameraPreviewBitmap is null ||
                _cameraPreviewBitmap.PixelSize.Width != frame.Width ||
                _cameraPreviewBitmap.PixelSize.Height != frame.Height)
            {
                image.Source = null;
                _cameraPreviewBitmap?.Dispose();
                _cameraPreviewBitmap = new WriteableBitmap(
                    new PixelSize(frame.Width, frame.Height),
                    new Avalonia.Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888,
                    AlphaFormat.Unpremul);
                image.Source = _cameraPreviewBitmap;
            }
            // Rows are copied one at a time because the locked bitmap's RowBytes may be larger
            // than width×4.
            using (var locked = _cameraPreviewBitmap.Lock())
            fixed (byte* pixels = frame.Pixels)
            {
                var rowBytes = checked(frame.Width * 4);
                for (var row = 0; row < frame.Height; row++)
                    System.Buffer.MemoryCopy(
                        pixels + (row * rowBytes),
                        (byte*)locked.Address + (row * locked.RowBytes),
                        rowBytes,
                        rowBytes);
            }
            // Pixels written through Lock do not repaint the image on their own, so it is
            // invalidated here.
            image.InvalidateVisual();
        }

        /// <summary>
        /// Generates the expected target grid.
        /// All coordinates are in this overlay window's rendered pixel space.
        /// </summary>
        private void GenerateExpectedPoints()
        {
            if (_surfaceDescriptor is null)
                throw new InvalidOperationException("Calibration surface descriptor must be captured before generating points.");

            // A 10% margin keeps targets away from the edges. Example, 1920×1080 with 3×2: margins
            // are 192 and 108, targets fall at x 192, 960, 1728 and y 108, 972, and they are
            // stored row-major at index row×cols+col.
            var marginX = Bounds.Width * 0.1;
            var marginY = Bounds.Height * 0.1;
            var gridWidth = Bounds.Width - (2 * marginX);
            var gridHeight = Bounds.Height - (2 * marginY);

            _expectedPoints = new Point[_cols * _rows];
            for (var row = 0; row < _rows; row++)
            {
                for (var col = 0; col < _cols; col++)
                {
                    var tx = marginX + (gridWidth * col / (_cols - 1));
                    var ty = marginY + (gridHeight * row / (_rows - 1));
                    _expectedPoints[row * _cols + col] = new Point(tx, ty);
                }
            }
        }

        /// <summary>
        /// Builds the reticle once. If the canvas is missing the fields stay null and
        /// ShowCurrentPoint skips each part. The lines are added before the ellipses, so the rings
        /// draw over them.
        /// </summary>
        private void CreateCrosshairVisuals()
        {
            if (this.FindControl<Canvas>("CrosshairCanvas") is not { } canvas)
                return;

            // Outer ring
            _crosshairOuter = new Ellipse
            {
                Width = 40,
                Height = 40,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                Fill = Brushes.Transparent
            };

            // Inner dot
            _crosshairInner = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush(Color.Parse("#4a9eed"), 1.0)
            };

            // Horizontal line
            _crosshairH = new Line
            {
                Stroke = new SolidColorBrush(Color.Parse("#4a9eed"), 1.0),
                StrokeThickness = 1
            };

            // Vertical line
            _crosshairV = new Line
            {
                Stroke = new SolidColorBrush(Color.Parse("#4a9eed"), 1.0),
                StrokeThickness = 1
            };

            // Add to canvas
            canvas.Children.Add(_crosshairH);
            canvas.Children.Add(_crosshairV);
            canvas.Children.Add(_crosshairOuter);
            canvas.Children.Add(_crosshairInner);
        }

        /// <summary>
        /// Centres each shape on the target by subtracting half its size: the ring moves by 20, the
        /// dot by 4, and each line spans 25 on either side. Once every target is sampled it returns
        /// without moving anything, so the last target and its progress text stay in place.
        /// </summary>
        private void ShowCurrentPoint()
        {
            var targets = CurrentTargets();
            if (_currentIndex >= targets.Length)
                return;

            var point = targets[_currentIndex];

            // Position crosshair
            if (_crosshairOuter is not null)
            {
                Canvas.SetLeft(_crosshairOuter, point.X - 20);
                Canvas.SetTop(_crosshairOuter, point.Y - 20);
            }

            if (_crosshairInner is not null)
            {
                Canvas.SetLeft(_crosshairInner, point.X - 4);
                Canvas.SetTop(_crosshairInner, point.Y - 4);
            }

            if (_crosshairH is not null)
            {
                _crosshairH.StartPoint = new Point(point.X - 25, point.Y);
                _crosshairH.EndPoint = new Point(point.X + 25, point.Y);
            }

            if (_crosshairV is not null)
            {
                _crosshairV.StartPoint = new Point(point.X, point.Y - 25);
                _crosshairV.EndPoint = new Point(point.X, point.Y + 25);
            }

            // Update progress text
            if (this.FindControl<TextBlock>("ProgressText") is { } progressText)
            {
                // Progress is one-based; with six targets the first reads 1 / 6.
                progressText.Text = $"{_currentIndex + 1} / {targets.Length}";
            }
        }

        /// <summary>
        /// Single source of the target array for every progress check.
        /// </summary>
        private Point[] CurrentTargets() => _expectedPoints;

        /// <summary>
        /// Every press is marked handled. The checks run in order: binding and capture must
        /// succeed, the input policy must accept the source, the source must be the frozen board
        /// while settings still name it, and no other contact may be active. Only then does this
        /// pointer become active; rejected presses stay bound until release or capture loss
        /// completes them.
        /// </summary>
        private void OnCalibrationPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            e.Handled = true;
            if (_currentIndex >= CurrentTargets().Length || !_isPointerSourceAttached)
                return;
            ScenePointerSource source;
            try
            {
                // A recycled Id on a new pointer object first completes the older binding, so the
                // dictionary holds only the current owner.
                CompleteReusedPointerOwner(e.Pointer);
                source = _pointerSourceTracker.BindPressed(e.Pointer);
                TrackBoundPointer(e.Pointer);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
                SetInstructionText(
                    GetLocalizedString("CalibrationOverlay_PointerIdentityFailed"));
                return;
            }
            // Without capture the release may not reach this window, so the binding is undone and
            // the touch refused.
            if (!TryCapturePointer(e.Pointer))
            {
                CompleteBoundPointer(e.Pointer);
                SetInstructionText(GetLocalizedString("CalibrationOverlay_PointerCaptureFailed"));
                return;
            }
            var routing = SceneCalibrationInputPolicy.Evaluate(source);
            if (!routing.IsAccepted)
            {
                ShowInputRejection(routing.RejectionReason);
                return;
            }
            if (!IsFrozenBoardIdentityCurrent() ||
                !string.Equals(source.PersistentDeviceId,
                    _boardInputDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                SetInstructionText(GetLocalizedString("CalibrationOverlay_UseAssignedBoard"));
                return;
            }
            if (_activeCalibrationPointerId.HasValue)
            {
                SetInstructionText(
                    GetLocalizedString("CalibrationOverlay_FinishCurrentTouch"));
                return;
            }
            _activeCalibrationPointerId = e.Pointer.Id;
            SetInstructionText(
                GetLocalizedString("CalibrationOverlay_TouchTarget"));
        }

        /// <summary>
        /// Maps window DIPs to screen pixels, so released points match physical contacts. Example:
        /// Position (1920, 0), RenderScaling 1.5 and window point (100, 200) give (2070, 300).
        /// </summary>
        private Point ToScreenPixels(Point windowPosition) => new(
            Position.X + windowPosition.X * RenderScaling,
            Position.Y + windowPosition.Y * RenderScaling);

        /// <summary>
        /// Handles identity-bound physical board contacts reported in screen
        /// coordinates, including contacts outside the window.
        /// </summary>
        private void OnPhysicalPointerContact(object? sender, PhysicalPointerContactEventArgs e)
        {
            e.Handled = true;
            if (_currentIndex >= CurrentTargets().Length &&
                e.Phase == PhysicalPointerContactPhase.Down)
            {
                return;
            }
            if (e.Phase == PhysicalPointerContactPhase.Down)
            {
                var routing = SceneCalibrationInputPolicy.Evaluate(e.Source);
                if (!routing.IsAccepted)
                {
                    ShowInputRejection(routing.RejectionReason);
                    return;
                }
                if (!IsFrozenBoardIdentityCurrent() ||
                    !string.Equals(e.Source.PersistentDeviceId, _boardInputDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    SetInstructionText(GetLocalizedString("CalibrationOverlay_UseAssignedBoard"));
                    return;
                }
                if (_activeCalibrationPointerId.HasValue)
                {
                    SetInstructionText(GetLocalizedString("CalibrationOverlay_FinishCurrentTouch"));
                    return;
                }
                _activeCalibrationPointerId = e.Pointer.Id;
                SetInstructionText(GetLocalizedString("CalibrationOverlay_TouchTarget"));
                return;
            }
            // Other pointers stop here. For the active pointer, Up records its screen position,
            // Cancel frees the slot without a sample, and any other phase changes nothing.
            if (_activeCalibrationPointerId != e.Pointer.Id) return;
            if (e.Phase == PhysicalPointerContactPhase.Up)
            {
                // The completion check runs only after a point was accepted, so the final sample
                // triggers FinishCalibration once.
                if (TryAcceptCalibrationPoint(e.Pointer.Id, e.ScreenPosition) &&
                    _currentIndex >= CurrentTargets().Length) FinishCalibration();
            }
            else if (e.Phase == PhysicalPointerContactPhase.Cancel)
            {
                _activeCalibrationPointerId = null;
                SetInstructionText(GetLocalizedString("CalibrationOverlay_TouchTarget"));
            }
        }

        /// <summary>
        /// Tries to record a sample before completing the binding, because completing clears the
        /// active id that TryAcceptCalibrationPoint matches. If the physical-contact path already
        /// took this release, the active id is cleared and this call returns false.
        /// </summary>
        private void OnCalibrationPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            var accepted = TryAcceptCalibrationPoint(e.Pointer.Id, ToScreenPixels(e.GetPosition(this)));
            CompleteBoundPointer(e.Pointer);
            if (accepted && _currentIndex >= CurrentTargets().Length) FinishCalibration();
            e.Handled = true;
        }

        /// <summary>
        /// Lost capture ends the touch without a sample.
        /// </summary>
        private void OnCalibrationPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            CompleteBoundPointer(e.Pointer);
            e.Handled = true;
        }

        /// <summary>
        /// Records the released contact of the active pointer as the next
        /// calibration sample, in screen pixels. Contacts from other pointers,
        /// or after all targets are collected, do not change progress.
        /// </summary>
        private bool TryAcceptCalibrationPoint(int pointerId, Point screenPosition)
        {
            // The board assignment is checked again because it can change between press and
            // release. That case drops the active touch.
            if (_activeCalibrationPointerId != pointerId || _currentIndex >= CurrentTargets().Length)
                return false;
            if (!IsFrozenBoardIdentityCurrent())
            {
                _activeCalibrationPointerId = null;
                SetInstructionText(GetLocalizedString("CalibrationOverlay_UseAssignedBoard"));
                return false;
            }
            // Fail fast: a distorted partial set will not recover by later samples
            // on the same grid, and no point may be recorded if the data is bad.
            if (!IsPartialCalibrationGeometryValid(screenPosition, out var geometryRejection))
            {
                _activeCalibrationPointerId = null;
                DiagnosticsLogger.Warn(nameof(CalibrationOverlay),
                    "Calibration point rejected: " + geometryRejection);
                SetInstructionText(
                    GetLocalizedString("CalibrationOverlay_GeometryPointFailed"));
                return false;
            }
            // Point, index and active id change together, which keeps _currentIndex equal to the
            // number of samples.
            _touchedPoints.Add(screenPosition);
            _currentIndex++;
            _activeCalibrationPointerId = null;
            ShowCurrentPoint();
            return true;
        }

        /// <summary>
        /// Checks the touched points plus the candidate point against the
        /// grid topology, so a distorted touch fails at the point instead of
        /// completing an invalid calibration.
        /// </summary>
        private bool IsPartialCalibrationGeometryValid(Point screenPosition, out string? rejectionReason)
        {
            // Builds a candidate array of the existing samples plus the new one, in touch order,
            // so validation sees a prefix of the row-major grid. The live list changes only if
            // validation passes.
            var candidate = new Domain.Point2D[_touchedPoints.Count + 1];
            for (var index = 0; index < _touchedPoints.Count; index++)
            {
                var existing = _touchedPoints[index];
                candidate[index] = new Domain.Point2D(existing.X, existing.Y);
            }
            candidate[^1] = new Domain.Point2D(screenPosition.X, screenPosition.Y);
            return TouchCalibrationGrid.TryValidatePartialTopology(_cols, _rows, candidate, out rejectionReason);
        }

        private void TrackBoundPointer(Avalonia.Input.IPointer pointer)
        {
            // Overwrites any entry for this Id. CompleteReusedPointerOwner runs first to complete
            // a different owner.
            _boundPointers[pointer.Id] = pointer;
        }

        private void CompleteReusedPointerOwner(Avalonia.Input.IPointer pointer)
        {
            if (_boundPointers.TryGetValue(pointer.Id, out var previous)
                && !ReferenceEquals(previous, pointer))
            {
                CompleteBoundPointer(previous);
            }
        }

        /// <summary>
        /// Success is judged by reading Captured back, since the call can return without capture
        /// taking effect.
        /// </summary>
        private bool TryCapturePointer(Avalonia.Input.IPointer pointer)
        {
            try
            {
                pointer.Capture(this);
                return ReferenceEquals(pointer.Captured, this);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
                return false;
            }
        }

        /// <summary>
        /// Acts only for the exact tracked instance, so a stale pointer object with a reused Id
        /// cannot complete the current owner. A tracker failure is logged and capture is still
        /// released.
        /// </summary>
        private void CompleteBoundPointer(Avalonia.Input.IPointer pointer)
        {
            if (!_boundPointers.TryGetValue(pointer.Id, out var tracked)
                || !ReferenceEquals(tracked, pointer))
                return;
            _boundPointers.Remove(pointer.Id);
            if (_activeCalibrationPointerId == pointer.Id)
                _activeCalibrationPointerId = null;
            try { _pointerSourceTracker.Complete(pointer); }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
            }
            ReleasePointerCapture(pointer);
        }

        /// <summary>
        /// Releases only capture held by this window and leaves capture held elsewhere untouched.
        /// </summary>
        private void ReleasePointerCapture(Avalonia.Input.IPointer pointer)
        {
            if (!ReferenceEquals(pointer.Captured, this)) return;
            try { pointer.Capture(null); }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
            }
        }

        private void ShowInputRejection(SceneInputRejectionReason reason)
        {
            // Reasons not listed fall back to the assigned-board message.
            var message = reason switch
            {
                SceneInputRejectionReason.ConfigurationConflict =>
                    GetLocalizedString("CalibrationOverlay_ConfigurationConflict"),
                SceneInputRejectionReason.MissingPhysicalIdentity =>
                    GetLocalizedString("CalibrationOverlay_PhysicalIdentityUnavailable"),
                SceneInputRejectionReason.MissingBoardAssignment =>
                    GetLocalizedString("CalibrationOverlay_BoardUnassigned"),
                SceneInputRejectionReason.ConfigurationSaveInProgress =>
                    GetLocalizedString("CalibrationOverlay_FinishDeviceAssignment"),
                _ =>
                    GetLocalizedString("CalibrationOverlay_UseAssignedBoard")
            };
            SetInstructionText(message);
        }

        private void SetInstructionText(string text)
        {
            if (this.FindControl<TextBlock>("InstructionText") is { } instructionText)
                instructionText.Text = text;
        }

        /// <summary>
        /// Looks the key up in application resources for the current theme variant, and falls back
        /// to the key itself when it is missing or not a string. Formatting with the UI culture
        /// happens only when arguments are given, so a template called without arguments is
        /// returned as stored.
        /// </summary>
        private static string GetLocalizedString(string key, params object?[] arguments)
        {
            var value = key;
            if (Application.Current is { } app &&
                app.Resources.TryGetResource(key, app.ActualThemeVariant, out var resource) &&
                resource is string localized)
            {
                value = localized;
            }
            return arguments.Length == 0
                ? value
                : string.Format(CultureInfo.CurrentUICulture, value, arguments);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter acts only while a save retry is allowed; Backspace, Home and F5 are always
            // handled here.
            base.OnKeyDown(e);
            // Enter retries saving after a persistence failure.
            if (e.Key == Key.Enter && CanRetrySave)
            {
                e.Handled = true;
                RetrySave();
                return;
            }
            // Backspace removes the last touch.
            if (e.Key == Key.Back)
            {
                e.Handled = true;
                UndoLastPoint();
                return;
            }
            // Home restarts calibration from the beginning.
            if (e.Key == Key.Home)
            {
                e.Handled = true;
                RestartCalibration();
                return;
            }
            // F5 retries the touch broker routing.
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                TouchBroker?.RetryRouting();
            }
        }

        private void OnCalibrationEscape(object? sender, KeyEventArgs e)
        {
            // Escape closes this overlay straight away.
            if (e.Key != Key.Escape)
                return;  // leave the key free for other handlers in the tunnel
            // Close goes through OnClosing, so the window can stay open until the camera preview
            // has stopped.
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Clears the failure and retry state, confirms the frozen board, and recaptures the
        /// surface to compare it with the one from opening and with the window's logical bounds;
        /// only then does it compute and apply. A board or surface change revokes the service's
        /// calibration, and a surface change also resets progress. A persistence failure keeps the
        /// samples and enables retry; any other failure discards them.
        /// </summary>
        private void FinishCalibration()
        {
            _lastCalibrationFailure = null;
            SetSaveRetryAvailable(false);
            if (!IsFrozenBoardIdentityCurrent())
            {
                // The assigned board changed since calibration started; never
                // accept these touches for a different device assignment.
                _calibrationService.RevokeCalibration();
                SetInstructionText(GetLocalizedString("CalibrationOverlay_UseAssignedBoard"));
                return;
            }
            CalibrationSurfaceDescriptor? currentSurface = null;
            // Detail used when the descriptor could not be captured. MatchesCurrentSurface
            // overwrites it whenever it is called.
            var changeDetail = "descriptor unavailable";
            if (_surfaceDescriptor is null ||
                !TryCaptureSurfaceDescriptor(out currentSurface) ||
                currentSurface is null ||
                !TouchCalibrationProfileContract.MatchesCurrentSurface(
                    _surfaceDescriptor, currentSurface, out changeDetail) ||
                !CalibrationSurfaceDescriptorFactory.MatchesLogicalBounds(
                    Bounds.Width, Bounds.Height, currentSurface))
            {
                // Never apply a grid captured on a surface that no longer
                // matches the current monitor geometry.
                if (currentSurface is not null &&
                    !CalibrationSurfaceDescriptorFactory.MatchesLogicalBounds(
                        Bounds.Width, Bounds.Height, currentSurface))
                {
                    // A bounds mismatch replaces the descriptor detail with the window size.
                    changeDetail = $"window logical bounds {Bounds.Width}x{Bounds.Height} " +
                                   "do not match descriptor";
                }
                _calibrationService.RevokeCalibration();
                _lastCalibrationFailure = "Display surface changed: " + changeDetail;
                DiagnosticsLogger.Warn(
                    nameof(CalibrationOverlay),
                    _lastCalibrationFailure);
                ResetCalibrationProgress();
                SetInstructionText(
                    GetLocalizedString("CalibrationOverlay_SurfaceChanged"));
                return;
            }
            try
            {
                // Compute runs before ApplyCalibration, so an exception from it leaves the samples
                // unapplied and takes the general failure path.
                var dataToSave = CreateCalibrationData();
                var grid = new TouchCalibrationGrid();
                grid.Compute(dataToSave);
                _calibrationService.ApplyCalibration(dataToSave, _appSettings);
                // A successful apply closes the overlay, which still waits for the preview to
                // stop.
                Close();
            }
            catch (CalibrationPersistenceException exception)
            {
                _lastCalibrationFailure = AppSettingsDiagnostics.DescribeFailure(exception);
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), _lastCalibrationFailure);
                SetSaveRetryAvailable(true);
                SetInstructionText(GetLocalizedString("CalibrationOverlay_SaveFailedFormat"));
            }
            catch (Exception exception)
            {
                _lastCalibrationFailure = AppSettingsDiagnostics.DescribeFailure(exception);
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), _lastCalibrationFailure);
                ResetCalibrationProgress();
                if (this.FindControl<TextBlock>("InstructionText") is { } instructionText)
                    instructionText.Text = GetLocalizedString("CalibrationOverlay_FailedFormat");
            }
        }

        /// <summary>
        /// Clears all samples and returns to the first target. It is used after surface and general
        /// failures and by Home.
        /// </summary>
        private void ResetCalibrationProgress()
        {
            SetSaveRetryAvailable(false);
            _touchedPoints.Clear();
            _currentIndex = 0;
            SetInstructionText(GetLocalizedString("CalibrationOverlay_TouchTarget"));
            ShowCurrentPoint();
        }

        /// <summary>
        /// Expected points stay in window coordinates while touched points are in screen pixels,
        /// and the schema, algorithm and coordinate-space numbers are fixed values. Surface is
        /// non-null here because FinishCalibration checks it before calling.
        /// </summary>
        private CalibrationData CreateCalibrationData()
        {
            return new CalibrationData
            {
                SchemaVersion = 3,
                AlgorithmVersion = 1,
                CoordinateSpaceVersion = 2,
                BoardInputDeviceId = _boardInputDeviceId,
                Cols = _cols,
                Rows = _rows,
                Surface = _surfaceDescriptor!,
                Expected = _expectedPoints.Select(point => new CalibrationPoint(point.X, point.Y)).ToArray(),
                Touched = _touchedPoints.Select(point => new CalibrationPoint(point.X, point.Y)).ToArray()
            };
        }

        /// <summary>
        /// Refused while a touch is in progress. With no samples it only refreshes the text and
        /// target, so _currentIndex never goes below zero.
        /// </summary>
        private void UndoLastPoint()
        {
            if (_activeCalibrationPointerId.HasValue)
            {
                SetInstructionText(GetLocalizedString("CalibrationOverlay_FinishCurrentTouch"));
                return;
            }
            SetSaveRetryAvailable(false);
            if (_touchedPoints.Count > 0)
            {
                _touchedPoints.RemoveAt(_touchedPoints.Count - 1);
                _currentIndex--;
            }
            SetInstructionText(GetLocalizedString("CalibrationOverlay_TouchTarget"));
            ShowCurrentPoint();
        }

        private void RestartCalibration()
        {
            // Refused while a touch is in progress, like undo, so restarting cannot orphan the
            // active contact's sample.
            if (_activeCalibrationPointerId.HasValue)
            {
                SetInstructionText(GetLocalizedString("CalibrationOverlay_FinishCurrentTouch"));
                return;
            }
            ResetCalibrationProgress();
        }

        private void SetSaveRetryAvailable(bool available) => CanRetrySave = available;

        /// <summary>
        /// Requires the retry flag and no active touch. FinishCalibration reruns every check, so a
        /// board or surface change since the failure still blocks the save.
        /// </summary>
        internal void RetrySave()
        {
            if (CanRetrySave && !_activeCalibrationPointerId.HasValue) FinishCalibration();
        }

        /// <summary>
        /// The label shows the state's resource text whenever a status exists and is not Ready. The
        /// check button appears only when Faulted and is disabled while Starting. Without a broker
        /// the status is null, which hides both.
        /// </summary>
        private void OnTouchBrokerStatusChanged(object? sender, EventArgs e)
        {
            var status = TouchBroker?.Status;
            if (this.FindControl<TextBlock>("BrokerStatusText") is { } label)
            {
                label.IsVisible = status is { State: not TouchBrokerState.Ready };
                label.Text = status.HasValue
                    ? GetLocalizedString($"Workstation_TouchBroker{status.Value.State}")
                    : string.Empty;
            }
            if (this.FindControl<Button>("CheckBoardConnectionButton") is { } button)
            {
                button.IsVisible = status is { State: TouchBrokerState.Faulted };
                button.IsEnabled = status is not { State: TouchBrokerState.Starting };
            }
        }

        private void OnCheckBoardConnection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => TouchBroker?.RetryRouting();

        /// <summary>
        /// Clears the previous rejection reason on each call, so SurfaceDescriptorRejectionReason
        /// describes only the latest attempt.
        /// </summary>
        private bool TryCaptureSurfaceDescriptor(
            out CalibrationSurfaceDescriptor? descriptor)
        {
            descriptor = null;
            _surfaceDescriptorRejectionReason = null;
            var candidate = _surfaceDescriptorProvider(_targetMonitor, Screens);
            if (candidate is null)
            {
                _surfaceDescriptorRejectionReason =
                    "Physical screen descriptor is unavailable or ambiguous.";
                return false;
            }
            descriptor = candidate;
            return true;
        }

        /// <summary>
        /// Compares case-insensitively, like the device checks in the pointer handlers, and treats
        /// a blank setting as a change.
        /// </summary>
        private bool IsFrozenBoardIdentityCurrent()
            => !string.IsNullOrWhiteSpace(_appSettings.BoardInputDeviceId) &&
               string.Equals(_appSettings.BoardInputDeviceId, _boardInputDeviceId, StringComparison.OrdinalIgnoreCase);

        private static CalibrationSurfaceDescriptor? CreateProductionSurfaceDescriptor(
            Monitor monitor,
            Avalonia.Controls.Screens? screens)
            => CalibrationSurfaceDescriptorFactory.TryCreate(monitor, screens, out var descriptor)
                ? descriptor : null;

        /// <summary>
        /// A display change is tolerated only if the recaptured descriptor still matches the one
        /// from opening. Otherwise the service's calibration is revoked and the overlay closes.
        /// </summary>
        private void OnScreensChanged(object? sender, EventArgs e)
        {
            if (_surfaceDescriptor is not null && TryCaptureSurfaceDescriptor(out var current) && current is not null &&
                TouchCalibrationProfileContract.MatchesCurrentSurface(_surfaceDescriptor, current, out _))
                return;
            _calibrationService.RevokeCalibration();
            Close();
        }

        /// <summary>
        /// Requires a compositor with a D3D11 device and composition GPU interop; without them it
        /// marks CPU fallback and returns false. Otherwise it acquires a lease without CPU
        /// fallback, registers it with the compositor, and returns true after the preview is ready
        /// and the canvas attached. Cancellation tears the preview down and rethrows; other
        /// failures tear it down, show a readback failure and return false so the CPU path starts.
        /// </summary>
        private async Task<bool> TryStartGpuCameraPreviewAsync()
        {
            if (App.Services?.GetService<SceneCompositorService>() is not { D3D11Device: not null } compositor ||
                _frameSourceService is null ||
                string.IsNullOrWhiteSpace(_backgroundCameraDeviceId))
            {
                _cameraPreviewUsesCpuFallback = true;
                return false;
            }
            try
            {
                var control = this.FindControl<ScenePreviewControl>("CameraGpuBackground") ??
                    throw new InvalidOperationException("Calibration GPU preview control is unavailable.");
                var visual = ElementComposition.GetElementVisual(control);
                if (visual is null ||
                    await visual.Compositor.TryGetCompositionGpuInterop() is null)
                {
                    DiagnosticsLogger.Log(nameof(CalibrationOverlay),
                        "Calibration GPU interop is unavailable; using shared CPU preview.");
                    _cameraPreviewUsesCpuFallback = true;
                    return false;
                }
                _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
                _backgroundCameraPreviewLease = await _frameSourceService.AcquireCalibrationCameraPreviewAsync(
                    _backgroundCameraDeviceId,
                    _cameraPreviewCancellation.Token,
                    includeCpuFallback: false);
                _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
                var source = _frameSourceService.TryGetCameraSource(_backgroundCameraDeviceId);
                if (_backgroundCameraPreviewLease is null || source is null)
                {
                    _backgroundCameraPreviewLease?.Dispose();
                    _backgroundCameraPreviewLease = null;
                    return false;
                }
                // Preview size is the monitor size rounded down to even, with a minimum of 2; a
                // width of 1367 becomes 1366.
                var previewWidth = Math.Max(2, _targetMonitor.Rect.Width & ~1);
                var previewHeight = Math.Max(2, _targetMonitor.Rect.Height & ~1);
                // The detach callback switches to the UI thread because it touches the preview
                // control.
                var preview = compositor.RegisterCalibrationPreview(source,
                    _backgroundCameraPreviewLease, previewWidth, previewHeight,
                    async () =>
                    {
                        await Dispatcher.UIThread.InvokeAsync(DetachGpuCameraConsumerAsync);
                    });
                // Created once and reused, so every posted status update uses the same delegate.
                _gpuCameraStatusUpdate ??= UpdateGpuCameraPreviewStatus;
                Volatile.Write(ref _gpuCameraPreview, preview);
                preview.FrameStateChanged += OnGpuCameraFrameStateChanged;
                SetCameraPreviewSource(source);
                TryQueueGpuCameraStatus();
                // The lease was passed to the registered preview. Clearing the field stops
                // RetireCameraPreviewAsync and the catch below from disposing it here.
                _backgroundCameraPreviewLease = null;
                await WaitForGpuCameraPreviewReadyAsync(preview);
                _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
                // Shown but transparent until UpdateGpuCameraPreviewStatus reports a frame. The
                // explicit measure and arrange give the control its size before the canvas
                // attaches.
                control.IsVisible = true;
                control.Opacity = 0;
                control.Measure(Bounds.Size);
                control.Arrange(new Rect(Bounds.Size));
                _gpuCameraAttachTask = control.AttachCanvasAsync(
                    preview.Device, previewWidth, previewHeight);
                await _gpuCameraAttachTask.WaitAsync(_cameraPreviewCancellation.Token);
                _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
                // A preview with no consumer after attaching counts as a failure and is torn down
                // by the catch.
                if (!preview.Device.HasPreviewConsumer)
                    throw new InvalidOperationException(
                        "Calibration GPU preview has no attached composition consumer.");
                TryQueueGpuCameraStatus();
                // Watched in the background so a later failure stops the GPU preview.
                _ = ObserveGpuCameraPreviewAsync(preview);
                return true;
            }
            catch (OperationCanceledException) when (_cameraPreviewCancellation.IsCancellationRequested)
            {
                await StopGpuCameraPreviewAsync();
                throw;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
                await StopGpuCameraPreviewAsync();
                _backgroundCameraPreviewLease?.Dispose();
                _backgroundCameraPreviewLease = null;
                SetCameraPreviewStatus(
                    GetLocalizedString("CalibrationOverlay_CameraReadbackFailed"));
            }
            // Reached only from the general catch. The flag makes later null statuses show the CPU
            // fallback notice.
            _cameraPreviewUsesCpuFallback = true;
            return false;
        }

        private async Task WaitForGpuCameraPreviewReadyAsync(
            CalibrationCameraGpuPreview preview)
        {
            // Uses the shared cancellable wait, so stopping the preview ends the wait.
            await WaitForCameraPreviewReadyAsync(preview.Ready);
            _cameraPreviewCancellation.Token.ThrowIfCancellationRequested();
        }

        private void OnGpuCameraFrameStateChanged()
        {
            TryQueueGpuCameraStatus();
        }

        /// <summary>
        /// Runs on the UI thread and reads the status once. Status 2 makes the canvas opaque with
        /// no text; other values leave it transparent and show waiting, unavailable or starting.
        /// The finally clears the queued flag and reposts if the status changed meanwhile, so a
        /// newer value is not lost while the preview exists.
        /// </summary>
        private void UpdateGpuCameraPreviewStatus()
        {
            var status = Volatile.Read(ref _gpuCameraStatus);
            try
            {
                if (_gpuCameraPreview is null || Volatile.Read(ref _cameraPreviewRunning) == 0)
                    return;
                var hasFrame = status == 2;
                if (this.FindControl<ScenePreviewControl>("CameraGpuBackground") is { } control)
                    control.Opacity = hasFrame ? 1 : 0;
                SetCameraPreviewStatus(hasFrame
                    ? null
                    : GetLocalizedString(status switch
                    {
                        1 => "CalibrationOverlay_CameraWaitingForFrame",
                        3 => "CalibrationOverlay_CameraUnavailable",
                        _ => "CalibrationOverlay_CameraStarting"
                    }));
            }
            finally
            {
                Volatile.Write(ref _gpuCameraStatusQueued, 0);
                if (Volatile.Read(ref _gpuCameraStatus) != status && _gpuCameraPreview is not null)
                    ScheduleGpuCameraStatus();
            }
        }

        private void ScheduleGpuCameraStatus()
        {
            // Posts at most one update at a time; only the caller whose exchange finds 0 posts.
            if (Interlocked.Exchange(ref _gpuCameraStatusQueued, 1) == 0 &&
                _gpuCameraStatusUpdate is { } update)
            {
                Dispatcher.UIThread.Post(update, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Completes when the preview fails or closes. It acts only if Failure completed
        /// successfully and this preview is still current, so a close or replaced preview is left
        /// to the normal shutdown.
        /// </summary>
        private async Task ObserveGpuCameraPreviewAsync(CalibrationCameraGpuPreview preview)
        {
            await Task.WhenAny(preview.Failure, preview.Closed);
            if (!preview.Failure.IsCompletedSuccessfully ||
                !ReferenceEquals(_gpuCameraPreview, preview))
                return;
            // Already complete; awaiting it observes the task before teardown.
            await preview.Failure;
            try
            {
                await StopGpuCameraPreviewAsync();
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(CalibrationOverlay), exception);
            }
            if (Volatile.Read(ref _cameraPreviewRunning) != 0)
                SetCameraPreviewStatus(
                    GetLocalizedString("CalibrationOverlay_CameraReadbackFailed"));
        }

        /// <summary>
        /// While the GPU preview is active, resolves its readiness from the
        /// camera source and preview state and schedules a status update when
        /// it changes. Returns false when no GPU preview is active.
        /// </summary>
        private bool TryQueueGpuCameraStatus()
        {
            if (Volatile.Read(ref _gpuCameraPreview) is not { } preview)
                return false;
            var source = _backgroundCameraSource;
            // The source has a frame once its version is above 0 and it is not marked unavailable.
            // Capturing counts only while it has no frame, and failure means an initialization
            // failure or any status message.
            var sourceHasFrame = source is not null && source.FrameVersion > 0 && !source.IsFrameUnavailable;
            var sourceCapturing = !sourceHasFrame && (source?.IsCaptureActive ?? false);
            var sourceFailed = source?.InitializationFailure is not null ||
                               !string.IsNullOrEmpty(source?.StatusMessage);
            var readiness = CalibrationGpuPreviewReadinessPolicy.Resolve(
                sourceHasFrame,
                preview.HasPublishedFrame,
                preview.HasEverPublishedFrame,
                sourceCapturing,
                sourceFailed);
            // Only a change in the resolved value schedules a UI update.
            if (Interlocked.Exchange(ref _gpuCameraStatus, (int)readiness) != (int)readiness)
                ScheduleGpuCameraStatus();
            return true;
        }

        /// <summary>
        /// Unsubscribes before closing, so no status change arrives mid-teardown, then waits for
        /// the detach. The field is cleared only if it still refers to this preview, since several
        /// callers can run this.
        /// </summary>
        private async Task StopGpuCameraPreviewAsync()
        {
            var preview = _gpuCameraPreview;
            if (preview is null) return;
            preview.FrameStateChanged -= OnGpuCameraFrameStateChanged;
            SetCameraPreviewSource(null);
            preview.RequestClose();
            await preview.DetachForShutdownAsync();
            if (ReferenceEquals(_gpuCameraPreview, preview))
                Volatile.Write(ref _gpuCameraPreview, null);
        }

        private async Task DetachGpuCameraConsumerAsync()
        {
            // The GPU control is hidden before its canvas is detached.
            if (this.FindControl<ScenePreviewControl>("CameraGpuBackground") is { } control)
            {
                control.IsVisible = false;
                await control.DetachCanvasAsync();
            }
        }

        /// <summary>
        /// Null Pixels means there is no image. StatusKey is a resource key for the status label,
        /// and Failure is diagnostic text that is logged when it changes.
        /// </summary>
        internal readonly record struct CalibrationPreviewFrame(
            byte[]? Pixels,
            int Width,
            int Height,
            string? StatusKey = null,
            string? Failure = null);
    }
}
