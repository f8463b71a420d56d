/*
 * Runs an on-screen touch calibration for the assigned board. Start lays out a grid of target
 * points across the projection window. OnContact pairs each accepted board touch with the next
 * target, and once every target has a touch, Save computes and applies the calibration. Keyboard
 * input lets the user cancel, undo the last point or retry a failed save. Screen changes, board
 * reassignment, presentation failures and the host window closing all lead to CloseAsync, which
 * runs once, unhooks what Start subscribed, releases the broker hold, disposes the projection and
 * raises Closed.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
namespace CallaVia.Studio.Services.Input;

internal sealed class ProjectionCalibrationSession : ICalibrationSession
{
    private readonly CalibrationProjectionLease _projection; private readonly ITouchCalibrationService _calibration;
    private readonly AppSettings _settings; private readonly IPointerSourceTracker _pointers;
    private readonly Camera.Monitor _monitor; private readonly WindowsTouchBrokerClient? _broker;
    private readonly Action<string> _showError;
    private readonly Func<Camera.Monitor, Screens, CalibrationSurfaceDescriptor?> _describeSurface;
    private readonly int _columns; private readonly int _rows; private readonly string _boardId;
    private CalibrationSurfaceDescriptor? _surface;
    /// <summary>
    /// _attached and _holdingBroker record which acquisitions Start completed, so CloseCoreAsync
    /// only undoes those that actually happened.
    /// </summary>
    private IDisposable? _capture; private bool _attached, _holdingBroker;
    /// <summary>
    /// _canRetrySave is set only after a persistence failure. While it is set, new Down contacts
    /// are refused and Enter re-runs Save.
    /// </summary>
    private Screens? _screens; private bool _started, _closing; private IPointer? _activePointer; private bool _canRetrySave;
    /// <summary>
    /// Caches the single close task so that repeated CloseAsync calls share it.
    /// </summary>
    private Task? _close;
    /// <summary>
    /// Measured screen positions in the order they were collected; the count is the index of the
    /// current target in _expected.
    /// </summary>
    private readonly List<CalibrationPoint> _touched = [];
    private CalibrationPoint[] _expected = [];

    internal ProjectionCalibrationSession(CalibrationProjectionLease projection,
        ITouchCalibrationService calibration, AppSettings settings, IPointerSourceTracker pointers,
        Camera.Monitor monitor, int columns, int rows,
        WindowsTouchBrokerClient? broker, Action<string> showError,
        Func<Camera.Monitor, Screens, CalibrationSurfaceDescriptor?>? describeSurface = null)
    {
        // Columns must be 2..7 and rows 2..5; having at least two per axis keeps the (count - 1)
        // divisor in the grid formula nonzero.
        if (columns is < 2 or > 7 || rows is < 2 or > 5) throw new ArgumentOutOfRangeException(nameof(columns));
        _projection = projection; _calibration = calibration; _settings = settings; _pointers = pointers;
        _monitor = monitor; _columns = columns; _rows = rows; _broker = broker; _showError = showError;
        // The board id is captured once here, and later contacts and the save are compared against
        // this frozen value.
        _boardId = settings.BoardInputDeviceId ?? throw new InvalidOperationException("No board is assigned.");
        _describeSurface = describeSurface ?? DescribeSurface;
    }
    public event EventHandler? Closed;
    internal int CollectedPoints => _touched.Count;
    internal bool CanRetrySave => _canRetrySave;

    internal void Start()
    {
        Dispatcher.UIThread.VerifyAccess();
        // A session starts at most once and cannot start after closing has begun.
        if (_started || _closing) throw new InvalidOperationException("Calibration session cannot start twice.");
        _started = true;
        var window = _projection.Window;
        _surface = _describeSurface(_monitor, window.Screens) ??
            throw new InvalidOperationException("Calibration screen descriptor is unavailable.");
        // The window's client size must match the surface's logical bounds, because targets are
        // placed as fractions of that surface.
        if (!CalibrationSurfaceDescriptorFactory.MatchesLogicalBounds(
            window.ClientSize.Width, window.ClientSize.Height, _surface))
            throw new InvalidOperationException("Calibration projection does not cover the selected screen.");
        // Targets are stored row-major and span 10% to 90% of each axis. With 3 columns on a
        // 1920-wide surface, columns 0, 1 and 2 land at x = 192, 960 and 1728.
        _expected = new CalibrationPoint[_columns * _rows];
        for (int row = 0; row < _rows; row++) for (int column = 0; column < _columns; column++)
            _expected[row * _columns + column] = new(_surface.LogicalWidth * (0.1 + 0.8 * column / (_columns - 1)), _surface.LogicalHeight * (0.1 + 0.8 * row / (_rows - 1)));

        _pointers.Attach(window); _attached = true;
        _capture = _pointers.CapturePhysicalPointerContacts(OnContact);
        // Tunnel routing with handledEventsToo set lets this window-level handler see every key
        // before child controls can consume it.
        window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, true);
        window.Closing += OnHostClosing;
        window.CalibrationOverlay.PresentationFailed += OnPresentationFailed;
        _screens = window.Screens;
        if (_screens is not null) _screens.Changed += OnScreensChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        // The broker holds this board's routing for calibration until CloseCoreAsync releases it.
        if (_broker is not null) { _holdingBroker = true; _broker.HoldRoutingForCalibration(_boardId); }
        PublishTarget();
        window.Activate(); window.Focus();
    }

    private void PublishTarget()
    {
        if (_closing || _surface is null || _expected.Length == 0) return;
        // Clamped to the last target so the overlay still shows a valid point when all targets are
        // touched, for example while a save retry is pending.
        var index = Math.Min(_touched.Count, _expected.Length - 1);
        var point = _expected[index];
        var progress = string.Format(CultureInfo.CurrentCulture,
            LocalizationManager.Instance.Get("ProjectionCalibration_Progress"),
            index + 1, _expected.Length);
        // The overlay takes the target as fractions of the logical surface, so x = 960 on a
        // 1920-wide surface becomes 0.5.
        _projection.Window.CalibrationOverlay.SetTarget(progress,
            point.X / _surface.LogicalWidth, point.Y / _surface.LogicalHeight);
    }

    private void OnContact(object? sender, PhysicalPointerContactEventArgs e)
    {
        if (_closing) return;
        // Every contact is marked handled, including ones rejected below.
        e.Handled = true;
        // Guard BEFORE touching _activePointer / _touched / toast text. A board reassignment
        // at this exact instant means the captured coordinates no longer match the projection
        // we're rendering; even the "wait for the next contact" path is a dead end because
        // the projection will be closed in the next Dispatcher turn.
        if (!FrozenBoardIsCurrent()) { _calibration.RevokeCalibration(); _ = FailAndCloseAsync("ProjectionCalibration_Failed"); return; }
        // Only contacts that the policy accepts and that come from the frozen board are used;
        // anything else is ignored.
        var decision = SceneCalibrationInputPolicy.Evaluate(e.Source);
        if (!decision.IsAccepted ||
            !string.Equals(e.Source.PersistentDeviceId, _boardId, StringComparison.OrdinalIgnoreCase)) return;
        if (e.Phase == PhysicalPointerContactPhase.Down)
        {
            // A Down claims the session only when no contact is active, no retry is pending,
            // targets remain and the target is on screen. Events from other pointers are then
            // ignored until this pointer lifts or cancels.
            if (_activePointer is null && !_canRetrySave && _touched.Count < _expected.Length &&
                _projection.Window.CalibrationOverlay.IsTargetPresented)
                _activePointer = e.Pointer;
            return;
        }
        if (!ReferenceEquals(_activePointer, e.Pointer)) return;
        // A cancelled contact frees the slot without recording a point.
        if (e.Phase == PhysicalPointerContactPhase.Cancel) { _activePointer = null; return; }
        if (e.Phase != PhysicalPointerContactPhase.Up) return;
        _activePointer = null;
        // The new position is checked together with all earlier points against the grid layout. A
        // rejected point is logged but not stored, and the same target stays shown.
        var candidate = _touched.Select(point => new Point2D(point.X, point.Y))
            .Append(new Point2D(e.ScreenPosition.X, e.ScreenPosition.Y)).ToArray();
        if (!TouchCalibrationGrid.TryValidatePartialTopology(_columns, _rows, candidate, out var reason))
        {
            DiagnosticsLogger.Warn(nameof(ProjectionCalibrationSession), "Calibration point rejected: " + reason);
            return;
        }
        _touched.Add(new(e.ScreenPosition.X, e.ScreenPosition.Y));
        // The last point triggers Save at once; otherwise the next target is shown.
        if (_touched.Count == _expected.Length) Save();
        else PublishTarget();
    }

    private bool FrozenBoardIsCurrent() =>
        string.Equals(_boardId, _settings.BoardInputDeviceId, StringComparison.OrdinalIgnoreCase);

    private bool SurfaceIsCurrent()
    {
        var current = _describeSurface(_monitor, _projection.Window.Screens);
        if (_surface is null || current is null || !TouchCalibrationProfileContract.MatchesCurrentSurface(
            _surface, current, out _)) return false;
        return CalibrationSurfaceDescriptorFactory.MatchesLogicalBounds(
            _projection.Window.ClientSize.Width, _projection.Window.ClientSize.Height, current);
    }

    private void Save()
    {
        // Board and surface are checked again right before saving. If either has changed,
        // calibration is revoked and the session fails instead of storing points measured against
        // a different setup.
        if (!FrozenBoardIsCurrent() || !SurfaceIsCurrent()) { _calibration.RevokeCalibration(); _ = FailAndCloseAsync("ProjectionCalibration_SurfaceChanged"); return; }
        // A persistence failure keeps the session open with all its points so Enter can retry the
        // save; any other failure closes the session.
        try
        {
            // Expected holds logical surface positions and Touched holds measured screen
            // positions. Touched is a new array, so later Backspace edits do not alter it.
            var data = new CalibrationData
            {
                SchemaVersion = 3,
                AlgorithmVersion = 1,
                CoordinateSpaceVersion = 2,
                BoardInputDeviceId = _boardId, Surface = _surface,
                Cols = _columns, Rows = _rows, Expected = _expected, Touched = [.. _touched]
            };
            new TouchCalibrationGrid().Compute(data);
            _calibration.ApplyCalibration(data, _settings);
            _canRetrySave = false; _ = CloseObservedAsync();
        }
        catch (CalibrationPersistenceException exception)
        {
            DiagnosticsLogger.Error(nameof(ProjectionCalibrationSession), exception);
            _canRetrySave = true; _showError(LocalizationManager.Instance.Get("ProjectionCalibration_SaveFailed"));
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ProjectionCalibrationSession), exception);
            _ = FailAndCloseAsync("ProjectionCalibration_Failed");
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_closing) return;
        // All keys are consumed while the session is open. Escape closes without saving, and Enter
        // only acts while a retry is pending. Backspace drops the last point when no contact is in
        // progress and clears the retry flag, so touches are accepted again.
        e.Handled = true;
        if (e.Key == Key.Escape) { _ = CloseObservedAsync(); return; }
        if (e.Key == Key.Enter && _canRetrySave) { Save(); return; }
        if (e.Key == Key.Back && _activePointer is null && _touched.Count > 0) { _touched.RemoveAt(_touched.Count - 1); _canRetrySave = false; PublishTarget(); }
    }

    private void OnHostClosing(object? sender, WindowClosingEventArgs e) => _ = CloseObservedAsync();
    private void OnScreensChanged(object? sender, EventArgs e)
    {
        // A screen change only matters when the captured surface no longer matches the current
        // one.
        if (_closing || SurfaceIsCurrent()) return;
        _calibration.RevokeCalibration(); _ = FailAndCloseAsync("ProjectionCalibration_SurfaceChanged");
    }
    private void OnCultureChanged() => PublishTarget();
    /// <summary>
    /// The work is queued on the UI thread so the failure check and CloseAsync, which verifies
    /// UI-thread access, run there.
    /// </summary>
    private void OnPresentationFailed() => Dispatcher.UIThread.Post(() =>
    {
        if (_closing) return;
        var failure = _projection.Window.CalibrationOverlay.Failure;
        if (failure is not null) DiagnosticsLogger.Error(nameof(ProjectionCalibrationSession), failure);
        _ = FailAndCloseAsync("ProjectionCalibration_Failed");
    });

    private async Task FailAndCloseAsync(string resource)
    {
        // The session closes even if showing the error throws; that exception is only logged.
        try { _showError(LocalizationManager.Instance.Get(resource)); }
        catch (Exception exception) { DiagnosticsLogger.Error(nameof(ProjectionCalibrationSession), exception); }
        finally { await CloseObservedAsync(); }
    }

    private async Task CloseObservedAsync()
    {
        // Awaits CloseAsync for fire-and-forget callers and logs any failure, so no exception goes
        // unobserved.
        try { await CloseAsync(); }
        catch (Exception exception) { DiagnosticsLogger.Error(nameof(ProjectionCalibrationSession), exception); }
    }

    public Task CloseAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Repeated calls return the same task. _closing is set before cleanup starts, so every
        // handler stops acting immediately.
        if (_close is not null) return _close;
        // RunContinuationsAsynchronously keeps callers' continuations from running inline inside
        // CloseCoreAsync when the task completes.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _close = completion.Task;
        _closing = true;
        _ = CloseCoreAsync(completion);
        return _close;
    }

    private async Task CloseCoreAsync(TaskCompletionSource completion)
    {
        // Each teardown step runs through Cleanup, so one failing step does not stop the rest. The
        // projection is disposed only after the input hooks and broker hold are released, and
        // Closed is raised last.
        var window = _projection.Window; Exception? failure = null; Cleanup(() => _capture?.Dispose()); _capture = null;
        if (_attached) { Cleanup(() => _pointers.Detach(window)); _attached = false; }
        Cleanup(() => window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown));
        Cleanup(() => window.Closing -= OnHostClosing); Cleanup(() => window.CalibrationOverlay.PresentationFailed -= OnPresentationFailed);
        if (_screens is not null) Cleanup(() => _screens.Changed -= OnScreensChanged);
        Cleanup(() => LocalizationManager.Instance.CultureChanged -= OnCultureChanged);
        Cleanup(window.CalibrationOverlay.Clear);
        if (_holdingBroker) { Cleanup(() => _broker?.ReleaseCalibrationRouting()); _holdingBroker = false; }
        try { await _projection.DisposeAsync(); } catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
        try { Closed?.Invoke(this, EventArgs.Empty); } catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
        if (failure is null) completion.TrySetResult();
        else completion.TrySetException(failure);
        // Combines a new exception with any earlier one, nesting them in AggregateException; the
        // result faults the close task.
        void Cleanup(Action cleanup) { try { cleanup(); } catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); } }
    }

    // Returning null is handled explicitly by Start and every live preflight.
    private static CalibrationSurfaceDescriptor? DescribeSurface(Camera.Monitor monitor, Screens? screens) =>
        CalibrationSurfaceDescriptorFactory.TryCreate(monitor, screens, out var descriptor) ? descriptor : null;
}
