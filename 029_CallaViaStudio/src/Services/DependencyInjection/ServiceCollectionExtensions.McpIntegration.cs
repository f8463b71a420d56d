/*
 * Registers the studio's services and view models in a dependency-injection container, shaped by
 * an ApplicationLaunchPolicy. The public overloads build a normal-mode policy and forward to
 * internal overloads that take the policy explicitly. AddBrireVia registers the policy itself,
 * then licensing, windows, view models, core services and MCP integration, in that order. MCP
 * components (host bridge, runtime log access, UI diagnostics bridge, server host) are added only
 * when the policy allows external control, and NDI services only when NDI is available. Every
 * registration made here is a factory-built singleton, so its dependencies are resolved on first
 * request, not at registration.
 */
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Mcp;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.Mini;
using CallaVia.Studio.Startup;
using CallaVia.Studio.Services.Settings;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.Services.Subtitles;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Audio;
using CallaVia.Studio.ViewModels.ProjectSync;
using CallaVia.Studio.ViewModels.Bundles;
using CallaVia.Studio.ViewModels.Layers;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Engine.Windows.VCam;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services.Recording;
using UiDiagnostics = CallaVia.Studio.Services.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.DependencyInjection;

/// <summary>
/// 依赖注入配置扩展方法。
/// </summary>
public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// 注册 MCP 集成服务（Host Bridge、UI 诊断、McpServerHost）。
    /// </summary>
    public static IServiceCollection AddMcpIntegration(this IServiceCollection services)
    {
        // Callers of this overload cannot pass a policy, so whether the MCP services get
        // registered depends entirely on what the normal-mode policy reports for ExternalControl.
        return AddMcpIntegration(
            services,
            ApplicationLaunchPolicy.CreateNormalMode(ApplicationLaunchReason.NormalLaunch));
    }

    internal static IServiceCollection AddMcpIntegration(
        this IServiceCollection services,
        ApplicationLaunchPolicy launchPolicy)
    {
        // Null arguments throw before anything is added, so a failed call leaves the collection
        // untouched.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(launchPolicy);

        // Without this capability only AiIntegrationSettingsViewModel is registered, and any
        // GetRequiredService call for IMcpHostBridge or McpServerHost then throws.
        if (launchPolicy.IsCapabilityAvailable(ApplicationRuntimeCapability.ExternalControl))
        {
            // Host Bridge
            services.AddSingleton<IMcpHostBridge>(sp =>
            {
                // The state-capture and settings lambdas resolve their services each time the
                // bridge invokes them rather than once here; GetService yields null for the
                // live-output source when none is registered.
                var b = new McpStudioBridge(
                    sp.GetRequiredService<ProjectViewModel>(),
                    sp.GetRequiredService<SceneCompositorService>(),
                    sp.GetRequiredService<PresentationWorkspace>(),
                    sp.GetRequiredService<AnimationPlaybackController>(),
                    sp.GetRequiredService<ISlideNavigator>(),
                    () => McpStudioStateCapture.Capture(
                        sp.GetRequiredService<AppSettings>(),
                        sp.GetService<IProjectLiveOutputStateSource>()),
                    () => sp.GetRequiredService<GeneralSettingsService>(),
                    () => sp.GetRequiredService<RecordingPathSettingsService>());
                // The cast assumes the registered IRecordingService implementation also implements
                // IAgentRecordingServiceOutput; if it does not, building the bridge throws
                // InvalidCastException.
                b.InitializeRecordingControl(
                    sp.GetRequiredService<RecordSettingsViewModel>(),
                    (IAgentRecordingServiceOutput)sp.GetRequiredService<Engine.Interfaces.IRecordingService>(),
                    sp.GetRequiredService<UiDiagnostics.McpUiDiagnosticsBridge>());
                // Resolved once and captured by both canvas delegates, so reads and applies act on
                // the same singleton instance.
                var canvasSettings = sp.GetRequiredService<RecordSettingsViewModel>();
                b.InitializeCanvasControl(
                    () => McpStudioBridge.CaptureCanvasConfiguration(
                        canvasSettings,
                        sp.GetRequiredService<SceneCompositorService>(),
                        sp.GetRequiredService<MediaCaptureServiceProvider>()),
                    async (width, height, current, cancellationToken) =>
                    {
                        var result = await canvasSettings.ApplyCanvasResolutionAsync(
                            width,
                            height,
                            current,
                            cancellationToken);
                        // Because && binds tighter than ||, cleanup counts as confirmed either
                        // when native reconfiguration was never entered, or when both the capture
                        // provider and the compositor confirm cleanup; for example, entered with
                        // provider true and compositor false gives false.
                        var cleanupConfirmed = !result.EnteredNative
                            || sp.GetRequiredService<MediaCaptureServiceProvider>()
                                .CanvasReconfigurationCleanupConfirmed
                            && sp.GetRequiredService<SceneCompositorService>()
                                .CanvasReconfigurationCleanupConfirmed;
                        // Committed wins whenever it is set; otherwise an entered native attempt
                        // becomes CleanupConfirmedFailure or UnresolvedFailure depending on
                        // cleanupConfirmed, and a non-entered one becomes NoMutation. The error's
                        // type name and HResult are null when there is no error.
                        return new McpCanvasApplyOutcome(
                            result.Committed
                                ? McpCanvasApplyState.Committed
                                : result.EnteredNative
                                    ? cleanupConfirmed
                                        ? McpCanvasApplyState.CleanupConfirmedFailure
                                        : McpCanvasApplyState.UnresolvedFailure
                                    : McpCanvasApplyState.NoMutation,
                            cleanupConfirmed,
                            result.Error?.GetType().Name,
                            result.Error?.HResult);
                    },
                    sp.GetRequiredService<UiDiagnostics.McpUiDiagnosticsBridge>());
                // Converter handlers come first and subtitle handlers follow; Concat is deferred,
                // so the combined sequence is only built when it is enumerated.
                b.InitializeApplicationJobs(
                    sp.GetRequiredService<UiDiagnostics.McpUiDiagnosticsBridge>(),
                    new McpConverterJobService(
                        sp.GetRequiredService<PresentationWorkspace>(),
                        sp.GetRequiredService<IProjectArchiveOperations>(),
                        sp.GetRequiredService<IProjectImportService>(),
                        sp.GetRequiredService<SlideClipboardService>()).CreateHandlers()
                    .Concat(McpSubtitleJobHandlers.Create(
                        sp.GetRequiredService<SubtitleJobCoordinator>())));
                return b;
            });

            // Runtime log text access and UI diagnostics
            services.AddSingleton<McpRuntimeLogTextAccess>(sp =>
            {
                // Reads AppSettings at first resolution, which the UI diagnostics factory forces
                // before its own construction.
                var settings = sp.GetRequiredService<AppSettings>();
                return new McpRuntimeLogTextAccess(settings);
            });

            services.AddSingleton<UiDiagnostics.McpUiDiagnosticsBridge>(sp =>
            {
                // Resolve the runtime log access before constructing the UI bridge.
                _ = sp.GetRequiredService<McpRuntimeLogTextAccess>();
                // Frame timing is taken from the compositor once, and Application.Current is read
                // when this factory first runs, so resolving it before the Avalonia application
                // exists would pass null.
                var timing = sp.GetRequiredService<SceneCompositorService>().FrameTiming;
                return new UiDiagnostics.McpUiDiagnosticsBridge(
                    sp.GetRequiredService<AppSettings>(),
                    application: Application.Current,
                    frameTiming: timing,
                    projectLiveOutputStateSource: sp.GetRequiredService<ProjectLiveOutputStateHub>(),
                    capturePublicationState: sp.GetRequiredService<ElementClipboardSession>()
                        .CapturePublicationState);
            });

            // MCP Server Host
            services.AddSingleton<McpServerHost>(sp =>
            {
                // Resolving the server host builds the host bridge and, through it, the whole
                // recording, canvas and job graph above.
                var bridge = sp.GetRequiredService<IMcpHostBridge>();
                // The discovery path is read from the static launch profile at resolution time,
                // not at registration.
                return new McpServerHost(new McpHostOptions
                {
                    Bridge = bridge,
                    McpJsonPath = LocalSyncTestLaunch.Profile.DiscoveryPath,
                    UiDiagnosticsBridge = sp.GetRequiredService<UiDiagnostics.McpUiDiagnosticsBridge>(),
                });
            });
        }

        // Registered whether or not external control is available, so the settings view model can
        // always be resolved.
        services.AddSingleton<AiIntegrationSettingsViewModel>();
        return services;
    }

    internal static IServiceCollection AddOptionalMediaRuntimeModules(
        this IServiceCollection services,
        ApplicationLaunchPolicy launchPolicy)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(launchPolicy);

        // When NDI is unavailable the collection is returned unchanged, so neither NDI interface
        // can be resolved.
        if (!launchPolicy.IsCapabilityAvailable(ApplicationRuntimeCapability.Ndi))
        {
            return services;
        }

        // The runtime is created only when first requested, and the discovery service shares that
        // same singleton.
        services.AddSingleton<INdiRuntime>(_ => new NdiRuntime());
        // Discovery warnings are routed to DiagnosticsLogger under the NdiDiscovery category.
        services.AddSingleton<INdiDiscoveryService>(sp => new NdiDiscoveryService(
            sp.GetRequiredService<INdiRuntime>(),
            msg => DiagnosticsLogger.Warn("NdiDiscovery", msg)));
        return services;
    }

    /// <summary>
    /// 创建 StreamDeckIntegrationService，注入所有依赖。
    /// </summary>
    private static StreamDeckIntegrationService CreateStreamDeckIntegrationService(
        IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        var deviceProvider = serviceProvider.GetRequiredService<IStreamDeckDeviceProvider>();
        var dispatcher = serviceProvider.GetRequiredService<IStudioCommandDispatcher>();
        // The key renderer is created directly for each call instead of being resolved from the
        // provider.
        var renderer = new StreamDeckKeyRenderer();
        var settings = serviceProvider.GetRequiredService<AppSettings>();

        return new StreamDeckIntegrationService(
            deviceProvider,
            dispatcher,
            renderer,
            settings);
    }

    /// <summary>
    /// 注册 CallaVia Studio 所有服务和视图模型。
    /// 包括引擎服务、ViewModel 和 MainWindow。
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合（用于链式调用）</returns>
    public static IServiceCollection AddBrireVia(this IServiceCollection services)
    {
        // Mirrors the MCP overload: public callers always get the normal-mode policy and no
        // preloaded settings.
        return AddBrireVia(
            services,
            ApplicationLaunchPolicy.CreateNormalMode(ApplicationLaunchReason.NormalLaunch));
    }

    /// <summary>
    /// preloadedSettings is optional and is forwarded only to AddServices.
    /// </summary>
    internal static IServiceCollection AddBrireVia(
        this IServiceCollection services,
        ApplicationLaunchPolicy launchPolicy,
        AppSettingsLoadResult? preloadedSettings = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(launchPolicy);

        // Registering the policy lets any service take ApplicationLaunchPolicy as a constructor
        // dependency.
        services.AddSingleton(launchPolicy);
        AddLicensing(services);
        AddWindows(services);
        AddViewModels(services);
        AddServices(services, launchPolicy, preloadedSettings);
        // Receives the same policy as AddServices, so the capability checks apply consistently
        // across both registrations.
        AddMcpIntegration(services, launchPolicy);

        return services;
    }
}
