/*
 * Registers the Studio's project sync, clipboard, document routing, workspace, dialog, rendering,
 * virtual camera, denoise and recording services as singletons, mostly through factory lambdas
 * that run on first resolution, not during registration. Several interfaces are mapped onto one
 * concrete singleton, so consumers of different interfaces share that one instance's state.
 * Window-bound services take a callback that looks up MainWindow through App.Services at the
 * moment it is needed. The cloud token provider factory checks that its authority and client id
 * match the primary sign-in settings before building its HTTP exchange client, login browser and
 * token store.
 */
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.DependencyInjection;

public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// C# extension block: the members inside are callable as extension methods on any
    /// IServiceCollection, with the receiver available as services.
    /// </summary>
    extension(IServiceCollection services)
    {
        // Adds every registration in order and returns the same collection so calls can be
        // chained.
        public IServiceCollection AddStudioServices()
        {
            // The hub is registered once as a concrete type; the next two registrations forward
            // their interfaces to it, so admission checks and live output state read and write the
            // same instance.
            services.AddSingleton<ProjectLiveOutputStateHub>();
            // Registering AddSingleton<IPresentationWriteAdmission, ProjectLiveOutputStateHub>
            // instead would give this interface a second, separate hub whose state the others
            // never see.
            services.AddSingleton<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>(
                static sp => sp.GetRequiredService<ProjectLiveOutputStateHub>());
            services.AddSingleton<CallaVia.Studio.Services.ProjectSync.Workspace.IProjectLiveOutputStateSource>(
                static sp => sp.GetRequiredService<ProjectLiveOutputStateHub>());
            // The activity gate wraps the shared hub, so its view of live output activity matches
            // what admission and state consumers observe.
            services.AddSingleton(static sp => new ProjectLiveOutputActivityGate(
                sp.GetRequiredService<ProjectLiveOutputStateHub>()));
            // The actor identity comes from the static AuthManager.Service object, not from a new
            // instance, so project sync and the primary sign-in report the same identity.
            services.AddSingleton<CallaVia.Studio.Services.ProjectSync.IProjectSyncActorIdentityProvider>(
                static _ => Auth.AuthManager.Service);
            services.AddSingleton(static sp => new CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudLinkStore(
                sp.GetRequiredService<AppSettings>()));
            // Not a static lambda because it reads sp; it runs on first resolution, so
            // configuration errors thrown below surface then, not when AddStudioServices is
            // called.
            services.AddSingleton<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudTokenProvider>(sp =>
            {
                // The environment variables override the primary values only if set; an empty
                // variable is not null and is used as is, then checked below.
                var authority = Environment.GetEnvironmentVariable("CALLAVIA_CLOUD_SYNC_AUTHORITY")
                    ?? Auth.AuthManager.Authority;
                var clientId = Environment.GetEnvironmentVariable("CALLAVIA_CLOUD_SYNC_CLIENT_ID")
                    ?? Auth.AuthManager.ClientId;
                // On Windows the tokens go to a Windows-protected store under the Studio data
                // root; on other systems a file store is used, and the cloud directory is also
                // given the ApplicationData folder.
                Auth.ITokenStore tokenStore = OperatingSystem.IsWindows()
                    ? new Auth.WindowsProtectedTokenStore(
                        StudioDataPaths.GetProjectSyncCloudDirectory(StudioDataPaths.Root))
                    : new Auth.UnixFileTokenStore(
                        StudioDataPaths.GetProjectSyncCloudDirectory(
                            StudioDataPaths.Root,
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                if (new Uri(authority.TrimEnd('/') + "/") != Auth.AuthManager.AuthorityUri)
                    throw new InvalidOperationException("Cloud Sync authority must match the primary Studio authority.");
                // Plain string equality, so the client id must match exactly, including case.
                if (clientId != Auth.AuthManager.ClientId)
                    throw new InvalidOperationException("Cloud Sync client must match the primary Studio client.");
                // Dedicated client for the token exchange: redirects are not followed, cookies are
                // not kept, and each request times out after 15 seconds.
                var authHttp = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                })
                {
                    Timeout = TimeSpan.FromSeconds(15)
                };
                // Built from the AuthManager values, not the local variables; the two checks above
                // ensure they match.
                var exchange = new ProjectSync.Cloud.ProjectSyncPrimaryExchangeClient(
                    authHttp,
                    Auth.AuthManager.AuthorityUri,
                    Auth.AuthManager.ClientId);
                var browser = new Auth.LoopbackBrowser(7890);
                // The provider gets both the primary access token delegate and the exchange
                // client, plus the shared write admission, so cloud sync tokens are tied to the
                // primary Studio session.
                return new ProjectSync.Cloud.ProjectSyncCloudTokenProvider(
                    authority,
                    clientId,
                    browser,
                    tokenStore,
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.IProjectSyncActorIdentityProvider>(),
                    presentationWriteAdmission: sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>(),
                    primaryAccessTokenProvider: Auth.AuthManager.Service.GetValidAccessTokenAsync,
                    primaryTokenExchange: exchange);
            });
            // Forwarding registration: the projection source is the same workspace controller
            // instance used elsewhere in this method.
            services.AddSingleton<
                CallaVia.Studio.Services.ProjectSync.Runtime.IProjectSyncRuntimeProjectionSource>(
                static sp => sp.GetRequiredService<
                    CallaVia.Studio.Services.ProjectSync.Runtime.ProjectSyncWorkspaceController>());
            // The dispatcher is a static instance, so every resolution returns that one object.
            services.AddSingleton<
                CallaVia.Studio.ViewModels.ProjectSync.ICloudSyncUiDispatcher>(
                _ => CallaVia.Studio.ViewModels.ProjectSync.AvaloniaCloudSyncUiDispatcher.Instance);
            // Resolving the UI runtime also resolves the workspace, the archive operations, and
            // the link and cloud open interactions, each of which builds its own dependencies
            // registered below.
            services.AddSingleton(sp => new CallaVia.Studio.ViewModels.ProjectSync.ProjectSyncUiRuntime(
                sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Runtime.ProjectSyncWorkspaceController>(),
                sp.GetRequiredService<CallaVia.Studio.ViewModels.ProjectSync.ICloudSyncUiDispatcher>(),
                sp.GetRequiredService<CallaVia.Studio.ViewModels.PresentationWorkspace>(),
                sp.GetRequiredService<IProjectArchiveOperations>(),
                sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.IProjectLiveOutputStateSource>(),
                sp.GetRequiredService<CallaVia.Studio.ViewModels.ProjectSync.ProjectSyncLinkInteraction>(),
                sp.GetRequiredService<CallaVia.Studio.ViewModels.ProjectSync.ProjectSyncCloudOpenInteraction>(),
                sp.GetRequiredService<CallaVia.Studio.Services.Notifications.INotificationService>()));
            // The view model is taken from the runtime, not constructed here, so resolving it
            // first creates the runtime and the two always refer to one object.
            services.AddSingleton(static sp => sp.GetRequiredService<
                CallaVia.Studio.ViewModels.ProjectSync.ProjectSyncUiRuntime>().ViewModel);
            // Forwarding registration: the interface resolves to the
            // ProjectSyncCommittedArtifactFactory singleton, which is also used by the graph
            // worker and the workspace.
            services.AddSingleton<
                CallaVia.Studio.Services.ProjectSync.Workspace.ICommittedProjectArtifactFactory>(
                    static sp => sp.GetRequiredService<
                        CallaVia.Studio.Services.ProjectSync.Integration
                            .ProjectSyncCommittedArtifactFactory>());
            // Membership requests go through a client whose BearerRefreshingHandler works with
            // AuthManager.Service, with the authority as base address, so relative request paths
            // resolve against it.
            services.AddSingleton<CallaVia.Studio.Auth.IProjectSyncOrganizationSource>(static sp =>
            {
                var authority = Auth.AuthManager.AuthorityUri;
                var protectedApi = new HttpClient(new Auth.BearerRefreshingHandler(
                    Auth.AuthManager.Service,
                    authority))
                {
                    BaseAddress = authority,
                    Timeout = TimeSpan.FromSeconds(15)
                };
                // The sign-in delegate is passed along with the write admission, so the membership
                // client can trigger the primary sign-in itself.
                return new CallaVia.Studio.Auth.AuthOrganizationMembershipClient(
                    protectedApi,
                    sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>(),
                    Auth.AuthManager.Service.SignInAsync);
            });
            // The dialog service receives a callback rather than a window, so it can be created
            // before the main window exists.
            services.AddSingleton<
                CallaVia.Studio.ViewModels.ProjectSync.IProjectSyncLinkDialogService>(
                    static _ => new CallaVia.Studio.Controls.ProjectSync
                        .AvaloniaProjectSyncLinkDialogService(
                            static () =>
                            {
                                // Reads App.Services each time the callback runs; if the container
                                // is not yet set, or MainWindow is not registered, the callback
                                // returns null.
                                var services = App.Services;
                                return services is null
                                    ? null
                                    : services.GetService<MainWindow>();
                            }));
            services.AddSingleton<
                CallaVia.Studio.ViewModels.ProjectSync.IProjectSyncOpenProgressPresenter>(
                    static _ => new CallaVia.Studio.Controls.ProjectSync
                        .AvaloniaProjectSyncOpenProgressPresenter(
                            static () =>
                            {
                                var services = App.Services;
                                return services is null
                                    ? null
                                    : services.GetService<MainWindow>();
                            }));
            // The cloud library and session each receive a callback that resolves
            // ProjectSyncCloudRuntime on every call, not once at construction.
            services.AddSingleton(static sp => new CallaVia.Studio.ViewModels.ProjectSync
                .ProjectSyncLinkInteraction(
                    new CallaVia.Studio.ViewModels.ProjectSync.ProjectSyncCloudLibrary(
                        () =>
                        {
                            // GetService returns null when the runtime type is not registered, and
                            // the null-conditional access then yields a null gateway instead of
                            // throwing.
                            var runtime = sp.GetService<CallaVia.Studio.Services
                                .ProjectSync.Runtime.ProjectSyncCloudRuntime>();
                            return runtime?.Gateway;
                        }),
                    sp.GetRequiredService<CallaVia.Studio.Auth.IProjectSyncOrganizationSource>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.ProjectSync
                        .IProjectSyncLinkDialogService>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .IProjectSyncActorIdentityProvider>(),
                    new CallaVia.Studio.ViewModels.ProjectSync.ProjectSyncCloudSession(
                        () =>
                        {
                            var runtime = sp.GetService<CallaVia.Studio.Services
                                .ProjectSync.Runtime.ProjectSyncCloudRuntime>();
                            // Same lookup pattern as the gateway: a null runtime gives null
                            // tokens.
                            return runtime?.Tokens;
                        })));
            // Shares the link interaction singleton with the UI runtime, so linking and opening
            // from the cloud act on the same interaction state.
            services.AddSingleton(static sp => new CallaVia.Studio.ViewModels.ProjectSync
                .ProjectSyncCloudOpenInteraction(
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.ProjectSync
                        .ProjectSyncLinkInteraction>(),
                    sp.GetRequiredService<IFileDialogService>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .IProjectSyncActorIdentityProvider>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Cloud
                        .ProjectSyncCloudLinkStore>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.PresentationWorkspace>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Runtime
                        .ProjectSyncWorkspaceController>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.Notifications
                        .INotificationService>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.ProjectSync
                        .IProjectSyncOpenProgressPresenter>()));
            // The outbox shares one native save journal with the graph worker and the presentation
            // workspace, and receives the startup recovery component through a named argument.
            services.AddSingleton(static sp => new CallaVia.Studio.Services
                .ProjectSync.Integration.ProjectSyncDurableSaveOutbox(
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .IProjectSyncActorIdentityProvider>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Cloud
                        .ProjectSyncCloudLinkStore>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Integration
                        .ProjectSyncNativeSaveJournal>(),
                    startupRecovery: sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .Integration.ProjectSyncStartupRecovery>()));
            // The worker uses the artifact factory through its interface, which is the same
            // ProjectSyncCommittedArtifactFactory singleton.
            services.AddSingleton(static sp => new CallaVia.Studio.Services
                .ProjectSync.Integration.ProjectSyncGraphPreparationWorker(
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .Integration.ProjectSyncNativeSaveJournal>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .Integration.ProjectSyncGraphArtifactBuilder>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync
                        .Workspace.ICommittedProjectArtifactFactory>(),
                    sp.GetRequiredService<CallaVia.Studio.Domain.Resources
                        .IPresentationWriteAdmission>()));
            // Forwarding registration so the workspace, which asks for the interface, receives the
            // outbox built above.
            services.AddSingleton<
                CallaVia.Studio.Services.ProjectSync.Workspace.IProjectSyncDurableSaveOutbox>(
                    static sp => sp.GetRequiredService<
                        CallaVia.Studio.Services.ProjectSync.Integration
                            .ProjectSyncDurableSaveOutbox>());
            // The clipboard interface forwards to the concrete SlideClipboardService singleton.
            services.AddSingleton<ISlideClipboardService>(static sp =>
                sp.GetRequiredService<SlideClipboardService>());
            // The transfer component is the static ElementTransferService.Default, not a container
            // registration; resource transfer and storage leases come from the container.
            services.AddSingleton(static sp => new ElementClipboardSession(
                ElementTransferService.Default,
                sp.GetRequiredService<IProjectResourceTransfer>(),
                sp.GetRequiredService<IClipboardStorageLeaseFactory>()));
            // The router receives a fixed list of fifteen services, so resolving the router first
            // resolves every one of them; a type in the list that is not registered makes
            // GetRequiredService throw.
            services.AddSingleton<CallaVia.Studio.ViewModels.IActiveDocumentRouter>(
                sp => new ActiveDocumentRouter(
                [
                    sp.GetRequiredService<ViewModels.Project.ProjectViewModel>(),
                    sp.GetRequiredService<ViewModels.SettingsViewModel>(),
                    sp.GetRequiredService<ViewModels.GlobalTeleprompterViewModel>(),
                    sp.GetRequiredService<Services.Recording.RecordedTakeOrigins>(),
                    sp.GetRequiredService<ViewModels.Managers.ProjectionManager>(),
                    sp.GetRequiredService<FrameSourceService>(),
                    sp.GetRequiredService<AnimationPlaybackController>(),
                    sp.GetRequiredService<ViewModels.Animation.AnimationStudioViewModel>(),
                    sp.GetRequiredService<ViewModels.Animation.AnimationTimelineViewModel>(),
                    sp.GetRequiredService<ViewModels.Layers.ElementsPanelViewModel>(),
                    sp.GetRequiredService<ViewModels.Animation.AnimationInspectorViewModel>(),
                    sp.GetRequiredService<SceneCompositorService>(),
                    sp.GetRequiredService<Engine.MediaCaptureServiceProvider>(),
                    sp.GetRequiredService<Services.ProjectSync.Runtime.ProjectSyncWorkspaceController>(),
                    sp.GetRequiredService<Services.MathInk.MathInkController>()
                ]));
            // Uses the same deferred MainWindow lookup as the other dialog services.
            services.AddSingleton<CallaVia.Studio.ViewModels.IPresentationWorkspaceInteraction>(sp => new PresentationWorkspaceInteraction(
                sp.GetRequiredService<IFileDialogService>(),
                static () =>
                {
                    var services = App.Services;
                    return services is null
                        ? null
                        : services.GetService<MainWindow>();
                }));
            // The final argument is a predicate that tells whether an audio bus is in use. It
            // resolves the mixer and the compositor on every call, and the scene is checked only
            // if no mixer channel has a send to that bus. Example: if any channel has a send whose
            // BusId is 3, the predicate returns true for bus 3 without reading the scene.
            services.AddSingleton<CallaVia.Studio.ViewModels.PresentationWorkspace>(sp =>
                new CallaVia.Studio.ViewModels.PresentationWorkspace(
                    sp.GetRequiredService<IProjectArchiveOperations>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.IActiveDocumentRouter>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.IPresentationWorkspaceInteraction>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.ICommittedProjectArtifactFactory>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.IProjectSyncDurableSaveOutbox>(),
                    sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Integration
                        .ProjectSyncNativeSaveJournal>(),
                    busId => sp.GetRequiredService<Audio.IAudioMixerService>().Channels.Any(
                        channel => channel.AudioRouting.Sends.Any(send => send.BusId == busId))
                        || sp.GetRequiredService<SceneCompositorService>().Scene.IsAudioBusInUse(busId)));

            // These four interfaces all forward to one SceneManagementService, so scene
            // operations, clipboard and background changes act on the same instance.
            services.AddSingleton<ISceneManagementService>(sp => sp.GetRequiredService<SceneManagementService>());
            services.AddSingleton<ISceneOperations>(sp => sp.GetRequiredService<SceneManagementService>());
            services.AddSingleton<ISceneClipboard>(sp => sp.GetRequiredService<SceneManagementService>());
            services.AddSingleton<ISceneBackgroundService>(sp => sp.GetRequiredService<SceneManagementService>());
            // The file dialog service gets its owner window lazily; the callback returns null if
            // App.Services or MainWindow is unavailable.
            services.AddSingleton<IFileDialogService>(_ => new AvaloniaFileDialogService(() =>
            {
                var services = App.Services;
                return services is null
                    ? null
                    : services.GetService<MainWindow>();
            }));
            services.AddSingleton<IPresentationExportDialogService>(_ =>
                new AvaloniaPresentationExportDialogService(() =>
                {
                    var services = App.Services;
                    return services is null
                        ? null
                        : services.GetService<MainWindow>();
                }));
            // RecordingHdr10Output is read once, when the factory is first resolved, and passed to
            // the D3D11 factory constructor; later changes to that setting do not reach this
            // factory instance.
            services.AddSingleton<CallaVia.Studio.Engine.Interfaces.ISceneRendererFactory>(provider =>
                new CallaVia.Studio.Engine.Windows.D3D11SceneRendererFactory(
                    provider.GetRequiredService<AppSettings>().RecordingHdr10Output));
            // The manager is given a per-channel backend factory: for each channelId the control,
            // pixel, writer lock and metadata file paths and the frame-ready event name all come
            // from VCamProtocol for that id.
            services.AddSingleton<CallaVia.Studio.Engine.Interfaces.IVirtualCameraManager>(_ =>
                new CallaVia.Studio.Engine.Windows.VCam.WindowsVirtualCameraManager(
                    static channelId =>
                        new CallaVia.Studio.Engine.Windows.VCam.WindowsMfVirtualCameraBackend(
                            new CallaVia.Studio.Engine.Windows.VCam.DefaultMfVirtualCameraHost(),
                            CallaVia.Studio.VCamSource.Protocol.VCamProtocol.ControlFilePathFor(channelId),
                            CallaVia.Studio.VCamSource.Protocol.VCamProtocol.PixelsFilePathFor(channelId),
                            CallaVia.Studio.VCamSource.Protocol.VCamProtocol.FrameReadyEventNameFor(channelId),
                            CallaVia.Studio.VCamSource.Protocol.VCamProtocol.WriterLockFilePathFor(channelId),
                            CallaVia.Studio.VCamSource.Protocol.VCamProtocol.MetadataFilePathFor(channelId))));
            services.AddSingleton<CallaVia.Studio.Camera.Abstractions.ICameraD3D11FrameReader>(_ =>
                new CallaVia.Studio.Engine.Windows.Components.D3D11CameraFrameReader());
            // The denoise kind is read once, when this singleton is first resolved.
            services.AddSingleton<CallaVia.Studio.Audio.Denoise.IAudioDenoiseBackend>(sp =>
            {
                var kind = sp.GetRequiredService<AppSettings>().DenoiseBackend;
                // Off yields a pass-through backend; any other kind yields a deferred backend that
                // receives a creation delegate instead of a built backend.
                return kind == CallaVia.Studio.Audio.Denoise.DenoiseBackendKind.Off
                    ? new CallaVia.Studio.Audio.Denoise.PassThroughDenoiseBackend()
                    : new CallaVia.Studio.Audio.Denoise.DeferredAudioDenoiseBackend(
                        () => CallaVia.Studio.Audio.Denoise.AudioDenoiseBackendSelection.Create(
                            kind,
                            static requested =>
                            {
                                // MaxineQuality and MaxineSuperQuality map to their matching
                                // effects; any other requested kind falls back to DenoiserSpeech.
                                var effect = requested switch
                                {
                                    CallaVia.Studio.Audio.Denoise.DenoiseBackendKind.MaxineQuality
                                        => CallaVia.Studio.Effects.Maxine.Audio.MaxineAudioEffect.DenoiserQuality,
                                    CallaVia.Studio.Audio.Denoise.DenoiseBackendKind.MaxineSuperQuality
                                        => CallaVia.Studio.Effects.Maxine.Audio.MaxineAudioEffect.DenoiserSuperQuality,
                                    _ => CallaVia.Studio.Effects.Maxine.Audio.MaxineAudioEffect.DenoiserSpeech
                                };
                                return new CallaVia.Studio.Effects.Maxine.Audio.MaxineAudioDenoiseBackend(effect);
                            },
                            static () => new CallaVia.Studio.Audio.Denoise.RnnoiseBackend(),
                            static message => CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                                "Denoise", message)),
                        static message => CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                            "Denoise", message));
            });
            // The recording service takes its status and settings view models, the capture
            // provider and the live output activity gate from the container.
            services.AddSingleton<CallaVia.Studio.Engine.Interfaces.IRecordingService>(sp =>
            {
                // The streaming server is resolved once here; the port delegate below reads
                // Current on each call and yields null while there is no current session.
                var localStreaming = sp.GetRequiredService<CallaVia.Studio.Services.LocalNetwork.LocalStreamingServer>();
                return new RecordingService(
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.RecordingStatusViewModel>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.StreamingStatusViewModel>(),
                    sp.GetRequiredService<AppSettings>(),
                    sp.GetRequiredService<Engine.MediaCaptureServiceProvider>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.RecordSettingsViewModel>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.StreamingSettingsViewModel>(),
                    sp.GetRequiredService<CallaVia.Studio.ViewModels.VirtualCameraViewModel>(),
                    sp.GetRequiredService<ViewModels.NdiOutputViewModel>(),
                    sp.GetService<Engine.Interfaces.IMediaRemuxService>(),
                    sp.GetService<CallaVia.Studio.Subtitles.SubtitleOverlayService>(),
                    sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace
                        .ProjectLiveOutputActivityGate>(),
                    volumeSpace: CallaVia.Studio.Services.Recording.SystemRecordingVolumeSpaceReader.Instance,
                    notifications: sp.GetRequiredService<CallaVia.Studio.Services.Notifications.INotificationService>(),
                    takeOrigins: sp.GetRequiredService<CallaVia.Studio.Services.Recording.RecordedTakeOrigins>(),
                    localStreamingPublishPort: () => localStreaming.Current?.PublishPort);
            });
            // Returns the same collection so that further registrations can be chained.
            return services;
        }
    }
}
