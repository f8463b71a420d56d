/*
 * Creates virtual cameras that publish the engine's canvas, and changes the canvas size or color
 * plan under a reconfiguration lease. Adding a camera is refused while a canvas reconfiguration is
 * active or has failed. A failed reconfiguration that needs recovery records its exception in
 * _canvasReconfigurationFailure, which keeps new cameras out. Both paths read and write the canvas
 * resolution and color plan under _pipelineLock. The canvas apply step also takes _rendererLock
 * first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.VCamSource.Protocol;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Registers a virtual camera for <paramref name="displayName"/> and makes sure its sinks run.
    /// Returns the sanitized channel id, or null when the engine cannot host the camera.
    /// </summary>
    private async Task<string?> AddVirtualCameraCoreAsync(string displayName, int requestedFps, VCamContentSpec? content)
    {
        // Fixed canvas rate: a requestedFps of zero or less falls back to it, and the output plan
        // is computed against it.
        const int canvasFps = 60;

        lock (_pipelineLock)
        {
            // Only checked at entry. A dispose request, an active or failed canvas lease, or a
            // pending GPU recovery admission all make the call return null before any native work.
            if (_engineDisposeRequested || _canvasReconfigurationToken != null || _canvasReconfigurationFailure != null || _gpuRecoveryAdmission != null)
            {
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"AddVirtualCameraAsync '{displayName}' отклонён: движок disposing.");
                return null;
            }
        }

        var fpsPlan = OutputFpsPlan.Compute(canvasFps, requestedFps > 0 ? requestedFps : canvasFps);
        var fps = fpsPlan.EffectiveFps;
        if (fpsPlan.WasCapped)
            DiagnosticsLogger.Warn("SceneGraphCaptureEngine", $"VCam: запрошенный fps {requestedFps} выше canvas {canvasFps} — ограничено до {fps}.");

        var spec = content ?? VCamContentSpec.Mirror;
        VCamCropPlan? crop = null;
        var width = _canvasResolution.Width;
        var height = _canvasResolution.Height;
        // A crop that covers the whole canvas leaves crop null, so the camera is set up exactly as
        // a mirror.
        if (spec.Source == VCamContentSource.Crop)
        {
            var plan = VCamCropPlan.Compute(width, height, spec.CropX, spec.CropY, spec.CropWidth, spec.CropHeight);
            if (!plan.IsFullFrame)
                crop = plan;
        }

        if (_vcamManager == null) return null;
        EnsureGpuRenderer();
        if (_gpuRenderer == null) return null;

        var channelId = VCamProtocol.SanitizeChannelId(displayName);
        var alreadyRegistered = false;
        // A channel id that is already registered skips setup entirely; the call then only makes
        // sure the sinks run and returns the existing id.
        foreach (var camera in _vcamManager.Cameras)
        {
            if (camera.ChannelId == channelId)
            {
                alreadyRegistered = true;
                break;
            }
        }

        try
        {
            if (!alreadyRegistered)
            {
                // Outputs for this channel id are stopped before the shared texture and camera are
                // set up again.
                await StopVcamOutputsAsync(channelId).ConfigureAwait(false);

                var sharedTextureName = VCamProtocol.SharedTextureNameFor(channelId);
                nint sharedHandle = IntPtr.Zero;
                long sharedKey = 0;
                VCamGpuCopyCallback? gpuCopy = null;
                // Any variable value other than "0" attempts GPU publishing; if it is skipped or
                // fails, sharedHandle stays zero and gpuCopy stays null for the config.
                if (DevelopmentEnvironment.GetVariable("CALLAVIA_VCAM_GPU") != "0")
                    _rendererFactory?.TrySetupVCamGpuPublish(_gpuRenderer, channelId, sharedTextureName, crop, spec.FlipHorizontal, out sharedHandle, out sharedKey, out gpuCopy);

                Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? cpuWriter = null;
                IReadOnlyList<FilterConfig>? filterConfigs = spec.Filters;
                IReadOnlyList<IFilterInstance>? filters = filterConfigs != null && filterConfigs.Count > 0
                    ? FilterRegistry.Instance.BuildChain(filterConfigs)
                    : null;
                // Called even when filters is null, so the factory can still supply a CPU writer
                // with the crop and flip settings.
                _rendererFactory?.SetVCamChannelFilters(_gpuRenderer, channelId, filters, width, height, crop, spec.FlipHorizontal, out cpuWriter);

                var config = new VCamConfig(width, height, fps, displayName, sharedHandle, sharedKey, false, "");
                await _vcamManager.AddCameraAsync(config, gpuCopy, null, cpuWriter).ConfigureAwait(false);
            }

            await EnsureVcamSinksRunningAsync().ConfigureAwait(false);
            return channelId;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("VCam", $"AddVirtualCameraAsync '{displayName}' failed: {ex}");
            // Only a camera this call tried to create is removed; an existing registration is left
            // untouched.
            if (!alreadyRegistered)
            {
                try
                {
                    await RemoveVirtualCameraCoreAsync(channelId).ConfigureAwait(false);
                }
                catch (Exception cleanupEx)
                {
                    // Both the start failure and the cleanup failure are kept, so neither is lost.
                    throw new AggregateException($"Virtual camera '{displayName}' start and native cleanup failed.", ex, cleanupEx);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Applies a new canvas size (and optionally a new color plan) under the engine's active
    /// canvas reconfiguration lease. A failure that leaves state uncertain marks the lease for recovery.
    /// </summary>
    internal async Task ReconfigureCanvasAsync(
        int width,
        int height,
        Action commitSettings,
        Func<Action, Task> replaceCanvas,
        CanvasReconfigurationLease lease,
        OutputColorPlan? colorPlan)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(replaceCanvas);
        ArgumentNullException.ThrowIfNull(commitSettings);
        // Odd sizes are rejected, e.g. 1920x1080 passes but 1921x1080 throws.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Canvas dimensions must be positive and even.");

        CanvasResolution original;
        OutputColorPlan originalColor;
        PortableProgramDriver? portable;
        lock (_pipelineLock)
        {
            ObjectDisposedException.ThrowIf(_engineDisposeRequested, this);
            // The lease token must match the one the engine admitted, so a stale or foreign lease
            // cannot change the canvas.
            if (_canvasReconfigurationToken != lease.Token)
                throw new InvalidOperationException("Canvas reconfiguration requires this engine's active lease.");
            if (_ownsBridge || _compositorService == null)
                throw new InvalidOperationException("Canvas reconfiguration requires the shared compositor-owned scene bridge.");
            original = _canvasResolution;
            originalColor = _sceneColorPlan;
            portable = _portableProgramDriver;
        }

        var targetColor = colorPlan ?? originalColor;
        // A null colorPlan means the current plan, and it must still equal the lease's admitted
        // target.
        if (targetColor != lease.TargetColorPlan)
            throw new InvalidOperationException("The canvas lease is bound to its admitted color configuration.");
        // When the color is unchanged, only geometry changes, and the portable driver is
        // reconfigured through its async path below.
        var geometryOnly = targetColor == originalColor;
        var settingsCommitted = false;

        Action applyCanvas = () =>
        {
            lock (_rendererLock)
            lock (_pipelineLock)
            {
                _canvasResolution = new CanvasResolution(width, height);
                _sceneColorPlan = targetColor;
                // Resolution and color are assigned before commitSettings, so the settings
                // callback sees the new values.
                try
                {
                    if (!geometryOnly)
                    {
                        portable?.ReconfigureCanvas(width, height,
                            _project?.Scenes.Count > 0 ? ResolveSceneSize() : new Size2D(width, height),
                            targetColor);
                        // A color change drops the renderer. AddVirtualCameraCoreAsync calls
                        // EnsureGpuRenderer before it uses one.
                        _gpuRenderer = null;
                    }
                    commitSettings();
                    settingsCommitted = true;
                }
                catch
                {
                    // Rolls back fields and, for a color change, the portable driver to the
                    // snapshot taken under the lock.
                    _canvasResolution = original;
                    _sceneColorPlan = originalColor;
                    if (!geometryOnly)
                    {
                        portable?.ReconfigureCanvas(original.Width, original.Height,
                            _project?.Scenes.Count > 0 ? ResolveSceneSize() : new Size2D(original.Width, original.Height),
                            originalColor);
                    }
                    throw;
                }
            }
        };

        try
        {
            // With a portable driver and a geometry-only change, the driver wraps the compositor's
            // replaceCanvas call. Otherwise replaceCanvas runs applyCanvas directly.
            if (portable != null & geometryOnly)
                await portable!.ReconfigureCanvasAsync(width, height, () => replaceCanvas(applyCanvas));
            else
                await replaceCanvas(applyCanvas);
        }
        catch (Exception ex)
        {
            // Recovery is needed once settings were committed, or when the portable driver or the
            // compositor cannot confirm its cleanup.
            lease.RecoveryRequired = settingsCommitted
                || portable != null && !portable.CanvasReconfigurationCleanupConfirmed
                || !_compositorService!.CanvasReconfigurationCleanupConfirmed;
            if (lease.RecoveryRequired)
            {
                lock (_pipelineLock)
                {
                    // Setting the failure blocks new virtual cameras, and completing the source
                    // releases anyone waiting on the reconfiguration.
                    _canvasReconfigurationFailure = ex;
                    _canvasReconfigurationCompletion?.TrySetResult();
                }
            }
            throw;
        }
    }
}
