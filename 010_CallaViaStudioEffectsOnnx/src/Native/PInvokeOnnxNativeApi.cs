/*
 * Adapts the stage's native-API interface to direct calls on NativeOnnx, so OnnxNativeStage can
 * use this shared instance or be built with another IOnnxNativeApi implementation. Init,
 * Reconfigure, GetDiagnostic and Shutdown pass their arguments through unchanged; only Process
 * reshapes its input.
 */
using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects.Onnx.Native;

internal sealed class PInvokeOnnxNativeApi : IOnnxNativeApi
{
    internal static readonly PInvokeOnnxNativeApi Instance = new();

    public int Init(string modelPath, int width, int height, OnnxConfig config, out OnnxDiagnostic diagnostic) =>
        NativeOnnx.Init(modelPath, width, height, config, out diagnostic);

    /// <summary>
    /// Unpacks the frame surface into pointer, size and stride, and turns format, range and color
    /// matrix into 0/1 flags. The format flag is 1 for every format except NV12, so a BGRA32 frame
    /// passes 1.
    /// </summary>
    public int Process(int handle, in FrameSurface input, out nint mask,
        out int width, out int height, out long version) =>
        NativeOnnx.Process(
            handle,
            input.CpuPtr,
            input.Width,
            input.Height,
            input.CpuStride,
            input.Format != CameraFrameFormat.Nv12 ? 1 : 0,
            input.IsFullRange ? 1 : 0,
            input.IsBt709 ? 1 : 0,
            out mask,
            out width,
            out height,
            out version);

    public int GetDiagnostic(int handle, out OnnxDiagnostic diagnostic) =>
        NativeOnnx.GetDiagnostic(handle, out diagnostic);

    public int Reconfigure(int handle, OnnxConfig config, out OnnxDiagnostic diagnostic) =>
        NativeOnnx.Reconfigure(handle, config, out diagnostic);

    public int Shutdown(int handle, out OnnxDiagnostic diagnostic) =>
        NativeOnnx.Shutdown(handle, out diagnostic);

    int IOnnxNativeApi.Process(int handle, in FrameSurface input, out nint mask,
        out int width, out int height, out long version) =>
        Process(handle, in input, out mask, out width, out height, out version);
}
