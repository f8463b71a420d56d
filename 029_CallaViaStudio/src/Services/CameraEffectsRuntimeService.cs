/*
 * Holds a camera effect registry and fills it at construction with the ONNX provider and, on
 * Windows, the Maxine providers, unless the launch policy lacks the CameraAi capability, in which
 * case nothing is registered. Callers pick providers through it and build frame processors that
 * share the registry and the AiStatus hub. Callers can also reprobe or install the Maxine runtime;
 * both re-register Maxine providers and raise DependenciesChanged. One lock guards the disposed
 * flag, the refresh and install registrations, and the cached GPU architecture. Dispose sets the
 * flag once and then clears the ONNX sessions.
 */
using CallaVia.Studio.Effects.Abstractions;
namespace CallaVia.Studio.Services;
public sealed class CameraEffectsRuntimeService : IDisposable
{
    /// <summary>
    /// Input surface set handed to every standalone frame processor; RefreshMaxineAvailability
    /// spells out the same three flags inline.
    /// </summary>
    public const FrameSurfaceCapabilities ProductionCameraAiInput =
        FrameSurfaceCapabilities.CpuRgbaBytes | FrameSurfaceCapabilities.AsymmetricCrop | FrameSurfaceCapabilities.GpuWicBitmap;

    private readonly CallaVia.Studio.Startup.ApplicationLaunchPolicy _launchPolicy;
    private bool _disposed;
    private CallaVia.Studio.Effects.Maxine.Runtime.MaxineGpuArch? _maxineArch;

    /// <summary>
    /// Builds a normal-mode launch policy with the NormalLaunch reason.
    /// </summary>
    public CameraEffectsRuntimeService()
        : this(CallaVia.Studio.Startup.ApplicationLaunchPolicy.CreateNormalMode(
            CallaVia.Studio.Startup.ApplicationLaunchReason.NormalLaunch))
    {
    }

    internal CameraEffectsRuntimeService(
        CallaVia.Studio.Startup.ApplicationLaunchPolicy launchPolicy)
    {
        ArgumentNullException.ThrowIfNull(launchPolicy);
        _launchPolicy = launchPolicy;
        // Without CameraAi, RequireCapability is still called and its
        // ApplicationCapabilityUnavailableException swallowed, then construction returns with no
        // providers registered.
        if (!_launchPolicy.IsCapabilityAvailable(
                CallaVia.Studio.Startup.ApplicationRuntimeCapability.CameraAi))
        {
            try
            {
                _launchPolicy.RequireCapability(
                    CallaVia.Studio.Startup.ApplicationRuntimeCapability.CameraAi);
            }
            catch (CallaVia.Studio.Startup.ApplicationCapabilityUnavailableException)
            {
            }

            return;
        }

        _registry.Register(new CallaVia.Studio.Effects.Onnx.OnnxCameraEffectProvider());
        if (OperatingSystem.IsWindows())
        {
            // Any exception while registering Maxine providers is ignored, so the service still
            // constructs with the ONNX provider alone.
            try
            {
                _registry.Register(new CallaVia.Studio.Effects.Maxine.MaxineCameraEffectProvider());
                _registry.Register(
                    new CallaVia.Studio.Effects.Maxine.MaxineCameraDenoiseEffectProvider());
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the registry exists when the
    /// constructor registers providers.
    /// </summary>
    private readonly CallaVia.Studio.Effects.Registry.CameraEffectRegistry _registry = new();
    private readonly Lock _lock = new();
    public IReadOnlyList<CallaVia.Studio.Effects.Abstractions.ICameraEffectProvider> Providers => _registry.AllProviders;
    public event Action? DependenciesChanged;
    public CameraAiStatusHub AiStatus { get; } = new();
    /// <summary>
    /// Returns the reprobe result, not whether selections changed; returns false without probing
    /// when CameraAi is unavailable or the service is disposed.
    /// </summary>
    public bool RefreshMaxineAvailability()
    {
        if (!_launchPolicy.IsCapabilityAvailable(
                CallaVia.Studio.Startup.ApplicationRuntimeCapability.CameraAi))
        {
            return false;
        }

        bool available;
        bool changed;
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                return false;
            }

            // Takes a snapshot of the preferred "maxine" denoiser and denoise selections; after
            // reprobing and re-registering, a difference in Availability or Detail on either one
            // triggers DependenciesChanged.
            var beforeDenoiser = _registry.SelectProvider(
                    CallaVia.Studio.Effects.Abstractions.CameraEffectCapabilities.Denoiser,
                    "maxine", FrameSurfaceCapabilities.CpuRgbaBytes | FrameSurfaceCapabilities.AsymmetricCrop | FrameSurfaceCapabilities.GpuWicBitmap);
            var beforeDenoise = SelectDenoiseProvider();
            available = CallaVia.Studio.Effects.Maxine.Runtime.MaxineRuntime.Reprobe();
            // Re-registering after Reprobe lets the providers reflect the runtime state just
            // probed.
            _registry.Register(new CallaVia.Studio.Effects.Maxine.MaxineCameraEffectProvider());
            _registry.Register(
                new CallaVia.Studio.Effects.Maxine.MaxineCameraDenoiseEffectProvider());
            var afterDenoiser = _registry.SelectProvider(
                    CallaVia.Studio.Effects.Abstractions.CameraEffectCapabilities.Denoiser,
                    "maxine", FrameSurfaceCapabilities.CpuRgbaBytes | FrameSurfaceCapabilities.AsymmetricCrop | FrameSurfaceCapabilities.GpuWicBitmap);
            var afterDenoise = SelectDenoiseProvider();
            changed = beforeDenoiser.Availability != afterDenoiser.Availability
                      || beforeDenoiser.Detail != afterDenoiser.Detail
                      || beforeDenoise.Availability != afterDenoise.Availability
                      || beforeDenoise.Detail != afterDenoise.Detail;
        }

        // Raised after the lock is released, so handlers run without holding it.
        if (changed)
        {
            DependenciesChanged?.Invoke();
        }

        return available;
    }

    public CallaVia.Studio.Effects.Registry.CameraEffectProviderSelection SelectProvider(CallaVia.Studio.Effects.Abstractions.CameraEffectCapabilities required, string? preferredId = null, FrameSurfaceCapabilities requiredInput = default) => _registry.SelectProvider(required, preferredId, requiredInput);

    /// <summary>
    /// Detected on the first read under the lock and cached; later reads return the cached value
    /// without detecting again.
    /// </summary>
    private CallaVia.Studio.Effects.Maxine.Runtime.MaxineGpuArch MaxineArch
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _maxineArch ??= CallaVia.Studio.Effects.Maxine.Runtime.MaxineInstaller.DetectArch();
            }
        }
    }
    public bool IsMaxineInstalled => OperatingSystem.IsWindows() && CallaVia.Studio.Effects.Maxine.Runtime.MaxineRuntime.EnsureConfigured();
    /// <summary>
    /// True only on Windows with a detected architecture other than None and no configured runtime;
    /// short-circuiting means detection never runs off Windows.
    /// </summary>
    public bool CanInstallMaxine => OperatingSystem.IsWindows() && MaxineArch != CallaVia.Studio.Effects.Maxine.Runtime.MaxineGpuArch.None && !IsMaxineInstalled;

    public async Task<bool> InstallMaxineAsync(
        IProgress<CallaVia.Studio.Effects.Maxine.Runtime.MaxineInstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Unlike the constructor, this lets the unavailable-capability exception reach the caller;
        // off Windows it then returns false without running the installer.
        _launchPolicy.RequireCapability(
            CallaVia.Studio.Startup.ApplicationRuntimeCapability.CameraAi);
        if (!OperatingSystem.IsWindows()) return false;
        var ok = await CallaVia.Studio.Effects.Maxine.Runtime.MaxineInstaller
            .InstallAsync(progress, ct).ConfigureAwait(false);
        if (ok)
        {
            using (_lock.EnterScope())
            {
                // If Dispose ran during the install, registration is skipped, yet
                // DependenciesChanged still fires and true is returned; only the effect provider
                // is re-registered here, not the denoise provider.
                if (!_disposed)
                {
                    _registry.Register(
                        new CallaVia.Studio.Effects.Maxine.MaxineCameraEffectProvider());
                }
            }

            DependenciesChanged?.Invoke();
        }

        return ok;
    }

    public CallaVia.Studio.Camera.Abstractions.IAiCameraProcessor CreateStandaloneProcessor(
        CallaVia.Studio.ViewModels.CameraEffectsSettings settings,
        string? deviceId = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The disposed check covers creation only; the processor is built outside the lock and
        // keeps its own reference to the shared registry.
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(CameraEffectsRuntimeService));
            }
        }

        return new OnnxStageFrameProcessor(
            _registry,
            settings,
            ProductionCameraAiInput,
            AiStatus,
            deviceId);
    }
    internal CallaVia.Studio.Camera.Abstractions.IGpuD3D11CameraDenoiseProcessor
        CreateStandaloneDenoiseProcessor(
            CallaVia.Studio.ViewModels.CameraEffectsSettings settings,
            string deviceId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using (_lock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        return new CameraDenoiseFrameProcessor(_registry, settings, AiStatus, deviceId);
    }

    /// <summary>
    /// Prefers "maxine-denoise" for GPU surface preview with WIC bitmap input;
    /// RefreshMaxineAvailability also compares this selection before and after a reprobe.
    /// </summary>
    internal CallaVia.Studio.Effects.Registry.CameraEffectProviderSelection SelectDenoiseProvider()
        => _registry.SelectProvider(
            Effects.Abstractions.CameraEffectCapabilities.GpuSurfacePreview,
            "maxine-denoise",
            FrameSurfaceCapabilities.GpuWicBitmap);
    /// <summary>
    /// Safe to call twice: the flag is set once under the lock, and ClearSessions runs outside it
    /// with any exception ignored.
    /// </summary>
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        try
        {
            CallaVia.Studio.Effects.Onnx.OnnxCameraEffectProvider.ClearSessions();
        }
        catch (Exception)
        {
        }
    }
}
