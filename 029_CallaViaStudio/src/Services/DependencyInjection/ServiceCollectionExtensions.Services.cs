/*
 * Registers the application's core services in the dependency-injection container, nearly all as
 * singletons: settings, cameras and backgrounds, project save and archive, project sync,
 * clipboard, scenes, platform rendering and camera services, recording, and feature modules. Many
 * concrete singletons are also exposed under several interfaces through forwarding factories, so
 * every interface resolves to the same instance. Cloud sync is registered only when an endpoint
 * origin comes from the environment, and its consumers look it up with GetService so they still
 * work without it. Some work runs at call time rather than at resolution: applying new-camera
 * defaults, registering camera factories, and registering the denoise backend factory. Because
 * factory lambdas run only on first resolution, a service may be registered after the services
 * that depend on it.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Controls.ProjectSync;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Camera.Windows;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.VCam;
using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.Effects.Maxine.Audio;
using CameraOpenCatalog = CallaVia.Studio.Services.CameraSources.CameraOpenCatalog;
using RecordingVolumeSpaceReader = CallaVia.Studio.Services.Recording.IRecordingVolumeSpaceReader;
using SystemRecordingVolumeSpaceReader = CallaVia.Studio.Services.Recording.SystemRecordingVolumeSpaceReader;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Services.Hotkeys;
using CallaVia.Studio.Services.LocalNetwork;
using CallaVia.Studio.Services.Mini;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.AiSlideGeneration;
using CallaVia.Studio.Services.MathInk;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.Services.Subtitles;
using CallaVia.Studio.Services.WebRtc;
using CallaVia.Studio.Services.StudyMaterials;
using CallaVia.Studio.Services.Dubbing;
using CallaVia.Studio.Services.AiText;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Startup;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Layers;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.ProjectSync;
using CallaVia.Studio.ViewModels.Project;
using SkiaSharp;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Services.DependencyInjection;

public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers everything and returns the same collection for chaining. A caller that has already
    /// loaded settings can pass them as preloadedSettings; otherwise AppSettings.Load() runs here.
    /// Besides container registrations, the method changes process-wide static registries, so those
    /// changes happen again on every call.
    /// </summary>
    internal static IServiceCollection AddServices(
        this IServiceCollection services,
        ApplicationLaunchPolicy launchPolicy,
        AppSettingsLoadResult? preloadedSettings = null)
    {
        // Both checks run before settings are loaded or any static registry is touched, so a null
        // argument leaves no partial side effects.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(launchPolicy);

        // 设置系统
        var settings = preloadedSettings ?? AppSettings.Load();
        // The preferences are built once from the loaded settings. Their Apply method goes to the
        // global ElementTypeRegistry right away, so camera elements created anywhere get these
        // defaults even without DI. The same instance is registered below for injected consumers.
        var cameraCreationPreferences = new CameraCreationPreferences(settings.Settings);
        ElementTypeRegistry.Instance.ConfigureNewCameraDefaults(cameraCreationPreferences.Apply);
        // The load result and its inner Settings object are registered separately. Later factories
        // resolve the inner object as AppSettings.
        services.AddSingleton(settings);
        services.AddSingleton(settings.Settings);
        services.AddSingleton(cameraCreationPreferences);
        services.AddSingleton<AppSettingsPersistenceCoordinator>();
        // CameraBackgroundService is registered once, and ICameraBackgroundSource forwards to it.
        // Registering the interface with the implementation type directly would create a second,
        // independent instance.
        services.AddSingleton<CameraBackgroundService>();
        services.AddSingleton<ICameraBackgroundSource>(serviceProvider =>
            serviceProvider.GetRequiredService<CameraBackgroundService>());
        services.AddSingleton<IWebRtcSessionClient, WebRtcSessionClient>();
        services.AddSingleton<IStreamDeckDeviceProvider, StreamDeckSharpDeviceProvider>();
        services.AddSingleton<StreamDeckProfileStore>();
        // Built through the CreateStreamDeckIntegrationService factory method instead of plain
        // constructor injection.
        services.AddSingleton<StreamDeckIntegrationService>(CreateStreamDeckIntegrationService);
        services.AddSingleton<StreamDeckSettingsViewModel>();
        services.AddSingleton<IPdfImportService, PdfImportService>();
        services.AddSingleton<IPptxImportService, PptxImportService>();
        services.AddSingleton<IElementSerializer, CallaVia.Studio.UI.Serialization.UIElementSerializer>();
        services.AddSingleton<IElementFactory, CallaVia.Studio.Serialization.UIElementFactory>();
        // The temp folder root comes from LocalSyncTestLaunch.Profile and is read when
        // TempFolderManager is first resolved, not when it is registered.
        services.AddSingleton(_ => new TempFolderManager(LocalSyncTestLaunch.Profile.TempDirectory));

        // 工程保存与资源（保存工程、另存工程包）
        services.AddSingleton(sp => new ProjectFileService(
            sp.GetRequiredService<IPdfImportService>(),
            sp.GetRequiredService<IPptxImportService>(),
            sp.GetRequiredService<IJpresImportService>()));
        // Import requests resolve to the same ProjectFileService instance that handles saving.
        services.AddSingleton<IProjectImportService>(sp => sp.GetRequiredService<ProjectFileService>());
        // Registers an existing static instance. DI consumers and code that uses
        // StreamingSecretPersistence.Shared directly get the same object.
        services.AddSingleton<IProjectSnapshotProtector>(StreamingSecretPersistence.Shared);
        // One ProjectArchiveOperations instance serves both the local and the cloud archive
        // interfaces below.
        services.AddSingleton<ProjectArchiveOperations>();
        services.AddSingleton<IProjectArchiveOperations>(sp => sp.GetRequiredService<ProjectArchiveOperations>());
        services.AddSingleton<IProjectCloudArchiveOperations>(sp => sp.GetRequiredService<ProjectArchiveOperations>());
        // Computed once, at registration. Every project-sync store below is a subfolder of this
        // path: cloud-commands, graph-objects, cloud-links, pull-staging, committed-artifacts,
        // operations, spool and native-save-journal. Changing it moves all of them together.
        var projectSyncRoot = ApplicationDataStorage.GetDataDirectory(
            StudioDataPaths.Root,
            "Sync",
            Path.Combine(StudioDataPaths.Root, "ProjectSync"));
        // The command store is always registered. Startup recovery also uses it as the command
        // spool, even when cloud sync is not configured.
        services.AddSingleton(_ => new ProjectSyncCloudCommandStore(Path.Combine(projectSyncRoot, "cloud-commands")));
        // One hub acts as both the write-admission gate and the live-output state source. Many
        // sync, workspace and recording services depend on it, so they all see the same admission
        // state.
        services.AddSingleton<ProjectLiveOutputStateHub>();
        services.AddSingleton<IPresentationWriteAdmission>(sp => sp.GetRequiredService<ProjectLiveOutputStateHub>());
        services.AddSingleton<IProjectLiveOutputStateSource>(sp => sp.GetRequiredService<ProjectLiveOutputStateHub>());
        // The activity gate wraps the same hub instance and is later handed to RecordingService.
        services.AddSingleton(sp => new ProjectLiveOutputActivityGate(sp.GetRequiredService<ProjectLiveOutputStateHub>()));
        // The sync actor identity is the static AuthManager.Service, so sync identity follows the
        // main Studio sign-in.
        services.AddSingleton<IProjectSyncActorIdentityProvider>(_ => AuthManager.Service);
        // The link store persists through the AppSettings singleton that was registered above.
        services.AddSingleton(sp => new ProjectSyncCloudLinkStore(sp.GetRequiredService<AppSettings>()));
        // When this returns null, the block below is skipped. ProjectSyncCloudTokenProvider,
        // ProjectSyncCloudHttpClient and ProjectSyncCloudRuntime are then never registered, and
        // the consumers that use GetService receive null.
        var cloudSyncOrigin = ProjectSyncCloudEndpointOptions.FromEnvironment();
        if (cloudSyncOrigin is not null)
        {
            // Builds the cloud token provider on first resolution. Configuration errors therefore
            // throw at resolution time, not during registration.
            services.AddSingleton(sp =>
            {
                // Environment variables may supply the authority and client id. Otherwise the
                // primary AuthManager values are used, which makes the checks below pass
                // trivially.
                var raw = Environment.GetEnvironmentVariable("CALLAVIA_CLOUD_SYNC_AUTHORITY") ?? AuthManager.Authority;
                var clientId = Environment.GetEnvironmentVariable("CALLAVIA_CLOUD_SYNC_CLIENT_ID") ?? AuthManager.ClientId;
                // The token store is chosen by operating system. Both variants store tokens under
                // the project-sync cloud directory; the non-Windows variant also receives the
                // ApplicationData folder.
                var tokens = OperatingSystem.IsWindows()
                    ? (ITokenStore)new WindowsProtectedTokenStore(StudioDataPaths.GetProjectSyncCloudDirectory(StudioDataPaths.Root))
                    : new UnixFileTokenStore(StudioDataPaths.GetProjectSyncCloudDirectory(
                        StudioDataPaths.Root,
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                if (new Uri(raw.TrimEnd('/') + "/") != AuthManager.AuthorityUri)
                {
                    throw new InvalidOperationException("Cloud Sync authority must match the primary Studio authority.");
                }
                // Plain string equality, so the override is accepted only if it exactly equals the
                // primary client id.
                if (clientId != AuthManager.ClientId)
                {
                    throw new InvalidOperationException("Cloud Sync client must match the primary Studio client.");
                }

                // This client is used only for the primary token exchange. It follows no
                // redirects, sends no cookies and gives up after 15 seconds.
                var authenticationClient = new HttpClient(
                    new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                {
                    Timeout = TimeSpan.FromSeconds(15)
                };
                var primaryExchange = new ProjectSyncPrimaryExchangeClient(
                    authenticationClient,
                    AuthManager.AuthorityUri,
                    AuthManager.ClientId);
                // The provider uses a loopback browser on fixed port 7890 and no configured
                // scopes. It can also obtain primary access tokens through the AuthManager
                // delegate and exchange them via primaryExchange.
                return new ProjectSyncCloudTokenProvider(
                    raw,
                    clientId,
                    new LoopbackBrowser(7890),
                    tokens,
                    sp.GetRequiredService<IProjectSyncActorIdentityProvider>(),
                    configuredScopes: null,
                    sp.GetRequiredService<IPresentationWriteAdmission>(),
                    AuthManager.Service.GetValidAccessTokenAsync,
                    primaryExchange);
            });
            // Builds the cloud HTTP client pair. The API client attaches bearer tokens from the
            // token provider for the configured origin and has a five-minute timeout.
            services.AddSingleton(sp =>
            {
                var origin = cloudSyncOrigin;
                var handler = new BearerRefreshingHandler(
                    sp.GetRequiredService<ProjectSyncCloudTokenProvider>(),
                    origin,
                    new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
                var client = new HttpClient(
                    handler)
                {
                    BaseAddress = origin,
                    Timeout = TimeSpan.FromMinutes(5)
                };
                // The content client has no bearer handler and no base address. Requests through
                // it carry no token from this handler and must use absolute URIs.
                var contentClient = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                })
                {
                    Timeout = TimeSpan.FromMinutes(5)
                };
                return new ProjectSyncCloudHttpClient(
                    client,
                    contentClient,
                    origin,
                    sp.GetRequiredService<IPresentationWriteAdmission>());
            });
            // A single gateway is created here and shared by the publisher, graph reader and
            // linker. It is not registered on its own; other code reaches it through the runtime's
            // Gateway property.
            services.AddSingleton(sp =>
            {
                // The gateway combines the cloud HTTP client, the persistent command store and the
                // actor identity provider.
                var gateway = new ProjectSyncCloudGateway(
                    sp.GetRequiredService<ProjectSyncCloudHttpClient>(),
                    sp.GetRequiredService<ProjectSyncCloudCommandStore>(),
                    sp.GetRequiredService<IProjectSyncActorIdentityProvider>());
                var linkStore = sp.GetRequiredService<ProjectSyncCloudLinkStore>();
                // The graph reader uses the same graph-objects folder as
                // ProjectSyncGraphArtifactBuilder, so both work on one local object cache.
                return new ProjectSyncCloudRuntime(
                    gateway,
                    new ProjectSyncCloudPublisher(
                        gateway,
                        sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
                        linkStore),
                    new ProjectSyncCloudGraphReader(
                        gateway,
                        Path.Combine(projectSyncRoot, "graph-objects")),
                    new ProjectSyncCloudLinker(
                        gateway,
                        linkStore,
                        new ProjectSyncCloudLinkOperationStore(Path.Combine(projectSyncRoot, "cloud-links"))),
                    sp.GetRequiredService<ProjectSyncCloudTokenProvider>());
            });
        }
        // The runtime is fetched with GetService, so the controller receives null when cloud sync
        // is not configured. Its pull-staging folder is the same one used by startup recovery.
        services.AddSingleton(sp => new ProjectSyncWorkspaceController(
            sp.GetService<ProjectSyncCloudRuntime>(),
            sp.GetRequiredService<IProjectSyncActorIdentityProvider>(),
            sp.GetRequiredService<ProjectSyncCloudLinkStore>(),
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            sp.GetRequiredService<ProjectSyncGraphPreparationWorker>(),
            sp.GetRequiredService<ProjectSyncGraphArtifactBuilder>(),
            sp.GetRequiredService<ICommittedProjectArtifactFactory>(),
            sp.GetRequiredService<IPresentationWriteAdmission>(),
            pullStagingRoot: Path.Combine(projectSyncRoot, "pull-staging")));
        // Runtime projections resolve to the same controller instance.
        services.AddSingleton<IProjectSyncRuntimeProjectionSource>(sp => sp.GetRequiredService<ProjectSyncWorkspaceController>());
        // Registers the static dispatcher instance rather than creating a new one.
        services.AddSingleton<ICloudSyncUiDispatcher>(_ => AvaloniaCloudSyncUiDispatcher.Instance);
        services.AddSingleton(sp =>
        {
            // Encapsulate the shared sync UI/workflow singletons behind a single
            // stable handle so future UI ownership changes have a focused
            // compatibility surface.
            return new ProjectSyncUiRuntime(
                sp.GetRequiredService<ProjectSyncWorkspaceController>(),
                sp.GetRequiredService<ICloudSyncUiDispatcher>(),
                sp.GetRequiredService<PresentationWorkspace>(),
                sp.GetRequiredService<IProjectArchiveOperations>(),
                sp.GetRequiredService<IProjectLiveOutputStateSource>(),
                sp.GetRequiredService<ProjectSyncLinkInteraction>(),
                sp.GetRequiredService<ProjectSyncCloudOpenInteraction>(),
                sp.GetRequiredService<INotificationService>());
        });
        // The view model is taken from the UI runtime, so resolving it builds the whole
        // ProjectSyncUiRuntime and its dependencies first.
        services.AddSingleton(sp => sp.GetRequiredService<ProjectSyncUiRuntime>().ViewModel);
        // Committed artifacts go to their own subfolder. The interface registration below forwards
        // to this instance.
        services.AddSingleton(_ => new ProjectSyncCommittedArtifactFactory(
            Path.Combine(projectSyncRoot, "committed-artifacts")));
        services.AddSingleton<ICommittedProjectArtifactFactory>(sp =>
            sp.GetRequiredService<ProjectSyncCommittedArtifactFactory>());
        // Organization membership is queried against the primary authority. The client
        // authenticates through AuthManager.Service, times out after 15 seconds, and gets the
        // SignInAsync delegate for when sign-in is needed.
        services.AddSingleton<IProjectSyncOrganizationSource>(sp =>
        {
            var authority = AuthManager.AuthorityUri;
            return new AuthOrganizationMembershipClient(
                new HttpClient(new BearerRefreshingHandler(AuthManager.Service,
                    authority))
                {
                    BaseAddress = authority,
                    Timeout = TimeSpan.FromSeconds(15)
                },
                sp.GetRequiredService<IPresentationWriteAdmission>(),
                AuthManager.Service.SignInAsync);
        });
        // The owner window is looked up through App.Services each time the lambda runs, not at
        // construction. It yields null if App.Services is unset.
        services.AddSingleton<IProjectSyncLinkDialogService>(_ =>
            new AvaloniaProjectSyncLinkDialogService(() => App.Services?.GetService<MainWindow>()));
        services.AddSingleton<IProjectSyncOpenProgressPresenter>(_ =>
            new AvaloniaProjectSyncOpenProgressPresenter(() => App.Services?.GetService<MainWindow>()));
        // The library and session read the runtime's Gateway and Tokens on each call. Both lookups
        // yield null when cloud sync is not registered.
        services.AddSingleton(sp => new ProjectSyncLinkInteraction(
            new ProjectSyncCloudLibrary(() => sp.GetService<ProjectSyncCloudRuntime>()?.Gateway),
            sp.GetRequiredService<IProjectSyncOrganizationSource>(),
            sp.GetRequiredService<IProjectSyncLinkDialogService>(),
            sp.GetRequiredService<IProjectSyncActorIdentityProvider>(),
            new ProjectSyncCloudSession(() => sp.GetService<ProjectSyncCloudRuntime>()?.Tokens)));
        services.AddSingleton(sp => new ProjectSyncCloudOpenInteraction(
            sp.GetRequiredService<ProjectSyncLinkInteraction>(),
            sp.GetRequiredService<IFileDialogService>(),
            sp.GetRequiredService<IProjectSyncActorIdentityProvider>(),
            sp.GetRequiredService<ProjectSyncCloudLinkStore>(),
            sp.GetRequiredService<PresentationWorkspace>(),
            sp.GetRequiredService<ProjectSyncWorkspaceController>(),
            sp.GetRequiredService<INotificationService>(),
            sp.GetRequiredService<IProjectSyncOpenProgressPresenter>()));
        // Startup recovery gets the journal, artifact factory, admission gate and preparation
        // worker. It also gets the shared pull-staging folder and the operations and spool
        // folders, passed as ownerless resource roots. The cloud command store serves as the
        // command spool.
        services.AddSingleton(sp =>
        {
            var saveJournal = sp.GetRequiredService<ProjectSyncNativeSaveJournal>();
            var artifactFactory = sp.GetRequiredService<ICommittedProjectArtifactFactory>();
            var writeAdmission = sp.GetRequiredService<IPresentationWriteAdmission>();
            var graphPreparationWorker = sp.GetRequiredService<ProjectSyncGraphPreparationWorker>();
            var pullStagingRoot = Path.Combine(projectSyncRoot, "pull-staging");
            var ownerlessResourceRoots = new[]
            {
                Path.Combine(projectSyncRoot, "operations"),
                Path.Combine(projectSyncRoot, "spool")
            };
            var commandStore = sp.GetRequiredService<ProjectSyncCloudCommandStore>();
            return new ProjectSyncStartupRecovery(
                saveJournal,
                artifactFactory,
                writeAdmission,
                graphPreparationWorker,
                pullStagingRoot,
                ownerlessResourceRoots,
                commandSpoolStore: commandStore);
        });
        // Resolving the outbox also constructs startup recovery, because it is a required
        // dependency.
        services.AddSingleton(sp => new ProjectSyncDurableSaveOutbox(
            sp.GetRequiredService<IProjectSyncActorIdentityProvider>(),
            sp.GetRequiredService<ProjectSyncCloudLinkStore>(),
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            startupRecovery: sp.GetRequiredService<ProjectSyncStartupRecovery>()));
        // Registered after several services that need it. This works because those factories
        // resolve it only when they first run.
        services.AddSingleton(_ => new ProjectSyncNativeSaveJournal(
            Path.Combine(projectSyncRoot, "native-save-journal")));
        services.AddSingleton(_ => new ProjectSyncGraphArtifactBuilder(
            Path.Combine(projectSyncRoot, "graph-objects")));
        // The preparation worker and the workspace controller share the same journal, artifact
        // builder and artifact factory singletons.
        services.AddSingleton(sp => new ProjectSyncGraphPreparationWorker(
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            sp.GetRequiredService<ProjectSyncGraphArtifactBuilder>(),
            sp.GetRequiredService<ICommittedProjectArtifactFactory>(),
            sp.GetRequiredService<IPresentationWriteAdmission>()));
        // The interface forwards to the concrete outbox, so startup recovery is wired only once.
        services.AddSingleton<IProjectSyncDurableSaveOutbox>(sp =>
            sp.GetRequiredService<ProjectSyncDurableSaveOutbox>());
        // 资源 / 幻灯片剪贴板与元素传输：搬运服务
        services.AddSingleton<IProjectResourceTransfer, ProjectResourceTransfer>();
        // Storage leases for clipboard content come from this factory, which the element clipboard
        // session below also uses.
        services.AddSingleton<IClipboardStorageLeaseFactory, ClipboardStorageLeaseFactory>();
        services.AddSingleton<SlideClipboardService>();
        services.AddSingleton<ISlideClipboardService>(sp => sp.GetRequiredService<SlideClipboardService>());
        // Element transfer uses the static ElementTransferService.Default, together with the
        // resource transfer and lease factory singletons.
        services.AddSingleton(sp => new ElementClipboardSession(
            ElementTransferService.Default,
            sp.GetRequiredService<IProjectResourceTransfer>(),
            sp.GetRequiredService<IClipboardStorageLeaseFactory>()));

        // The router receives a fixed array of fifteen services, in the order listed. Resolving
        // the router constructs every one of them.
        services.AddSingleton<IActiveDocumentRouter>(sp => new ActiveDocumentRouter([
            sp.GetRequiredService<ProjectViewModel>(),
            sp.GetRequiredService<SettingsViewModel>(),
            sp.GetRequiredService<GlobalTeleprompterViewModel>(),
            sp.GetRequiredService<RecordedTakeOrigins>(),
            sp.GetRequiredService<ProjectionManager>(),
            sp.GetRequiredService<FrameSourceService>(),
            sp.GetRequiredService<AnimationPlaybackController>(),
            sp.GetRequiredService<AnimationStudioViewModel>(),
            sp.GetRequiredService<AnimationTimelineViewModel>(),
            sp.GetRequiredService<ElementsPanelViewModel>(),
            sp.GetRequiredService<AnimationInspectorViewModel>(),
            sp.GetRequiredService<SceneCompositorService>(),
            sp.GetRequiredService<CallaVia.Studio.Engine.MediaCaptureServiceProvider>(),
            sp.GetRequiredService<ProjectSyncWorkspaceController>(),
            sp.GetRequiredService<MathInkController>()]));

        // Dialogs find their owner window lazily through App.Services. The workspace registered
        // next also gets a predicate: a bus counts as in use when any mixer channel has a send
        // with that BusId, or when the compositor scene reports it as in use.
        services.AddSingleton<IPresentationWorkspaceInteraction>(sp => new PresentationWorkspaceInteraction(
            sp.GetRequiredService<IFileDialogService>(),
            () => App.Services?.GetService<MainWindow>()));

        // 单份当前工程状态、当前保存文件身份与保存信号；幻灯片、元素、舞台和内容共用同一份状态。
        services.AddSingleton(sp => new PresentationWorkspace(
            sp.GetRequiredService<IProjectArchiveOperations>(),
            sp.GetRequiredService<IActiveDocumentRouter>(),
            sp.GetRequiredService<IPresentationWorkspaceInteraction>(),
            sp.GetRequiredService<ICommittedProjectArtifactFactory>(),
            sp.GetRequiredService<IProjectSyncDurableSaveOutbox>(),
            sp.GetRequiredService<IPresentationWriteAdmission>(),
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            audioBusId => sp.GetRequiredService<IAudioMixerService>().Channels.Any(channel =>
                              channel.AudioRouting.Sends.Any(send => send.BusId == audioBusId))
                          || sp.GetRequiredService<SceneCompositorService>().Scene.IsAudioBusInUse(audioBusId)));

        // 场景管理领域服务：唯一一份场景集合与当前场景（ISceneManagementService）
        services.AddSingleton<SceneManagementService>();
        // One SceneManagementService instance backs all four scene interfaces, so scene state,
        // operations, clipboard and background share one collection.
        services.AddSingleton<ISceneManagementService>(sp => sp.GetRequiredService<SceneManagementService>());
        services.AddSingleton<ISceneOperations>(sp => sp.GetRequiredService<SceneManagementService>());
        services.AddSingleton<ISceneClipboard>(sp => sp.GetRequiredService<SceneManagementService>());
        services.AddSingleton<ISceneBackgroundService>(sp => sp.GetRequiredService<SceneManagementService>());
        services.AddSingleton<IKeyBindingService, KeyBindingService>();
        // Registered as a concrete type, so consumers must ask for GlobalHotkeyService itself.
        services.AddSingleton<GlobalHotkeyService>();

        // 平台
        services.AddSingleton<IPlatformCompatibilityService, PlatformCompatibilityService>(); // 平台兼容性（类型识别、类型枚举、内存检查、输入设备枚举错误识别）
        services.AddSingleton<ISystemService, SystemService>(); // 系统（编码器管理、摄像头刷新、ffmpeg 可用性）

        // 文件对话框
        services.AddSingleton<IFileDialogService>(_ =>
            new AvaloniaFileDialogService(() => App.Services?.GetService<MainWindow>()));

        // 演示导出
        services.AddSingleton<IPresentationExportDialogService>(_ =>
            new AvaloniaPresentationExportDialogService(() => App.Services?.GetService<MainWindow>()));
        // Resolved by concrete type. Its dialog service finds the owner window the same way as the
        // file dialog.
        services.AddSingleton<PresentationExportManager>();

        // 平台服务
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            services.AddSingleton<ISceneRendererFactory>(provider =>
                new D3D11SceneRendererFactory(
                    provider.GetRequiredService<AppSettings>().RecordingHdr10Output));

        // Chosen when the method runs, not at resolution. On other systems the no-op service is
        // registered, so consumers can always resolve ICameraPropertyPageService. The scene
        // renderer factory above is registered only on Windows and reads the HDR10 setting when it
        // is resolved.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ICameraPropertyPageService, WindowsCameraPropertyPageService>();
        }
        else
        {
            services.AddSingleton<ICameraPropertyPageService, NoopCameraPropertyPageService>();
        }

        // The virtual camera manager is registered only on Windows build 22621 or later; on other
        // systems IVirtualCameraManager is absent. For each channel id, the backend gets control,
        // pixel, frame-ready event, writer-lock and metadata names from VCamProtocol, so the same
        // id always produces the same set of names.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
        {
            services.AddSingleton<IVirtualCameraManager>(_ =>
                new WindowsVirtualCameraManager(channelId =>
                    new WindowsMfVirtualCameraBackend(
                        new DefaultMfVirtualCameraHost(),
                        CallaVia.Studio.VCamSource.Protocol.VCamProtocol.ControlFilePathFor(channelId),
                        CallaVia.Studio.VCamSource.Protocol.VCamProtocol.PixelsFilePathFor(channelId),
                        CallaVia.Studio.VCamSource.Protocol.VCamProtocol.FrameReadyEventNameFor(channelId),
                        CallaVia.Studio.VCamSource.Protocol.VCamProtocol.WriterLockFilePathFor(channelId),
                        CallaVia.Studio.VCamSource.Protocol.VCamProtocol.MetadataFilePathFor(channelId))));
        }

        // These static camera registrations run unconditionally at call time, not through DI.
        CallaVia.Studio.Camera.CameraSourceRegistry.Register(new DeckLinkCameraFactory());
        CallaVia.Studio.Camera.CameraSourceRegistry.Register(new DirectShowCameraFactory());
        // Media Foundation cameras are created with the Direct3D manager and low-latency mode both
        // disabled.
        CallaVia.Studio.Camera.CameraSourceRegistry.Register(
            new MediaFoundationCameraFactory(enableDirect3DManager: false, enableLowLatency: false));
        // The registry receives a factory, so each call creates a new D3D11 frame reader.
        CallaVia.Studio.Camera.CameraSourceRegistry.RegisterD3D11FrameReader(
            () => new D3D11CameraFrameReader());

        // Registers a factory keyed by backend kind. The None kind gets a pass-through backend.
        // Every other kind is wrapped in a deferred backend whose selection logic creates Maxine
        // or RNNoise backends, and fallback messages are logged as warnings under "Denoise".
        AudioDenoiseBackendRegistry.Register(kind =>
        {
            if (kind == DenoiseBackendKind.None)
            {
                return new PassThroughDenoiseBackend();
            }

            // Defer the native model load.
            return new DeferredAudioDenoiseBackend(
                () => AudioDenoiseBackendSelection.Create(
                    kind,
                    createMaxine: requested =>
                    {
                        // Maps the requested kind to a Maxine effect: MaxineDenoise to Denoise,
                        // MaxineDereverb to Dereverb, and any other kind to Deafx.
                        var effect = requested switch
                        {
                            DenoiseBackendKind.MaxineDenoise => MaxineAudioEffect.Denoise,
                            DenoiseBackendKind.MaxineDereverb => MaxineAudioEffect.Dereverb,
                            _ => MaxineAudioEffect.Deafx
                        };
                        return new MaxineAudioDenoiseBackend(effect);
                    },
                    createRnnoise: () => new RnnoiseBackend(),
                    reportFallback: message => DiagnosticsLogger.Warn(
                        "Denoise", message)),
                reportFallback: message => DiagnosticsLogger.Warn(
                    "Denoise", message));
        });

        // Optional media modules are added according to the launch policy. The frame source
        // factory below depends on some of them only through GetService.
        AddOptionalMediaRuntimeModules(services, launchPolicy);

        // 帧源服务应用设置
        services.AddSingleton(sp =>
        {
            // The frame source is bound to the project object held by ProjectViewModel when it is
            // first resolved.
            var projectViewModel = sp.GetRequiredService<ProjectViewModel>();
            // The audio mixer, camera effects runtime, NDI runtime, WebRTC client and application
            // source lifetime are optional. If they are not registered, FrameSourceService
            // receives null for each of them.
            var audioMixer = sp.GetService<IAudioMixerService>();
            var cameraEffectsRuntime = sp.GetService<CameraEffectsRuntimeService>();
            var ndiRuntime = sp.GetService<INdiRuntime>();
            var webRtcSessionClient = sp.GetService<IWebRtcSessionClient>();
            return new FrameSourceService(
                projectViewModel.Project,
                audioMixer,
                cameraEffectsRuntime,
                ndiRuntime,
                webRtcSessionClient,
                launchPolicy,
                capabilityObserver: null,
                notificationService: sp.GetRequiredService<INotificationService>(),
                cameraBackgroundSource: sp.GetRequiredService<ICameraBackgroundSource>(),
                webRtcProgramCanvasOutput: sp.GetRequiredService<ProgramCanvasOutputService>(),
                cameraCaptureStatus: sp.GetRequiredService<CameraCaptureStatusHub>(),
                applicationSourceLifetime: sp.GetService<ApplicationSourceLifetime>());
        });

        // Injected into recording with GetService, so remuxing stays optional for
        // RecordingService.
        services.AddSingleton<IMediaRemuxService, MediaRemuxService>();

        // 媒体录制服务
        services.AddSingleton<IRecordingService>(sp =>
        {
            // The port delegate reads localStreaming.Current on every call, so it returns null
            // when no local stream is active and always reflects the current server.
            var localStreaming = sp.GetRequiredService<LocalStreamingServer>();
            return new RecordingService(
                sp.GetRequiredService<RecordingStatusViewModel>(),
                sp.GetRequiredService<StreamingStatusViewModel>(),
                sp.GetRequiredService<AppSettings>(),
                sp.GetRequiredService<CallaVia.Studio.Engine.MediaCaptureServiceProvider>(),
                sp.GetRequiredService<RecordSettingsViewModel>(),
                sp.GetRequiredService<StreamingSettingsViewModel>(),
                sp.GetRequiredService<VirtualCameraViewModel>(),
                sp.GetRequiredService<NdiOutputViewModel>(),
                sp.GetService<IMediaRemuxService>(),
                sp.GetService<SubtitleOverlayService>(),
                sp.GetRequiredService<ProjectLiveOutputActivityGate>(),
                SystemRecordingVolumeSpaceReader.Instance,
                sp.GetRequiredService<INotificationService>(),
                sp.GetRequiredService<RecordedTakeOrigins>(),
                () => localStreaming.Current?.PublishPort);
        });
        // Casts the resolved recording service instead of registering a second instance. If the
        // registered implementation does not implement the interface, resolution throws
        // InvalidCastException.
        services.AddSingleton<IRecordingArtifactCompletionSource>(sp =>
            (IRecordingArtifactCompletionSource)sp.GetRequiredService<IRecordingService>());
        // The kiosk runtime shares the recording singletons. Its countdown delegate publishes the
        // start countdown to the recording status view model, using the given seconds and
        // cancellation token.
        services.AddSingleton(sp =>
        {
            var recording = sp.GetRequiredService<IRecordingService>();
            var recordSettings = sp.GetRequiredService<RecordSettingsViewModel>();
            var recordingStatus = sp.GetRequiredService<RecordingStatusViewModel>();
            return new MiniKioskRuntime(
                recording,
                recordSettings,
                (seconds, token) => RecordingStartCountdown.PublishAsync(recordingStatus, seconds, token));
        });

        // Each feature module below adds its own registrations to the same collection.
        EditorApiRegistration.AddEditorApi(services);

        AiGenerationServiceRegistration.AddAiSlideGeneration(services);

        MiniScenarioMaterialServiceRegistration.AddMiniScenarioMaterials(services);

        StudyMaterialsServiceRegistration.AddStudyMaterials(services);

        AiTextImprovementRegistration.AddAiTextImprovement(services);

        // 数学手写板
        services.AddSingleton<MathInkController>();

        DubbingServiceRegistration.AddDubbing(services);

        // 字幕任务协调
        services.AddSingleton<SubtitleJobCoordinator>();

        // Returns the same collection it was given, so calls can be chained.
        return services;
    }
}
