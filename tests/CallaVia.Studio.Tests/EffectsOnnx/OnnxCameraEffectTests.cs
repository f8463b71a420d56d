/*
 * Tests the ONNX camera effect in two parts: the provider's probe, and the native stage driven
 * through a fake IOnnxNativeApi. The probe is checked with no model, then with a model file but no
 * native library. The fake's Init returns handle 7 on the CPU execution provider. Its Process
 * echoes the input pointer as a 2×1 mask with version 3 and returns a result chosen per instance,
 * and GetDiagnostic returns the message "model broke".
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Onnx;
using CallaVia.Studio.Effects.Onnx.Native;
using CallaVia.Studio.Effects.Onnx.Stages;
using Xunit;

namespace CallaVia.Studio.Tests.EffectsOnnx;

public class OnnxCameraEffectTests
{
    [Fact]
    public void WithoutModelOrNativeLibraryTheProbeReportsUnavailableAndClearSessionsIsSafe()
    {
        var dir = Directory.CreateTempSubdirectory("onnx-fx").FullName;
        try
        {
            // An empty folder is reported Unavailable with "model not found".
            var noModel = new OnnxCameraEffectProvider(dir).ProbeAvailability(out var modelDetail);
            Assert.Equal(CameraEffectStatus.Unavailable, noModel);
            Assert.Contains("model not found", modelDetail);

            // A one-byte file under the expected name passes the model check, so the detail now
            // names the missing native library.
            File.WriteAllBytes(Path.Combine(dir, OnnxCameraEffectProvider.ModelFileName), [1]);
            var noLibrary = new OnnxCameraEffectProvider(dir).ProbeAvailability(out var libraryDetail);
            Assert.Equal(CameraEffectStatus.Unavailable, noLibrary);
            Assert.Contains("CallaVia.Studio.Core.Native", libraryDetail);

            // No session was ever created, and the test only requires this call not to throw.
            OnnxCameraEffectProvider.ClearSessions();
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// processResult is what every Process call returns, and Processed counts how many frames
    /// reached the fake.
    /// </summary>
    private sealed class Native(int processResult) : IOnnxNativeApi
    {
        public int Processed;
        public int Init(string modelPath, int width, int height, OnnxConfig config, out OnnxDiagnostic diagnostic)
        {
            diagnostic = new OnnxDiagnostic { ExecutionProvider = OnnxExecutionProvider.Cpu };
            return 7;
        }
        public int Process(int handle, in FrameSurface input, out nint mask, out int width, out int height, out long version)
        {
            Processed++;
            (mask, width, height, version) = (input.CpuPtr, 2, 1, 3);
            return processResult;
        }
        public int GetDiagnostic(int handle, out OnnxDiagnostic diagnostic)
        {
            diagnostic = new OnnxDiagnostic { Operation = OnnxOperation.Process };
            diagnostic.SetMessage("model broke");
            return 0;
        }
        public int Reconfigure(int handle, OnnxConfig config, out OnnxDiagnostic diagnostic) { diagnostic = default; return 0; }
        public int Shutdown(int handle, out OnnxDiagnostic diagnostic) { diagnostic = default; return 0; }
    }

    [Fact]
    public async Task StageSendsMasksForFramesOfItsSizeAndFailsWithTheNativeDiagnostic()
    {
        // 16 bytes is a 2×2 BGRA frame, pinned so its address stays fixed until the finally block
        // frees it.
        var pixels = GCHandle.Alloc(new byte[16], GCHandleType.Pinned);
        try
        {
            var config = default(CameraEffectConfig) with { BackgroundRemovalEnabled = true };
            var ok = new Native(1);
            // await using disposes the stage when the scope ends.
            await using var stage = new OnnxNativeStage("m.onnx", ok);
            await stage.InitializeAsync(2, 2, config, CancellationToken.None);
            Assert.Equal("CPU", stage.ExecutionProvider);
            AiMaskFrame? mask = null;
            stage.LowResMaskAvailable += m => mask = m;

            var ptr = pixels.AddrOfPinnedObject();
            // A 1×2 frame does not match the initialized 2×2 size, so it is rejected before
            // Process is ever called.
            Assert.False(stage.TryProcessFrame(FrameSurface.CpuBgra(ptr, 1, 2, 4), out _));
            Assert.Equal(0, ok.Processed);
            // A matching 2×2 frame with 8-byte rows is processed, and the mask event carries the
            // fake's version 3, not the frame's 9.
            stage.TryProcessFrame(FrameSurface.CpuBgra(ptr, 2, 2, 8, version: 9), out _);
            Assert.Equal(CameraEffectStatus.Available, stage.Status);
            Assert.Equal(3, mask!.Value.MaskVersion);

            // A result of −2 from Process puts the stage in Failed, with the fake's diagnostic
            // message in its detail.
            var failing = new Native(-2);
            await using var broken = new OnnxNativeStage("m.onnx", failing);
            await broken.InitializeAsync(2, 2, config, CancellationToken.None);
            broken.TryProcessFrame(FrameSurface.CpuBgra(ptr, 2, 2, 8), out _);
            Assert.Equal(CameraEffectStatus.Failed, broken.Status);
            Assert.Contains("model broke", broken.StatusDetail);
        }
        finally
        {
            pixels.Free();
        }
    }
}
