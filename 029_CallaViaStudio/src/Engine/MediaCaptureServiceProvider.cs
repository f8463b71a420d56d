/*
 * Keeps one replaceable media capture service bound to the active project document, creating it in
 * InitializeAsync and forwarding demand flags and mixer notifications to whatever instance is
 * current. Document attach and detach, initialization, canvas reconfiguration and disposal all
 * take one single-entry semaphore, so none of them overlap; attach and detach throw rather than
 * wait for it. Demand flags are remembered so each new service starts with the latest values,
 * while mixer notifications that arrive with no current service are dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Owns a replaceable document-bound media capture service.
/// </summary>
public sealed class MediaCaptureServiceProvider :
    IAsyncDisposable,
    CallaVia.Studio.Services.IActiveDocumentConsumer
{
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private Project         _activeProject;
    private bool            _disposeRequested;
    private volatile bool   _liveAudioDemand;
    private volatile bool   _projectionSpectrumDemand;
    public MediaCaptureService CaptureService => _captureService;

    /// <summary>
    /// Whether the lifecycle is idle, not disposed, and both the capture and
    /// compositor services confirm canvas reconfiguration cleanup.
    /// </summary>
    internal bool CanvasReconfigurationCleanupConfirmed =>
        _lifecycleGate.CurrentCount == 1 &&
        !Volatile.Read(ref _disposeRequested) &&
        (_captureService?.CanvasReconfigurationCleanupConfirmed ?? true) &&
        (_compositorService?.CanvasReconfigurationCleanupConfirmed ?? true);
    private readonly RecordSettingsViewModel _recordSettings;
    private readonly ISceneRendererFactory _rendererFactory;
    private readonly ICompositorBackendFactory _compositorBackendFactory;
    private readonly IAudioMixerService _audioMixerService;
    private readonly IVirtualCameraManager _vcamManager;
    /// <summary>
    /// Null before InitializeAsync finishes, while it swaps instances, and after disposal, hence
    /// the ?. forwards.
    /// </summary>
    private volatile MediaCaptureService _captureService;

    private readonly AnimationPlaybackController _playbackController;
    private readonly SceneCompositorService _compositorService;
    private readonly CallaVia.Studio.Ndi.INdiRuntime _ndiRuntime;

    /// <summary>Stores live audio demand and forwards it to the current capture service.</summary>
    public void SetLiveAudioDemand(bool demand)
    {
        _liveAudioDemand = demand;
        _captureService?.SetLiveAudioDemand(demand);
    }

    /// <summary>Stores projection spectrum demand and forwards it to the current capture service.</summary>
    public void SetProjectionSpectrumDemand(bool demand)
    {
        _projectionSpectrumDemand = demand;
        _captureService?.SetProjectionSpectrumDemand(demand);
    }

    /// <summary>
    /// With no current service these notifications are lost; nothing replays them to a later
    /// service.
    /// </summary>
    public void NotifyMixerChannelConfigured(IAudioChannel channel)
        => _captureService?.NotifyMixerChannelConfigured(channel);

    public void NotifyMixerCaptureGenerationAvailable(IAudioChannel channel)
        => _captureService?.NotifyMixerCaptureGenerationAvailable(channel);

    public void NotifyMixerCaptureGenerationUnavailable(IAudioChannel channel)
        => _captureService?.NotifyMixerCaptureGenerationUnavailable(channel);

    public void NotifyMixerChannelRemoving(IAudioChannel channel)
        => _captureService?.NotifyMixerChannelRemoving(channel);

    public MediaCaptureServiceProvider(
        ProjectViewModel projectVm,
        RecordSettingsViewModel recordSettings,
        ISceneRendererFactory rendererFactory = null,
        IAudioMixerService audioMixerService = null,
        IVirtualCameraManager vcamManager = null,
        AnimationPlaybackController playbackController = null,
        SceneCompositorService compositorService = null,
        CallaVia.Studio.Ndi.INdiRuntime ndiRuntime = null,
        ICompositorBackendFactory compositorBackendFactory = null)
    {
        // Only the view model and record settings are required; the initial project comes from the
        // view model.
        _activeProject = (projectVm ?? throw new ArgumentNullException(nameof(projectVm))).Project;
        _recordSettings = recordSettings ?? throw new ArgumentNullException(nameof(recordSettings));
        _rendererFactory = rendererFactory;
        _compositorBackendFactory = compositorBackendFactory;
        _audioMixerService = audioMixerService;
        _vcamManager = vcamManager;
        _playbackController = playbackController;
        _compositorService = compositorService;
        _ndiRuntime = ndiRuntime;
    }

    /// <inheritdoc />
    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        BindProject(document.Project);
    }

    /// <inheritdoc />
    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Passing the detached project as the expected previous value makes a late detach
        // harmless: if another document is already attached, nothing is unbound.
        BindProject(null, document.Project);
    }

    private void BindProject(Project project, Project expectedPrevious = null)
    {
        // Wait(0) does not block: if another lifecycle operation holds the gate, the switch fails
        // at once.
        if (!_lifecycleGate.Wait(0))
            throw new InvalidOperationException(
                "Capture service lifecycle must finish before switching documents.");
        try
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (expectedPrevious is not null &&
                !ReferenceEquals(_activeProject, expectedPrevious))
                return;
            // The service is rebound first, so if its BindProject throws, _activeProject still
            // names the previous project.
            _captureService?.BindProject(project);
            _activeProject = project;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task<MediaCaptureService> InitializeAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            // The old service leaves the slot before disposal, so forwarding calls stop reaching
            // it.
            var old = Interlocked.Exchange(ref _captureService, null);
            if (old is not null)
            {
                try { await old.DisposeAsync().ConfigureAwait(false); }
                catch
                {
                    // If disposal fails, the old instance goes back into the slot if it is still
                    // empty, and the exception propagates with no new service created.
                    Interlocked.CompareExchange(ref _captureService, old, null);
                    throw;
                }
            }

            // Resolution and color plan are passed as methods, evaluated whenever the service
            // calls them, against the project and settings current at that time.
            var service = new MediaCaptureService(
                _activeProject,
                _rendererFactory,
                _audioMixerService,
                _vcamManager,
                _playbackController,
                _compositorService,
                _ndiRuntime,
                configuredCanvasResolution: GetConfiguredCanvasResolution,
                compositorBackendFactory: _compositorBackendFactory,
                configuredCanvasColorPlan: GetConfiguredCanvasColorPlan);
            // Applied before publishing, so the service starts with the last values set on the
            // provider.
            service.SetLiveAudioDemand(_liveAudioDemand);
            service.SetProjectionSpectrumDemand(_projectionSpectrumDemand);
            _captureService = service;
            return service;
        }
        finally { _lifecycleGate.Release(); }
    }

    private (int Width, int Height) GetConfiguredCanvasResolution()
    {
        // Sources are tried in order: the compositor's live render size, the active scene's
        // metadata size, then the recorder configuration; with no compositor, default (0, 0) fails
        // the check and falls through.
        var runtimeSize = _compositorService?.RenderSize ?? default;
        if (runtimeSize.Width > 0 && runtimeSize.Height > 0)
            return runtimeSize;

        // The index is clamped, e.g. CurrentSceneIndex 5 with three scenes picks index 2 and -1
        // picks 0; no project or no scenes gives null.
        var activeScene = _activeProject?.Scenes is { Count: > 0 } scenes
            ? scenes[Math.Clamp(_activeProject.CurrentSceneIndex, 0, scenes.Count - 1)]
            : null;
        // The casts truncate, so a width of 0.5 becomes 0 and the metadata size is skipped.
        if (activeScene?.Metadata.Size is { } metadataSize &&
            (int)metadataSize.Width > 0 && (int)metadataSize.Height > 0)
            return ((int)metadataSize.Width, (int)metadataSize.Height);

        // With no recorder configuration there is no fallback left, so this throws rather than
        // return a zero size.
        var config = _recordSettings.RecorderConfiguration ??
            throw new InvalidOperationException("Main video configuration is unavailable for media canvas initialization.");
        return (config.Width, config.Height);
    }

    /// <summary>
    /// Reads the HDR10 setting on each call, so a changed recorder configuration applies the next
    /// time the service asks.
    /// </summary>
    private OutputColorPlan GetConfiguredCanvasColorPlan()
        => OutputColorPlan.Resolve(_recordSettings.RecorderConfiguration.Hdr10Output);

    /// <summary>Reconfigures the capture canvas while holding the lifecycle gate.</summary>
    internal async Task ReconfigureCanvasAsync(
        int width,
        int height,
        Func<Action, Task> replaceCanvas,
        Action commitSettings,
        OutputColorPlan targetColorPlan = null)
    {
        // Holding the gate for the whole change keeps initialization, disposal and document
        // switches from replacing the service midway; a switch attempted meanwhile throws.
        await _lifecycleGate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            // No current service, for instance before InitializeAsync completes, is reported so
            // the caller can retry.
            var service = _captureService ?? throw new InvalidOperationException(
                "Сервис захвата ещё запускается. Повторите изменение разрешения.");
            await service.ReconfigureCanvasAsync(
                width, height, replaceCanvas, commitSettings, targetColorPlan);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Set first and never cleared, so later lifecycle calls throw ObjectDisposedException
            // even if this disposal fails; a repeat call with no service just returns.
            _disposeRequested = true;
            var service = Interlocked.Exchange(ref _captureService, null);
            if (service is null)
                return;
            try { await service.DisposeAsync().ConfigureAwait(false); }
            catch
            {
                // Restored so a later DisposeAsync can try again.
                Interlocked.CompareExchange(ref _captureService, service, null);
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }
}
