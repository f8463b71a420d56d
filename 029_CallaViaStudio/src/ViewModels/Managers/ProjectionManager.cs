/*
 * Keeps one full-screen projection window per projected monitor and the editable monitor rows that
 * drive them, with each monitor identified by an id taken from the screen's bounds, device path or
 * name. Opening passes through the live-output gate, shows the window, attaches pointer input,
 * registers a teleprompter viewer and publishes the engine's portable Program projection. Closing
 * always ends in the window's Closed event, where OnWindowClosed does the cleanup. `_intended`
 * remembers which monitors should be projecting so that RestoreSavedProjectionsAsync can reopen
 * them, and each close decides through keepIntent whether that memory survives. Overlay edits are
 * saved and pushed to open windows, and touch contacts on the slide navigation widget are
 * hit-tested against the same overlay layout.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.ViewModels.Managers;

/// <summary>
/// Owns the monitor projections: one full-screen <see cref="ProjectionWindow"/> per projected
/// monitor, showing the Program scene through the portable projection path with the overlay
/// widgets configured per monitor.
/// </summary>
public sealed class ProjectionManager : BaseViewModel, IActiveDocumentConsumer
{
    private readonly RecordingStatusViewModel _recordingStatus;
    private readonly StreamingStatusViewModel _streamingStatus;
    private readonly MediaCaptureServiceProvider _mediaCapture;
    private readonly AppSettings _settings;
    private readonly IPointerSourceTracker _pointerSources;
    private readonly INotificationService _notifications;
    private readonly ProjectLiveOutputActivityGate _liveOutputGate;
    private readonly TeleprompterPlaybackController _teleprompter;
    private readonly IKeyBindingService _keyBindings;
    private readonly ProjectionWidgetSettingsStore _widgetSettings;
    /// <summary>
    /// Monitor id to open window. An entry is added before the window is shown and removed only in
    /// OnWindowClosed, so a closing window stays listed until its Closed event fires.
    /// </summary>
    private readonly Dictionary<string, ProjectionWindow> _windows = new(StringComparer.Ordinal);
    /// <summary>
    /// Monitor id to screen as of the last RefreshMonitors; an open projection whose id is missing
    /// here is closed on refresh.
    /// </summary>
    private readonly Dictionary<string, Screen> _screens = new(StringComparer.Ordinal);
    // Monitors the user projects on. A monitor that disappears keeps its intent, so
    // RestoreSavedProjectionsAsync reopens it when the screen returns.
    private readonly HashSet<string> _intended = new(StringComparer.Ordinal);
    // Contacts that went down on a slide navigation arrow, with the action their lift triggers.
    private readonly Dictionary<int, KeyBindingAction?> _navigationContacts = [];
    /// <summary>
    /// Static size cache for each widget kind, filled lazily by SizeOf and shared by every
    /// instance.
    /// </summary>
    private static readonly Dictionary<OverlayWidgetKind, (int Width, int Height)> WidgetSizes = [];
    /// <summary>
    /// Teleprompter viewer registration for each window, disposed when that window closes.
    /// </summary>
    private readonly Dictionary<ProjectionWindow, IDisposable> _teleprompterViewers = [];
    /// <summary>
    /// Windows whose pointers are currently attached to the tracker. Keeping this set makes attach
    /// and detach idempotent, so the calibration lease and the close path can both detach without
    /// double-detaching.
    /// </summary>
    private readonly HashSet<ProjectionWindow> _inputAttached = [];
    /// <summary>
    /// Monitors being closed by code that wants their intent kept; OnWindowClosed consumes the
    /// entry to tell these closes apart from a user closing the window.
    /// </summary>
    private readonly HashSet<string> _closingWithIntent = new(StringComparer.Ordinal);
    private PresentationDocumentSession? _document;
    /// <summary>
    /// Set by either shutdown method and never reset; afterwards opening throws and closes keep
    /// their intent.
    /// </summary>
    private bool _shuttingDown;

    public ProjectionManager(
        ITouchCalibrationService touchCalibration,
        RecordingStatusViewModel recordingStatus,
        StreamingStatusViewModel streamingStatus,
        MediaCaptureServiceProvider mediaCapture,
        AppSettings settings,
        IPointerSourceTracker pointerSources,
        INotificationService notifications,
        ProjectLiveOutputActivityGate liveOutputGate,
        TeleprompterPlaybackController teleprompter,
        IKeyBindingService keyBindings)
    {
        _recordingStatus = recordingStatus;
        _streamingStatus = streamingStatus;
        _mediaCapture = mediaCapture;
        _settings = settings;
        _pointerSources = pointerSources;
        _notifications = notifications;
        _liveOutputGate = liveOutputGate;
        _teleprompter = teleprompter;
        _keyBindings = keyBindings;
        _widgetSettings = new ProjectionWidgetSettingsStore(settings);
        // Any property change republishes, so the overlay sees duration updates as well as start
        // and stop.
        _recordingStatus.PropertyChanged += (_, _) => PublishRecordingWidget();
        _streamingStatus.PropertyChanged += (_, _) => PublishStreamingWidget();
    }

    /// <summary>
    /// Rebuilt wholesale by RefreshMonitors, so rows held from before a refresh are no longer
    /// updated.
    /// </summary>
    public ObservableCollection<MonitorProjectionItem> Monitors { get; } = [];

    /// <summary>Raised on the UI thread whenever a projection opens or closes.</summary>
    public event Action? ProjectionStateChanged;

    /// <summary>The first secondary monitor: projecting on the primary would cover the editor.</summary>
    public string? DefaultMonitorId => Monitors.FirstOrDefault(monitor => !monitor.IsPrimary)?.MonitorId;

    public bool IsProjecting => _windows.Count > 0;

    /// <summary>
    /// A null or empty id never counts as projecting, which also keeps null away from ContainsKey,
    /// which would throw on it.
    /// </summary>
    public bool IsProjectingOnMonitor(string? monitorId)
        => !string.IsNullOrEmpty(monitorId) && _windows.ContainsKey(monitorId);

    /// <summary>
    /// The localization key is built from the enum name, so SlideNavigation looks up
    /// "ProjectionWidgetSlideNavigation".
    /// </summary>
    public static string WidgetDisplayName(OverlayWidgetKind kind)
        => LocalizationManager.Instance.Get("ProjectionWidget" + kind);

    /// <summary>Tells every row whether it has a neighbour above and below.</summary>
    public static void UpdateWidgetMoveStates(IList<OverlayWidgetToggle> widgets)
    {
        // With three rows the flags are (false, true), (true, true) and (true, false); a single
        // row gets (false, false).
        for (var index = 0; index < widgets.Count; index++)
            widgets[index].UpdateMoveState(index > 0, index < widgets.Count - 1);
    }

    public void AttachDocument(PresentationDocumentSession document) => _document = document;

    public void DetachDocument(PresentationDocumentSession document)
    {
        // Only the session currently attached is cleared, so a late detach of an older document
        // leaves a newer one in place.
        if (ReferenceEquals(_document, document)) _document = null;
    }

    public void SetActiveTool(InkTool tool)
        => ProjectionOverlayState.Instance.SetActiveTool(true, LocalizationManager.Instance.Get("Tool" + tool.Name()));

    /// <summary>Re-reads the screens and rebuilds the monitor rows; projections whose screen is gone close.</summary>
    public void RefreshMonitors() => RefreshMonitors(HostScreens()?.All ?? []);

    /// <summary>
    /// The monitor device list is read once per refresh and matched to each screen by exact bounds.
    /// If two screens yield the same id, the later one wins in `_screens` while both rows are
    /// listed.
    /// </summary>
    internal void RefreshMonitors(IEnumerable<Screen> screens)
    {
        Dispatcher.UIThread.VerifyAccess();
        _screens.Clear();
        var devices = Camera.FFmpegMonitorManager.GetMonitorDevices();
        Monitors.Clear();
        foreach (var screen in screens)
        {
            var id = MonitorIdOf(screen, devices);
            _screens[id] = screen;
            Monitors.Add(CreateItem(id, screen));
        }

        // Snapshot with ToList first, because closing can remove entries from `_windows`.
        // Projections whose screen vanished keep their intent, and when HostScreens gives nothing
        // every projection closes this way.
        foreach (var orphan in _windows.Keys.Where(id => !_screens.ContainsKey(id)).ToList())
            CloseProjection(orphan, keepIntent: true);
    }

    public async Task ToggleProjectionOnMonitorAsync(string monitorId, CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Toggling off drops the intent, so a later restore leaves this monitor alone.
        if (_windows.ContainsKey(monitorId))
        {
            CloseProjection(monitorId, keepIntent: false);
            return;
        }

        await OpenProjectionAsync(monitorId, cancellationToken);
        // Intent is recorded only after the open succeeds, so a failed or cancelled open is not
        // retried by a restore.
        _intended.Add(monitorId);
    }

    public async Task RestoreSavedProjectionsAsync(CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        // When no screens are known yet, read them first; otherwise nothing could match.
        if (_screens.Count == 0) RefreshMonitors();
        // Only monitors with intent that are connected and not already open. The ToList snapshot
        // matters because a failed open removes its id from `_intended`, and that exception stops
        // the loop.
        foreach (var monitorId in _intended.Where(id => _screens.ContainsKey(id) && !_windows.ContainsKey(id)).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            await OpenProjectionAsync(monitorId, cancellationToken);
        }
    }

    /// <summary>Opens a projection used only by touch calibration; disposing the lease closes it.</summary>
    internal async Task<CalibrationProjectionLease> AcquireCalibrationProjectionAsync(
        string monitorPath, CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Refreshing first means the connection check and any reopening use the current screens.
        RefreshMonitors();
        if (!_screens.ContainsKey(monitorPath))
            throw new InvalidOperationException($"Monitor '{monitorPath}' is not connected.");
        // An existing projection is reused; otherwise one is opened without pointer input. Neither
        // path adds intent.
        var wasProjecting = _windows.ContainsKey(monitorPath);
        var window = wasProjecting
            ? _windows[monitorPath]
            : await OpenProjectionAsync(monitorPath, cancellationToken, attachInput: false);
        // The calibration session attaches the window's pointers itself for its lifetime.
        DetachInput(window);
        return new CalibrationProjectionLease(window, () =>
        {
            // The release clears the calibration marks. A projection opened only for calibration
            // is then closed without intent, while a projection that already existed gets its
            // input back, but only if that same window is still open.
            window.CalibrationOverlay.Clear();
            if (!wasProjecting) CloseProjection(monitorPath, keepIntent: false);
            else if (_windows.ContainsValue(window)) AttachInput(window);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Detaches every portable projection visual (for an export that needs the render thread) and
    /// republishes them when the returned scope is disposed.
    /// </summary>
    public async Task<IDisposable> SuspendPortableProjectionsAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Snapshot of monitor and window pairs, so the resume can tell whether each window is
        // still the one open on its monitor.
        var suspended = _windows.ToList();
        await Task.WhenAll(suspended.Select(pair => pair.Value.Preview.DetachPortableAsync()));
        return new ResumeScope(() =>
        {
            foreach (var (monitorId, window) in suspended)
            {
                // A window closed or replaced while suspended is skipped instead of being
                // republished.
                if (_windows.TryGetValue(monitorId, out var current) && ReferenceEquals(current, window))
                    Publish(monitorId, window);
            }
        });
    }

    public async Task PrepareProjectionsForApplicationShutdownAsync(CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Set before awaiting, so no new projection can open while the detaches run.
        _shuttingDown = true;
        var windows = _windows.Values.ToList();
        // Cancellation only stops the wait; detaches that have already started keep running.
        await Task.WhenAll(windows.Select(window => window.Preview.DetachPortableAsync())).WaitAsync(cancellationToken);
    }

    public void CloseAllProjectionsForShutdown()
    {
        _shuttingDown = true;
        // keepIntent together with `_shuttingDown` leaves `_intended` untouched for every closed
        // window. Unlike the other entry points, this method does not check the UI thread.
        foreach (var monitorId in _windows.Keys.ToList())
            CloseProjection(monitorId, keepIntent: true);
    }

    /// <summary>
    /// Forgetting the contacts makes their later events return false and trigger nothing.
    /// </summary>
    public void CancelNavigationInputs() => _navigationContacts.Clear();

    /// <summary>
    /// A contact that goes down on the slide navigation widget of a projection belongs to it until
    /// it lifts: lifting on the left arrow goes to the previous slide, on the right arrow to the
    /// next one. Returns true for every event of such a contact.
    /// </summary>
    public bool HandleProjectionNavigation(PhysicalPointerContactEventArgs contact)
    {
        var id = contact.Pointer.Id;
        // Any non-Down event belongs to navigation only if its contact went down on the widget.
        if (contact.Phase != PhysicalPointerContactPhase.Down)
        {
            if (!_navigationContacts.TryGetValue(id, out var pressed)) return false;
            // Moves are consumed but change nothing; the action is decided at lift.
            if (contact.Phase == PhysicalPointerContactPhase.Move) return true;
            _navigationContacts.Remove(id);
            // Only an Up over the same arrow as the press triggers. For example, pressing the left
            // arrow and lifting over the right one does nothing, and a press in the gap stores
            // null and never triggers.
            if (contact.Phase == PhysicalPointerContactPhase.Up && pressed is { } action
                && NavigationActionAt(contact.ScreenPosition) == action)
                _keyBindings.TriggerAction(action);
            return true;
        }

        if (!IsOnNavigationWidget(contact.ScreenPosition, out var target)) return false;
        // A second Down with the same pointer id replaces the earlier entry.
        _navigationContacts[id] = target;
        return true;
    }

    /// <summary>
    /// The overlay options of the projection a contact lands on: the projection whose screen is the
    /// contact's surface, or for board input the single open projection.
    /// </summary>
    internal ProjectionOverlayConfig? ProjectionInputOptions(Rect? surface, bool board)
    {
        foreach (var (monitorId, window) in _windows)
        {
            // The surface must equal the screen bounds exactly, with pixels taken one to one as a
            // Rect.
            if (surface is { } bounds && _screens.TryGetValue(monitorId, out var screen)
                && bounds == screen.Bounds.ToRect(1))
                return _widgetSettings.Get(monitorId);
        }

        // With no surface match, board input falls back to the only open projection; with several
        // open, or for other input, there are no options.
        return board && _windows.Count == 1 ? _widgetSettings.Get(_windows.Keys.First()) : null;
    }

    private KeyBindingAction? NavigationActionAt(Point position)
        => IsOnNavigationWidget(position, out var action) ? action : null;

    /// <summary>
    /// Places the widgets as the overlay does (desktop widgets in their effective order, laid out
    /// over the monitor's pixels) and hit-tests the slide navigation widget. The gap between its
    /// two 76-wide arrows (of 160) belongs to the widget but navigates nowhere.
    /// </summary>
    private bool IsOnNavigationWidget(Point position, out KeyBindingAction? action)
    {
        action = null;
        foreach (var monitorId in _windows.Keys)
        {
            // The first projection whose screen contains the point decides, and each early return
            // below skips any later monitors.
            if (!_screens.TryGetValue(monitorId, out var screen)) continue;
            var bounds = screen.Bounds;
            // The position is truncated to whole pixels for this containment test.
            if (!bounds.Contains(new PixelPoint((int)position.X, (int)position.Y))) continue;
            var config = _widgetSettings.Get(monitorId);
            if (!config.IsWidgetEnabled(OverlayWidgetKind.SlideNavigation)) return false;
            // Teleprompter and subtitle widgets are left out of this layout, so the navigation
            // widget's placement is computed without them.
            var items = config.GetEffectiveWidgetOrder()
                .Where(kind => config.IsWidgetEnabled(kind)
                    && kind is not OverlayWidgetKind.Teleprompter and not OverlayWidgetKind.Subtitles)
                .Select(kind => SizeOf(kind) is var size ? new OverlayLayoutItem(kind, size.Width, size.Height) : default)
                .ToArray();
            var placement = ProjectionOverlayLayout.Arrange(bounds.Width, bounds.Height, items, config)
                .FirstOrDefault(item => item.Kind == OverlayWidgetKind.SlideNavigation);
            // Coordinates relative to the monitor, in the same space as the arranged bounds.
            var x = (float)(position.X - bounds.X);
            var y = (float)(position.Y - bounds.Y);
            if (placement.Bounds.IsEmpty || !placement.Bounds.Contains(x, y)) return false;
            // Scales back to the widget's own width. If the placement is 320 wide and that own
            // width is 160, a touch 200 in gives 100 (NextSlide), 60 in gives 30 (PreviousSlide),
            // and 160 in gives 80, which falls in the gap: consumed, with no action.
            var local = (x - placement.Bounds.Left) / placement.Bounds.Width * SizeOf(OverlayWidgetKind.SlideNavigation).Width;
            action = local < 76 ? KeyBindingAction.PreviousSlide : local >= 84 ? KeyBindingAction.NextSlide : null;
            return true;
        }

        return false;
    }

    private static (int Width, int Height) SizeOf(OverlayWidgetKind kind)
    {
        if (!WidgetSizes.TryGetValue(kind, out var size))
        {
            // A widget is built only to read its size and is disposed at once; each kind pays this
            // cost once.
            var widget = Engine.Projection.Overlay.OverlayWidgetFactory.Create(kind);
            WidgetSizes[kind] = size = (widget.Width, widget.Height);
            widget.Dispose();
        }

        return size;
    }

    private async Task<ProjectionWindow> OpenProjectionAsync(
        string monitorId, CancellationToken cancellationToken, bool attachInput = true)
    {
        if (_shuttingDown) throw new InvalidOperationException("The application is shutting down.");
        // An unknown monitor triggers one refresh before it is reported as not connected.
        if (!_screens.ContainsKey(monitorId)) RefreshMonitors();
        if (!_screens.TryGetValue(monitorId, out var screen))
            throw new InvalidOperationException($"Monitor '{monitorId}' is not connected.");

        // A null start from the gate means projection may not start now. The predicate reports
        // whether projections are already live, and the using keeps the start held until the
        // window is ready or has failed.
        using var start = await _liveOutputGate.TryBeginStartAsync(
            ProjectLiveOutputKind.Projection, () => _windows.Count > 0, cancellationToken)
            ?? throw new InvalidOperationException(LocalizationManager.Instance.Get("Projection"));

        var window = new ProjectionWindow(monitorId);
        // The handler captures this exact window, so OnWindowClosed can ignore it if another
        // window has taken over the monitor id.
        window.Closed += (_, _) => OnWindowClosed(monitorId, window);
        // Presenter remotes and keyboards keep working while the projection has focus.
        window.KeyDown += (_, args) => args.Handled = args.Handled || _keyBindings.HandleKeyPress(args.Key, args.KeyModifiers);
        // Registered before showing, so the failure path and OnWindowClosed can find the window.
        _windows[monitorId] = window;
        try
        {
            window.ShowOn(screen);
            if (attachInput) AttachInput(window);
            _teleprompterViewers[window] = _teleprompter.RegisterViewer(window);
            Publish(monitorId, window);
            await window.Preview.WaitForPortableReadyAsync().WaitAsync(cancellationToken);
        }
        catch
        {
            // Any failure, cancellation included, closes the window and drops the intent before
            // rethrowing.
            CloseProjection(monitorId, keepIntent: false);
            throw;
        }

        SetItemProjecting(monitorId, true);
        // A new window is given the current recording and streaming state without waiting for the
        // next status change.
        PublishRecordingWidget();
        PublishStreamingWidget();
        ProjectionStateChanged?.Invoke();
        return window;
    }

    private void Publish(string monitorId, ProjectionWindow window)
    {
        var engine = _mediaCapture.CaptureService.EnsureEngine();
        var register = engine.PreparePortableProgramProjection();
        // If the monitor's screen is no longer known, the projection is published at 1920×1080.
        var bounds = _screens.TryGetValue(monitorId, out var screen) ? screen.Bounds.Size : new PixelSize(1920, 1080);
        window.Preview.PublishPortableProjection(
            engine.Scene,
            engine,
            bounds.Width,
            bounds.Height,
            engine.GetPortableProjectionAnimationContext(),
            register,
            _widgetSettings.Get(monitorId),
            engine.GetPortableProjectionAnimationContext,
            engine.PortableSceneColorPlan);
    }

    private void CloseProjection(string monitorId, bool keepIntent)
    {
        // Intent is dropped even when no window is open for the id.
        if (!keepIntent) _intended.Remove(monitorId);
        if (_windows.TryGetValue(monitorId, out var window))
        {
            if (keepIntent) _closingWithIntent.Add(monitorId);
            // The entry stays in `_windows` here; OnWindowClosed removes it when Closed fires.
            window.Close();
        }
    }

    private void OnWindowClosed(string monitorId, ProjectionWindow window)
    {
        // Ignores a Closed event from a window that no longer owns the monitor id.
        if (!_windows.TryGetValue(monitorId, out var current) || !ReferenceEquals(current, window)) return;
        _windows.Remove(monitorId);
        // A projection the user closed directly is not reopened by a later restore.
        if (!_closingWithIntent.Remove(monitorId) && !_shuttingDown) _intended.Remove(monitorId);
        DetachInput(window);
        if (_teleprompterViewers.Remove(window, out var viewer)) viewer.Dispose();
        // The detach runs without being awaited; the window is already closed.
        _ = window.Preview.DetachPortableAsync();
        SetItemProjecting(monitorId, false);
        // The gate is re-evaluated with the window already removed, so closing the last projection
        // reports none live.
        _liveOutputGate.Refresh(ProjectLiveOutputKind.Projection, () => _windows.Count > 0);
        ProjectionStateChanged?.Invoke();
    }

    private void AttachInput(ProjectionWindow window)
    {
        if (_inputAttached.Add(window)) _pointerSources.Attach(window);
    }

    private void DetachInput(ProjectionWindow window)
    {
        if (_inputAttached.Remove(window)) _pointerSources.Detach(window);
    }

    private void SetItemProjecting(string monitorId, bool projecting)
    {
        // Updates every row with this id, since duplicate ids give more than one row.
        foreach (var item in Monitors.Where(item => item.MonitorId == monitorId))
            item.IsProjecting = projecting;
    }

    private void PublishRecordingWidget()
        => ProjectionOverlayState.Instance.SetRecording(_recordingStatus.IsRecording, _recordingStatus.DurationText);

    /// <summary>
    /// The duration is shown as hours, minutes and seconds with escaped colons.
    /// </summary>
    private void PublishStreamingWidget()
        => ProjectionOverlayState.Instance.SetStreaming(_streamingStatus.IsStreaming, _streamingStatus.Duration.ToString(@"hh\:mm\:ss"));

    private MonitorProjectionItem CreateItem(string monitorId, Screen screen)
    {
        var config = _widgetSettings.Get(monitorId);
        // Toggles follow the monitor's effective order and carry its current enabled state and
        // per-widget settings.
        var widgets = config.GetEffectiveWidgetOrder()
            .Select(kind => new OverlayWidgetToggle(
                kind, WidgetDisplayName(kind), config.IsWidgetEnabled(kind),
                (changed, enabled) => EditWidgets(monitorId, edit =>
                {
                    // Removing before adding leaves at most one entry, even if the same state is
                    // applied twice.
                    edit.EnabledWidgets ??= [];
                    edit.EnabledWidgets.Remove(changed);
                    if (enabled) edit.EnabledWidgets.Add(changed);
                }),
                (moved, offset) => MoveWidget(monitorId, moved, offset),
                config.WidgetSettings.GetValueOrDefault(kind.ToString()),
                config.Teleprompter))
            .ToList();
        UpdateWidgetMoveStates(widgets);
        var size = screen.Bounds.Size;
        return new MonitorProjectionItem(
            monitorId,
            screen.DisplayName ?? monitorId,
            $"{size.Width}×{size.Height}",
            screen.IsPrimary,
            id => ToggleProjectionOnMonitorAsync(id),
            widgets,
            (decimal)(config.WidgetScale * 100),
            scale => EditWidgets(monitorId, edit => edit.WidgetScale = scale / 100),
            100m,
            _ => { },
            config.ShowGrid,
            value => EditMonitor(monitorId, edit => edit.ShowGrid = value),
            config.ShowSceneBackground,
            value => EditMonitor(monitorId, edit => edit.ShowSceneBackground = value),
            () => EditWidgets(monitorId, edit =>
            {
                // Reset restores a scale of 1 and drops every per-widget setting in the edited
                // config.
                edit.WidgetScale = 1;
                edit.WidgetSettings.Clear();
            }),
            config.MirrorHorizontal,
            value => EditMonitor(monitorId, edit => edit.MirrorHorizontal = value),
            config.ShowGesturesAndMenus,
            value => EditMonitor(monitorId, edit => edit.ShowGesturesAndMenus = value))
        {
            // A rebuilt row takes its projecting state from the open windows.
            ViewportWidth = size.Width,
            ViewportHeight = size.Height,
            IsProjecting = _windows.ContainsKey(monitorId),
        };
    }

    private void MoveWidget(string monitorId, OverlayWidgetKind kind, int offset)
    {
        if (Monitors.FirstOrDefault(item => item.MonitorId == monitorId) is not { } item) return;
        // Looks up the widget's current position. For example, in [A, B, C], moving C by -1 gives
        // from 2 and to 1, so the order becomes [A, C, B].
        var from = item.Widgets.ToList().FindIndex(widget => widget.Kind == kind);
        var to = from + offset;
        // Moves past either end, or of a widget not listed, are ignored; moving A by -1 is one
        // such move.
        if (from < 0 || to < 0 || to >= item.Widgets.Count) return;
        item.Widgets.Move(from, to);
        UpdateWidgetMoveStates(item.Widgets);
        // The whole new order is stored, not only the moved widget.
        var order = item.Widgets.Select(widget => widget.Kind).ToList();
        EditWidgets(monitorId, edit => edit.WidgetOrder = order);
    }

    /// <summary>Widget settings are shared by every monitor without personal settings.</summary>
    private void EditWidgets(string monitorId, Action<ProjectionOverlayConfig> edit)
    {
        var own = _settings.ProjectionOverlays?.GetValueOrDefault(monitorId);
        // A monitor with personal widget settings edits its own config; any other edit changes the
        // global config that all such monitors read.
        edit(own is { HasPersonalWidgetSettings: true } ? own : _widgetSettings.Global());
        Apply();
    }

    /// <summary>Grid, background, mirroring and gestures always belong to the monitor itself.</summary>
    private void EditMonitor(string monitorId, Action<ProjectionOverlayConfig> edit)
    {
        // A monitor's own config is created with defaults on its first edit.
        _settings.ProjectionOverlays ??= [];
        if (!_settings.ProjectionOverlays.TryGetValue(monitorId, out var own) || own is null)
            _settings.ProjectionOverlays[monitorId] = own = ProjectionOverlayConfig.CreateDefault();
        edit(own);
        Apply();
    }

    private void Apply()
    {
        // Saved first; then each open window with a portable source gets its monitor's current
        // config.
        _settings.Save();
        foreach (var (monitorId, window) in _windows)
        {
            if (window.Preview.HasPortableSource)
                window.Preview.SetPortableProjectionOverlay(_widgetSettings.Get(monitorId));
        }
    }

    /// <summary>Camera monitor paths name a monitor where the platform lists them; else the screen's own name.</summary>
    private static string MonitorIdOf(Screen screen, List<Camera.Monitor>? devices)
    {
        var match = devices?.FirstOrDefault(device =>
            device.Rect.X == screen.Bounds.X && device.Rect.Y == screen.Bounds.Y
            && device.Rect.Width == screen.Bounds.Width && device.Rect.Height == screen.Bounds.Height);
        // Falls back in order: a non-empty device path whose rectangle matches exactly, then a
        // non-empty display name, then the bounds' origin, such as "1920,0".
        return match?.Path is { Length: > 0 } path
            ? path
            : screen.DisplayName is { Length: > 0 } name ? name : $"{screen.Bounds.X},{screen.Bounds.Y}";
    }

    private static Screens? HostScreens()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Screens;

    private sealed class ResumeScope(Action resume) : IDisposable
    {
        private Action? _resume = resume;

        /// <summary>
        /// The exchange lets the resume run at most once, even if the scope is disposed twice or
        /// from two threads.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _resume, null)?.Invoke();
    }
}
