/*
 * Hosts the studio's main window. The constructor checks and stores its services, subscribes to
 * view-model events, finds the XAML controls it needs and builds the studio-mode panel view model
 * before the window is shown. Audio levels from the recording service are stored in volatile
 * fields and read by a 33 ms render-priority timer. The same timer keeps a chain of animation
 * frames going that advances the kiosk teleprompter. Canvas resolution changes pass through the
 * capture provider and the scene compositor, which detach the preview and attach it again around
 * the reconfiguration.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Controls.Takes;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Scenarios;
using CallaVia.Studio.Services.Hotkeys;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.Mini;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.Windows;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancelled for the window's lifetime; once it is cancelled, ApplyCanvasResolutionAsync throws
    /// before touching any service.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();

    private readonly MainViewModel viewModel;
    private readonly CallaVia.Studio.Engine.Interfaces.IRecordingService _recordingService;
    private readonly AppSettings _appSettings;
    private readonly ISystemService _systemService;
    private readonly ITouchCalibrationService _touchCalibrationService;
    private readonly SceneInteractionGate _sceneInteractionGate;
    private readonly AccountSessionCoordinator _accountSession;
    private readonly IPointerSourceTracker _pointerSourceTracker;
    private readonly WindowsTouchBrokerClient _touchBroker;
    private readonly PointerInputBoundaryController _pointerInputBoundaryController;
    private readonly IScenarioAssistantClient _scenarioAssistant;
    private readonly IScenarioIdeasClient _scenarioIdeas;
    private readonly EditorOrganizationProvider _editorOrganizationProvider;
    private readonly CallaViaWebApiOptions _webApiOptions;
    private readonly MiniScenarioMaterialFlow _miniScenarioMaterialFlow;
    private readonly MiniScenarioCatalog _miniScenarioCatalog;
    /// <summary>
    /// Starts as a completed task so it can be awaited before any polling has started.
    /// </summary>
    private Task _sharedScenarioPollingTask = Task.CompletedTask;
    /// <summary>
    /// Measures the time between teleprompter frames; each frame restarts it, and stopping the
    /// timer resets it.
    /// </summary>
    private readonly Stopwatch _studioTeleprompterClock = new();
    private string? _observedActiveScenarioPath;
    private long _observedActiveScenarioLength = -1;
    private DateTime _observedActiveScenarioWriteTimeUtc;
    private int _windowClosingCompleted;
    private int _kioskScenarioOpening;
    private bool _isTouchCalibrationWired;
    private readonly StudioModeLayoutController _studioModeLayoutController;
    private StudioModeToolbar? _studioToolbar;
    private StudioModeRecordingIndicator? _studioRecordingIndicator;
    private StudioModeKioskControls? _studioKioskControls;
    private StudioModeTeleprompter? _studioTeleprompter;
    private Grid? _studioTeleprompterSafeArea;
    private StudioModePanelViewModel? _studioPanelViewModel;
    private MiniKioskRuntime? _miniKioskRuntime;
    private DispatcherTimer? _studioAudioLevelTimer;
    private DispatcherTimer? _studioSettingsSaveTimer;
    private Action<TimeSpan>? _studioTeleprompterFrameCallback;
    private bool _studioTeleprompterFramePending;
    /// <summary>
    /// Written by the recording service's audio callback and read by the UI timer; both sides use
    /// Volatile, so the latest value is seen across threads.
    /// </summary>
    private double _latestStudioAudioLevel;
    /// <summary>
    /// Acts as a 0/1 flag, not a counter; several level updates between two timer ticks collapse
    /// into one read of the latest level.
    /// </summary>
    private int _hasPendingStudioAudioLevel;
    private bool _studioSettingsSavePending;

    private readonly FrameSourceService _frameSourceService;

    private bool _exitConfirmed;
    private bool _exitConfirmationOpen;
    private bool _terminalCanvasShutdownStarted;
    private bool _scenePreviewInitializing;
    private Task<IDisposable>? _pendingCloseOutputFinalization;

    private double _pendingSlidesWidth = 200;
    private DispatcherTimer? _slidesWidthSaveTimer;
    private IDisposable? _slidesWidthSub;
    // Pending-write slot for the right panel width — same shape as
    // _pendingSlidesWidth, but for column 5's GridSplitter.
    private double _pendingRightPanelWidth = 320;
    private DispatcherTimer? _rightPanelWidthSaveTimer;
    private IDisposable? _rightPanelWidthSub;
    private IDisposable? _bottomDockHeightSub;
    /// <summary>
    /// Grid column and row indexes of the resizable panels in MainLayoutGrid; the splitter width
    /// and height handling is keyed to these positions.
    /// </summary>
    internal const int SlidesPanelColumnIndex = 1;
    internal const int RightPanelColumnIndex = 5;
    internal const int BottomDockRowIndex = 3;

    // HWND-subclassing delegate for WM_DEVICECHANGE — must stay alive for the
    // lifetime of the hook.
    private Win32Properties.CustomWndProcHookCallback? _deviceChangeHook;

    private bool _boardRebindPending;

    private readonly GlobalHotkeyService _globalHotkeys;
    private GpuDeviceLossNotificationBinding? _gpuDeviceLossNotification;
    private PresenterWorkspaceWindow? _presenterWorkspace;
    private WindowsTaskbarToolbar? _taskbarToolbar;
    private IDataTransfer? _fileDropData;
    private bool _fileDropBusy;
    private (string FullPath, FileDropKind Kind)[] _fileDropFiles = Array.Empty<(string, FileDropKind)>();

    /// <summary>
    /// Initial and maximum count of 1, so only one holder passes at a time.
    /// </summary>
    private readonly SemaphoreSlim _workspaceGate = new(1, 1);
    private TakesWorkspace? _takesWorkspace;
    private TakesWindow? _takesWindow;
    private CallaVia.Studio.Controls.SettingsWindow? _settingsWindow;
    private bool _takesWorkspaceActive;
    private bool _workspacesClosing;

    // ==================== Post-recording actions ====================

    private SceneCanvas? _postRecordingMenuCanvas;
    private RecordedTakeItem? _postRecordingMenuTake;
    private bool _postRecordingActionBusy;

    private readonly HashSet<Key> _pressedTouchMenuTestKeys = new();

    internal MainWindow(
        MainViewModel viewModel,
        CallaVia.Studio.Engine.Interfaces.IRecordingService recordingService,
        AppSettings appSettings,
        ISystemService systemService,
        ITouchCalibrationService touchCalibrationService,
        SceneInteractionGate sceneInteractionGate,
        AccountSessionCoordinator accountSession,
        IPointerSourceTracker pointerSourceTracker,
        WindowsTouchBrokerClient touchBroker,
        FrameSourceService frameSourceService,
        IScenarioAssistantClient scenarioAssistant,
        IScenarioIdeasClient scenarioIdeas,
        EditorOrganizationProvider editorOrganizationProvider,
        CallaViaWebApiOptions webApiOptions,
        MiniScenarioMaterialFlow miniScenarioMaterialFlow,
        GlobalHotkeyService globalHotkeys)
    {
        // Registered first, before any other setup, so the window-style callback is in place
        // before the native window is created.
        Win32Properties.AddWindowStylesCallback(this, GetCaptureCompatibleWindowStyles);

        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Lets the workspace stop all recording outputs before an active document closes.
        viewModel.Workspace.ConfigureActiveDocumentCloseScope(StopAllRecordingOutputsForWorkspaceCloseAsync);
        _globalHotkeys = globalHotkeys ?? throw new ArgumentNullException(nameof(globalHotkeys));
        // DataContext is set before InitializeComponent so the XAML bindings resolve against the
        // view model as soon as the controls are built.
        DataContext = this.viewModel;
        InitializeComponent();

        _recordingService = recordingService ?? throw new ArgumentNullException(nameof(recordingService));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _miniScenarioCatalog = new MiniScenarioCatalog(_appSettings);
        _systemService = systemService ?? throw new ArgumentNullException(nameof(systemService));
        _touchCalibrationService = touchCalibrationService
            ?? throw new ArgumentNullException(nameof(touchCalibrationService));
        _sceneInteractionGate = sceneInteractionGate ?? throw new ArgumentNullException(nameof(sceneInteractionGate));
        _accountSession = accountSession ?? throw new ArgumentNullException(nameof(accountSession));
        _pointerSourceTracker = pointerSourceTracker
            ?? throw new ArgumentNullException(nameof(pointerSourceTracker));
        _touchBroker = touchBroker ?? throw new ArgumentNullException(nameof(touchBroker));
        // The controller receives delegates rather than values, so it reads the current studio
        // mode, board routing, input surface and broker state on each use.
        _pointerInputBoundaryController = new PointerInputBoundaryController(
            _pointerSourceTracker, IsStudioModeActive, IsBoardInputRoutingActive,
            ResolveInputSurface, () => _touchBroker.IsActive);
        _frameSourceService = frameSourceService ?? throw new ArgumentNullException(nameof(frameSourceService));
        _scenarioIdeas = scenarioIdeas ?? throw new ArgumentNullException(nameof(scenarioIdeas));
        _scenarioAssistant = scenarioAssistant ?? throw new ArgumentNullException(nameof(scenarioAssistant));
        _editorOrganizationProvider = editorOrganizationProvider
            ?? throw new ArgumentNullException(nameof(editorOrganizationProvider));
        _webApiOptions = webApiOptions
            ?? throw new ArgumentNullException(nameof(webApiOptions));
        _miniScenarioMaterialFlow = miniScenarioMaterialFlow
            ?? throw new ArgumentNullException(nameof(miniScenarioMaterialFlow));
        _sceneInteractionGate.SceneChangeRejected += OnSceneChangeRejected;

        Loaded += OnWindowLoaded;
        InitializeFileDrop();

        viewModel.StudioModeToggleRequested += OnStudioModeToggleRequested;
        viewModel.OpenKioskScenariosRequested += OnOpenKioskScenariosRequested;
        viewModel.StudioModeExitRequested += OnStudioModeExitRequested;
        viewModel.TeleprompterToggleRequested += OnTeleprompterToggleRequested;
        viewModel.Projection.ProjectionStateChanged += OnProjectionStateChanged;

        // These four controls are required and throw if missing; the studio-mode controls below
        // are optional and are null-checked instead.
        var mainLayoutGrid = this.FindControl<Grid>("MainLayoutGrid")
            ?? throw new InvalidOperationException("MainLayoutGrid was not created from XAML.");

        var slidesBodyGrid = this.FindControl<Grid>("SlidesBodyGrid")
            ?? throw new InvalidOperationException("SlidesBodyGrid was not created from XAML.");

        var canvasHost = this.FindControl<Control>("CanvasHost")
            ?? throw new InvalidOperationException("CanvasHost was not created from XAML.");

        var recordingViewbox = this.FindControl<Viewbox>("RecordingViewbox")
            ?? throw new InvalidOperationException("RecordingViewbox was not created from XAML.");

        _studioModeLayoutController = new StudioModeLayoutController(
            this,
            mainLayoutGrid,
            slidesBodyGrid,
            canvasHost,
            recordingViewbox);

        // Must run before InitializeStudioPanels, which assigns the panel view model as the
        // DataContext of these controls.
        _studioToolbar = this.FindControl<StudioModeToolbar>("StudioToolbar");
        _studioRecordingIndicator = this.FindControl<StudioModeRecordingIndicator>("StudioRecordingIndicator");
        _studioKioskControls = this.FindControl<StudioModeKioskControls>("StudioKioskControls");
        _studioTeleprompter = this.FindControl<StudioModeTeleprompter>("StudioTeleprompter");
        _studioTeleprompterSafeArea = this.FindControl<Grid>("StudioTeleprompterSafeArea");
        if (_studioToolbar != null)
        {
            _studioToolbar.SizeChanged += OnStudioToolbarSizeChanged;
        }

        if (_studioTeleprompterSafeArea != null)
        {
            _studioTeleprompterSafeArea.SizeChanged += OnStudioTeleprompterSafeAreaSizeChanged;
        }

        InitializeStudioPanels();
        InitializeWorkspaces();

        Closing += OnWindowClosing;
        InitializeTaskbarToolbar();
    }

    /// <summary>
    /// Sets the visual target, then invalidates the current scene canvas so it redraws against the
    /// new target; audio levels are subscribed only after that await completes.
    /// </summary>
    private async Task InitializeRecorderAsync()
    {
        await _recordingService.SetVisualTargetAsync();
        SceneNavigator?.GetCurrentSceneCanvas()?.InvalidateVisual();
        _recordingService.AudioLevelUpdated += OnRecordingAudioLevelUpdated;
    }

    /// <summary>
    /// May run off the UI thread. The level is written before the flag, so a reader that sees the
    /// flag set gets this level or a newer one.
    /// </summary>
    private void OnRecordingAudioLevelUpdated(double level)
    {
        Volatile.Write(ref _latestStudioAudioLevel, level);
        Volatile.Write(ref _hasPendingStudioAudioLevel, 1);
    }

    /// <summary>
    /// Posts to the UI thread because the kiosk state refresh and the polling update touch UI-bound
    /// state.
    /// </summary>
    private void OnMiniKioskTakeStateChanged() =>
        Dispatcher.UIThread.Post(() =>
        {
            _studioPanelViewModel?.RefreshKioskState();
            UpdateHiddenKioskPolling();
        });

    /// <summary>
    /// Runs about 30 times a second. Outside studio mode it keeps running while a kiosk take is
    /// active, so clocks and the teleprompter still advance. It stops itself only when there is no
    /// panel, or when the kiosk is idle or faulted.
    /// </summary>
    private void OnStudioAudioLevelTick(object? sender, EventArgs eventArgs)
    {
        _studioPanelViewModel?.RefreshKioskClocks();
        RequestStudioTeleprompterFrame();
        if (!viewModel.IsStudioMode)
        {
            if (_studioPanelViewModel is null
                || _studioPanelViewModel.IsKioskIdle
                || _studioPanelViewModel.IsKioskFaulted)
            {
                _studioAudioLevelTimer?.Stop();
                // Reset clears the elapsed time, so the first teleprompter frame after the timer
                // restarts advances by zero instead of by the idle gap.
                _studioTeleprompterClock.Reset();
            }
            return;
        }
        // Exchange reads and clears the flag in one step; the panel gets a level only when a new
        // one has arrived since the last tick.
        if (Interlocked.Exchange(ref _hasPendingStudioAudioLevel, 0) != 0)
        {
            _studioPanelViewModel?.OnAudioLevelUpdated(
                Volatile.Read(in _latestStudioAudioLevel));
        }
    }

    /// <summary>
    /// Allows at most one pending animation frame, and only while the timer runs. The callback
    /// delegate is cached in a field, so the same instance is reused for every frame.
    /// </summary>
    private void RequestStudioTeleprompterFrame()
    {
        if (_studioTeleprompterFramePending || _studioAudioLevelTimer?.IsEnabled != true)
        {
            return;
        }
        _studioTeleprompterFramePending = true;
        RequestAnimationFrame(_studioTeleprompterFrameCallback ??= OnStudioTeleprompterFrame);
    }

    private void OnStudioTeleprompterFrame(TimeSpan timestamp)
    {
        // Cleared first so the request at the end of this method can schedule the next frame; if
        // the timer has stopped, the frame chain ends here.
        _studioTeleprompterFramePending = false;
        if (_studioAudioLevelTimer?.IsEnabled != true)
        {
            return;
        }
        // The teleprompter advances by real time between frames, not by the frame timestamp. For
        // example, frames 16 ms apart advance it by about 16 ms each; after a reset the stopwatch
        // reads zero.
        var elapsed = _studioTeleprompterClock.Elapsed;
        _studioTeleprompterClock.Restart();
        _studioPanelViewModel?.AdvanceKioskTeleprompter(elapsed);
        RequestStudioTeleprompterFrame();
    }

    /// <summary>
    /// Must run on the UI thread and is refused while the scene preview is still initializing. The
    /// capture provider passes a commit action into the compositor's reconfiguration, which
    /// detaches the preview, resizes the canvas and attaches the preview again. commitSettings is
    /// handed to the provider alongside it.
    /// </summary>
    private async Task ApplyCanvasResolutionAsync(
        int width,
        int height,
        Hdr10OutputSettings hdr10Output,
        Action commitSettings)
    {
        Dispatcher.UIThread.VerifyAccess();
        _lifetimeCancellation.Token.ThrowIfCancellationRequested();
        if (_scenePreviewInitializing)
        {
            throw new InvalidOperationException(
                LocalizationManager.Instance.Get("RecordSettings_CanvasInitializing"));
        }

        var services = App.Services
            ?? throw new InvalidOperationException("Studio services are unavailable.");
        var mediaCaptureProvider = services.GetRequiredService<MediaCaptureServiceProvider>();
        var compositor = services.GetRequiredService<SceneCompositorService>();
        var preview = this.FindControl<ScenePreviewControl>("ScenePreview")
            ?? throw new InvalidOperationException("Scene preview is unavailable.");

        await mediaCaptureProvider.ReconfigureCanvasAsync(
            width,
            height,
            commit => compositor.ReconfigureCanvasAsync(
                width,
                height,
                preview.DetachCanvasAsync,
                () =>
                {
                    // The preview is attached at the compositor's RenderSize as read at attach
                    // time, not at the requested width and height.
                    var (renderWidth, renderHeight) = compositor.RenderSize;
                    return preview.AttachCanvasAsync(
                        compositor.D3D11Device
                            ?? throw new InvalidOperationException("The canvas GPU device is unavailable."),
                        renderWidth,
                        renderHeight);
                },
                commit,
                OutputColorPlan.Resolve(hdr10Output)),
            commitSettings,
            OutputColorPlan.Resolve(hdr10Output));
    }

    /// <summary>
    /// Detaches the preview and projection through a suspension scope while the compositor resizes
    /// the canvas. The scope lives in a local variable shared by the callbacks, the catch and the
    /// finally. Each path takes it and nulls it before disposing, so it is released exactly once.
    /// </summary>
    internal static async Task ReconfigurePortableCanvasAsync(
        SceneCompositorService compositor,
        SceneCanvas canvas,
        ScenePreviewControl preview,
        int width,
        int height,
        Action commit,
        ProjectionManager? projection = null,
        OutputColorPlan? colorPlan = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(compositor);

        IDisposable? suspension = null;
        try
        {
            await compositor.ReconfigureCanvasAsync(
                width,
                height,
                async () =>
                {
                    // Called by the compositor as its detach step; the acquired scope is held
                    // until the reattach step or an error releases it.
                    suspension = await AcquirePortablePreviewDetachScopeAsync(canvas, preview, projection);
                },
                () =>
                {
                    // The reattach step takes the scope and clears the variable first, so the
                    // finally block will not dispose it a second time.
                    var scope = suspension;
                    suspension = null;
                    scope?.Dispose();
                    return Task.CompletedTask;
                },
                commit,
                colorPlan);
        }
        catch (Exception exception)
        {
            // On failure the scope goes to ReleasePortableDisplayScopes together with the
            // exception, and the variable is cleared so the finally block skips it.
            var scope = suspension;
            suspension = null;
            ReleasePortableDisplayScopes(scope, null, exception);
            throw;
        }
        finally
        {
            // Covers the case where the reconfiguration returns without ever calling the reattach
            // step.
            suspension?.Dispose();
        }
    }

    private void InitializeStudioPanels()
    {
        viewModel.AppSettings = _appSettings;

        // The mixer is optional; GetService may return null, and the panel view model receives
        // whatever it returns.
        var audioMixerService =
            App.Services?.GetService<CallaVia.Studio.Audio.IAudioMixerService>();
        // Unlike the mixer, the kiosk runtime is required; a missing service provider also ends in
        // this exception.
        _miniKioskRuntime = App.Services?.GetRequiredService<MiniKioskRuntime>()
            ?? throw new InvalidOperationException("Mini kiosk runtime is unavailable.");
        // The take count and the configuration bound are passed as delegates, so the panel reads
        // current runtime values each time instead of values captured here.
        _studioPanelViewModel = new StudioModePanelViewModel(
            viewModel,
            viewModel.Project,
            viewModel.DrawingSettings,
            viewModel.RecordingStatus,
            _appSettings,
            viewModel.ToggleRecordingCommand,
            _miniKioskRuntime.TakeController,
            _miniKioskRuntime.ScenarioSession,
            () => _miniKioskRuntime.PublishedTakeCount,
            OpenKioskScenarioAsync,
            OpenKioskTakes,
            OpenMaterialSearch,
            OpenPresenterSettings,
            audioMixerService,
            timeProvider: null,
            () => _miniKioskRuntime.IsRecordingConfigurationBounded);
        _miniKioskRuntime.TakeStateChanged += OnMiniKioskTakeStateChanged;

        if (_studioToolbar != null)
        {
            _studioToolbar.DataContext = _studioPanelViewModel;
        }

        if (_studioRecordingIndicator != null)
        {
            _studioRecordingIndicator.DataContext = _studioPanelViewModel;
        }

        if (_studioKioskControls != null)
        {
            _studioKioskControls.DataContext = _studioPanelViewModel;
        }

        if (_studioTeleprompter != null)
        {
            _studioTeleprompter.DataContext = _studioPanelViewModel;
        }

        // About 30 ticks per second at Render priority; the timer is created stopped and only gets
        // its handler here.
        _studioAudioLevelTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33),
        };
        _studioAudioLevelTimer.Tick += OnStudioAudioLevelTick;

        // Settings changes are saved on a 600 ms background timer rather than on every property
        // change.
        _studioSettingsSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        _studioSettingsSaveTimer.Tick += OnStudioSettingsSaveTick;

        viewModel.RecordingStatus.PropertyChanged += OnStudioRecordingStatusPropertyChanged;
        _studioPanelViewModel.PropertyChanged += OnStudioPanelPropertyChanged;
        _appSettings.PropertyChanged += OnStudioAppSettingsPropertyChanged;
    }

    /// <summary>
    /// Opening the presenter workspace is synchronous, so a completed task is returned to fit the
    /// panel's async callback.
    /// </summary>
    private Task OpenKioskScenarioAsync()
    {
        OpenPresenterWorkspace();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the search roots in a fixed order: the recording output directory, the last file
    /// path, open presentations, kiosk scenario paths, the scenario directory, then the extra
    /// search directories. AddSavedMaterialPath receives every candidate.
    /// </summary>
    internal void OpenMaterialSearch()
    {
        var entryPoints = new List<string>();
        try
        {
            AddSavedMaterialPath(entryPoints, viewModel.RecordSettings.GetOutputDirectorySearchRoot());
        }
        catch (Exception exception) when (
            exception is FormatException or ArgumentException or NotSupportedException)
        {
            DiagnosticsLogger.Warn("MaterialSearch", "Invalid recording directory template; searching other configured locations.");
        }
        AddSavedMaterialPath(entryPoints, _appSettings.LastFilePath);
        foreach (var item in _appSettings.OpenPresentations) AddSavedMaterialPath(entryPoints, item.FilePath);
        foreach (var path in _appSettings.KioskScenarioPaths) AddSavedMaterialPath(entryPoints, path);
        AddSavedMaterialPath(entryPoints, _appSettings.KioskScenarioDirectory);
        foreach (var directory in _appSettings.KioskScenarioSearchDirectories) AddSavedMaterialPath(entryPoints, directory);

        var model = new StudioMaterialSearchViewModel(new StudioMaterialSearchService(), entryPoints);
        var window = new StudioMaterialSearchWindow(OpenMaterialInStudioAsync)
        {
            DataContext = model,
        };
        // ShowDialog is not awaited, so the method returns while the search window is still open.
        window.ShowDialog(this);
    }
}
