/*
 * Advertises background removal backed by the runtime, probing once and caching the result for
 * later calls. The first successful probe also starts a one-time background task. That task
 * creates a GreenScreen effect, configures it, loads it and then destroys it. The task's outcome
 * is discarded and never affects the reported status.
 */
using System;
using System.Diagnostics;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Maxine.Interop;
using CallaVia.Studio.Effects.Maxine.Runtime;
using CallaVia.Studio.Effects.Maxine.Stages;

namespace CallaVia.Studio.Effects.Maxine;

public sealed class MaxineCameraEffectProvider : ICameraEffectProvider
{
    /// <summary>
    /// Null until the first probe. Once set, both failure and success are returned unchanged for
    /// the life of this instance.
    /// </summary>
    private CameraEffectStatus? _cachedStatus;
    private string? _cachedDetail;
    private bool _prewarmStarted;

    public string Name => "NVIDIA Maxine VFX";
    public string Id => "maxine";
    public int Priority => 100;
    public CameraEffectCapabilities Capabilities => CameraEffectCapabilities.BackgroundRemoval;
    public FrameSurfaceCapabilities AcceptedInputs => FrameSurfaceCapabilities.CpuBitmap | FrameSurfaceCapabilities.SharedCudaFrame;

    public CameraEffectStatus ProbeAvailability(out string detail)
    {
        // Because the cache is returned here, a runtime that becomes available later is not seen
        // by this instance.
        if (_cachedStatus.HasValue)
        {
            detail = _cachedDetail!;
            return _cachedStatus.Value;
        }

        if (!MaxineRuntime.EnsureConfigured(null))
        {
            // Falls back to a fixed message when FailureReason is null.
            _cachedDetail = MaxineRuntime.FailureReason ?? "Maxine SDK probe failed";
            _cachedStatus = CameraEffectStatus.Failed;
            detail = _cachedDetail;
            return _cachedStatus.Value;
        }

        _cachedStatus = CameraEffectStatus.Runtime;
        _cachedDetail = "SDK " + MaxineRuntime.SdkVersionString;
        detail = _cachedDetail;

        // Reached only on the first successful probe, since later calls return from the cache.
        if (!_prewarmStarted)
        {
            _prewarmStarted = true;
            // The task is started without waiting, so the probe returns before the load finishes.
            _ = System.Threading.Tasks.Task.Run(PrewarmEngine);
        }

        return _cachedStatus.Value;
    }

    /// <summary>
    /// Passes an empty string when ModelDir is null, instead of a fallback path.
    /// </summary>
    public ICameraEffectStage CreateStage() =>
        new MaxineBackgroundRemovalStage(MaxineRuntime.ModelDir ?? string.Empty);

    private static void PrewarmEngine()
    {
        // Without a model directory there is no value to give the ModelDir setting, so prewarm is
        // skipped.
        if (string.IsNullOrEmpty(MaxineRuntime.ModelDir))
        {
            return;
        }

        var sw = Stopwatch.StartNew();

        IntPtr handle = IntPtr.Zero;
        IntPtr stream = IntPtr.Zero;

        try
        {
            var status = NvVFXAPI.NvVFX_CreateEffect("GreenScreen", out handle);
            if (status != NvCVStatus.NVCV_SUCCESS)
            {
                return;
            }

            // Setter results are discarded. Only failures in effect creation or stream creation
            // end the prewarm early.
            _ = NvVFXAPI.NvVFX_SetString(handle, "ModelDir", MaxineRuntime.ModelDir);
            _ = NvVFXAPI.NvVFX_SetU32(handle, "CudaGraph", 1);

            status = NvVFXAPI.NvVFX_CudaStreamCreate(out stream);
            if (status != NvCVStatus.NVCV_SUCCESS)
            {
                return;
            }

            _ = NvVFXAPI.NvVFX_SetCudaStream(handle, "CudaStream", stream);
            // Sizes the load for input of at most 1920x1080 on a single stream.
            _ = NvVFXAPI.NvVFX_SetU32(handle, "MaxInputWidth", 1920);
            _ = NvVFXAPI.NvVFX_SetU32(handle, "MaxInputHeight", 1080);
            _ = NvVFXAPI.NvVFX_SetU32(handle, "MaxNumberStreams", 1);
            _ = NvVFXAPI.NvVFX_SetU32(handle, "Mode", 0);
            _ = NvVFXAPI.NvVFX_Load(handle);

            sw.Stop();
        }
        catch (Exception)
        {
        }
        finally
        {
            // The effect is destroyed before its stream, on every exit path, including early
            // returns and swallowed exceptions.
            if (handle != IntPtr.Zero)
            {
                NvVFXAPI.NvVFX_DestroyEffect(handle);
            }
            if (stream != IntPtr.Zero)
            {
                NvVFXAPI.NvVFX_CudaStreamDestroy(stream);
            }
        }
    }
}
