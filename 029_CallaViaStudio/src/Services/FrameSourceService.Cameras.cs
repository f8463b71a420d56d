/*
 * Creates, rebinds and tears down the media sources behind scene elements, dispatching on element
 * type; the camera and NDI paths live here. Every camera device id gets one SharedCameraSource,
 * kept in _cameraDevices and reference-counted. The service holds one project reference taken on
 * first open, and each bound element or calibration lease adds one more. A device is closed once
 * only the project reference is left and no project element names it. Device open, activation and
 * disposal are queued on a per-device worker, while camera audio registration and NDI publication
 * are posted to the UI thread. NDI binds run on the element's serialized lifecycle queue and are
 * tagged with a generation, so a superseded start never publishes.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Startup;

namespace CallaVia.Studio.Services;

/// <summary>
/// Управляет жизненным циклом IMediaSource для элементов сцены.
/// Создаёт источники при добавлении элементов, освобождает при удалении.
/// </summary>
public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Repeated calls for the same element do nothing, because any entry in _sources returns early,
    /// including an admission placeholder. Types that reach the default branch get no entry.
    /// </summary>
    private void TryCreateSource(SceneElement element)
    {
        if (_sources.ContainsKey(element))
            return;
        // On rejection TryAdmitOptionalSource has already stored a placeholder entry for the
        // element, so nothing else is created.
        if (!TryAdmitOptionalSource(element))
            return;

        switch (element.Type)
        {
            // An image gets its animated source (an animated file) here as when its path changes.
            case ElementType.Image:
            case ElementType.AnimatedImage:
                CreateAnimatedImageSource(element);
                break;
            case ElementType.Video:
                CreateVideoSource(element);
                break;
            case ElementType.Audio:
                CreateAudioSource(element);
                break;
            case ElementType.ScreenCapture:
                CreateScreenCaptureSource(element);
                break;
            case ElementType.BrowserVideo:
            case ElementType.BrowserAudio:
            case ElementType.Model3D:
                CreateBrowserSource(element);
                break;
            case ElementType.NativeModel3D:
                CreateNativeModel3DSource(element);
                break;
            case ElementType.Camera:
                CreateCameraSource(element);
                break;
            case ElementType.Ndi:
                CreateNdiSource(element);
                break;
            case ElementType.WebRTC:
                CreateWebRtcSource(element);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Runs launch-policy admission before optional media native objects are
    /// constructed. Rejected elements stay visible as unavailable black sources
    /// and expose a stable render-independent failure diagnostic.
    /// </summary>
    private bool TryAdmitOptionalSource(SceneElement element)
    {
        // Only BrowserVideo, BrowserAudio and Ndi map to a capability. Model3D also goes to
        // CreateBrowserSource but is admitted without a check, like every other type.
        var capability = element.Type switch
        {
            ElementType.BrowserVideo or ElementType.BrowserAudio
                => (ApplicationRuntimeCapability?)ApplicationRuntimeCapability.BrowserCef,
            ElementType.Ndi => ApplicationRuntimeCapability.Ndi,
            _ => null
        };
        if (!capability.HasValue)
            return true;

        try
        {
            _launchPolicy.RequireCapability(capability.Value);
            return true;
        }
        catch (ApplicationCapabilityUnavailableException exception)
        {
            // Only the three capability-mapped types can reach this catch, so anything that is not
            // a browser type is Ndi.
            var placeholderType = element.Type is ElementType.BrowserVideo or ElementType.BrowserAudio
                ? SourceType.Browser
                : SourceType.Ndi;
            var placeholder = new ManagedSource(null, placeholderType);
            // Storing the placeholder keeps the element tracked with property subscriptions, and a
            // later TryCreateSource stops at the ContainsKey check.
            _sources[element] = placeholder;
            SubscribePropertyChanges(element, placeholder);
            ReportCapabilityUnavailable(exception);
            return false;
        }
    }

    /// <summary>
    /// Logs the rejection, then notifies the optional observer. Observer exceptions are discarded
    /// so that a faulty observer cannot abort source creation or binding.
    /// </summary>
    private void ReportCapabilityUnavailable(ApplicationCapabilityUnavailableException exception)
    {
        DiagnosticsLogger.Warn(
            "FrameSourceService",
            $"Optional source unavailable: capability={exception.Capability}, " +
            $"mode={exception.LaunchMode}, diagnostic={exception.DiagnosticCode}");
        try
        {
            _capabilityObserver?.Invoke(exception);
        }
        catch (Exception)
        {
        }
    }

    // ── Camera ──────────────────────────────────────────────────────

    /// <summary>
    /// Регистрирует элемент Camera и, если задано устройство, привязывает
    /// его через BindCameraElement.
    /// </summary>
    private void CreateCameraSource(SceneElement element)
    {
        // The entry and its subscriptions are registered before any device checks. An element
        // without a DeviceId, or created while no effects service exists, is still tracked.
        var managed = new ManagedSource(null, SourceType.Camera);
        _sources[element] = managed;
        SubscribePropertyChanges(element, managed);

        var props = element.GetProperties<CameraProperties>();
        if (props == null || string.IsNullOrEmpty(props.DeviceId))
            return;
        // A shared device source cannot be built without the effects service, which
        // AcquireSharedCameraSource passes with the null-forgiving operator.
        if (_cameraEffectsService == null)
            return;

        BindCameraElement(element, props);
    }

    /// <summary>
    /// Получает или создаёт SharedCameraSource устройства (AddRef)
    /// по snapshot свойств элемента.
    /// </summary>
    private CameraSources.SharedCameraSource AcquireSharedCameraSource(
        SceneElement element,
        CameraProperties props)
    {
        // Профиль разрешается по snapshot параметров, а не по элементу.
        return AcquireSharedCameraSource(
            props.DeviceId,
            props.FriendlyName,
            props.Hardware.Clone(),
            props.FormatWidth,
            props.FormatHeight,
            props.FormatFps,
            props.Effects.Clone(),
            props.ResourceBasePath);
    }

    /// <summary>
    /// On the first request for a device id this creates the worker and shared source, hooks its
    /// events, stores it, takes the project reference and queues Open. Every request then adds the
    /// caller's reference, so a fresh device ends with two AddRef calls: one for the project and
    /// one for the caller.
    /// </summary>
    private CameraSources.SharedCameraSource AcquireSharedCameraSource(
        string deviceId,
        string friendlyName,
        Domain.Serialization.CameraHardwareDto hardware,
        int formatWidth,
        int formatHeight,
        int formatFps,
        Domain.Serialization.CameraEffectsDto effects,
        string resourceBasePath)
    {
        if (!_cameraDevices.TryGetValue(deviceId, out var shared))
        {
            var worker = GetOrCreateWorker(deviceId);
            shared = new CameraSources.SharedCameraSource(
                deviceId,
                friendlyName,
                _cameraEffectsService!,
                worker.Enqueue,
                _cameraCaptureStatus)
            {
                OpenCatalog = _cameraOpenCatalog
            };
            // Both handlers are detached again in ReleaseProjectCameraSource, which is the only
            // place a device leaves _cameraDevices here.
            shared.ShowingDemandChanged += OnCameraShowingDemandChanged;
            shared.EmbeddedAudioAvailable += OnCameraEmbeddedAudioAvailable;
            _cameraDevices[deviceId] = shared;
            // Refcount до постановки открытия в очередь: весь цикл источник
            // устройства жив, пока жив любой элемент и пока идёт его открытие.
            shared.AddRef();
            // Открытие и последующие операции устройства — ровно в очереди
            // устройства (CameraDeviceWorker); захват принадлежит worker-потоку.
            worker.Enqueue(() => shared.Open(
                hardware,
                formatWidth,
                formatHeight,
                formatFps,
                effects,
                resourceBasePath));
        }
        // The caller owns this reference and must return it through ReleaseCameraDevice, usually
        // via the release callback handed to the provider or lease.
        shared.AddRef();
        return shared;
    }

    /// <summary>
    /// Workers are cached per device id and never removed here. A device that is released and
    /// acquired again reuses the same queue, so the new Open runs after the earlier Dispose.
    /// </summary>
    private CameraSources.CameraDeviceWorker GetOrCreateWorker(string deviceId)
    {
        if (!_cameraWorkers.TryGetValue(deviceId, out var worker))
        {
            worker = _cameraDeviceWorkerFactory(deviceId);
            _cameraWorkers[deviceId] = worker;
        }
        return worker;
    }

    private void OnCameraEmbeddedAudioAvailable(CameraSources.SharedCameraSource source)
    {
        // Registration is posted to the UI thread. RegisterCameraAudioChannel then rechecks
        // disposal and device ownership, since either may change before the posted work runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => RegisterCameraAudioChannel(source));
    }

    private void RegisterCameraAudioChannel(CameraSources.SharedCameraSource source)
    {
        if (_isDisposed)
            return;
        if (_audioMixer is not Audio.ICameraAudioChannels channels)
            return;
        // The ReferenceEquals test skips a retired source whose device id has since been reopened
        // as a new SharedCameraSource.
        if (!_cameraDevices.TryGetValue(source.DeviceId, out var current) || !ReferenceEquals(current, source))
            return;
        var audio = source.EmbeddedAudio;
        if (audio == null)
            return;

        try
        {
            // A mixer already disposed only produces a warning; the device keeps running without
            // an audio channel.
            channels.Register(source.DeviceId, source.FriendlyName, new Engine.Components.Audio.CameraAudioCaptureHandle(audio));
        }
        catch (System.ObjectDisposedException exception)
        {
            DiagnosticsLogger.Warn("FrameSourceService", "Camera audio channel not registered, mixer disposed: device=" + source.DeviceId + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Reconciliation is always queued first, then activation or deactivation. For example, a
    /// device whose last showing view is hidden keeps capturing if a visible, enabled camera
    /// element in any scene or pin list still uses it.
    /// </summary>
    private void OnCameraShowingDemandChanged(CameraSources.SharedCameraSource source, bool showing)
    {
        if (!_cameraDevices.TryGetValue(source.DeviceId, out var current) || !ReferenceEquals(current, source))
            return;

        // Ignores events from a source no longer registered for its device id, via the check
        // above, before touching its worker.
        var worker = GetOrCreateWorker(source.DeviceId);
        var keepCapturingWhenHidden = IsCameraDeviceActiveInProject(source.DeviceId);
        worker.Enqueue(() => source.ReconcileCalibrationFormat(keepCapturingWhenHidden));
        if (showing)
        {
            worker.Enqueue(source.ActivateIfShowing);
            return;
        }
        if (keepCapturingWhenHidden)
            return;
        worker.Enqueue(source.DeactivateIfHidden);
    }

    /// <summary>
    /// Общий путь привязки камеры: создаёт CameraMediaSource поверх общего
    /// источника устройства; при ошибке ссылка на устройство освобождается.
    /// </summary>
    private void BindCameraElement(SceneElement element, CameraProperties props)
    {
        // The id is captured before acquiring, so the release callback returns the reference to
        // the same device even if the element's properties change later.
        var deviceId = props.DeviceId;
        var shared = AcquireSharedCameraSource(element, props);
        CallaVia.Studio.Recording.MediaSources.CameraMediaSource provider;
        try
        {
            provider = new CallaVia.Studio.Recording.MediaSources.CameraMediaSource(
                element,
                shared,
                () => ReleaseCameraDevice(deviceId),
                OnFrameReceived,
                _cameraBackgroundSource);
        }
        catch (Exception exception)
        {
            // A failed provider construction returns the element's reference at once, so the
            // device count does not keep a dead holder.
            ReleaseCameraDevice(deviceId);
            DiagnosticsLogger.Error(
                "FrameSourceService",
                $"CameraMediaSource bind failed for element {element.Id}: {exception.Message}");
            return;
        }
        // CreateCameraSource normally stored the entry already; the else branch registers one when
        // binding happens without it.
        if (_sources.TryGetValue(element, out var managed))
        {
            managed.Provider = provider;
        }
        else
        {
            _sources[element] = new ManagedSource(null, SourceType.Camera)
            {
                Provider = provider
            };
        }
        element.MediaSource = provider;
    }

    /// <summary>
    /// Returns one element reference. A true result from Release is treated as the project
    /// reference being gone too early and throws. With two camera elements on one device (three
    /// refs), removing one leaves two. Releasing the second once no element names the device leaves
    /// one, which then closes the device.
    /// </summary>
    private void ReleaseCameraDevice(string deviceId)
    {
        if (!_cameraDevices.TryGetValue(deviceId, out var shared))
            return;
        if (shared.Release())
            throw new InvalidOperationException($"Project camera ownership was lost before element release: {deviceId}.");
        if (shared.RefCount == 1 && !IsCameraDeviceReferencedByProject(deviceId))
            ReleaseProjectCameraSource(deviceId, shared);
    }

    /// <summary>
    /// Active means a visible Camera element with enabled properties and an ordinal DeviceId match.
    /// This decides whether capture continues while nothing is showing.
    /// </summary>
    private bool IsCameraDeviceActiveInProject(string deviceId)
    {
        return EnumerateProjectElements().Any(element =>
            element.Type == ElementType.Camera
            && element.IsVisible
            && element.GetProperties<CameraProperties>() is { IsEnabled: true } properties
            && string.Equals(properties.DeviceId, deviceId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Unlike the active check, visibility and IsEnabled are ignored: any Camera element naming the
    /// device keeps it open.
    /// </summary>
    private bool IsCameraDeviceReferencedByProject(string deviceId)
    {
        return EnumerateProjectElements().Any(element =>
            element.Type == ElementType.Camera
            && element.GetProperties<CameraProperties>() is { } properties
            && string.Equals(properties.DeviceId, deviceId, StringComparison.Ordinal));
    }

    private IEnumerable<SceneElement> EnumerateProjectElements()
    {
        // Covers the elements of all scenes plus pinned elements, so a device used only by a
        // pinned camera still counts.
        return _project.Scenes.SelectMany(scene => scene.Elements).Concat(_project.PinnedElements);
    }

    private void DisposeProjectCameraSources()
    {
        // Iterates a ToList snapshot, because ReleaseProjectCameraSource removes entries from
        // _cameraDevices.
        foreach (var (deviceId, shared) in _cameraDevices.ToList())
            ReleaseProjectCameraSource(deviceId, shared);
    }

    private void ReleaseProjectCameraSource(
        string deviceId,
        CameraSources.SharedCameraSource shared)
    {
        if (!_cameraDevices.TryGetValue(deviceId, out var current) || !ReferenceEquals(current, shared))
            return;
        // The project reference can only go last; remaining element references make this throw
        // with the current count.
        if (!shared.TryReleaseLastReference())
            throw new InvalidOperationException(
                $"Camera project ownership released while element refs remain: {deviceId}, refs={shared.RefCount}.");

        _cameraDevices.Remove(deviceId);
        shared.ShowingDemandChanged -= OnCameraShowingDemandChanged;
        shared.EmbeddedAudioAvailable -= OnCameraEmbeddedAudioAvailable;
        (_audioMixer as Audio.ICameraAudioChannels)?.Unregister(deviceId);
        // Finished retirements without a failure are pruned. Pending or failed ones stay listed
        // alongside the one being added.
        _cameraRetirements.RemoveAll(source =>
            source.IsTerminalTeardownCompleted && source.TerminalTeardownFailure == null);
        _cameraRetirements.Add(shared);
        shared.BeginClose();
        // Disposal runs on the device worker so closing does not block the caller.
        GetOrCreateWorker(deviceId).Enqueue(shared.Dispose);
    }

    private void UpdateCameraSource(SceneElement element)
    {
        // Without properties or the effects service the element keeps whatever provider it has.
        var props = element.GetProperties<CameraProperties>();
        if (props == null || _cameraEffectsService == null)
            return;

        // Активный провайдер перепривязывается к общему источнику устройства
        // на месте, без пересоздания.
        if (!string.IsNullOrEmpty(props.DeviceId)
            && _sources.TryGetValue(element, out var current)
            && current.Provider is CallaVia.Studio.Recording.MediaSources.CameraMediaSource activeProvider)
        {
            // The new device reference is taken before RebindShared, so the target device is
            // opened and counted before the provider switches over. The release callback is bound
            // to the new id.
            var retargeted = AcquireSharedCameraSource(element, props);
            var retargetedDeviceId = retargeted.DeviceId;
            activeProvider.RebindShared(retargeted, () => ReleaseCameraDevice(retargetedDeviceId));
            return;
        }

        // Иначе провайдер снимается полностью, затем элемент привязывается заново.
        element.MediaSource = null;
        if (_sources.TryGetValue(element, out var old))
            old.DisposeProvider();
        if (string.IsNullOrEmpty(props.DeviceId))
            return;

        BindCameraElement(element, props);
    }

    /// <summary>
    /// Общий камера-источник устройства или null, если устройство не открыто.
    /// </summary>
    public CameraSources.SharedCameraSource? TryGetCameraSource(string? deviceId)
    {
        // Looks only at already-opened devices; it never opens one.
        return string.IsNullOrEmpty(deviceId)
            ? null
            : _cameraDevices.TryGetValue(deviceId, out var shared) ? shared : null;
    }

    /// <summary>
    /// Builds a calibration preview lease for a device. It prefers the settings of a project camera
    /// and otherwise enumerates FFmpeg devices off the calling thread, matching Path
    /// case-insensitively. Cancellation and disposal are checked again after the await; null means
    /// nothing could be opened.
    /// </summary>
    internal async Task<IDisposable?> AcquireCalibrationCameraPreviewAsync(
        string deviceId,
        CancellationToken cancellationToken,
        bool includeCpuFallback = true)
    {
        if (_isDisposed || string.IsNullOrWhiteSpace(deviceId) || _cameraEffectsService == null)
            return null;

        var projectCamera = FindCalibrationProjectCamera(deviceId);
        Camera.FFmpeg.Device? device = null;
        if (projectCamera == null)
        {
            device = await Task.Run(() => Camera.FFmpegCameraManager.GetCameraDevices()?.FirstOrDefault(
                    camera => string.Equals(camera.Path, deviceId, StringComparison.OrdinalIgnoreCase)),
                cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (_isDisposed)
            return null;
        // The project lookup is repeated after the await. A camera element added meanwhile wins
        // over the enumerated device; if the project camera found earlier was removed, device is
        // still null and the method returns null.
        var properties = CreateCalibrationCameraConfiguration(FindCalibrationProjectCamera(deviceId), device);
        if (properties == null)
            return null;

        var shared = AcquireSharedCameraSource(
            deviceId,
            properties.FriendlyName,
            properties.Hardware,
            properties.FormatWidth,
            properties.FormatHeight,
            properties.FormatFps,
            properties.Effects,
            properties.ResourceBasePath);
        try
        {
            // The lease pairs a showing handle with returning the device reference.
            // includeCpuFallback selects AcquireCalibrationShowing over plain AcquireShowing.
            return new CalibrationCameraPreviewLease(
                includeCpuFallback ? shared.AcquireCalibrationShowing() : shared.AcquireShowing(), () => ReleaseCameraDevice(deviceId));
        }
        catch
        {
            // If acquiring the showing handle or building the lease throws, the reference taken
            // above is returned before rethrowing.
            ReleaseCameraDevice(deviceId);
            throw;
        }
    }

    private CameraProperties? FindCalibrationProjectCamera(string deviceId)
    {
        return EnumerateProjectElements()
            .Where(element => element.Type == ElementType.Camera)
            .Select(element => element.GetProperties<CameraProperties>())
            .FirstOrDefault(properties => string.Equals(properties.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Project settings are reproduced with Hardware and Effects cloned, so the preview
    /// configuration does not share those objects with the element. Without a project camera, the
    /// best format of the enumerated device is used.
    /// </summary>
    internal static CameraProperties? CreateCalibrationCameraConfiguration(CameraProperties? projectProperties, Camera.FFmpeg.Device? device)
    {
        if (projectProperties is not null)
        {
            return new CameraProperties
            {
                DeviceId = projectProperties.DeviceId,
                FriendlyName = projectProperties.FriendlyName,
                Hardware = projectProperties.Hardware.Clone(),
                FormatWidth = projectProperties.FormatWidth,
                FormatHeight = projectProperties.FormatHeight,
                FormatFps = projectProperties.FormatFps,
                Effects = projectProperties.Effects.Clone(),
                ResourceBasePath = projectProperties.ResourceBasePath
            };
        }
        if (device is null)
            return null;

        var format = SelectCalibrationCameraFormat(device.AvailableFormats);
        return new CameraProperties
        {
            DeviceId = device.Path,
            FriendlyName = device.Name,
            FormatWidth = format?.Width ?? 0,
            FormatHeight = format?.Height ?? 0,
            FormatFps = format is null ? 0 : (int)Math.Round(format.MaxFPS),
            Hardware = format is null ? new Domain.Serialization.CameraHardwareDto() : new Domain.Serialization.CameraHardwareDto { PixelFormat = format.DisplayName }
        };
    }

    /// <summary>
    /// Drops formats with a zero or negative side, then picks the largest pixel area, breaking ties
    /// by MaxFPS and then MinFPS. For example, 1920x1080 (2,073,600 pixels) beats 1280x720 at 60
    /// fps (921,600). The long cast keeps the product from overflowing int. An empty result yields
    /// null.
    /// </summary>
    internal static Camera.FFmpeg.Format? SelectCalibrationCameraFormat(System.Collections.Generic.IEnumerable<Camera.FFmpeg.Format> formats)
    {
        return formats
            .Where(format => format.Width > 0 && format.Height > 0)
            .OrderByDescending(format => (long)format.Width * format.Height)
            .ThenByDescending(format => format.MaxFPS)
            .ThenByDescending(format => format.MinFPS)
            .FirstOrDefault();
    }

    // ── NDI receiver ────────────────────────────────────────────────

    /// <summary>
    /// Регистрирует элемент NDI; при заданном SourceName привязывает приёмник.
    /// </summary>
    private void CreateNdiSource(SceneElement element)
    {
        // As with cameras, the entry exists before the SourceName check, so an unnamed receiver
        // element is still tracked.
        var managed = new ManagedSource(null, SourceType.Ndi);
        _sources[element] = managed;
        SubscribePropertyChanges(element, managed);

        var props = element.GetProperties<NdiSourceProperties>();
        if (props == null || string.IsNullOrEmpty(props.SourceName))
            return;

        BindNdiElement(element, props);
    }

    /// <summary>
    /// Привязывает NDI-приёмник к элементу.
    /// </summary>
    private void BindNdiElement(SceneElement element, NdiSourceProperties props)
    {
            // The capability is rechecked at bind time; on failure it is only reported, and the
            // element keeps its current provider.
            try
            {
                _launchPolicy.RequireCapability(ApplicationRuntimeCapability.Ndi);
            }
            catch (ApplicationCapabilityUnavailableException exception)
            {
                ReportCapabilityUnavailable(exception);
                return;
            }
        if (_ndiRuntime == null || !_ndiRuntime.IsAvailable)
        {
            DiagnosticsLogger.Warn("FrameSourceService", $"NDI source '{props.SourceName}' не привязан: runtime недоступен ({_ndiRuntime?.UnavailableReason ?? "не сконфигурирован"}).");
            return;
        }

        // A missing or cancelled entry means the element was removed or torn down, so no start is
        // begun.
        if (!_sources.TryGetValue(element, out var managed) || managed.Cancelled)
            return;

        var request = new NdiBindingRequest(
            props.SourceName,
            new Ndi.NdiReceiverConfig
            {
                Bandwidth = props.Bandwidth == (int)Ndi.NdiBandwidth.Lowest
                    ? Ndi.NdiBandwidth.Lowest
                    : Ndi.NdiBandwidth.Highest,
                AllowVideoFields = props.AllowVideoFields
            });
        // The new generation supersedes any earlier start. The old provider is then detached on
        // the calling thread and disposed later inside the queued step.
        var generation = managed.BeginAsyncStart();
        element.MediaSource = null;
        TryUnregisterElementAudio(element);
        var retiredProvider = managed.TakeProvider();

        // The queued step tears down retained failures, then the retired provider, and creates the
        // receiver. Each failure completes this generation and stops. Teardown failures defer the
        // bind through QueueNdiBindAfterRetainedTeardown.
        managed.QueueSerializedLifecycle(() =>
        {
            try
            {
                managed.DisposeRetainedTeardowns();
            }
            catch (Exception retainedEx)
            {
                DiagnosticsLogger.Error(
                    "FrameSourceService",
                    $"NDI retained teardown barrier failed: element={element.Id}, " +
                    $"generation={generation}, exception={retainedEx}");
                QueueNdiBindAfterRetainedTeardown(element, managed, generation);
                managed.CompleteAsyncStart(generation);
                return;
            }

            try
            {
                retiredProvider?.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(
                    "FrameSourceService",
                    $"NDI teardown failed: element={element.Id}, " +
                    $"generation={generation}, exception={ex}");
                if (retiredProvider != null)
                {
                    // A provider whose Dispose threw is kept by managed rather than dropped, and
                    // the bind waits for it to be torn down.
                    managed.RetainFailedTeardown(retiredProvider);
                    QueueNdiBindAfterRetainedTeardown(element, managed, generation);
                }
                managed.CompleteAsyncStart(generation);
                return;
            }
            // A newer bind or a cancellation that arrived during teardown stops here, before any
            // receiver is created.
            if (managed.Cancelled || !managed.IsCurrentAsyncStart(generation))
            {
                managed.CompleteAsyncStart(generation);
                return;
            }
            IMediaSource? createdSource = null;
            try
            {
                createdSource = _ndiMediaSourceFactory(
                    new Ndi.NdiSourceInfo(request.SourceName),
                    request.Config,
                    () => OnFrameReceived?.Invoke());
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(
                    "FrameSourceService",
                    $"NDI startup failed: element={element.Id}, " +
                    $"generation={generation}, exception={ex}");
                managed.CompleteAsyncStart(generation);
                return;
            }
            // RunContinuationsAsynchronously keeps continuations from running inline when the UI
            // thread sets the result.
            var publicationAccepted = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Publication happens on the UI thread only if the entry is still this managed
            // instance, not cancelled and still on this generation. Two quick SourceName edits
            // give generations 1 and 2, and generation 1's candidate is rejected.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var published = false;
            try
            {
                _sources.TryGetValue(element, out var current);
                if (managed.Cancelled
                    || !ReferenceEquals(current, managed)
                    || !managed.IsCurrentAsyncStart(generation))
                    return;
                managed.Provider = createdSource;
                element.MediaSource = createdSource;
                TryRegisterElementAudio(element);
                published = true;
            }
            catch (Exception)
            {
                // A failed publication undoes only the assignments that still point at this
                // candidate.
                if (ReferenceEquals(managed.Provider, createdSource))
                    managed.Provider = null;
                if (ReferenceEquals(element.MediaSource, createdSource))
                    element.MediaSource = null;
            }
            finally
            {
                // Completion and the result are set in finally, so the waiting lifecycle step
                // always resumes, with false when nothing was published.
                managed.CompleteAsyncStart(generation);
                publicationAccepted.TrySetResult(published);
            }
        });
            // The lifecycle step blocks until the UI thread decides. A rejected candidate is
            // disposed here, or retained if disposal fails.
            if (!publicationAccepted.Task.GetAwaiter().GetResult())
                DisposeLocalCandidateOrRetain(
                    managed,
                    createdSource,
                    $"NDI rejected publication: element={element.Id}, " +
                    $"generation={generation}");
        });
    }

    /// <summary>
    /// Создаёт NdiReceiver и оборачивает его в NdiMediaSource.
    /// </summary>
    private static IMediaSource CreateNdiMediaSource(
        Ndi.NdiSourceInfo source,
        Ndi.NdiReceiverConfig config,
        Action onFrame)
    {
        // Receiver warnings go to the diagnostics log under NdiReceiver, and onFrame is passed to
        // the receiver unchanged.
        var receiver = new Ndi.NdiReceiver(
            source,
            config,
            msg => DiagnosticsLogger.Warn("NdiReceiver", msg),
            onFrame);
        return new CallaVia.Studio.Recording.MediaSources.NdiMediaSource(receiver);
    }

}
