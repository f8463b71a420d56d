/*
 * Keeps one media source per scene element in step with a bound Project. Binding subscribes to the
 * project's navigation and pinned-elements events and to the current scene's ElementsChanged
 * event, then calls TryCreateSource for every current-scene and pinned element. Removal events
 * release a source only when its element is neither pinned nor on the current scene. Per-element
 * state lives in _sources, next to camera, retirement and pending-window tables. Screen-capture
 * route status is kept on each ManagedSource under a start generation; updates are posted to the
 * Avalonia UI thread, filtered against the current start and then handed to
 * ScreenCaptureRouteChanged observers.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// Управляет жизненным циклом всех медиа-источников для элементов, закрепленных на сцене.
/// Подписывается на проект и автоматически создает, обновляет и освобождает источники.
/// </summary>
public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// The project whose events are subscribed while _isProjectAttached is true; BindProject
    /// replaces it when another document is attached.
    /// </summary>
    private Project _project;
    /// <summary>
    /// Guards BindProject and UnbindProject against double subscription, and makes DetachDocument
    /// throw when nothing is bound.
    /// </summary>
    private bool _isProjectAttached;
    /// <summary>
    /// Checked by AttachDocument, which throws once set, and by GetScreenCaptureRoute, which then
    /// reports the default route.
    /// </summary>
    private bool _isDisposed;
    private readonly CallaVia.Studio.Audio.IAudioMixerService? _audioMixer;
    private readonly CameraEffectsRuntimeService? _cameraEffectsService;
    private readonly CallaVia.Studio.Startup.ApplicationLaunchPolicy _launchPolicy;
    private readonly Action<CallaVia.Studio.Startup.ApplicationCapabilityUnavailableException>?
        _capabilityObserver;
    private readonly CallaVia.Studio.Services.Notifications.INotificationService?
        _notificationService;
    private readonly CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundSource?
        _cameraBackgroundSource;
    private readonly Func<string, CallaVia.Studio.Services.CameraSources.CameraDeviceWorker>
        _cameraDeviceWorkerFactory;
    private readonly CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub?
        _cameraCaptureStatus;
    private readonly CallaVia.Studio.Services.CameraSources.CameraOpenCatalog _cameraOpenCatalog;
    private readonly CallaVia.Studio.Ndi.INdiRuntime? _ndiRuntime;
    private readonly CallaVia.Studio.Services.WebRtc.IWebRtcSessionClient? _webRtcSessions;
    private readonly Func<CallaVia.Studio.Ndi.NdiSourceInfo, CallaVia.Studio.Ndi.NdiReceiverConfig, Action?, CallaVia.Studio.Engine.Interfaces.IMediaSource> _ndiMediaSourceFactory;
    private readonly Func<string, int, int, int, CallaVia.Studio.Browser.IBrowserEngine?> _browserEngineFactory;
    private readonly Func<CallaVia.Studio.WebRtc.WebRtcReceiver> _webRtcReceiverFactory;
    private readonly CallaVia.Studio.Services.WebRtc.ProgramCanvasOutputService?
        _webRtcProgramCanvasOutput;
    private readonly CallaVia.Studio.ScreenCapture.IScreenCapturePlatform? _screenCapturePlatform;
    /// <summary>
    /// The scene whose ElementsChanged handler is attached; pinned-element removal and reset
    /// consult it so an element still shown on this scene keeps its source.
    /// </summary>
    private Scene? _currentScene;
    private const int BrowserFps = 30;
    private const int Model3DFps = 60;
    private CallaVia.Studio.Engine.Windows.Model3D.NativeModel3DRenderService? _nativeModel3D;
    private bool _nativeModel3DSubscribed;
    private int _nativeModel3DRetryQueued;
    private Task _sourceRetirement;
    private bool _sourceRetirementStarting;

    /// <summary>
    /// One ManagedSource per element. Its keys feed CaptureWebRtcSessionsForProjectClose, and its
    /// membership decides whether a posted route removal is still reported.
    /// </summary>
    private readonly Dictionary<SceneElement, ManagedSource> _sources = new();
    private readonly Dictionary<SceneElement, CallaVia.Studio.ScreenCapture.CaptureWindowResolution>
        _pendingExplicitWindowSelections = new();
    private readonly Dictionary<string, CallaVia.Studio.Services.CameraSources.SharedCameraSource>
        _cameraDevices = new();
    private readonly Dictionary<string, CallaVia.Studio.Services.CameraSources.CameraDeviceWorker>
        _cameraWorkers = new();
    private CallaVia.Studio.Services.CameraSources.CameraDeviceWorker[] _drainingCameraWorkers = [];
    private Task _nativeModel3DClose = Task.CompletedTask;
    private readonly Dictionary<ManagedSource, Task> _sourceRetirements = new();
    private readonly List<CallaVia.Studio.Services.CameraSources.SharedCameraSource>
        _cameraRetirements = new();

    /// <summary>
    /// Raised only on the UI thread through RaiseScreenCaptureRouteChanged; a default snapshot
    /// tells observers the element no longer has a capture route.
    /// </summary>
    internal event Action<SceneElement, CallaVia.Studio.Core.CaptureRouteSnapshot>? ScreenCaptureRouteChanged;

    /// <summary>
    /// Must run on the UI thread, because VerifyAccess throws elsewhere. Returns default when the
    /// service is disposed, the element has no source, the source is not a screen capture or is
    /// cancelled, or the generation the route was stored under is no longer accepted by
    /// IsCurrentAsyncStart.
    /// </summary>
    internal CallaVia.Studio.Core.CaptureRouteSnapshot GetScreenCaptureRoute(
        CallaVia.Studio.Domain.Elements.SceneElement element)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(element);
        if (_isDisposed
            || !_sources.TryGetValue(element, out var source)
            || source.Type != SourceType.ScreenCapture
            || source.Cancelled
            || !source.IsCurrentAsyncStart(source.CaptureRouteGeneration))
        {
            return default;
        }
        return source.CaptureRoute;
    }

    /// <summary>
    /// Can be called from any thread: the snapshot is captured now and applied later on the UI
    /// thread, and only while the start identified by generation is still current.
    /// </summary>
    private void QueueScreenCaptureRoute(
        CallaVia.Studio.Domain.Elements.SceneElement element,
        ManagedSource source,
        int generation,
        CallaVia.Studio.Core.CaptureRouteSnapshot snapshot)
    {
        // An Unknown snapshot with no native transitions carries no information, so nothing is
        // posted.
        if (snapshot.Status == CallaVia.Studio.Core.CaptureRouteStatus.Unknown
            && snapshot.TransitionCount == 0)
        {
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Updates from a start that has since been replaced or removed are dropped here.
            if (!IsCurrentCaptureStart(element, source, generation))
            {
                return;
            }
            // Once this generation has failed, only a Fallback snapshot may replace the failure
            // route; native progress reports for the dead start are ignored.
            if (source.CaptureFailedStartGeneration == generation
                && snapshot.Status != CallaVia.Studio.Core.CaptureRouteStatus.Fallback)
            {
                return;
            }
            // The first snapshot of a new generation resets the native counter, so high counts
            // left by the previous start cannot suppress the new start's updates.
            if (source.CaptureRouteGeneration != generation)
            {
                source.CaptureRouteGeneration = generation;
                source.NativeCaptureRouteTransition = 0;
            }
            // Native snapshots are deduplicated by their own counter. For example, with a stored
            // counter of 3, snapshots counting 2 or 3 are dropped and one counting 4 is applied
            // and stores 4. Snapshots counting 0 skip this check.
            if (snapshot.TransitionCount > 0)
            {
                if (snapshot.TransitionCount <= source.NativeCaptureRouteTransition)
                {
                    return;
                }
                source.NativeCaptureRouteTransition = snapshot.TransitionCount;
            }
            // SetScreenCaptureRoute overwrites the native TransitionCount with the service's own
            // counter before storing the snapshot.
            SetScreenCaptureRoute(element, source, snapshot);
        });
    }

    /// <summary>
    /// Posts a Fallback route for a capture start that could not begin, tagged with its generation
    /// so later updates for that start can be filtered.
    /// </summary>
    private void QueueScreenCaptureStartFailure(
        CallaVia.Studio.Domain.Elements.SceneElement element,
        ManagedSource source,
        int generation,
        CallaVia.Studio.Core.CaptureFallbackReason reason,
        string? detail = null)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!IsCurrentCaptureStart(element, source, generation))
            {
                return;
            }
            // Marking the generation as failed makes QueueScreenCaptureRoute drop that start's
            // later non-Fallback snapshots.
            source.CaptureFailedStartGeneration = generation;
            // Clears the native counter so a later Fallback snapshot for this generation is not
            // rejected as a duplicate.
            source.NativeCaptureRouteTransition = 0;
            // Storing the failed generation as the route generation lets GetScreenCaptureRoute
            // return the fallback status until a later start replaces it.
            source.PendingWindowHandle = 0;
            source.CaptureRouteGeneration = generation;
            SetScreenCaptureRoute(
                element,
                source,
                CallaVia.Studio.Core.CaptureRouteSnapshot.Fallback(reason, detail));
        });
    }

    /// <summary>
    /// UI-thread only. Gives each stored route a counter that rises by one per change on this
    /// source, whatever count the snapshot carried: a stored count of 4 makes the new route 5. The
    /// checked addition throws OverflowException instead of wrapping past int.MaxValue.
    /// </summary>
    private void SetScreenCaptureRoute(
        CallaVia.Studio.Domain.Elements.SceneElement element,
        ManagedSource source,
        CallaVia.Studio.Core.CaptureRouteSnapshot snapshot)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        snapshot.TransitionCount = checked(source.CaptureRoute.TransitionCount + 1);
        source.CaptureRoute = snapshot;
        RaiseScreenCaptureRouteChanged(element, source.CaptureRoute);
    }

    /// <summary>
    /// The default route is raised only if the element still has no source when the post runs, so a
    /// source recreated in the meantime is not reported as removed.
    /// </summary>
    private void QueueScreenCaptureRouteRemoval(
        CallaVia.Studio.Domain.Elements.SceneElement element)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_sources.ContainsKey(element))
            {
                RaiseScreenCaptureRouteChanged(
                    element,
                    default);
            }
        });
    }

    /// <summary>
    /// Copies the delegate and calls each observer on its own, so an observer that throws is logged
    /// and the remaining observers still run.
    /// </summary>
    private void RaiseScreenCaptureRouteChanged(
        CallaVia.Studio.Domain.Elements.SceneElement element,
        CallaVia.Studio.Core.CaptureRouteSnapshot snapshot)
    {
        var observers = ScreenCaptureRouteChanged;
        foreach (Action<CallaVia.Studio.Domain.Elements.SceneElement,
                    CallaVia.Studio.Core.CaptureRouteSnapshot> observer
                 in observers?.GetInvocationList() ?? [])
        {
            // Re-reads the current route before each observer. If an earlier observer caused the
            // route to change, the rest skip the stale snapshot. A removal still goes through
            // because GetScreenCaptureRoute also returns default for an element without a source.
            if (GetScreenCaptureRoute(element) != snapshot)
            {
                return;
            }
            try
            {
                observer(element, snapshot);
            }
            catch (Exception error)
            {
                CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error(
                    nameof(FrameSourceService),
                    $"Screen capture status observer failed: {error}");
            }
        }
    }

    /// <summary>
    /// Вызывается при обновлении кадра для любого подлинного источника.
    /// Используется равномерным планировщиком рендеринга для кадров, выдаваемых по требованию.
    /// </summary>
    public Action? OnFrameReceived { get; set; }

    /// <summary>
    /// Public entry point: uses the normal-mode launch policy, no capability observer and the
    /// default browser, NDI and WebRTC receiver factories.
    /// </summary>
    public FrameSourceService(Project project, CallaVia.Studio.Audio.IAudioMixerService? audioMixer = null, CameraEffectsRuntimeService? cameraEffectsService = null, CallaVia.Studio.Ndi.INdiRuntime? ndiRuntime = null, CallaVia.Studio.Services.WebRtc.IWebRtcSessionClient? webRtcSessions = null, CallaVia.Studio.Services.Notifications.INotificationService? notificationService = null, CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundSource? cameraBackgroundSource = null, CallaVia.Studio.Services.WebRtc.ProgramCanvasOutputService? webRtcProgramCanvasOutput = null, CallaVia.Studio.ScreenCapture.IScreenCapturePlatform? screenCapturePlatform = null)
        : this(
            project,
            audioMixer,
            cameraEffectsService,
            ndiRuntime,
            webRtcSessions,
            CallaVia.Studio.Startup.ApplicationLaunchPolicy.CreateNormalMode(),
            null,
            notificationService,
            null,
            null,
            null,
            cameraBackgroundSource,
            webRtcProgramCanvasOutput,
            screenCapturePlatform)
    {
    }

    /// <summary>
    /// Variant without a WebRTC session client; it passes null for it, so project close then clears
    /// session properties but revokes nothing.
    /// </summary>
    internal FrameSourceService(
        Project project,
        CallaVia.Studio.Audio.IAudioMixerService? audioMixer,
        CameraEffectsRuntimeService? cameraEffectsService,
        CallaVia.Studio.Ndi.INdiRuntime? ndiRuntime,
        CallaVia.Studio.Startup.ApplicationLaunchPolicy launchPolicy,
        Action<CallaVia.Studio.Startup.ApplicationCapabilityUnavailableException>? capabilityObserver,
        CallaVia.Studio.Services.Notifications.INotificationService? notificationService = null,
        Func<string, int, int, int, CallaVia.Studio.Browser.IBrowserEngine?>? browserEngineFactory = null,
        Func<CallaVia.Studio.Ndi.NdiSourceInfo, CallaVia.Studio.Ndi.NdiReceiverConfig, Action?, CallaVia.Studio.Engine.Interfaces.IMediaSource>? ndiMediaSourceFactory = null,
        Func<CallaVia.Studio.WebRtc.WebRtcReceiver>? webRtcReceiverFactory = null,
        CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundSource? cameraBackgroundSource = null,
        CallaVia.Studio.Services.WebRtc.ProgramCanvasOutputService? webRtcProgramCanvasOutput = null,
        CallaVia.Studio.ScreenCapture.IScreenCapturePlatform? screenCapturePlatform = null)
        : this(
            project,
            audioMixer,
            cameraEffectsService,
            ndiRuntime,
            null,
            launchPolicy,
            capabilityObserver,
            notificationService,
            browserEngineFactory,
            ndiMediaSourceFactory,
            webRtcReceiverFactory,
            cameraBackgroundSource,
            webRtcProgramCanvasOutput,
            screenCapturePlatform)
    {
    }

    /// <summary>
    /// Full constructor that all the others chain into. A null project or launchPolicy throws
    /// ArgumentNullException; null factories and a null camera catalog are replaced by the defaults
    /// below.
    /// </summary>
    internal FrameSourceService(
        Project project,
        CallaVia.Studio.Audio.IAudioMixerService? audioMixer,
        CameraEffectsRuntimeService? cameraEffectsService,
        CallaVia.Studio.Ndi.INdiRuntime? ndiRuntime,
        CallaVia.Studio.Services.WebRtc.IWebRtcSessionClient? webRtcSessions,
        CallaVia.Studio.Startup.ApplicationLaunchPolicy launchPolicy,
        Action<CallaVia.Studio.Startup.ApplicationCapabilityUnavailableException>? capabilityObserver,
        CallaVia.Studio.Services.Notifications.INotificationService? notificationService = null,
        Func<string, int, int, int, CallaVia.Studio.Browser.IBrowserEngine?>? browserEngineFactory = null,
        Func<CallaVia.Studio.Ndi.NdiSourceInfo, CallaVia.Studio.Ndi.NdiReceiverConfig, Action?, CallaVia.Studio.Engine.Interfaces.IMediaSource>? ndiMediaSourceFactory = null,
        Func<CallaVia.Studio.WebRtc.WebRtcReceiver>? webRtcReceiverFactory = null,
        CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundSource? cameraBackgroundSource = null,
        CallaVia.Studio.Services.WebRtc.ProgramCanvasOutputService? webRtcProgramCanvasOutput = null,
        CallaVia.Studio.ScreenCapture.IScreenCapturePlatform? screenCapturePlatform = null,
        Func<string, CallaVia.Studio.Services.CameraSources.CameraDeviceWorker>?
            cameraDeviceWorkerFactory = null,
        CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub? cameraCaptureStatus = null,
        CallaVia.Studio.Startup.ApplicationSourceLifetime? applicationSourceLifetime = null,
        CallaVia.Studio.Services.CameraSources.CameraOpenCatalog? cameraOpenCatalog = null)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        ArgumentNullException.ThrowIfNull(launchPolicy);
        _audioMixer = audioMixer;
        _cameraEffectsService = cameraEffectsService;
        _ndiRuntime = ndiRuntime;
        _webRtcSessions = webRtcSessions;
        _browserEngineFactory = browserEngineFactory ?? CreateBrowserEngine;
        _ndiMediaSourceFactory = ndiMediaSourceFactory ?? CreateNdiMediaSource;
        _webRtcReceiverFactory = webRtcReceiverFactory ?? CreateWebRtcReceiver;
        _launchPolicy = launchPolicy;
        _capabilityObserver = capabilityObserver;
        _notificationService = notificationService;
        _cameraBackgroundSource = cameraBackgroundSource;
        _webRtcProgramCanvasOutput = webRtcProgramCanvasOutput;
        _screenCapturePlatform = screenCapturePlatform;
        // The default factory builds a CameraDeviceWorker straight from the device id.
        _cameraDeviceWorkerFactory = cameraDeviceWorkerFactory
            ?? (deviceId => new CallaVia.Studio.Services.CameraSources.CameraDeviceWorker(deviceId));
        _cameraCaptureStatus = cameraCaptureStatus;
        _cameraOpenCatalog = cameraOpenCatalog
            ?? CallaVia.Studio.Services.CameraSources.CameraOpenCatalog.Platform;
        // The admission from Admit stays open only around BindProject and is disposed when the
        // constructor returns; with no lifetime the using statement holds null and does nothing.
        using var admission = applicationSourceLifetime?.Admit(this);
        // Binding in the constructor means sources for the current scene and pinned elements are
        // requested before the instance is returned.
        BindProject(_project);
    }

    /// <summary>
    /// Narrow constructor that takes only an NDI runtime and the browser and NDI factories; every
    /// other dependency is null or a default.
    /// </summary>
    internal FrameSourceService(
        CallaVia.Studio.Domain.Project.Project project,
        CallaVia.Studio.Ndi.INdiRuntime ndiRuntime,
        Func<string, int, int, int, CallaVia.Studio.Browser.IBrowserEngine?> browserEngineFactory,
        Func<CallaVia.Studio.Ndi.NdiSourceInfo, CallaVia.Studio.Ndi.NdiReceiverConfig, Action?, CallaVia.Studio.Engine.Interfaces.IMediaSource> ndiMediaSourceFactory,
        CallaVia.Studio.Startup.ApplicationSourceLifetime? applicationSourceLifetime = null)
        : this(
            project,
            null,
            null,
            ndiRuntime,
            null,
            CallaVia.Studio.Startup.ApplicationLaunchPolicy.CreateNormalMode(),
            null,
            null,
            browserEngineFactory,
            ndiMediaSourceFactory,
            null,
            null,
            null,
            null,
            null,
            null,
            applicationSourceLifetime)
    {
    }

    /// <summary>
    /// Throws after disposal. Attaching the document whose project is already bound is a no-op, and
    /// any other project replaces the bound one.
    /// </summary>
    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        BindProject(document.Project);
    }

    /// <summary>
    /// Only the project that is currently bound, compared by reference, can be detached; anything
    /// else throws InvalidOperationException.
    /// </summary>
    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!_isProjectAttached || !ReferenceEquals(_project, document.Project))
        {
            throw new InvalidOperationException(
                "Нельзя отсоединить документ, который не привязан к media-source lifecycle.");
        }
        UnbindProject();
    }

    /// <summary>
    /// Idempotent for the bound project. Switching projects fully unbinds the old one first, so
    /// handlers are never attached to two projects at once.
    /// </summary>
    private void BindProject(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (_isProjectAttached && ReferenceEquals(_project, project))
        {
            return;
        }
        if (_isProjectAttached)
        {
            UnbindProject();
        }

        _project = project;
        _project.SceneNavigated += OnSceneNavigated;
        _project.PinnedElementsChanged += OnPinnedElementsChanged;
        _isProjectAttached = true;
        // Sources for the current scene's elements are requested first, then those for pinned
        // elements.
        SubscribeToScene(_project.CurrentScene);
        foreach (var element in _project.PinnedElements)
        {
            TryCreateSource(element);
        }
    }

    /// <summary>
    /// Does nothing when nothing is bound, so it is safe to call from both DetachDocument and
    /// BindProject.
    /// </summary>
    private void UnbindProject()
    {
        if (!_isProjectAttached)
        {
            return;
        }
        // Capture cloud identities before source disposal.
        var closedWebRtcSessions = CaptureWebRtcSessionsForProjectClose();

        // Handlers are removed before disposal, so project events raised while sources are torn
        // down no longer reach this service.
        _project.SceneNavigated -= OnSceneNavigated;
        _project.PinnedElementsChanged -= OnPinnedElementsChanged;
        // Passing null detaches the scene handler, clears _currentScene and then runs
        // DisposeSlideScopedSources.
        SubscribeToScene(null);
        DisposeAllSources();
        DisposeProjectCameraSources();
        CloseWebRtcSessionsAfterProjectClose(closedWebRtcSessions);
        // The flag is cleared last, so the bound state covers the whole teardown.
        _isProjectAttached = false;
    }

    /// <summary>
    /// Collects the WebRTC properties of every element with a source and a non-blank
    /// RuntimeSessionId. DistinctBy with ordinal comparison keeps the first element for a repeated
    /// id: elements A and B both on session s1 give one closure carrying A's properties. The array
    /// is built before any source is disposed.
    /// </summary>
    private WebRtcSessionClosure[] CaptureWebRtcSessionsForProjectClose()
    {
        return [.. _sources.Keys
            .Select(element => element.Properties as WebRtcSourceProperties)
            .Where(properties => !string.IsNullOrWhiteSpace(properties?.RuntimeSessionId))
            .Select(properties => new WebRtcSessionClosure(
                properties!,
                properties!.RuntimeSessionId!))
            .DistinctBy(closure => closure.SessionId, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Resets each captured session's runtime fields to a Stopped, Unknown-route state inside one
    /// batch, then starts revocation when a session client exists.
    /// </summary>
    private void CloseWebRtcSessionsAfterProjectClose(
        IReadOnlyList<WebRtcSessionClosure> sessions)
    {
        foreach (var closure in sessions)
        {
            using (closure.Properties.BeginBatch())
            {
                closure.Properties.RuntimeSessionId = null;
                closure.Properties.RuntimePairingUrl = null;
                closure.Properties.RuntimeExpiresAt = null;
                closure.Properties.RuntimeError = null;
                closure.Properties.RuntimeState =
                    CallaVia.Studio.Domain.Elements.WebRtcRuntimeState.Stopped;
                closure.Properties.RuntimeRoute =
                    CallaVia.Studio.Domain.Elements.WebRtcRuntimeRoute.Unknown;
            }
            if (_webRtcSessions is not null)
            {
                // Not awaited; RevokeWebRtcSessionAfterProjectCloseAsync logs its own failures, so
                // project close does not wait for the network.
                _ = RevokeWebRtcSessionAfterProjectCloseAsync(closure.SessionId);
            }
        }
    }

    /// <summary>
    /// Continues off the captured context because of ConfigureAwait(false). Any failure is logged
    /// as a warning with session id, exception type and message, and is not rethrown.
    /// </summary>
    private async Task RevokeWebRtcSessionAfterProjectCloseAsync(string sessionId)
    {
        if (_webRtcSessions is null)
        {
            return;
        }
        try
        {
            await _webRtcSessions.RevokeSessionAsync(sessionId).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                nameof(FrameSourceService),
                "WebRTC session revoke after project close failed: "
                + $"session={sessionId}, {error.GetType().Name}: {error.Message}");
        }
    }

    /// <summary>
    /// Синхронизация жизненного цикла: созданные при добавлении в закрепленные, удаленные при удалении.
    /// Родная поддержка Add/Remove/Reset - без итерации по снимку.
    /// </summary>
    private void OnPinnedElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // Added and Removed act only on AffectedElements, and Reset compares the full pinned list
        // against _sources.
        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                foreach (var element in e.AffectedElements)
                {
                    TryCreateSource(element);
                }
                break;

            case SceneElementChangeType.Removed:
                foreach (var element in e.AffectedElements)
                {
                    // Освобождаем только если элемент больше не находится на текущем экране  
                    if (_currentScene?.Elements.Contains(element) != true)
                    {
                        DisposeSource(element);
                    }
                }
                break;

            case SceneElementChangeType.Reset:
                // Освобождаем те, которые больше не закреплены (ищем тех, кто есть в источниках, но не закреплен)  
                foreach (var (element, source) in _sources.ToList())
                {
                    // ToList copies the entries so the loop is unaffected if DisposeSource changes
                    // _sources. An element keeps its source if it is still pinned or still on the
                    // current scene.
                    if (!_project.PinnedElements.Contains(element)
                        && _currentScene?.Elements.Contains(element) != true)
                    {
                        DisposeSource(element);
                    }
                }

                // Создаем источники для закрепленных
                foreach (var element in _project.PinnedElements)
                {
                    // After the reset, sources are requested again for every pinned element.
                    TryCreateSource(element);
                }
                break;
        }
    }

    /// <summary>
    /// Регистрирует аудиосадок элемента в миксере, если источник поддерживает аудио.
    /// </summary>
    private void TryRegisterElementAudio(SceneElement element)
    {
        // Without a mixer no audio channel is registered for any element.
        if (_audioMixer is null) return;
        // Registers a channel only when the element's MediaSource is an IMediaSource whose
        // capabilities include the Audio flag.
        if (element.MediaSource is CallaVia.Studio.Engine.Interfaces.IMediaSource ms
            && ms.Capabilities.HasFlag(CallaVia.Studio.Engine.Interfaces.MediaCapabilities.Audio))
        {
            _audioMixer.RegisterElementChannel(element);
        }
    }

    /// <summary>
    /// Раз-регистрирует аудиосадок элемента в миксере.
    /// </summary>
    private void TryUnregisterElementAudio(SceneElement element)
    {
        if (_audioMixer is null) return;
        // Called without checking whether a channel was registered for the element.
        _audioMixer.UnregisterElementChannel(element);
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        // An index outside the scene list, such as -1, yields no scene, which detaches the scene
        // handler.
        var newScene = e.CurrentIndex >= 0 && e.CurrentIndex < _project.Scenes.Count
            ? _project.Scenes[e.CurrentIndex]
            : null;
        SubscribeToScene(newScene);
    }

    /// <summary>
    /// Swaps the ElementsChanged subscription from the old scene to the new one, requests sources
    /// for the new scene's elements and then releases slide-scoped sources.
    /// </summary>
    private void SubscribeToScene(Scene? scene)
    {
        // Отписываемся от старой сцены  
        if (_currentScene is not null)
        {
            _currentScene.ElementsChanged -= OnElementsChanged;
        }

        // The old handler is removed before the field changes, so it cannot stay attached after
        // the switch.
        _currentScene = scene;

        // Подписываемся на новую сцену и создаем источники для всех элементов  
        if (_currentScene is not null)
        {
            _currentScene.ElementsChanged += OnElementsChanged;
            foreach (var element in _currentScene.Elements)
            {
                TryCreateSource(element);
            }
        }

        // Runs after _currentScene has been updated, including when it is null.
        DisposeSlideScopedSources();
    }

    /// <summary>
    /// Синхронизация для элементов на текущей сцене: создаем новые источники, 
    /// освобождаем удаленные, если больше не закреплены.
    /// </summary>
    private void OnElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // Elements on the current scene get sources when added; a removed element keeps its source
        // while it is pinned. A null AffectedElements list is skipped.
        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                if (e.AffectedElements != null)
                {
                    foreach (var element in e.AffectedElements)
                    {
                        TryCreateSource(element);
                    }
                }
                break;

            case SceneElementChangeType.Removed:
                if (e.AffectedElements != null)
                {
                    foreach (var element in e.AffectedElements)
                    {
                        // Pinned elements outlive their scene, so their sources are left for
                        // OnPinnedElementsChanged to release.
                        if (!_project.PinnedElements.Contains(element))
                        {
                            DisposeSource(element);
                        }
                    }
                }
                break;

            case SceneElementChangeType.Reset:
                // A scene reset creates sources for the new elements, then releases those of
                // elements that are neither pinned nor on the scene.
                if (_currentScene is not null)
                {
                    foreach (var element in _currentScene.Elements)
                    {
                        TryCreateSource(element);
                    }
                }
                // Also runs when there is no current scene.
                DisposeSlideScopedSources();
                break;
        }
    }
}
