/*
 * Registers application singletons with the Microsoft dependency injection container. AddWindows
 * builds the main window from services registered elsewhere, and AddLicensing wires machine
 * identity, lease verification, file storage and an HTTP client for the licensing API. Both return
 * the same collection so calls can be chained.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Hotkeys;
using CallaVia.Studio.Services.Input;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Licensing;
using System.Net.Http;

namespace CallaVia.Studio.Services.DependencyInjection;

/// <summary>
/// Extension methods for registering CallaVia.Studio Windows services and dependencies.
/// </summary>
public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the main window.
    /// </summary>
    public static IServiceCollection AddWindows(this IServiceCollection services)
    {
        // The factory runs on first resolution and asks for each argument explicitly, so every
        // listed type must already be registered by then or GetRequiredService throws.
        services.AddSingleton<MainWindow>(sp => new MainWindow(
            sp.GetRequiredService<MainViewModel>(),
            sp.GetRequiredService<IRecordingService>(),
            sp.GetRequiredService<AppSettings>(),
            sp.GetRequiredService<ISystemService>(),
            sp.GetRequiredService<ITouchCalibrationService>(),
            sp.GetRequiredService<SceneInteractionGate>(),
            sp.GetRequiredService<AccountSessionCoordinator>(),
            sp.GetRequiredService<IPointerSourceTracker>(),
            sp.GetRequiredService<WindowsTouchBrokerClient>(),
            sp.GetRequiredService<FrameSourceService>(),
            sp.GetRequiredService<IScenarioAssistantClient>(),
            sp.GetRequiredService<IScenarioIdeasClient>(),
            sp.GetRequiredService<EditorOrganizationProvider>(),
            sp.GetRequiredService<CallaViaWebApiOptions>(),
            sp.GetRequiredService<MiniScenarioMaterialFlow>(),
            sp.GetRequiredService<GlobalHotkeyService>()));

        return services;
    }

    /// <summary>
    /// Registers Studio producer authentication and license lease services.
    /// </summary>
    public static IServiceCollection AddLicensing(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<DefaultMachineIdentitySource>();
        // Forwarding the interface to the concrete registration makes both resolve to one shared
        // instance instead of two separate singletons.
        services.AddSingleton<IMachineIdentitySource>(sp => sp.GetRequiredService<DefaultMachineIdentitySource>());
        services.AddSingleton<MachineFingerprintProvider>();
        // Built once with the product's public key and reused for every verification.
        services.AddSingleton(_ => new LicenseLeaseVerifier(StudioLicenseProduct.GetPublicKey(), false));
        services.AddSingleton<ILicenseStore>(_ =>
        {
            // The path is worked out when the store is first resolved, not when services are
            // registered.
            var licensePath = StudioDataPaths.GetFilePath("license.lease");
            // Migration runs before the store is constructed so the store sees any file moved to
            // the new path.
            StudioDataPaths.MigrateLegacyUserFile(licensePath, "license.lease");
            return new FileLicenseStore(licensePath);
        });
        services.AddSingleton(_ =>
        {
            // One client lives as long as the singleton API client; each request gives up after 15
            // seconds.
            var httpClient = new HttpClient
            {
                BaseAddress = new Uri("https://login.licensing.example/"),
                Timeout = TimeSpan.FromSeconds(15)
            };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CallaVia-Studio/1.0");
            return new LicenseApiClient(httpClient);
        });
        // Registered by type, so the container fills its constructor from the registrations above.
        services.AddSingleton<LicenseManager>();
        services.AddSingleton<LicenseMaintenanceService>();
        services.AddSingleton<UsbLicenseTransport>();
        services.AddSingleton<LicenseSettingsViewModel>();

        return services;
    }
}
