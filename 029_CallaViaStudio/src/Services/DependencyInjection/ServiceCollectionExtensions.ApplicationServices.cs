/*
 * Registers the application's singleton services in the dependency-injection container and wires
 * their callbacks. Many registrations are factories that run on first resolution, and many pass
 * lambdas that call back into the provider, so a dependency is looked up when the callback runs
 * rather than when the service is built. A few instances are created immediately, during
 * registration. Several interfaces are forwarded to one concrete singleton so that every consumer
 * shares the same object. The camera block builds capture, gating and runtime objects, subscribes
 * them to entitlement, source, breach and recovery events, and unsubscribes at shutdown; the
 * second method adds the Windows camera publishing, runtime and composition registrations.
 */
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Ai;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Browser;
using CallaVia.Studio.CrashRecovery;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.WebRtc;
using CallaVia.Studio.Services.Cloud;
using CallaVia.Studio.Services.LocalNetwork;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Startup;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.Services.Mini;

namespace CallaVia.Studio.Services.DependencyInjection;

public static partial class ServiceCollectionExtensions
{
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        var launchPolicy = new ApplicationLaunchPolicy();
        // Both values are read once, during registration, and every closure below that builds a
        // project-sync path or the cloud client's origin reuses them.
        var projectSyncRoot = ProjectViewModel.ProjectSyncRootPath;
        var cloudSyncOrigin = launchPolicy.CloudApiBaseUri;
        services.AddSingleton<Platforms.IMiniCapability, CallaVia.Studio.Windows.Services.MiniCapability>();
        services.AddSingleton<CallaVia.Studio.Windows.Services.DevicePerformanceTierDetector>();
        // The policy combines the detected device tier with total memory in bytes and the logical
        // processor count, all read when the policy is first resolved.
        services.AddSingleton<IStartupPerformancePolicy>(sp => DevicePerformanceStartupPolicy.Create(
            sp.GetRequiredService<CallaVia.Studio.Windows.Services.DevicePerformanceTierDetector>().Detect(),
            (CallaVia.Studio.Windows.Services.DeviceMemoryTotal.TotalBytes(), Environment.ProcessorCount)));
        // The snapshot delegate resolves the submission coordinator only when it is invoked;
        // resolving it while building the log would loop, because the coordinator needs
        // IDiagnosticsLogger, which is this same log.
        services.AddSingleton(sp => new CallaVia.Studio.Diagnostics.DiagnosticsLog(
            sp.GetRequiredService<AppSettings>(),
            () => sp.GetRequiredService<BugReportSubmissionCoordinator>().BuildSupportSnapshot()
                .WithPerformance(sp.GetRequiredService<IStartupPerformancePolicy>())));
        // Forwards the logger interface to the DiagnosticsLog singleton, so both names yield one
        // instance.
        services.AddSingleton<CallaVia.Studio.Engine.Diagnostics.IDiagnosticsLogger>(sp => sp.GetRequiredService<CallaVia.Studio.Diagnostics.DiagnosticsLog>());
        // The abuse control's callback picks the sign-in path: true starts the interactive
        // SignInAsync, and false only runs SilentMaintainAsync.
        services.AddSingleton<IBugReportAbuseControl>(sp => new BugReportAbuseControl(
            sp.GetRequiredService<AppSettings>(),
            Path.Combine(AppSettings.DataRootPath, "bug-report-abuse"),
            willSend => willSend
                ? sp.GetRequiredService<GoogleSignInService>().SignInAsync()
                : sp.GetRequiredService<GoogleSignInService>().SilentMaintainAsync()));
        // The signed-in check is a delegate, so the queue sees the sign-in state at each call, not
        // the state at construction.
        services.AddSingleton<IBugReportQueue>(sp => new BugReportQueue(
            Path.Combine(AppSettings.DataRootPath, "bug-report-queue"),
            sp.GetRequiredService<IBugReportAbuseControl>(),
            () => sp.GetRequiredService<GoogleSignInService>().IsSignedIn));
        // The bearer token is read from the sign-in service each time a submission asks for it,
        // and it is wrapped in an already completed task.
        services.AddSingleton<IBugReportSubmitter>(sp => new CallaVia.Studio.Services.Cloud.HttpBugReportSubmitter(
            sp.GetRequiredService<AppSettings>(),
            () => Task.FromResult(sp.GetRequiredService<GoogleSignInService>().BearerToken)));
        services.AddSingleton(sp => new BugReportSubmissionCoordinator(
            sp.GetRequiredService<CallaVia.Studio.Engine.Diagnostics.IDiagnosticsLogger>(),
            sp.GetRequiredService<IBugReportSubmitter>(),
            sp.GetRequiredService<IBugReportQueue>()));
        services.AddSingleton(sp => {
            var settings = sp.GetRequiredService<AppSettings>();
            // The browser launcher opens the URL and returns a completed task at once, without
            // waiting on the browser or the cancellation token.
            return new GoogleSignInService(new GoogleOAuthConfiguration(settings.OAuthClientId, settings.OAuthClientSecret), (url, ct) =>
            {
                ProcessLauncher.LaunchUrl(url);
                return Task.CompletedTask;
            });
        });
        services.AddSingleton<AccountService>();
        // License state is kept in the license.v1 file under the data root. The HTTP client,
        // fingerprint provider and state store are built inside this factory rather than taken
        // from the container.
        services.AddSingleton(sp => new LicensingService(
            new HttpLicenseClient(sp.GetRequiredService<AppSettings>(), sp.GetRequiredService<AccountService>(), sp.GetRequiredService<GoogleSignInService>()),
            new HardwareFingerprintProvider(),
            new LicenseStateStore(Path.Combine(AppSettings.DataRootPath, "license.v1")),
            sp.GetRequiredService<CallaVia.Studio.Engine.Diagnostics.IDiagnosticsLogger>()));
        services.AddSingleton(sp => new Startup.ProductCapabilityBroker(sp.GetRequiredService<LicensingService>(), sp.GetRequiredService<GoogleSignInService>()));
        // The registered launch policy is whatever the broker's LaunchPolicy returns at first
        // resolution; reassigning that property later does not change what this registration
        // returns.
        services.AddSingleton(sp => sp.GetRequiredService<Startup.ProductCapabilityBroker>().LaunchPolicy);
        services.AddSingleton<CallaVia.Studio.Services.Cloud.CloudAccountSession>();
        services.AddSingleton<CallaVia.Studio.Services.Cloud.WebAccountClient>();
        services.AddSingleton<CallaVia.Studio.Services.Cloud.PdfDocumentClient>();
        services.AddSingleton<StripeBillingService>();
        // This snapshot delegate returns the plain support snapshot, without the performance data
        // that the diagnostics log adds to its own.
        services.AddSingleton<IBugReportService>(sp => new BugReportService(
            sp.GetRequiredService<CallaVia.Studio.Diagnostics.DiagnosticsLog>(),
            () => sp.GetRequiredService<BugReportSubmissionCoordinator>().BuildSupportSnapshot()));
        // ProjectViewModel is a singleton, so every closure here that resolves it works on the
        // same project.
        services.AddSingleton<ProjectViewModel>();
        services.AddSingleton<CallaVia.Studio.Services.Replayground.ReplaygroundReceiver>();
        // The GPU interop is bound to the project that the view model holds when the interop is
        // first resolved.
        services.AddSingleton(sp => new CallaVia.Studio.Services.Preview.PreviewGpuInterop(sp.GetRequiredService<ProjectViewModel>().Project));
        services.AddSingleton<CallaVia.Studio.Services.ProjectSync.IProjectSyncActorIdentityProvider>(sp => new CallaVia.Studio.Services.Cloud.CloudProjectActorIdentityProvider(
            sp.GetRequiredService<CallaVia.Studio.Services.Cloud.CloudAccountSession>(),
            sp.GetRequiredService<ProjectViewModel>(),
            sp.GetRequiredService<AppSettings>()));
        // Each callback resolves its services only when it is called, which lets the save callback
        // reach ActiveProjectContext itself without a construction cycle.
        services.AddSingleton(sp => new ActiveProjectContext(
            p =>
            {
                var project = sp.GetRequiredService<ProjectViewModel>();
                project.OpenProjectFromPath(p);
                // Opening is delegated to the view model, and the result is the id of the project
                // it holds afterwards.
                return project.Id;
            },
            projectId =>
            {
                using var media = sp.GetRequiredService<MediaPoolViewModel>();
                return media.ImportLibraryPath(ProjectViewModel.ResourceDirectoryPath(projectId));
            },
            () => sp.GetRequiredService<CallaVia.Studio.Audio.AudioEffectsRuntimeService>().ClearAll(),
            sp.GetRequiredService<CallaVia.Studio.Services.Preview.PreviewGpuInterop>(),
            p =>
            {
                // Persistence is suspended for the target path before the native save. The
                // exact-path save receives true when the target equals the current project file,
                // compared case-insensitively, so A\Show and a\show count as the same file.
                sp.GetRequiredService<ProjectViewModel>().SuspendPersistenceForNativeSave(p);
                return sp.GetRequiredService<ActiveProjectContext>()
                    .SaveAtExactPath(p, p.Equals(sp.GetRequiredService<ProjectViewModel>().CurrentProjectFilePath,
                        StringComparison.OrdinalIgnoreCase));
            },
            projectRegistered: p => sp.GetRequiredService<ProjectViewModel>().RegisterProjectContext(p),
            initializeMedia: (projectId, m) => ProjectMediaInitializer.MigrateAndClean(projectId, m),
            contextAction: async action => {
                // The mutation goes through the sync workspace with two callbacks: the first saves
                // exclusively to a destination given an expected SHA-256 of the project file, and
                // the second turns the resulting capture into a command.
                var workspace = sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Runtime.ProjectSyncWorkspaceController>();
                var project = sp.GetRequiredService<ProjectViewModel>()
                    ?? throw new InvalidOperationException("Project context is unavailable.");
                var save = sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Runtime.ProductProjectSaveService>();
                var workflow = sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Runtime.ProjectSyncCommandWorkflow>();
                var commands = sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudCommandStore>();
                return await workspace.ExecuteContextMutationAsync(project, (destination, expectedProjectFileSha256) =>
                {
                    sp.GetRequiredService<ProjectViewModel>().SuspendPersistenceForNativeSave(destination);
                    return sp.GetRequiredService<ActiveProjectContext>().SaveAtPathExclusive(
                        destination,
                        expectedProjectFileSha256,
                        ProjectLifecycleTransactionMode.Reconcile);
                }, async capture =>
                {
                    // Each capture takes a fresh attempt ticket. The command records the action,
                    // the authoritative path and revision, the file hash and the current UTC time.
                    var ticket = workflow.BeginAttempt();
                    var submitted = CallaVia.Studio.Domain.Context.ProjectContextSubmittedCommand.Capture(
                        action,
                        capture.AuthoritativePath,
                        capture.AuthoritativeRevision,
                        capture.ProjectFileSha256,
                        DateTimeOffset.UtcNow);
                    // A blank authoritative path keeps the mutation local: the snapshot is saved
                    // and acknowledged with an offline status instead of being submitted.
                    if (string.IsNullOrWhiteSpace(capture.AuthoritativePath))
                    {
                        var savedCommit = await save.SaveTrackedContextSnapshotAsync(capture, ticket, CancellationToken.None);
                        // A dry-run commit is acknowledged without publishing.
                        if (savedCommit.DryRun)
                        {
                            return await commands.AcknowledgeContextMutationAsync(submitted, savedCommit,
                                $"{action}-dry-run", $"dry-run:{action}:{capture.Revision.ProjectId}", "offline");
                        }
                        // Otherwise the commit is published and marked before it is acknowledged.
                        // For action new-project-context, project P and save transaction T, the
                        // ids are new-project-context-local and local:new-project-context:P:T.
                        await workflow.PublishAndMarkAsync(ticket, savedCommit, CancellationToken.None);
                        return await commands.AcknowledgeContextMutationAsync(submitted, savedCommit,
                            $"{action}-local", $"local:{action}:{capture.Revision.ProjectId}:{savedCommit.SaveTransactionId}", "offline");
                    }
                    // When there is an authoritative path, the command is submitted first, and the
                    // checks that follow decide how the accepted command is closed.
                    var accepted = await commands.SubmitAcceptedContextCommandAsync(submitted, ticket, CancellationToken.None);
                    // policy is a snapshot of the link, read once here and reused by the admission
                    // checks below.
                    var policy = project.LinkedPublish;
                    if (policy.Status != CallaVia.Studio.Domain.Services.CapabilityAvailability.Available)
                    {
                        // StreamModeActive takes precedence over any status. MissingPrivilege
                        // splits on its detail code into privilege-unavailable, login-required or
                        // tier-required, QuotaBlocked maps to tier-required, and any other
                        // unavailable status maps to offline.
                        var reason = policy.DetailCode == CallaVia.Studio.Domain.Services.CapabilityDetailCodes.StreamModeActive
                            ? "stream-mode-active"
                            : policy.Status switch
                            {
                                CallaVia.Studio.Domain.Services.CapabilityAvailability.MissingLicense => "license-required",
                                CallaVia.Studio.Domain.Services.CapabilityAvailability.MissingPrivilege => policy.DetailCode == CallaVia.Studio.Domain.Services.CapabilityDetailCodes.PrivilegeUnavailable
                                    ? "privilege-unavailable" : policy.DetailCode == CallaVia.Studio.Domain.Services.CapabilityDetailCodes.LoginRequired
                                    ? "login-required" : "tier-required",
                                CallaVia.Studio.Domain.Services.CapabilityAvailability.QuotaBlocked => "tier-required",
                                _ => "offline",
                            };
                        return await commands.ConfirmContextCommandForBlockedOutboundAsync(accepted, reason, policy.Message);
                    }
                    // A new project context on a link that still needs a publish finalize is
                    // failed rather than published.
                    if (action == "new-project-context" && project.LinkedPublish.RequiresPublishFinalize)
                    {
                        return await commands.FailUnclaimedContextCommandAsync(accepted, "binding-switch-required",
                            CallaVia.Studio.Domain.Context.ProjectContextAuthority.SwitchBindingReason);
                    }
                    // This check reads the link again rather than the snapshot. Without a sync id,
                    // the command fails with the policy's detail code, or with ProjectUnlinked
                    // when the policy has none.
                    if (string.IsNullOrWhiteSpace(project.LinkedPublish.ProjectSyncId))
                    {
                        return await commands.FailUnclaimedContextCommandAsync(accepted, "project-unlinked",
                            policy.DetailCode ?? CallaVia.Studio.Domain.Services.CapabilityDetailCodes.ProjectUnlinked);
                    }
                    // The admission carries the link identity as read at this moment, plus two
                    // checks for the workspace to call. The second check reports the current ids,
                    // turning null sync and workspace ids into empty strings.
                    var admission = new CallaVia.Studio.Services.ProjectSync.Cloud.LinkedPublishAdmission(
                        project.LinkedPublish.ProjectSyncId!,
                        project.LinkedPublish.ProjectBindingId,
                        project.LinkedPublish.WorkspaceId!,
                        project.LinkedPublish.OrganizationId,
                        project.LinkedPublish.IdentityGeneration,
                        () => policy.Status == CallaVia.Studio.Domain.Services.CapabilityAvailability.Available,
                        () =>
                        {
                            // Each comparison checks the link read now, `current`, against the
                            // `policy` snapshot taken at admission.
                            var current = project.LinkedPublish;
                            var result = current.Status == CallaVia.Studio.Domain.Services.CapabilityAvailability.Available
                                && current.ProjectSyncId == policy.ProjectSyncId
                                && current.ProjectBindingId == policy.ProjectBindingId
                                && current.WorkspaceId == policy.WorkspaceId
                                && current.OrganizationId == policy.OrganizationId
                                && current.IdentityGeneration == policy.IdentityGeneration;
                            return new CallaVia.Studio.Services.ProjectSync.Cloud.FencedPublishResult(
                                result,
                                current.ProjectSyncId ?? string.Empty,
                                current.ProjectBindingId,
                                current.WorkspaceId ?? string.Empty);
                        });
                    // Confirmation is awaited only after publishing completes, so it does not run
                    // if publishing throws.
                    await workspace.PublishAcceptedMutationAsync(accepted, project, capture, admission, ticket, CancellationToken.None);
                    return await commands.ConfirmContextCommandIfPublishedAsync(accepted, CancellationToken.None);
                });
            }));
        // The completion source is the recording service instance itself; the cast throws
        // InvalidCastException at resolution if that implementation lacks the interface.
        services.AddSingleton<IRecordingArtifactCompletionSource>(sp => (IRecordingArtifactCompletionSource)sp.GetRequiredService<IRecordingService>());
        services.AddSingleton(sp =>
        {
            var recordingStatus = sp.GetRequiredService<RecordingStatusViewModel>();
            // The countdown delegate publishes to the RecordingStatusViewModel that was resolved
            // once, when the kiosk runtime was built.
            return new CallaVia.Studio.Services.Mini.MiniKioskRuntime(
                sp.GetRequiredService<IRecordingService>(),
                sp.GetRequiredService<RecordSettingsViewModel>(),
                (seconds, token) => RecordingStartCountdown.PublishAsync(recordingStatus, seconds, token));
        });
        services.AddSingleton(sp => MiniKioskRuntimeFactory.CreateCapability(sp.GetRequiredService<Platforms.IMiniCapability>()));
        services.AddSingleton(MiniDisplayAttachmentPolicy.Default);
        // The Windows background source is used when TryCreate succeeds; otherwise a still-image
        // source is registered in its place.
        services.AddSingleton<ICameraBackgroundSource>(_ => WindowsCameraBackgroundSource.TryCreate(out var source, out var error)
            ? source!
            : new CallaVia.Studio.Services.StillImageCameraBackgroundSource());
        // This instance is created immediately, while services are being registered, not on first
        // resolution.
        services.AddSingleton(new FfmpegScreenCapturePlatform());
        // The mask set starts with the preview interop's window handle, and the same interop is
        // also handed to the mask.
        services.AddSingleton(sp => new Preview.ScreenSelfWindowMask(
            new HashSet<IntPtr> { sp.GetRequiredService<CallaVia.Studio.Services.Preview.PreviewGpuInterop>().Handle },
            sp.GetRequiredService<CallaVia.Studio.Services.Preview.PreviewGpuInterop>()));
        services.AddSingleton(sp => {
            return new Preview.ScreenCapturePreviewService(sp.GetRequiredService<FfmpegScreenCapturePlatform>(), sp.GetRequiredService<CallaVia.Studio.Services.Preview.PreviewGpuInterop>(), sp.GetRequiredService<Preview.ScreenSelfWindowMask>());
        });
        // Forwards the interface to the concrete preview service, so both resolve to one object.
        services.AddSingleton<IScreenCapturePreviewService>(sp => sp.GetRequiredService<Preview.ScreenCapturePreviewService>());
        services.AddSingleton<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission, Startup.PresentationWriteAdmission>();
        services.AddSingleton<ProjectSyncCloudTokenProvider>();
        // Cloud commands are stored in the cloud-commands folder of the sync root that was read at
        // registration.
        services.AddSingleton(sp => new ProjectSyncCloudCommandStore(Path.Combine(projectSyncRoot, "cloud-commands")));
        services.AddSingleton(_ =>
        {
            var policy = new ApplicationLaunchPolicy();
            // The two API clients share one launch policy and the same text-request callback; only
            // the first passes true as its third argument.
            return new DocumentCloudSession(
                new AuthorizedApiHttpClient(policy, async ct => await CloudAccountAccess.RequestTextAsync(ct).ConfigureAwait(false), true),
                new AuthorizedApiHttpClient(policy, async ct => await CloudAccountAccess.RequestTextAsync(ct).ConfigureAwait(false)));
        });
        services.AddSingleton(_ => new DocumentWorkspaceController(Path.Combine(ApplicationPaths.LogsRoot, "DocumentWorkspace")));
        services.AddSingleton<WorkspaceSyncCoordinator>();
        services.AddSingleton(sp =>
        {
            var main = sp.GetRequiredService<ProjectViewModel>();
            var media = sp.GetRequiredService<MediaPoolViewModel>();
            return new CallaVia.Studio.Services.ProjectSync.Workspace.AuthoritativeProjectWorkspace(
                sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.IProjectWorkspaceHost>(),
                new CallaVia.Studio.Services.Media.ProjectMediaWorkspaceBoundary(media.Items, media.Categories, () => main.Select(null)),
                sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.ProjectWorkspaceCoordinator>(),
                sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.SelectedScenePublicationState>(),
                ProjectViewModel.ProjectSyncRootPath);
        });
        services.AddSingleton(sp =>
        {
            var origin = cloudSyncOrigin;
            // Sync API requests pass through BearerRefreshingHandler over a handler with redirects
            // and cookies turned off. The client uses the cloud origin as its base address and has
            // a five-minute timeout.
            HttpClient http = new(new BearerRefreshingHandler(
                sp.GetRequiredService<ProjectSyncCloudTokenProvider>(),
                origin,
                new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })) {
                BaseAddress = origin,
                Timeout = TimeSpan.FromMinutes(5),
            };
            // The storage client has no bearer handler and no base address, so its requests need
            // absolute URIs and carry no token from this pipeline.
            HttpClient storage = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
                Timeout = TimeSpan.FromMinutes(5),
            };
            return new ProjectSyncCloudHttpClient(http, storage, origin,
                sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>());
        });
        services.AddSingleton(sp =>
        {
            // One gateway instance is shared by the runtime, publisher, graph reader and linker
            // built here. The graph reader uses the same graph-objects folder as the artifact
            // builder.
            var gateway = new ProjectSyncCloudGateway(
                sp.GetRequiredService<ProjectSyncCloudHttpClient>(),
                sp.GetRequiredService<ProjectSyncCloudCommandStore>(),
                sp.GetRequiredService<IProjectSyncActorIdentityProvider>());
            var links = sp.GetRequiredService<ProjectSyncCloudLinkStore>();
            return new ProjectSyncCloudRuntime(
                gateway,
                new ProjectSyncCloudPublisher(gateway, sp.GetRequiredService<ProjectSyncNativeSaveJournal>(), links, null),
                new ProjectSyncCloudGraphReader(gateway, Path.Combine(projectSyncRoot, "graph-objects")),
                new ProjectSyncCloudLinker(gateway, links, new ProjectSyncCloudLinkOperationStore(Path.Combine(projectSyncRoot, "cloud-links"))),
                sp.GetRequiredService<ProjectSyncCloudTokenProvider>());
        });
        // The cloud runtime is requested with GetService, so a missing registration passes null
        // instead of throwing; every other dependency is required.
        services.AddSingleton(sp => new ProjectSyncWorkspaceController(
            sp.GetService<ProjectSyncCloudRuntime>(),
            sp.GetRequiredService<IProjectSyncActorIdentityProvider>(),
            sp.GetRequiredService<ProjectSyncCloudLinkStore>(),
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            sp.GetRequiredService<ProjectSyncGraphPreparationWorker>(),
            sp.GetRequiredService<ProjectSyncGraphArtifactBuilder>(),
            sp.GetRequiredService<ICommittedProjectArtifactFactory>(),
            sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>(),
            Path.Combine(projectSyncRoot, "pull-staging"),
            null));
        services.AddSingleton(sp => new ProjectSyncCommittedArtifactFactory(
            Path.Combine(projectSyncRoot, "committed-artifacts"),
            null,
            null));
        services.AddSingleton(sp => new ProjectSyncGraphArtifactBuilder(
            Path.Combine(projectSyncRoot, "graph-objects"), null));
        // This single journal registration is shared by the preparation worker, startup recovery,
        // the cloud publisher and the workspace controller.
        services.AddSingleton(sp => new ProjectSyncNativeSaveJournal(Path.Combine(projectSyncRoot, "native-save-journal")));
        services.AddSingleton(sp => new ProjectSyncGraphPreparationWorker(
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            sp.GetRequiredService<ProjectSyncGraphArtifactBuilder>(),
            sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.ICommittedProjectArtifactFactory>(),
            sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>()));
        // Startup recovery works over the pull-staging folder, the operations and spool folders of
        // the sync root, the journal and the cloud command store.
        services.AddSingleton(sp => new ProjectSyncStartupRecovery(
            sp.GetRequiredService<ProjectSyncNativeSaveJournal>(),
            sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.Workspace.ICommittedProjectArtifactFactory>(),
            sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>(),
            sp.GetRequiredService<ProjectSyncGraphPreparationWorker>(),
            Path.Combine(projectSyncRoot, "pull-staging"),
            [
                Path.Combine(projectSyncRoot, "operations"),
                Path.Combine(projectSyncRoot, "spool"),
            ],
            null,
            null,
            sp.GetRequiredService<ProjectSyncCloudCommandStore>()));
        // The save source is the project view model itself.
        services.AddSingleton<CallaVia.Studio.Services.ProjectSync.Integration.IProjectSaveSource>(sp => sp.GetRequiredService<ProjectViewModel>());
        services.AddSingleton<CallaVia.Studio.Services.ProjectSync.Integration.IProjectSaveTargetAdapter>(sp => new CallaVia.Studio.Services.ProjectSync.Integration.PrimarySaveTargetAdapter(
            sp.GetRequiredService<CallaVia.Studio.Services.ProjectSync.IProjectSyncActorIdentityProvider>(),
            sp.GetRequiredService<ProjectViewModel>()));
        // This worker is created immediately during registration, unlike the factory registrations
        // around it.
        services.AddSingleton(new ProjectSyncTransferWorker(Path.Combine(ProjectViewModel.ProjectSyncRootPath, "transfers")));
        services.AddSingleton(sp => new ProjectSyncCloudLinkStore(Path.Combine(ProjectViewModel.ProjectSyncRootPath, "cloud-links")));
        services.AddSingleton<ProjectSyncCloudPublisher>();
        services.AddSingleton<CallaVia.Studio.Services.ProjectSync.Cloud.ITransferTicketIssuer>(sp => sp.GetRequiredService<ProjectSyncCloudGateway>());
        services.AddSingleton(sp =>
        {
            var project = sp.GetRequiredService<ProjectViewModel>();
            // The audio mixer, camera effects, NDI and WebRTC are optional. Each comes from
            // GetService, so an unregistered one reaches FrameSourceService as null.
            var audioMixer = sp.GetService<CallaVia.Studio.Audio.IAudioMixerService>();
            var cameraEffects = sp.GetService<CameraEffectsRuntimeService>();
            var ndi = sp.GetService<CallaVia.Studio.Ndi.INdiRuntime>();
            var webRtc = sp.GetService<CallaVia.Studio.Services.WebRtc.IWebRtcSessionClient>();
            // launchPolicy here is the instance built at the top of this method, not the policy
            // registered from the capability broker.
            return new FrameSourceService(project.Project,
                audioMixer,
                cameraEffects,
                ndi,
                webRtc,
                launchPolicy,
                null,
                sp.GetRequiredService<CallaVia.Studio.Services.Notifications.INotificationService>(),
                null,
                null,
                null,
                sp.GetRequiredService<CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundSource>(),
                sp.GetRequiredService<CallaVia.Studio.Services.WebRtc.ProgramCanvasOutputService>(),
                null,
                null,
                sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub>(),
                sp.GetService<ApplicationSourceLifetime>(),
                null);
        });
        // The workflow is given the native folder under the data root and the UI-thread
        // dispatcher.
        services.AddSingleton(sp => new CallaVia.Studio.Windows.Services.ProductChooseWorkflow(
            sp.GetRequiredService<CallaVia.Studio.Services.IMainWindowPickerHost>(),
            Path.Combine(AppSettings.DataRootPath, "native"),
            CallaVia.Studio.Services.Dispatcher.UIThread));
        // Both picker interfaces are forwarded to the same ProductChooseWorkflow singleton.
        services.AddSingleton<CallaVia.Studio.Services.IProductPickerHost>(sp => sp.GetRequiredService<CallaVia.Studio.Windows.Services.ProductChooseWorkflow>());
        services.AddSingleton<CallaVia.Studio.Services.IFolderPickerHost>(sp => sp.GetRequiredService<CallaVia.Studio.Windows.Services.ProductChooseWorkflow>());
        services.AddSingleton(sp => new CallaVia.Studio.Windows.Services.ProductFolderStore(
            new CallaVia.Studio.Services.ProductFolderPolicy(), sp.GetRequiredService<IStartupPerformancePolicy>()));
        services.AddSingleton<CallaVia.Studio.Services.IProductFolderResolver, CallaVia.Studio.Windows.Services.ProductFolderStore>();
        services.AddSingleton(sp => new NotificationTaskRuntime());
        services.AddSingleton<NotificationStore>(sp => new NotificationStore(
            sp.GetRequiredService<GoogleSignInService>(),
            sp.GetRequiredService<NotificationTaskRuntime>()));
        // Notification consumers and the store share one instance through this forward.
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<NotificationStore>());
        services.AddSingleton(sp => new NotificationActionRouter(
            sp.GetRequiredService<CallaVia.Studio.Services.ProductChooseWorkflow>(),
            CallaVia.Studio.Services.ProductFolderKind.CrashDumps));
        services.AddSingleton<CallaVia.Studio.MediaPlayer.IMediaPlayerService>(sp =>
        {
            var svc = new CallaVia.Studio.MediaPlayer.FFmpeg.FFmpegMediaPlayerService();
            // The mixer is passed as a delegate, so the player looks it up only when it needs it,
            // and it gets null if the mixer is not registered.
            svc.ConfigureAudioMixer(() => sp.GetService<CallaVia.Studio.Audio.AudioMixerService>());
            return svc;
        });

        services.AddSingleton<IBrowserEngine>(sp => {
            return new WebView2BrowserEngine(WindowsWebViewEnvironmentFactory.Create());
        });
        // Each call creates its own engine with the requested url, size and fps.
        services.AddTransient<Func<string, int, int, int, IBrowserEngine>>(sp => (url, w, h, fps) => {
            return BrowserEnginePlugin.Create(url, w, h, fps);
        });

        services.AddSingleton(sp => CallaVia.Studio.Audio.VstAudioEffectHost.TryCreate(out var host) ? host : null);
        services.AddSingleton(sp => new CallaVia.Studio.Audio.AudioEffectsRuntimeService(sp.GetRequiredService<CallaVia.Studio.Audio.VstAudioEffectHost>()));
        // The mixer depends on the effects runtime, which depends on the VST host, so resolving
        // the mixer builds that chain in that order.
        services.AddSingleton(sp => new CallaVia.Studio.Audio.AudioMixerService(sp.GetRequiredService<CallaVia.Studio.Audio.AudioEffectsRuntimeService>()));
        services.AddSingleton<IAudioMixerService>(sp => sp.GetRequiredService<CallaVia.Studio.Audio.AudioMixerService>());
        services.AddSingleton(sp => new CameraEffectsRuntimeService());
        services.AddSingleton(_ => AppFeatureFlags.Load());
        // This static logger hook runs immediately each time registration runs, not on resolution.
        // It routes Maxine messages to the Info log under the Maxine tag.
        CallaVia.Maxine.MaxineEffects.ConfigureLogger(msg => CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Info("Maxine", msg));

        // Acquiring goes through the public broadcast gate as a CameraCapture originator for
        // camera c.Id, with the camera's license result and a connect callback on the WebRTC
        // client; releasing goes back to the same gate.
        services.AddSingleton(sp => { var proj = sp.GetRequiredService<CallaVia.Studio.ViewModels.Project.ProjectViewModel>();
           CallaVia.Studio.Services.WebRtc.WebRtcPublicBroadcastGate publicGate = sp.GetRequiredService<CallaVia.Studio.Services.WebRtc.WebRtcPublicBroadcastGate>();
           CallaVia.Studio.Services.WebRtc.IWebRtcSessionClient client = sp.GetRequiredService<CallaVia.Studio.Services.WebRtc.IWebRtcSessionClient>();
           return new CallaVia.Studio.Services.CameraSources.CameraCaptureService(proj.Project,
               client,
               sp.GetRequiredService<CameraEffectsRuntimeService>(), sp.GetRequiredService<ICameraBackgroundSource>(),
               acquireBroadcast: (c, ct) => publicGate.AcquireAsync(
                   CallaVia.Studio.Services.WebRtc.PublicOriginatorKind.CameraCapture, c.LicenseResult,
                   async (w, t) => await client.ConnectAndGetSessionInfoAsync(w, t).ConfigureAwait(false), ct,
                   CallaVia.Studio.Services.WebRtc.WebRtcPublicOriginator.Camera(c.Id)),
               releasePublicBroadcast: g => publicGate.ReleaseBroadcast(ref g));
        });
        // The factory registers the CameraOccupancyStopFollower it returns. Building the follower
        // creates a camera runtime and gate and hooks them to entitlement, source, breach and
        // recovery events, so all of that wiring happens when the follower is first resolved.
        services.AddSingleton(sp =>
        {
            var capture = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCaptureService>();
            var status = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub>();
            // failovers and latestGates are shared by the closures below for the lifetime of this
            // singleton.
            var failovers = new HashSet<string>(StringComparer.Ordinal);
            // Until the gate raises StateChanged, the breach handler sees ManualOnly.
            CallaVia.Studio.Services.CameraSources.CameraGateStates latestGates = CallaVia.Studio.Services.CameraSources.CameraGateStates.ManualOnly;
            var gate = new CallaVia.Studio.Services.CameraSources.ProductCameraGateCoordinator(capture, status, sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IPresentationWriteAdmission>());
            var streaming = sp.GetRequiredService<CallaVia.Studio.Windows.Services.MainWindowCameraStreamingAccess>();
            var runtime = new CallaVia.Studio.Services.CameraSources.CameraSourceRuntime(
                gate,
                capture,
                hasMaterializedStopped: streaming.HasMaterializedStopped,
                capabilityProvider: streaming.Current);

            // An entitlement change applies the new capability first and then asks the runtime to
            // re-evaluate, so the re-evaluation sees the new capability.
            streaming.EntitlementChanged += (_, _) =>
            {
                runtime.ApplyCapability(streaming.Current);
                runtime.OnRelevantStateChanged();
            };
            // Any change to the project's source collection triggers a re-evaluation.
            sp.GetRequiredService<ProjectViewModel>().Project.Sources.CollectionChanged += (_, _) => runtime.OnRelevantStateChanged();
            sp.GetRequiredService<ProjectViewModel>().WatchCameraAiEffect(() =>
            {
                // The AI-effect watcher prefers the bound camera over the current one, and it
                // reports empty settings text when neither exists.
                var bound = runtime.Bound ?? runtime.Current;
                return (bound?.Effects, bound?.Settings.ToString() ?? string.Empty);
            });
            gate.StateChanged += (_, changedGates) =>
            {
                // The latest gate state is stored for the breach handler before it is applied to
                // the runtime.
                latestGates = changedGates;
                runtime.ApplyGates(changedGates);
            };
            // Keeps only failover keys whose text before the first newline equals the current
            // camera id, then reapplies the streaming capability. With id cam1, the key cam1\nx
            // stays and cam2\nx is removed. Nothing happens when no camera is current.
            void RetryRawFailovers()
            {
                CallaVia.Studio.Services.CameraSources.CameraDeviceSettings? source = runtime.Current;
                if (source is not null)
                {
                    failovers.RemoveWhere(key => !string.Equals(key.Split('\n')[0],
                        source.Id, StringComparison.Ordinal));
                    runtime.ApplyCapability(streaming.Current);
                }
            }
            // Updates the shared static Retirements value by reference before the breach handler
            // reads it.
            CallaVia.Studio.Services.CameraSources.CameraCaptureService.UpdateRetirements(
                ref CallaVia.Studio.Services.CameraSources.CameraCaptureService.Retirements,
                new CallaVia.Studio.Services.CameraSources.CameraRetirementPair(
                    CallaVia.Studio.Services.CameraSources.CameraCaptureService.PartitioningSiblingRetirement,
                    CallaVia.Studio.Domain.Resources.DomainResources.TakeExecutionHardBreach));
            sp.GetRequiredService<CallaVia.Studio.Domain.Resources.IResourceGovernorService>().DomainBreachChanged += (_, _) =>
            {
                // On a domain breach, the camera domain is stopped as an automatic overload stop.
                bool stopped = CallaVia.Studio.Services.MiniKioskPolicyServices.StopOwnedDomain(
                    CallaVia.Studio.Domain.Resources.DomainKeys.Camera,
                    CallaVia.Studio.Domain.Resources.DomainResources.TakeAutomaticOverloadStop,
                    CallaVia.Studio.Services.CameraSources.CameraCaptureService.Retirements);
                // Only when the camera stop owner does not hold the stop and the latest gates
                // still allow effect commands does the handler suppress automatic-only mode, retry
                // failovers and re-evaluate.
                if (!CallaVia.Studio.Services.MiniKioskPolicyServices.AbstractionStopIsHeld(stopped, CallaVia.Studio.Services.CameraSources.CameraSourceKeys.CameraStopOwner) && latestGates.EffectCommands)
                {
                    gate.TrySuppressAutomaticOnly();
                    RetryRawFailovers();
                    runtime.OnRelevantStateChanged();
                }
            };
            // Clearing every failover key first means the re-evaluation starts with no recorded
            // failover.
            void RestartAfterRecovery()
            {
                failovers.Clear();
                runtime.OnRelevantStateChanged();
            }
            CallaVia.Studio.Domain.Recovery.RecoveryBroker broker = sp.GetRequiredService<CallaVia.Studio.Domain.Recovery.RecoveryBroker>();
            // A restart happens only when the billing control-plane provider becomes Ready; other
            // providers and other states are ignored.
            System.EventHandler<CallaVia.Studio.Domain.Recovery.ProviderReadinessChangedEventArgs> handler = (_, args) =>
            {
                if (args.ProviderId == CallaVia.Studio.Domain.Services.CapabilityProviderIds.BillingControlPlane &&
                    args.NewReadiness
                    == CallaVia.Studio.Domain.Services.ProviderReadinessState.Ready)
                {
                    RestartAfterRecovery();
                }
            };
            // The handler is kept in a variable so that shutdown can unsubscribe the same
            // delegate.
            broker.ProviderReadinessChanged += handler;
            var cleanup = new CallaVia.Studio.Services.ProjectSync.Workspace.ArtifactCleanupCoordinator(185, 20);
            // Remembers the last degradation value sent, so SetArtifactRetentionDegradation runs
            // only on a change: going from false to true sends true once, staying true sends
            // nothing, and returning to false sends false.
            bool cleanupDegradedSent = false;
            CallaVia.Studio.Domain.Execution.LifecycleExecutorRegistration cleanupReg =
                CallaVia.Studio.Services.CameraSources.CameraSourceCompositionFactory.LifecycleCore(sp).RegisterCleanupCycle(
                    "camera-capture-occupancy",
                    () =>
                    {
                        // Each cycle refreshes the occupancy publication and then runs one cleanup
                        // pass; an exception from the pass is discarded, so the degradation check
                        // still runs.
                        capture.RefreshOccupancyPublication();
                        try { cleanup.ExecuteOnce(); } catch { }
                        if (cleanup.IsDegraded != cleanupDegradedSent)
                        {
                            cleanupDegradedSent = cleanup.IsDegraded;
                            CallaVia.Studio.Domain.Resources.DomainResources
                                .SetArtifactRetentionDegradation(cleanupDegradedSent);
                        }
                    }, serviceIdentity: null);
            // In the QuiesceBackground shutdown phase, the gate is cancelled, the recovery handler
            // is unsubscribed and the cleanup registration is disposed. Disposal blocks until it
            // finishes, and then the completed task is returned.
            sp.GetRequiredService<CallaVia.Studio.Services.IApplicationShutdownCoordinator>().Register(
                "local-streaming-policy",
                CallaVia.Studio.Services.ApplicationShutdownPhase.QuiesceBackground, () =>
                {
                    gate.Cancel();
                    broker.ProviderReadinessChanged -= handler;
                    cleanupReg.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    return Task.CompletedTask;
                });
            // The follower gets the same runtime, stopped check and failover retry that the
            // handlers above use.
            return new CallaVia.Studio.Services.CameraSources.CameraOccupancyStopFollower(runtime, streaming.HasMaterializedStopped, RetryRawFailovers);
        });
        services.AddSingleton(_ => {
            // Each engine's failure name joins the cache namespace, a 32-hex-digit GUID and the
            // process id with dots, so the name differs per engine and per process.
            var instanceId = Guid.NewGuid().ToString("N");
            return new CallaVia.Studio.Camera.FFmpeg.FFmpegCameraCaptureEngine(CameraSourceRegistry.Instance,
                CameraSourceRegistry.SupportedSettingsOfAnyBackend,
                failureName: $"{BuildInfo.CacheNamespace}.{instanceId}.{System.Diagnostics.Process.GetCurrentProcess().Id}");
        });

        return services;
    }

    /// <summary>
    /// Adds the Windows camera channels, transform cache, publisher, gate, runtime and composition
    /// factory; the two channels are created immediately and the rest on first resolution.
    /// </summary>
    public static IServiceCollection AddWindowsCameraSourceServices(this IServiceCollection services)
    {
        return services
            .AddSingleton(new CameraSourceChannelA())
            .AddSingleton(new CameraSourceChannelU())
            .AddSingleton(_ => CameraTransformCache.Instance)
            .AddSingleton(sp =>
            {
                var status = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCaptureStatusHub>();
                var ingest = sp.GetRequiredService<CameraSourceChannelU>();
                // Each rendered texture is reported to channel U by its id.
                var publisher = new WindowsCameraSourcePublisher(status)
                {
                    OnTextureRendered = texture => ingest.InvokeSourceMaterialized(texture.Id),
                };
                // UDP ingress setup runs inside a try. On any exception it is only logged and the
                // same publisher fan-out is returned, so camera publishing does not depend on UDP.
                try
                {
                    var udpReceiver = new UdpSourceReceiver();
                    CallaVia.Studio.Domain.Licensing.IUnifiedLicenseAuthority unifiedUdpAuthority =
                        sp.GetRequiredService<CallaVia.Studio.Domain.Licensing.IUnifiedLicenseAuthority>();
                    sp.GetRequiredService<LicensingService>();
                    var product = sp.GetRequiredService<Startup.ProductCapabilityBroker>();
                    CallaVia.Studio.Domain.Licensing.HardwareFingerprintReader reader =
                        CallaVia.Studio.Domain.Licensing.FingerprintLifecycleState.AnchorFingerprintReader;
                    // The UDP license source reads the broker snapshot by reference. It asks the
                    // unified authority for its serial, for a copy tagged with a new GUID on each
                    // call, or for a refresh for the anchor-udp-ingress capability. One anchor
                    // fingerprint reader fills both reader parameters.
                    CallaVia.Studio.Domain.Licensing.ILicenseStateSource udpLicense = new CallaVia.Studio.Domain.Licensing.FirstPartyLicenseStateSource(
                        CallaVia.Studio.Domain.Licensing.LicenseProductId.BrireVia,
                        () => ref product.SnapshotReference(),
                        unifiedUdpAuthority.SnapshotSerial,
                        () => unifiedUdpAuthority.SnapshotCopy($"anchor-udp-ingress-{Guid.NewGuid():N}"),
                        () => unifiedUdpAuthority.GetOrRefreshSnapshotForCapability("anchor-udp-ingress"),
                        reader, reader);
                    // The deadline is fixed when the publisher is first resolved: it is that
                    // moment plus FreeReceiveTimeoutSeconds, so a setting of 60 gives one minute
                    // after first resolution.
                    sp.GetRequiredService<UdpSourceCatalogBridge>().AttachTo(udpReceiver, udpLicense,
                        DateTimeOffset.UtcNow.AddSeconds(AppSettings.FreeReceiveTimeoutSeconds));
                    // The fan-out pairs the Windows publisher with a virtual camera publisher,
                    // whose license check reads the broker's current launch policy on each call.
                    return (CallaVia.Studio.Camera.ICameraPublisher)new CameraPublisherFanOut(
                        publisher,
                        new CameraVirtualPublisher(
                            virtualOpener: CallaVia.Studio.Camera.VirtualCameraServices.OpenPublisher,
                            licenseAuthorized: () => sp.GetRequiredService<Startup.ProductCapabilityBroker>().LaunchPolicy.AllowProtectedFeatures));
                }
                catch (Exception ex)
                {
                    CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warning("CameraService", $"UDP ingress unavailable: {ex.Message}");
                    return (CallaVia.Studio.Camera.ICameraPublisher)new CameraPublisherFanOut(
                        publisher,
                        new CameraVirtualPublisher(
                            virtualOpener: CallaVia.Studio.Camera.VirtualCameraServices.OpenPublisher,
                            licenseAuthorized: () => sp.GetRequiredService<Startup.ProductCapabilityBroker>().LaunchPolicy.AllowProtectedFeatures));
                }
            })
            .AddSingleton<CallaVia.Studio.Services.CameraSources.WindowsCameraGateCoordinator>()
            .AddSingleton<CallaVia.Studio.Services.CameraSources.CameraSourceRuntime>(sp =>
            {
                var gate = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraProductGateCoordinator>();
                var capture = sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraCaptureService>();
                var device = sp.GetRequiredService<CallaVia.Studio.Windows.Services.CameraDevice>();
                var streaming = sp.GetRequiredService<CallaVia.Studio.Windows.Services.MainWindowCameraStreamingAccess>();
                var aiEvaluator = sp.GetRequiredService<CallaVia.Studio.Ai.IAiCapabilityEvaluator>();
                var aiProjectDemand = sp.GetRequiredService<CallaVia.Studio.ViewModels.Project.ProjectViewModel>().Project.AiCameraDemand;
                return new CallaVia.Studio.Services.CameraSources.CameraSourceRuntime(
                    gate,
                    capture,
                    device.HasMaterializedStopped,
                    onStarted: CallaVia.Studio.Services.WindowPerformance.MarkFirstFrame,
                    capabilityProvider: streaming.Current,
                    aiDemandSink: effects => aiProjectDemand.Update(gate, effects,
                        CallaVia.Studio.ViewModels.Project.ProjectViewModel.ResourceDirectoryPath(
                            CallaVia.Studio.ViewModels.Project.ProjectViewModel.PrimaryProjectId)),
                    aiStopSink: () =>
                    {
                        // Stopping removes the gate's entry and sends the rebuilt combined demand
                        // to the AI evaluator without awaiting it; TrackDetached receives the
                        // task.
                        aiProjectDemand.Remove(gate);
                        CallaVia.Studio.Services.WindowPerformance.TrackDetached(aiEvaluator.UpdateAsync(aiProjectDemand.Build()));
                    });
            })
            .AddSingleton(sp => new CallaVia.Studio.Services.CameraSources.CameraSourceCompositionFactory(
                sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraOccupancyStopFollower>(),
                sp.GetRequiredService<CameraSourceChannelU>(),
                sp.GetRequiredService<CameraTransformCache>(),
                sp.GetRequiredService<CameraSourceChannelA>(),
                sp.GetRequiredService<CallaVia.Studio.Services.Preview.PreviewGpuInterop>(),
                sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraSourceRuntime>(),
                sp.GetRequiredService<CallaVia.Studio.Services.CameraSources.CameraProductGateCoordinator>()));
    }
}
