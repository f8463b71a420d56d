/*
 * Reports whether the denoise effect can run on this machine and builds its stage.
 * ProbeAvailability checks the platform, then the runtime configuration, then creates a throwaway
 * Denoising effect to read its strength-level count, then looks for two model file patterns. Each
 * failed check maps to Failed or TransientFailure with a detail message. CreateStage does not
 * consult the probe result.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Maxine.Interop;
using CallaVia.Studio.Effects.Maxine.Runtime;
using CallaVia.Studio.Effects.Maxine.Stages;

namespace CallaVia.Studio.Effects.Maxine;

public sealed class MaxineCameraDenoiseEffectProvider : ICameraEffectProvider
{
    public string Name => "NVIDIA Maxine Camera Denoise";
    public string Id => "maxine-denoise";
    public int Priority => 100;
    public CameraEffectCapabilities Capabilities => CameraEffectCapabilities.VideoDenoise;
    public FrameSurfaceCapabilities AcceptedInputs => FrameSurfaceCapabilities.CpuBitmap | FrameSurfaceCapabilities.SharedCudaFrame;

    public CameraEffectStatus ProbeAvailability(out string detail)
    {
        // The platform check runs first, so the native library is never called on other operating
        // systems or architectures.
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            detail = "Maxine VFX Denoising requires Windows x64 and a supported NVIDIA GPU.";
            return CameraEffectStatus.Failed;
        }
        // A configuration failure is reported as permanent (Failed), unlike the effect checks
        // below, which return TransientFailure.
        if (!MaxineRuntime.EnsureConfigured(null))
        {
            detail = MaxineRuntime.FailureReason!;
            return CameraEffectStatus.Failed;
        }
        IntPtr handle = IntPtr.Zero;
        try
        {
            // levels starts at 0, so if creation fails, detail shows StrengthLevels=0.
            uint levels = 0;
            NvCVStatus status = NvVFXAPI.NvVFX_CreateEffect("Denoising", out handle);
            if (status == NvCVStatus.NVCV_SUCCESS)
            {
                status = NvVFXAPI.NvVFX_GetU32(handle, "StrengthLevels", out levels);
            }
            // Any count other than exactly 2 is rejected; for example, 3 levels gives
            // TransientFailure.
            if (status != NvCVStatus.NVCV_SUCCESS || levels != 2)
            {
                detail = $"Denoising probe: {status}; StrengthLevels={levels}, expected 2.";
                return CameraEffectStatus.TransientFailure;
            }
            var modelDir = MaxineRuntime.ModelDir;
            // Each pattern must match at least one file, and a null ModelDir also fails.
            if (modelDir == null || !Directory.EnumerateFiles(modelDir, "Denoise-con-*.trtpkg").Any() ||
                !Directory.EnumerateFiles(modelDir, "Denoise-agg-*.trtpkg").Any())
            {
                detail = "Installed Maxine runtime is missing weak/strong Denoising models.";
                return CameraEffectStatus.Failed;
            }
            detail = "SDK " + MaxineRuntime.SdkVersionString + "; two discrete denoise strengths";
            return CameraEffectStatus.Runtime;
        }
        catch (Exception ex)
        {
            detail = "Denoising probe failed: " + ex.Message;
            // A missing native DLL is treated as permanent, and any other exception as retryable.
            return ex is DllNotFoundException ? CameraEffectStatus.Failed : CameraEffectStatus.TransientFailure;
        }
        finally
        {
            // Destroys the probe effect on every exit path, including the early returns and
            // exceptions.
            if (handle != IntPtr.Zero)
            {
                NvVFXAPI.NvVFX_DestroyEffect(handle);
            }
        }
    }

    /// <summary>
    /// Uses the models folder under the default install path when ModelDir is null.
    /// </summary>
    public ICameraEffectStage CreateStage() =>
        new MaxineCameraDenoiseStage(MaxineRuntime.ModelDir ?? Path.Combine(MaxineRuntime.DefaultInstallPath, "models"));
}
