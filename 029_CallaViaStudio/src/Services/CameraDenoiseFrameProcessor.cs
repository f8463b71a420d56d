/*
 * Runs camera denoising on D3D11 GPU frames through a stage object from a provider that the effect
 * registry selects, and keeps that stage in step with the AI settings. Process drives everything:
 * it checks the request, starts an asynchronous stage initialization when there is no stage or the
 * frame size changed, and otherwise runs the stage on the frame outside the lock. Settings
 * changes, status events and disposal raise a shared configuration version, which Process compares
 * against to decide when to reconfigure or discard a result. A replaced stage is closed in the
 * background, and its close task is kept so later initialization and device release wait for it
 * first.
 */
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Registry;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

internal sealed class CameraDenoiseFrameProcessor : IGpuD3D11CameraDenoiseProcessor, IDisposable
{
    private readonly CameraEffectRegistry _registry;
    private readonly CameraEffectsSettings _settings;
    private readonly CameraAiStatusHub? _statusHub;
    private readonly string? _deviceId;
    private readonly Lock _gate = new();
    /// <summary>
    /// Close tasks of retired owners; only successfully completed ones are pruned, so faulted
    /// closes stay here and make any later initialization that awaits them fault and publish
    /// Failed.
    /// </summary>
    private readonly List<Task> _retirements = [];
    private CameraEffectStageOwner? _owner;
    private Action<CameraEffectStatus, string>? _statusHandler;
    private CancellationTokenSource? _initializationCts;
    private Task? _initialization;
    /// <summary>
    /// Starts at 1 while the applied version starts at 0; the version is raised on settings change,
    /// status publish, initialization and dispose.
    /// </summary>
    private long _configurationVersion = 1, _appliedConfigurationVersion;
    /// <summary>
    /// Version at which provider selection last failed; -1 can never equal a live version, so
    /// selection is retried on the first attempt.
    /// </summary>
    private long _rejectedConfigurationVersion = -1;
    private GpuD3D11CameraDenoiseResult _selectionFailure;
    private int _width, _height;
    private string? _providerId;
    private DesiredConfig _desired;
    private bool _disposed;

    public CameraDenoiseFrameProcessor(CameraEffectRegistry registry,
        CameraEffectsSettings settings, CameraAiStatusHub? statusHub = null, string? deviceId = null)
    {
        _registry = registry;
        _settings = settings;
        _statusHub = statusHub;
        _deviceId = deviceId;
        // Seeds the desired configuration before subscribing, so a settings event always has a
        // previous value to compare against.
        _desired = CaptureDesired();
        _settings.AiSettingsChanged += OnSettingsChanged;
        if (!string.IsNullOrEmpty(deviceId))
            _statusHub?.Register(deviceId, this, CameraAiEffectChannel.CameraDenoise);
    }

    public long ConfigurationVersion => Volatile.Read(ref _configurationVersion);

    public GpuD3D11CameraDenoiseResult Process(in GpuD3D11CameraDenoiseRequest request)
    {
        DesiredConfig desired;
        long version;
        CameraEffectStageOwner? owner;
        using (_gate.EnterScope())
        {
            // Only the snapshot and checks run under the lock; inference runs after it is
            // released.
            if (_disposed) return Failure(GpuD3D11CameraDenoiseStatus.Failed,
                GpuD3D11CameraDenoiseDiagnostic.Disposed, "Disposed");
            desired = _desired;
            version = ConfigurationVersion;
            if (!desired.Enabled) return Failure(GpuD3D11CameraDenoiseStatus.Disabled,
                GpuD3D11CameraDenoiseDiagnostic.None, null);
            // Rejects null texture handles, in-place processing with the same input and output
            // texture, non-positive sizes, and non-positive frame version or device generation.
            if (request.InputBgraTexture == 0 || request.OutputBgraTexture == 0 ||
                request.InputBgraTexture == request.OutputBgraTexture ||
                request.Width <= 0 || request.Height <= 0 ||
                request.SourceFrameVersion <= 0 || request.DeviceGeneration <= 0)
                return Failure(GpuD3D11CameraDenoiseStatus.Failed,
                    GpuD3D11CameraDenoiseDiagnostic.InvalidRequest, "Invalid replacement-frame request");
            // A size change triggers a full reinitialization, not a reconfigure.
            if (_owner is null || _width != request.Width || _height != request.Height)
            {
                // Example: selection failed at version 1, so each later frame at version 1 gets
                // the cached failure without calling the registry again, until a settings change
                // raises the version to 2.
                if (_rejectedConfigurationVersion == version)
                    return _selectionFailure;
                StartInitialization(request.Width, request.Height, desired);
                // The failure path of StartInitialization does not raise the version, so a
                // selection that fails now is reported on this same frame.
                if (_rejectedConfigurationVersion == ConfigurationVersion)
                    return _selectionFailure;
                return Failure(GpuD3D11CameraDenoiseStatus.Unavailable,
                    GpuD3D11CameraDenoiseDiagnostic.Initializing, "Denoising initialization pending");
            }
            owner = _owner;
            // TryEnter holds the owner open while the stage runs outside the lock; it fails once
            // the owner has begun closing.
            if (!owner.TryEnter())
                return Failure(GpuD3D11CameraDenoiseStatus.Unavailable,
                    GpuD3D11CameraDenoiseDiagnostic.Initializing, "Stage retirement pending");
        }

        try
        {
            if (owner.Stage.Status != CameraEffectStatus.Ready
                || owner.Stage is not IGpuD3D11CameraFrameEffectStage)
                return Failure(owner.Stage.Status is >= CameraEffectStatus.Unavailable and <= CameraEffectStatus.Failed
                    ? GpuD3D11CameraDenoiseStatus.Failed : GpuD3D11CameraDenoiseStatus.Unavailable,
                    owner.Stage.Status == CameraEffectStatus.Unsupported
                        ? GpuD3D11CameraDenoiseDiagnostic.Unsupported
                        : GpuD3D11CameraDenoiseDiagnostic.Initializing,
                    owner.Stage.StatusDetail);
            // Raised when settings, such as strength, changed without retiring the owner, and
            // after any status publish, since Publish also raises the version.
            if (_appliedConfigurationVersion != version)
            {
                owner.Stage.Reconfigure(ToStageConfig(desired));
                _appliedConfigurationVersion = version;
            }
            var stage = (IGpuD3D11CameraFrameEffectStage)owner.Stage;
            var frame = new GpuD3D11CameraFrameEffectRequest(request.InputBgraTexture,
                request.OutputBgraTexture, request.Width, request.Height,
                request.SourceFrameVersion, request.DeviceGeneration);
            var result = stage.ProcessGpuD3D11Frame(ref frame);
            // The result is dropped if the version moved or _desired was replaced during
            // inference, so output made under an old configuration is never returned as processed.
            if (version != ConfigurationVersion || !ReferenceEquals(desired, Volatile.Read(ref _desired)))
                return Failure(GpuD3D11CameraDenoiseStatus.Unavailable,
                    GpuD3D11CameraDenoiseDiagnostic.Initializing, "Configuration changed during inference");
            return new GpuD3D11CameraDenoiseResult(MapStatus(result.Status), MapDiagnostic(result.Diagnostic),
                result.NativeStatus, result.Detail, result.OutputVersion, result.SourceFrameVersion,
                result.Width, result.Height);
        }
        catch (Exception ex)
        {
            // Publish is ignored if this owner was already retired.
            Publish(owner, CameraEffectStatus.Failed, ex.Message);
            return Failure(GpuD3D11CameraDenoiseStatus.Failed, GpuD3D11CameraDenoiseDiagnostic.Fault, ex.Message);
        }
        finally { owner.Exit(); }
    }

    /// <summary>
    /// Blocks the caller: it either asks the live stage to release the device for this generation,
    /// or waits for a closing owner to finish. It then waits for all pending retirements.
    /// </summary>
    public void ReleaseDevice(long deviceGeneration)
    {
        CameraEffectStageOwner? owner;
        Task[] retired;
        using (_gate.EnterScope())
        {
            owner = _owner;
            retired = [.. _retirements];
        }
        if (owner is not null && owner.TryEnter())
        {
            try { (owner.Stage as IGpuD3D11CameraFrameEffectStage)?.ReleaseGpuD3D11Device(deviceGeneration); }
            finally { owner.Exit(); }
        }
        else owner?.CloseAsync().GetAwaiter().GetResult();
        // A faulted retirement makes this call throw before the pruning below runs.
        Task.WhenAll(retired).GetAwaiter().GetResult();
        using (_gate.EnterScope()) _retirements.RemoveAll(task => task.IsCompletedSuccessfully);
    }

    /// <summary>
    /// Called with the lock held; it has no lock of its own.
    /// </summary>
    private void StartInitialization(int width, int height, DesiredConfig desired)
    {
        // While an initialization is still running, a new request is ignored, even one for another
        // frame size.
        if (_initialization is { IsCompleted: false }) return;
        RetireOwner();
        _retirements.RemoveAll(static task => task.IsCompletedSuccessfully);
        var selection = _registry.SelectProvider(CameraEffectCapabilities.Denoise, desired.PreferredProvider,
            FrameSurfaceCapabilities.GpuD3D11Frame);
        var provider = selection.Provider;
        if (provider is null)
        {
            // Records the current version without raising it, so Process can tell this failure
            // apart from a later settings change.
            _rejectedConfigurationVersion = ConfigurationVersion;
            _selectionFailure = Failure(GpuD3D11CameraDenoiseStatus.Failed,
                GpuD3D11CameraDenoiseDiagnostic.ProviderUnavailable, selection.Detail ?? selection.Diagnostic.ToString());
            if (!string.IsNullOrEmpty(_deviceId))
                _statusHub?.Publish(_deviceId, this, new CameraAiRuntimeStatus(desired.PreferredProvider,
                    selection.Availability ?? CameraEffectStatus.Unavailable,
                    selection.Detail ?? selection.Diagnostic.ToString()), channel: CameraAiEffectChannel.CameraDenoise);
            return;
        }
        var stage = provider.CreateStage();
        var owner = new CameraEffectStageOwner(stage);
        _owner = owner;
        _providerId = provider.Id;
        _width = width;
        _height = height;
        if (!string.IsNullOrEmpty(_deviceId))
            _statusHub?.BindStage(_deviceId, this, owner, CameraAiEffectChannel.CameraDenoise);
        // The closure captures this owner so that Publish can discard events from a stage that has
        // since been retired.
        _statusHandler = (status, detail) => Publish(owner, status, detail);
        stage.StatusChanged += _statusHandler;
        _initializationCts?.Dispose();
        _initializationCts = new CancellationTokenSource();
        var cancellation = _initializationCts.Token;
        var config = ToStageConfig(desired);
        // Example: version 1 becomes 2 and applied is set to 2, so the first frame after
        // initialization skips Reconfigure because the stage was already initialized with this
        // config.
        _appliedConfigurationVersion = Interlocked.Increment(ref _configurationVersion);
        var retired = _retirements.ToArray();
        _initialization = Task.Run(async () =>
        {
            try
            {
                // The new stage starts only after every earlier owner has finished closing.
                await Task.WhenAll(retired).ConfigureAwait(false);
                // If the owner was retired before initialization began, initialization is skipped.
                if (!owner.TryEnter()) return;
                try { await stage.InitializeAsync(width, height, config, cancellation).ConfigureAwait(false); }
                finally { owner.Exit(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Publish(owner, CameraEffectStatus.Failed, ex.Message); }
        });
    }

    private DesiredConfig CaptureDesired()
    {
        var settings = _settings.CaptureAiRuntimeSettings();
        // The preferred provider is always this fixed id; only the enabled flag and strength come
        // from settings.
        return new DesiredConfig(settings.DenoiseEnabled, settings.DenoiseStrength, "maxine-denoise");
    }

    private static CameraEffectConfig ToStageConfig(DesiredConfig desired) => new()
    {
        DenoiseEnabled = desired.Enabled,
        DenoiseStrength = desired.Strength
    };

    private void OnSettingsChanged()
    {
        using var scope = _gate.EnterScope();
        if (_disposed) return;
        var previous = _desired;
        var next = CaptureDesired();
        // Record value equality: a repeat event with the same values bumps no version and causes
        // no reconfigure.
        if (next == previous) return;
        // A volatile write, because Process reads _desired outside the lock to detect a change
        // during inference.
        Volatile.Write(ref _desired, next);
        Interlocked.Increment(ref _configurationVersion);
        // A strength change keeps the current owner; Process applies it through Reconfigure on the
        // next frame.
        if (!next.Enabled || next.PreferredProvider != previous.PreferredProvider) RetireOwner();
        _retirements.RemoveAll(static task => task.IsCompletedSuccessfully);
        if (!next.Enabled && !string.IsNullOrEmpty(_deviceId))
            _statusHub?.Publish(_deviceId, this, CameraAiRuntimeStatus.Idle,
                channel: CameraAiEffectChannel.CameraDenoise);
    }

    /// <summary>
    /// Needs the lock held by the caller. It unhooks the stage's events, clears the owner and
    /// rebinds the hub to this processor itself before closing starts.
    /// </summary>
    private void RetireOwner()
    {
        _initializationCts?.Cancel();
        CameraEffectStageOwner? owner;
        owner = _owner;
        if (owner is null) return;
        if (_statusHandler is not null) owner.Stage.StatusChanged -= _statusHandler;
        _statusHandler = null;
        _owner = null;
        _providerId = null;
        if (!string.IsNullOrEmpty(_deviceId))
            _statusHub?.BindStage(_deviceId, this, this, CameraAiEffectChannel.CameraDenoise);
        var terminal = owner.CloseAsync();
        _retirements.Add(terminal);
        // The task is not awaited here; failures are only logged, and the task stays in
        // _retirements.
        _ = ObserveRetirement(terminal);
    }
    private static async Task ObserveRetirement(Task terminal)
    {
        try { await terminal.ConfigureAwait(false); }
        catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Warn("CameraDenoise",
            $"Stage retirement failed; owner quarantined: {ex}"); }
    }

    private void Publish(CameraEffectStageOwner owner, CameraEffectStatus status, string? detail)
    {
        string? provider;
        using (var scope = _gate.EnterScope())
        {
            // Events from a retired owner, or any event after disposal, are dropped.
            if (_disposed || _owner != owner) return;
            provider = _providerId;
            // Raising the version makes the next frame reconfigure the stage, and voids any result
            // currently being processed.
            Interlocked.Increment(ref _configurationVersion);
        }
        if (string.IsNullOrEmpty(_deviceId))
            return;
        _statusHub?.Publish(_deviceId, this,
            new CameraAiRuntimeStatus(provider, status, detail), owner, CameraAiEffectChannel.CameraDenoise);
    }

    public void Dispose()
    {
        // RetireOwner runs under the lock, and the cancelled source is disposed after it.
        using (var scope = _gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            _settings.AiSettingsChanged -= OnSettingsChanged;
            RetireOwner();
            _initializationCts?.Dispose();
            _initializationCts = null;
            Interlocked.Increment(ref _configurationVersion);
        }
        // The hub is told outside the lock, as in Publish.
        if (!string.IsNullOrEmpty(_deviceId))
            _statusHub?.Remove(_deviceId, this, CameraAiEffectChannel.CameraDenoise);
    }

    /// <summary>
    /// Failures carry zero native status, versions and dimensions.
    /// </summary>
    private static GpuD3D11CameraDenoiseResult Failure(GpuD3D11CameraDenoiseStatus status,
        GpuD3D11CameraDenoiseDiagnostic diagnostic, string? detail)
        => new(status, diagnostic, 0, detail, 0, 0, 0, 0);
    /// <summary>
    /// A stage that needs an output frame maps to reusing the previous output; unknown statuses
    /// fall back to Unavailable.
    /// </summary>
    private static GpuD3D11CameraDenoiseStatus MapStatus(GpuD3D11CameraFrameEffectStatus status) => status switch
    {
        GpuD3D11CameraFrameEffectStatus.Processed => GpuD3D11CameraDenoiseStatus.Processed,
        GpuD3D11CameraFrameEffectStatus.NeedsOutputFrame => GpuD3D11CameraDenoiseStatus.ReusePreviousOutput,
        GpuD3D11CameraFrameEffectStatus.SkippedDisabled => GpuD3D11CameraDenoiseStatus.Disabled,
        GpuD3D11CameraFrameEffectStatus.Failed => GpuD3D11CameraDenoiseStatus.Failed,
        _ => GpuD3D11CameraDenoiseStatus.Unavailable
    };
    /// <summary>
    /// A one-to-one mapping by name; unknown diagnostics fall back to Fault.
    /// </summary>
    private static GpuD3D11CameraDenoiseDiagnostic MapDiagnostic(
        GpuD3D11CameraFrameEffectDiagnostic diagnostic) => diagnostic switch
        {
            GpuD3D11CameraFrameEffectDiagnostic.None => GpuD3D11CameraDenoiseDiagnostic.None,
            GpuD3D11CameraFrameEffectDiagnostic.InvalidRequest => GpuD3D11CameraDenoiseDiagnostic.InvalidRequest,
            GpuD3D11CameraFrameEffectDiagnostic.Initializing => GpuD3D11CameraDenoiseDiagnostic.Initializing,
            GpuD3D11CameraFrameEffectDiagnostic.Disposed => GpuD3D11CameraDenoiseDiagnostic.Disposed,
            GpuD3D11CameraFrameEffectDiagnostic.NotApplicable => GpuD3D11CameraDenoiseDiagnostic.NotApplicable,
            GpuD3D11CameraFrameEffectDiagnostic.Disabled => GpuD3D11CameraDenoiseDiagnostic.Disabled,
            GpuD3D11CameraFrameEffectDiagnostic.StageInactive => GpuD3D11CameraDenoiseDiagnostic.StageInactive,
            GpuD3D11CameraFrameEffectDiagnostic.UnborrowedInput => GpuD3D11CameraDenoiseDiagnostic.UnborrowedInput,
            GpuD3D11CameraFrameEffectDiagnostic.InputVersionMismatch => GpuD3D11CameraDenoiseDiagnostic.InputVersionMismatch,
            GpuD3D11CameraFrameEffectDiagnostic.DeviceRetired => GpuD3D11CameraDenoiseDiagnostic.DeviceRetired,
            GpuD3D11CameraFrameEffectDiagnostic.ProviderBusy => GpuD3D11CameraDenoiseDiagnostic.ProviderBusy,
            GpuD3D11CameraFrameEffectDiagnostic.ResourceChanged => GpuD3D11CameraDenoiseDiagnostic.ResourceChanged,
            GpuD3D11CameraFrameEffectDiagnostic.ResourceInvalid => GpuD3D11CameraDenoiseDiagnostic.ResourceInvalid,
            GpuD3D11CameraFrameEffectDiagnostic.VersionInvalid => GpuD3D11CameraDenoiseDiagnostic.VersionInvalid,
            GpuD3D11CameraFrameEffectDiagnostic.Fault => GpuD3D11CameraDenoiseDiagnostic.Fault,
            GpuD3D11CameraFrameEffectDiagnostic.Cancelled => GpuD3D11CameraDenoiseDiagnostic.Cancelled,
            GpuD3D11CameraFrameEffectDiagnostic.Unsupported => GpuD3D11CameraDenoiseDiagnostic.Unsupported,
            _ => GpuD3D11CameraDenoiseDiagnostic.Fault
        };

    /// <summary>
    /// An immutable record, so Process can compare references to detect a replaced snapshot and
    /// OnSettingsChanged can compare values.
    /// </summary>
    private sealed record DesiredConfig(bool Enabled, float Strength, string PreferredProvider);
}
