using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Settings;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Startup;

namespace CallaVia.Studio.Services.DependencyInjection;

/// <summary>
/// Extension methods for registering services with the DI container.
/// </summary>
public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds service implementations to the service collection.
    /// </summary>
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        // Default path for a normal launch: it forwards to the full AddServices overload with a
        // normal-mode launch policy and no previously loaded settings. Passing a null loadResult
        // means services that depend on loaded settings get nothing from an earlier load. Callers
        // that have already read settings, or that start for another launch reason, should call
        // the full overload directly instead of this one, so the policy and load result reach
        // registration.
        return AddServices(
            services,
            ApplicationLaunchPolicy.CreateNormalMode(ApplicationLaunchReason.NormalLaunch),
            preloadedSettings: null);
    }
}
