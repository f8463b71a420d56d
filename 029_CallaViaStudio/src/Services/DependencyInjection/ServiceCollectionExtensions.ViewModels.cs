/*
 * Registers view models and the services they depend on as singletons in a
 * Microsoft.Extensions.DependencyInjection collection, picking Windows or cross-platform audio
 * implementations from the operating system. Many registrations are factory lambdas that run once,
 * on first resolution, so the order of calls here does not set the order in which objects are
 * built. That is why the notification service, registered near the end, can still be consumed by
 * factories above it. Several interfaces are forwarded to one concrete singleton so consumers
 * share a single instance, and a few factories defer lookups into closures until first use. The
 * graph converges on MainViewModel, which receives four bundles of settings, status, managers and
 * services.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Services.AndroidTv;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.Services.Update;
using CallaVia.Studio.Services.WakeOnLan;
using CallaVia.Studio.Services.WebRtc;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.Hotkeys;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Bundles;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.ViewModels.Audio;
using CallaVia.Studio.Services.LocalNetwork;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Controls.Properties;

namespace CallaVia.Studio.Services.DependencyInjection;

public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// Every call below is AddSingleton, so each type yields one instance for the container's
    /// lifetime. GetRequiredService throws when a type is unregistered, while GetService returns
    /// null instead, which marks a dependency as optional. Returns the same collection so calls can
    /// be chained.
    /// </summary>
    public static IServiceCollection AddViewModels(this IServiceCollection services)
    {
        // Account/auth — the concrete platform services are owned by CallaVia.Studio.Auth.
        services.AddSingleton<ICallaViaAccountService>(_ => AuthManager.Account);
        // These lambdas read the static AuthManager properties only when the service is first
        // resolved, not during registration. AuthManager must therefore be ready before anything
        // asks for these interfaces.
        services.AddSingleton<IAccessTokenProvider>(_ => AuthManager.Service);
        // Builds the one HttpClient the session policy client uses for the app's lifetime, with
        // bearer-token refresh placed in its handler pipeline.
        services.AddSingleton<IAccountSessionPolicyClient>(_ =>
        {
            // The authority is read once and used twice: the refreshing handler gets it, and so
            // does the client's BaseAddress, against which relative request URIs are resolved.
            var authority = AuthManager.AuthorityUri;
            var handler = new BearerRefreshingHandler(AuthManager.Service, authority);
            // Requests that take longer than 15 seconds are cancelled by HttpClient's Timeout and
            // surface as a timeout exception to the caller.
            var client = new HttpClient(handler)
            {
                BaseAddress = authority,
                Timeout = TimeSpan.FromSeconds(15)
            };
            // ParseAdd appends a product token to the User-Agent header sent with every request
            // from this client.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CallaVia-Studio/1.0");
            // The same token service is handed to both the handler and the policy client, so both
            // read one token state.
            return new AccountSessionPolicyClient(client, AuthManager.Service);
        });
        // Registered by type, so the container picks the constructor and resolves its parameters
        // from this collection.
        services.AddSingleton<AccountSessionCoordinator>();
        services.AddSingleton<AccountSettingsViewModel>();

        services.AddSingleton<ITouchCalibrationService, TouchCalibrationService>();
        services.AddSingleton<WindowsTouchBrokerClient>();
        services.AddSingleton<ISystemTouchGate, SystemTouchGate>();
        // This is the Windows identity provider, registered here without an operating-system
        // check, unlike the audio device service below.
        services.AddSingleton<IPlatformPointerDeviceIdentityProvider, WindowsPointerDeviceIdentityProvider>();
        // The concrete tracker is registered once, and the next two registrations forward to it.
        // Writing AddSingleton<IPointerSourceTracker, AvaloniaPointerSourceTracker>() instead
        // would create a second, separate tracker with its own state.
        services.AddSingleton<AvaloniaPointerSourceTracker>();
        services.AddSingleton<IPointerSourceTracker>(serviceProvider =>
            serviceProvider.GetRequiredService<AvaloniaPointerSourceTracker>());
        services.AddSingleton<IPointerDeviceObservationSource>(serviceProvider =>
            serviceProvider.GetRequiredService<AvaloniaPointerSourceTracker>());
        // When no launch policy is registered, GetService returns null and the runtime service
        // falls back to a normal-mode policy with a NormalLaunch reason.
        services.AddSingleton(serviceProvider => new CameraEffectsRuntimeService(
            serviceProvider.GetService<CallaVia.Studio.Startup.ApplicationLaunchPolicy>() ?? CallaVia.Studio.Startup.ApplicationLaunchPolicy.CreateNormalMode(CallaVia.Studio.Startup.ApplicationLaunchReason.NormalLaunch)));
        services.AddSingleton<SlideThumbnailService>();

        // The platform check runs once, at registration time, so the device service type is fixed
        // for the whole process.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<Audio.IAudioDeviceService, Audio.Windows.WasapiAudioDeviceService>();
        }
        else
        {
            services.AddSingleton<Audio.IAudioDeviceService, Engine.MiniAudio.NativeAudioDeviceService>();
        }

        services.AddSingleton<IAudioMixerSettingsStore, AppSettingsAudioMixerStore>();
        services.AddSingleton<IAudioProviderFactory, DefaultAudioProviderFactory>();
        services.AddSingleton<IApplicationAudioCatalog, Engine.Windows.Components.Audio.WindowsApplicationAudioCatalog>();
        // The mixer is built by hand so it can be given two fixed intervals, an optional
        // application catalog and a UI synchronization context.
        services.AddSingleton<Audio.IAudioMixerService>(sp =>
        {
            var deviceService = sp.GetRequiredService<Audio.IAudioDeviceService>();
            var providerFactory = sp.GetRequiredService<IAudioProviderFactory>();
            var settingsStore = sp.GetRequiredService<IAudioMixerSettingsStore>();
            // GetService is used here, so the mixer accepts a null catalog if this registration is
            // ever removed. The other three dependencies are required.
            var applicationCatalog = sp.GetService<IApplicationAudioCatalog>();
            // The context wraps Avalonia's UI dispatcher, so work the mixer posts through it runs
            // on the UI thread at Normal priority.
            var uiContext = new Avalonia.Threading.AvaloniaSynchronizationContext(
                Avalonia.Threading.Dispatcher.UIThread,
                Avalonia.Threading.DispatcherPriority.Normal);

            return new Audio.AudioMixerService(
                deviceService,
                providerFactory,
                settingsStore,
                TimeSpan.FromMilliseconds(500),
                applicationCatalog,
                TimeSpan.FromSeconds(1),
                uiContext);
        });
        // The factory runs once, so the container caches whatever object AppSettings.Drawing holds
        // at first resolution. If that property is later replaced, the container keeps returning
        // the old object.
        services.AddSingleton(sp => sp.GetRequiredService<AppSettings>().Drawing);
        services.AddSingleton<CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub>();
        // Builds the camera settings view model. The record settings view model and the camera
        // controls service are resolved as optional, and the fifth constructor argument is passed
        // as null.
        services.AddSingleton(sp =>
        {
            var cam = sp.GetRequiredService<ICameraPropertyPageService>();
            var runtime = sp.GetRequiredService<CameraEffectsRuntimeService>();
            var backgroundService = sp.GetRequiredService<CameraBackgroundService>();
            var record = sp.GetService<RecordSettingsViewModel>();
            var chromakeyControl = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.ChromakeyControlService>();
            var cameraControls = sp.GetService<CallaVia.Studio.Camera.Abstractions.ICameraControlsService>();
            var captureStatus = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub>();
            var creationPreferences = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCreationPreferences>();
            return new CameraSettingsViewModel(cam, runtime, backgroundService, record, null, chromakeyControl, cameraControls, captureStatus, creationPreferences);
        });

        services.AddSingleton<RecordSettingsViewModel>();
        services.AddSingleton<GestureSettingsViewModel>();
        // The view model is given only the Streaming sub-object of AppSettings, not the whole
        // settings object.
        services.AddSingleton<StreamingSettingsViewModel>(sp =>
        {
            var appSettings = sp.GetRequiredService<AppSettings>();
            return new StreamingSettingsViewModel(appSettings.Streaming);
        });
        services.AddSingleton<AudioSettingsViewModel>(sp =>
        {
            var mixer = sp.GetRequiredService<IAudioMixerService>();
            var devices = sp.GetRequiredService<Audio.IAudioDeviceService>();
            return new AudioSettingsViewModel(mixer, devices);
        });

        // The compositor is resolved here, when the mixer view model is built. The last argument
        // is a predicate that returns true when the scene does not use the bus. For example, if
        // the scene uses bus 2, the predicate returns false for 2 and true for any other id.
        services.AddSingleton<AudioMixerViewModel>(sp =>
        {
            var compositor = sp.GetRequiredService<SceneCompositorService>();
            return new AudioMixerViewModel(
                sp.GetRequiredService<IAudioMixerService>(),
                sp.GetRequiredService<IAudioDeviceService>(),
                sp.GetRequiredService<AppSettings>(),
                sp.GetService<RecordingStatusViewModel>(),
                sp.GetRequiredService<ProjectViewModel>(),
                busId => !compositor.Scene.IsAudioBusInUse(busId));
        });

        // Nine handlers are registered under the same interface. GetServices returns all nine in
        // this order, while GetRequiredService<IAliceCommandHandler> would return only the last
        // one, the studio control handler.
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.SlideControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.RecordingControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.StreamingControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.MicrophoneControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.SetVolumeAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.BackgroundControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.LightControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.ChromakeyControlAliceCommandHandler>();
        services.AddSingleton<CallaVia.Studio.Alice.IAliceCommandHandler, Services.Alice.StudioControlAliceCommandHandler>();
        // The registry receives the whole handler sequence and is built on first resolution, after
        // all nine registrations have been added.
        services.AddSingleton(sp => new CallaVia.Studio.Alice.AliceCommandRegistry(sp.GetServices<CallaVia.Studio.Alice.IAliceCommandHandler>()));
        services.AddSingleton<Services.Alice.AliceIntegrationController>();
        services.AddSingleton<AliceSettingsViewModel>();

        // Virtual camera setup and the manager are optional. AppSettings and the filter launcher
        // are assigned as properties after construction rather than passed to the constructor.
        services.AddSingleton(sp =>
        {
            var vm = new VirtualCameraViewModel(sp.GetService<CallaVia.Studio.Engine.VirtualCamera.IVirtualCameraSetupService>());
            vm.AppSettings = sp.GetRequiredService<AppSettings>();
            vm.FilterLauncher = sp.GetRequiredService<IFilterEditorLauncher>();
            var manager = sp.GetService<IVirtualCameraManager>();
            // AttachManager runs only when a manager is registered. Without one, the view model is
            // returned without it.
            if (manager is not null)
            {
                vm.AttachManager(manager);
            }
            return vm;
        });

        services.AddSingleton(sp =>
        {
            var appSettings = sp.GetRequiredService<AppSettings>();
            // Receives the full AppSettings object, unlike the streaming view model, which gets
            // only one sub-object.
            return new NdiOutputViewModel(appSettings);
        });

        services.AddSingleton<RecordingFileServer>();
        services.AddSingleton<LocalStreamingServer>();
        services.AddSingleton<LocalStreamingSettingsViewModel>();
        services.AddSingleton<LocalNetworkSettingsViewModel>();

        // Subtitle model store + transcriber factory — resolved once in DI so the
        // long-lived subtitle services share the same instances.
        services.AddSingleton<SubtitleModelStore>();
        // Forwards the interface to the concrete store, so consumers of ISubtitleModelStore and
        // the transcriber factory, which takes the concrete type, share one store.
        services.AddSingleton<ISubtitleModelStore>(sp => sp.GetRequiredService<SubtitleModelStore>());
        services.AddSingleton<SileroVadModelStore>();
        // Built from the concrete store rather than the interface, so it relies on the forwarding
        // registration above to share that same instance.
        services.AddSingleton<ITranscriberFactory>(sp =>
            new CallaVia.Studio.Engine.Subtitles.Registry.TranscriberFactory(sp.GetRequiredService<SubtitleModelStore>()));

        // Subtitle overlay service — lives for the whole app lifetime.
        services.AddSingleton<SubtitleOverlayService>(sp =>
            new SubtitleOverlayService(
                sp.GetRequiredService<AppSettings>(),
                sp.GetRequiredService<CallaVia.Studio.Engine.Components.Audio.IAudioSourceRegistry>(),
                sp.GetRequiredService<IAudioDeviceService>(),
                sp.GetRequiredService<ITranscriberFactory>()));

        // The overlay service is resolved with GetService, so the view model must cope with null
        // even though a registration exists above.
        services.AddSingleton(sp =>
        {
            var appSettings = sp.GetRequiredService<AppSettings>();
            var audioDevices = sp.GetRequiredService<IAudioDeviceService>();
            var modelStore = sp.GetRequiredService<ISubtitleModelStore>();
            var toggleService = sp.GetService<SubtitleOverlayService>();
            var vadStore = sp.GetRequiredService<SileroVadModelStore>();
            return new SubtitleSettingsViewModel(appSettings, audioDevices, modelStore, toggleService, vadStore);
        });

        // The discovery view model that consumes this service is registered by type next and is
        // then passed into LightControlViewModel.
        services.AddSingleton<IShellyDiscoveryService, ShellyDiscoveryService>();
        services.AddSingleton<ShellyDiscoveryViewModel>();
        services.AddSingleton(sp =>
        {
            var spAppSettings = sp.GetRequiredService<AppSettings>();
            // ILightControlService is registered further down; this still works because the lookup
            // happens only when the factory runs.
            var lightService = sp.GetRequiredService<ILightControlService>();
            var discovery = sp.GetRequiredService<ShellyDiscoveryViewModel>();
            return new LightControlViewModel(spAppSettings, lightService, discovery);
        });

        // Bindings are loaded from AppSettings before the view model is built, so it sees them
        // already populated. This happens only once, on the first request for
        // KeyBindingsSettingsViewModel. Code that resolves IKeyBindingService alone does not
        // trigger this load.
        services.AddSingleton(sp =>
        {
            var bindingService = sp.GetRequiredService<IKeyBindingService>();
            var appSettings = sp.GetRequiredService<AppSettings>();
            bindingService.LoadFromAppSettings(appSettings);
            return new KeyBindingsSettingsViewModel(bindingService, appSettings, sp.GetRequiredService<GlobalHotkeyService>());
        });

        // 100-level cap, 256 MiB byte cap.
        services.AddSingleton<IUndoRedoManager>(sp => new UndoRedoManager(100, 256L * 1024 * 1024));

        // IHistoryRecorder is registered just below, which works because resolution happens after
        // the collection is built.
        services.AddSingleton<IUndoableSceneOperations>(sp =>
        {
            var mgr = sp.GetRequiredService<IUndoRedoManager>();
            var history = sp.GetRequiredService<IHistoryRecorder>();
            return new UndoableSceneOperations(
                mgr,
                history,
                busId => sp.GetRequiredService<IAudioMixerService>().Channels.Any(channel =>
                             channel.AudioRouting.Sends.Any(send => send.BusId == busId)) ||
                         sp.GetRequiredService<SceneCompositorService>().Scene.IsAudioBusInUse(busId));
        });

        // All undo services share the single IUndoRedoManager singleton, so recorder, operations
        // and scopes write to one history.
        services.AddSingleton<IHistoryRecorder>(sp =>
        {
            var mgr = sp.GetRequiredService<IUndoRedoManager>();
            return new HistoryRecorder(mgr);
        });

        services.AddSingleton<ISceneOperationScopes>(sp =>
        {
            var mgr = sp.GetRequiredService<IUndoRedoManager>();
            var history = sp.GetRequiredService<IHistoryRecorder>();
            return new SceneOperationScopes(mgr, history);
        });

        services.AddSingleton<IUndoableSceneAnimationOperations>(sp =>
        {
            var mgr = sp.GetRequiredService<IUndoRedoManager>();
            return new UndoableSceneAnimationOperations(mgr);
        });

        // The factory calls the parameterless constructor, so the preset service receives nothing
        // from the container.
        services.AddSingleton<ISceneAnimationPresetService>(sp => new SceneAnimationPresetService());

        // Groups the five undo services so ProjectViewModel receives one argument instead of five.
        // Each member is the shared singleton resolved above.
        services.AddSingleton<UndoServicesBundle>(sp =>
            new UndoServicesBundle(
                sp.GetRequiredService<IUndoRedoManager>(),
                sp.GetRequiredService<IHistoryRecorder>(),
                sp.GetRequiredService<IUndoableSceneOperations>(),
                sp.GetRequiredService<ISceneOperationScopes>(),
                sp.GetRequiredService<IUndoableSceneAnimationOperations>()));

        // Project ViewModel
        services.AddSingleton<ProjectViewModel>(sp =>
        {
            // Every dependency is required, so resolving ProjectViewModel throws if any of these
            // nine types is missing from the container.
            return new ProjectViewModel(
                sp.GetRequiredService<CallaVia.Studio.Services.Notifications.INotificationService>(),
                sp.GetRequiredService<IProjectImportService>(),
                sp.GetRequiredService<IProjectResourceTransfer>(),
                sp.GetRequiredService<ISceneOperations>(),
                sp.GetRequiredService<ISlideClipboardService>(),
                sp.GetRequiredService<ISceneBackgroundService>(),
                sp.GetRequiredService<AppSettings>(),
                sp.GetRequiredService<UndoServicesBundle>(),
                sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.ProjectLiveOutputStateHub>());
        });
        services.AddSingleton<CallaVia.Studio.Services.CameraSources.ChromakeyControlService>();
        services.AddSingleton<IJpresImportService, JpresImportService>();
        services.AddSingleton<Services.LightControl.ILightControlService, Services.LightControl.LightControlService>();

        services.AddSingleton<IUpdateService, UpdateService>();
        // The update view model receives the recording service and a shutdown callback.
        services.AddSingleton<UpdateSettingsViewModel>(sp =>
        {
            var us = sp.GetRequiredService<IUpdateService>();
            var recordingSvc = sp.GetRequiredService<IRecordingService>();
            return new UpdateSettingsViewModel(
                us,
                recordingSvc,
                () => App.RequestShutdown((Avalonia.Application.Current?.ApplicationLifetime) as IClassicDesktopStyleApplicationLifetime,
                    "AddViewModels"));
        });

        services.AddSingleton<RecordingStatusViewModel>();

        // Recorded Takes ViewModel
        services.AddSingleton<RecordedTakesViewModel>();
        services.AddSingleton<IWakeOnLanService, WakeOnLanService>();
        services.AddSingleton<WakeOnLanSettingsViewModel>();

        // Android TV
        services.AddSingleton<AndroidTvCredentialStore>();
        services.AddSingleton<IAndroidTvService, AndroidTvService>();
        services.AddSingleton<AndroidTvSettingsViewModel>();

        services.AddSingleton<Services.Recording.RecordedTakeOrigins>();

        services.AddSingleton<StudioMaterialSearchService>();
        services.AddSingleton<StreamingStatusViewModel>();

        services.AddSingleton<StatusBarMetricsService>();
        // Status Bar ViewModel
        services.AddSingleton<StatusBarViewModel>();

        // Teleprompter ViewModel for script prompting
        services.AddSingleton(sp =>
        {
            var settings = sp.GetRequiredService<AppSettings>();
            return new GlobalTeleprompterViewModel(settings);
        });
        services.AddSingleton<TeleprompterPlaybackController>();

        services.AddSingleton(sp =>
        {
            // The local's name says broker client, but the value resolved is the
            // ITouchCalibrationService singleton, and that is what PeripheralManager receives.
            var windowsTouchBrokerClient = sp.GetRequiredService<ITouchCalibrationService>();
            return new PeripheralManager(
                windowsTouchBrokerClient);
        });

        services.AddSingleton(sp =>
        {
            // The manager and ProjectPropertiesViewModel receive the same teleprompter view model
            // and playback controller singletons.
            var teleprompterViewModel = sp.GetRequiredService<GlobalTeleprompterViewModel>();
            var playbackController = sp.GetRequiredService<TeleprompterPlaybackController>();
            return new TeleprompterManager(teleprompterViewModel, playbackController);
        });

        // Audio source registry. Windows uses native per-source WASAPI capture.
        // Other platforms wrap the native PCM endpoint capture adapter.
        services.AddSingleton<IAudioSourceRegistry>(sp =>
            OperatingSystem.IsWindows()
                ? new Engine.Windows.Components.Audio.AudioSourceRegistry()
                : new PcmAudioSourceRegistry((identity, volume) =>
                    new CallaVia.Studio.Engine.MiniAudio.NativeAudioCaptureSource(identity, volume)));

        // GPU device loss detection — wired into SceneCompositorService during construction.
        services.AddSingleton<GpuDeviceLossDetectionService>(_ => new GpuDeviceLossDetectionService());

        services.AddSingleton<SceneCompositorService>(sp =>
        {
            // A null renderer factory is passed straight through. The as cast gives null
            // elementAudioChains when the mixer does not implement IElementAudioChains.
            var sceneRendererFactory = sp.GetService<ISceneRendererFactory>();
            var elementAudioChains = sp.GetService<IAudioMixerService>() as IElementAudioChains;
            var graphicsOwner = sp.GetService<ApplicationGraphicsOwner>();
            // Uses the overload with a graphics owner only when one is registered; otherwise the
            // two-argument constructor is used.
            var compositor = graphicsOwner is null
                ? new SceneCompositorService(sceneRendererFactory, elementAudioChains)
                : new SceneCompositorService(sceneRendererFactory, elementAudioChains, graphicsOwner);
            // Wire GPU device loss detection.
            compositor.BindGpuDeviceLossDetection(sp.GetRequiredService<GpuDeviceLossDetectionService>());
            // Both locals start empty and are filled by the closure on its first call, then
            // reused. This keeps ProjectViewModel and AnimationPlaybackController from being built
            // while the compositor is built, and each later call skips the container lookup.
            ProjectViewModel? pvm = null;
            AnimationPlaybackController? pc = null;
            compositor.WireAnimationContextSource(() =>
            {
                pvm ??= sp.GetRequiredService<ProjectViewModel>();
                pc ??= sp.GetRequiredService<AnimationPlaybackController>();
                return pc.BuildRenderContext();
            });
            return compositor;
        });

        // Registered by type; its constructor dependencies are resolved from this collection on
        // first use.
        services.AddSingleton<Services.WebRtc.ProgramCanvasOutputService>();

        services.AddSingleton<Engine.Interfaces.IAudioPlaybackDeviceFactory, DefaultAudioPlaybackDeviceFactory>();
        // Takes the MediaCaptureServiceProvider, which itself needs the compositor, so first
        // resolving this controller builds the compositor before the capture provider.
        services.AddSingleton(sp => new AudioMonitoringController(
            sp.GetRequiredService<IAudioMixerService>(),
            sp.GetRequiredService<SceneCompositorService>(),
            sp.GetRequiredService<Engine.Interfaces.IAudioPlaybackDeviceFactory>(),
            sp.GetRequiredService<MediaCaptureServiceProvider>()));

        // The publisher receives the compositor's Scene object as it is at construction. If the
        // compositor later exposes a different Scene instance, the publisher keeps the one it was
        // given.
        services.AddSingleton<LocalAudioTopologyPublisher>(sp => new LocalAudioTopologyPublisher(
            sp.GetRequiredService<Audio.IAudioDeviceService>(),
            sp.GetRequiredService<Audio.IAudioMixerService>(),
            sp.GetRequiredService<SceneCompositorService>().Scene));

        // The renderer factory, virtual camera manager, NDI runtime and compositor backend factory
        // are optional and may be null. The remaining five dependencies are required.
        services.AddSingleton(sp => new MediaCaptureServiceProvider(
            sp.GetRequiredService<ProjectViewModel>(),
            sp.GetRequiredService<RecordSettingsViewModel>(),
            sp.GetService<ISceneRendererFactory>(),
            sp.GetRequiredService<IAudioMixerService>(),
            sp.GetService<IVirtualCameraManager>(),
            sp.GetRequiredService<AnimationPlaybackController>(),
            sp.GetRequiredService<SceneCompositorService>(),
            sp.GetService<CallaVia.Studio.Ndi.INdiRuntime>(),
            sp.GetService<CallaVia.Studio.Engine.Interfaces.ICompositorBackendFactory>()
        ));

        // Every argument is required, so a missing registration for any of these ten types makes
        // resolving ProjectionManager throw.
        services.AddSingleton(sp => new ProjectionManager(
            sp.GetRequiredService<ITouchCalibrationService>(),
            sp.GetRequiredService<RecordingStatusViewModel>(),
            sp.GetRequiredService<StreamingStatusViewModel>(),
            sp.GetRequiredService<MediaCaptureServiceProvider>(),
            sp.GetRequiredService<AppSettings>(),
            sp.GetRequiredService<IPointerSourceTracker>(),
            sp.GetRequiredService<CallaVia.Studio.Services.Notifications.INotificationService>(),
            sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.ProjectLiveOutputActivityGate>(),
            sp.GetRequiredService<TeleprompterPlaybackController>(),
            sp.GetRequiredService<IKeyBindingService>()));

        // The transition and selection managers each receive only the shared ProjectViewModel.
        services.AddSingleton(sp => new TransitionManager(
            sp.GetRequiredService<ProjectViewModel>()));
        services.AddSingleton(sp => new SelectionManager(
            sp.GetRequiredService<ProjectViewModel>()));

        // Resolving this bundle builds SettingsViewModel, which in turn builds
        // ProjectPropertiesViewModel and most settings view models registered in this method.
        services.AddSingleton(sp => new MainSettingsBundle(
            sp.GetRequiredService<SettingsViewModel>(),
            sp.GetRequiredService<CameraSettingsViewModel>(),
            sp.GetRequiredService<RecordSettingsViewModel>(),
            sp.GetRequiredService<StreamingSettingsViewModel>(),
            sp.GetRequiredService<CallaVia.Studio.Domain.Draw.DrawingSettings>(),
            sp.GetRequiredService<AppSettings>(),
            sp.GetRequiredService<AudioMixerViewModel>()));

        // CloudSyncStatusViewModel is required here but is not registered in this method.
        services.AddSingleton(sp => new MainStatusBundle(
            sp.GetRequiredService<RecordingStatusViewModel>(),
            sp.GetRequiredService<StreamingStatusViewModel>(),
            sp.GetRequiredService<RecordedTakesViewModel>(),
            sp.GetRequiredService<ViewModels.ProjectSync.CloudSyncStatusViewModel>(),
            sp.GetRequiredService<StatusBarViewModel>()));

        // Groups the five managers so MainViewModel takes one argument instead of five.
        services.AddSingleton(sp => new MainManagersBundle(
            sp.GetRequiredService<PeripheralManager>(),
            sp.GetRequiredService<TeleprompterManager>(),
            sp.GetRequiredService<ProjectionManager>(),
            sp.GetRequiredService<TransitionManager>(),
            sp.GetRequiredService<SelectionManager>()));

        // Several view models below and the compositor's deferred closure all receive this one
        // controller instance.
        services.AddSingleton<AnimationPlaybackController>(sp =>
            new AnimationPlaybackController(sp.GetRequiredService<ProjectViewModel>(), sp.GetRequiredService<Services.Notifications.INotificationService>()));
        services.AddSingleton<IAnimationEntryService>(sp =>
            new AnimationEntryService(sp.GetRequiredService<ISceneAnimationPresetService>()));
        services.AddSingleton<AnimationOrchestrator>(sp =>
            new AnimationOrchestrator(sp.GetRequiredService<AnimationPlaybackController>()));
        services.AddSingleton<SceneInteractionGate>();
        // Building the navigator also wires it back into ProjectViewModel. ProjectViewModel holds
        // no navigator from this path until something first resolves ISlideNavigator.
        services.AddSingleton<ISlideNavigator>(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var animationPlaybackController = sp.GetRequiredService<AnimationPlaybackController>();
            var navigator = new SlideNavigator(
                projectViewModel,
                animationPlaybackController,
                () => sp.GetRequiredService<IRecordingService>().IsRecording,
                sp.GetRequiredService<SceneInteractionGate>());
            projectViewModel.WireSlideNavigator(navigator);
            return navigator;
        });
        services.AddSingleton(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var animationPlaybackController = sp.GetRequiredService<AnimationPlaybackController>();
            return new ViewModels.Animation.AnimationStudioViewModel(projectViewModel, animationPlaybackController);
        });
        // Registers the existing static Instance, so every resolution returns that same object
        // rather than one the container creates.
        services.AddSingleton(CallaVia.Studio.Engine.Filters.FilterRegistry.Instance);
        services.AddSingleton<IFilterEditorLauncher, FilterEditorLauncher>();
        // As a singleton, one selection object is shared by the timeline and inspector view models
        // below, so a selection made in one is seen by the other.
        services.AddSingleton<ViewModels.Animation.AnimationEntrySelection>();
        services.AddSingleton(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var selectionManager = sp.GetRequiredService<SelectionManager>();
            var animationPlaybackController = sp.GetRequiredService<AnimationPlaybackController>();
            var animationEntrySelection = sp.GetRequiredService<ViewModels.Animation.AnimationEntrySelection>();
            // Here the entry selection comes before the playback controller; the inspector
            // constructor below takes the two in the reverse order.
            return new ViewModels.Animation.AnimationTimelineViewModel(
                projectViewModel,
                selectionManager,
                sp.GetRequiredService<IAnimationEntryService>(),
                animationEntrySelection,
                animationPlaybackController,
                sp.GetRequiredService<Services.Notifications.INotificationService>());
        });
        services.AddSingleton(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var selectionManager = sp.GetRequiredService<SelectionManager>();
            var animationPlaybackController = sp.GetRequiredService<AnimationPlaybackController>();
            var animationEntrySelection = sp.GetRequiredService<ViewModels.Animation.AnimationEntrySelection>();
            return new ViewModels.Animation.AnimationInspectorViewModel(
                projectViewModel,
                selectionManager,
                sp.GetRequiredService<IAnimationEntryService>(),
                animationPlaybackController,
                animationEntrySelection,
                sp.GetRequiredService<Services.Notifications.INotificationService>());
        });
        services.AddSingleton(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var selectionManager = sp.GetRequiredService<SelectionManager>();
            var filterLauncher = sp.GetRequiredService<IFilterEditorLauncher>();
            // Receives the shared SelectionManager, so element selection matches the timeline and
            // inspector, which get the same instance.
            return new ViewModels.Layers.ElementsPanelViewModel(
                projectViewModel,
                selectionManager,
                filterLauncher,
                sp.GetRequiredService<ElementClipboardSession>());
        });
        // Registered late, but the factories above that require it run only after the collection
        // is built, so they still find it.
        services.AddSingleton<Services.Notifications.INotificationService, Services.Notifications.NotificationService>();
        // AnimationStudioViewModel, the timeline, the elements panel and the inspector are built
        // when this bundle is first resolved.
        services.AddSingleton(sp => new MainServicesBundle(
            sp.GetRequiredService<IKeyBindingService>(),
            sp.GetRequiredService<IPlatformCompatibilityService>(),
            sp.GetRequiredService<IRecordingService>(),
            sp.GetRequiredService<ISystemService>(),
            sp.GetRequiredService<IFileDialogService>(),
            sp.GetRequiredService<PresentationExportManager>(),
            sp.GetRequiredService<ViewModels.Animation.AnimationStudioViewModel>(),
            sp.GetRequiredService<ViewModels.Animation.AnimationTimelineViewModel>(),
            sp.GetRequiredService<ViewModels.Layers.ElementsPanelViewModel>(),
            sp.GetRequiredService<ViewModels.Animation.AnimationInspectorViewModel>(),
            sp.GetRequiredService<ISlideNavigator>(),
            sp.GetRequiredService<SubtitleOverlayService>(),
            sp.GetRequiredService<CallaVia.Studio.Services.Notifications.INotificationService>()
        ));

        // The concrete dispatcher is registered once and the interface forwards to it, so
        // MainViewModel's Attach call and interface consumers reach the same object.
        services.AddSingleton<Services.StreamDeck.StudioCommandDispatcher>();
        services.AddSingleton<IStudioCommandDispatcher>(sp => sp.GetRequiredService<Services.StreamDeck.StudioCommandDispatcher>());

        // Resolving MainViewModel builds all four bundles and most of the graph registered above.
        services.AddSingleton<MainViewModel>(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var settingsBundle = sp.GetRequiredService<MainSettingsBundle>();
            var statusBundle = sp.GetRequiredService<MainStatusBundle>();
            var managersBundle = sp.GetRequiredService<MainManagersBundle>();
            var servicesBundle = sp.GetRequiredService<MainServicesBundle>();
            var viewModel = new MainViewModel(
                projectViewModel,
                settingsBundle,
                statusBundle,
                managersBundle,
                servicesBundle,
                sp.GetRequiredService<MediaCaptureServiceProvider>(),
                sp.GetRequiredService<PresentationWorkspace>()
            );

            // Attach to the Stream Deck command dispatcher.
            sp.GetRequiredService<Services.StreamDeck.StudioCommandDispatcher>().Attach(viewModel);

            // The dispatcher has already been attached to this instance, so commands can reach the
            // view model as soon as it is returned.
            return viewModel;
        });

        // Collects fourteen singletons. It shares the camera, record and streaming settings view
        // models with MainSettingsBundle, so edits in either place act on the same objects.
        services.AddSingleton<ProjectPropertiesViewModel>(sp =>
        {
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            var cameraSettingsViewModel = sp.GetRequiredService<CameraSettingsViewModel>();
            var recordSettingsViewModel = sp.GetRequiredService<RecordSettingsViewModel>();
            var streamingSettingsViewModel = sp.GetRequiredService<StreamingSettingsViewModel>();
            var drawingSettings = sp.GetRequiredService<CallaVia.Studio.Domain.Draw.DrawingSettings>();
            var virtualCameraVm = sp.GetRequiredService<VirtualCameraViewModel>();
            var ndiOutputVm = sp.GetRequiredService<NdiOutputViewModel>();
            var lightControlVm = sp.GetRequiredService<LightControlViewModel>();
            var keyBindingsVm = sp.GetRequiredService<KeyBindingsSettingsViewModel>();
            var globalTeleprompterVm = sp.GetRequiredService<GlobalTeleprompterViewModel>();
            var teleprompterManager = sp.GetRequiredService<TeleprompterManager>();
            var peripheralManager = sp.GetRequiredService<PeripheralManager>();
            var projectionManager = sp.GetRequiredService<ProjectionManager>();
            var appSettings = sp.GetRequiredService<AppSettings>();
            return new ProjectPropertiesViewModel(
                projectViewModel,
                cameraSettingsViewModel,
                recordSettingsViewModel,
                streamingSettingsViewModel,
                drawingSettings,
                virtualCameraVm,
                ndiOutputVm,
                lightControlVm,
                keyBindingsVm,
                globalTeleprompterVm,
                teleprompterManager,
                peripheralManager,
                projectionManager,
                appSettings);
        });

        services.AddSingleton<Services.Settings.GeneralSettingsService>();
        services.AddSingleton<Services.Settings.RecordingPathSettingsService>();
        // Gets the shared RecordSettingsViewModel and the RecordedTakeOrigins singleton registered
        // above.
        services.AddSingleton(sp => new GeneralSettingsViewModel(
            sp.GetRequiredService<Services.Settings.GeneralSettingsService>(),
            sp.GetRequiredService<RecordSettingsViewModel>(),
            sp.GetRequiredService<Services.Recording.RecordedTakeOrigins>()));
        // Receives the pointer tracker through IPointerDeviceObservationSource, which is forwarded
        // to the same tracker that ProjectionManager sees as IPointerSourceTracker.
        services.AddSingleton(sp => new WorkstationSettingsViewModel(
            sp.GetRequiredService<AppSettings>(),
            sp.GetRequiredService<ITouchCalibrationService>(),
            sp.GetRequiredService<IPointerDeviceObservationSource>(),
            sp.GetRequiredService<ISystemTouchGate>()));
        // Shares the model stores and the SubtitleSettingsViewModel singleton with the subtitle
        // page, so both pages read one state.
        services.AddSingleton(sp => new DependenciesSettingsViewModel(
            sp.GetRequiredService<ISubtitleModelStore>(),
            sp.GetRequiredService<SileroVadModelStore>(),
            sp.GetRequiredService<CameraEffectsRuntimeService>(),
            sp.GetRequiredService<SubtitleSettingsViewModel>()));

        // Aggregates seventeen settings view models and services. Each is the shared singleton, so
        // the settings page edits the same objects the rest of the app reads.
        services.AddSingleton(sp =>
        {
            return new SettingsViewModel(
                sp.GetRequiredService<ProjectPropertiesViewModel>(),
                sp.GetRequiredService<AudioSettingsViewModel>(),
                sp.GetRequiredService<SubtitleSettingsViewModel>(),
                sp.GetRequiredService<AiIntegrationSettingsViewModel>(),
                sp.GetRequiredService<IRecordingService>(),
                sp.GetRequiredService<UpdateSettingsViewModel>(),
                sp.GetRequiredService<GeneralSettingsViewModel>(),
                sp.GetRequiredService<WorkstationSettingsViewModel>(),
                sp.GetRequiredService<AccountSettingsViewModel>(),
                sp.GetRequiredService<AliceSettingsViewModel>(),
                sp.GetRequiredService<LicenseSettingsViewModel>(),
                sp.GetRequiredService<StreamDeckSettingsViewModel>(),
                sp.GetRequiredService<GestureSettingsViewModel>(),
                sp.GetRequiredService<LocalNetworkSettingsViewModel>(),
                sp.GetRequiredService<DependenciesSettingsViewModel>(),
                sp.GetRequiredService<WakeOnLanSettingsViewModel>(),
                sp.GetRequiredService<AndroidTvSettingsViewModel>());
        });

        // Returns the same collection so this call can be chained with other registration
        // extensions.
        return services;
    }
}
