using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Services;

/// <summary>
/// Centralized service locator providing access to application-level services.
/// This keeps service management and platform-specific wiring out of window code-behinds.
/// </summary>
public static class AppServices
{
    private static IResourceManager? _resourceManager;
    /// <summary>
    /// Lazy creates the service and registers the platform tools once, on first access, and is
    /// thread-safe by default.
    /// </summary>
    private static readonly Lazy<IPlatformCompatibilityService> _compat = new(() =>
    {
        var service = new PlatformCompatibilityService();
        PlatformCompatibilitySetup.SetupPlatformTools(service);

        return service;
    });

    /// <summary>
    /// Gets the platform compatibility service with all platform tools registered.
    /// </summary>
    public static IPlatformCompatibilityService CompatibilityService => _compat.Value;

    /// <summary>
    /// Gets or sets the resource manager.
    /// </summary>
    public static IResourceManager? ResourceManager
    {
        get => _resourceManager;
        set => _resourceManager = value;
    }
}
