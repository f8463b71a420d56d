/*
 * Declares the bindings to the native ONNX library. NativeOnnx maps each vl_onnx_* export to a
 * source-generated LibraryImport stub. OnnxConfig is the settings block passed by value to Init
 * and Reconfigure. IOnnxNativeApi covers the per-handle calls. Each entry returns an int status,
 * and all but Process also fill an out OnnxDiagnostic.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects.Onnx.Native;

internal enum OnnxProcessResult
{
    Failed = -2,
    Busy = -1,
    NoOp = 0,
    MaskProduced = 1
}

internal static partial class NativeOnnx
{
    /// <summary>
    /// The runtime resolves this library name when an import is first called, so renaming the
    /// library breaks every stub below.
    /// </summary>
    private const string Lib = "CallaVia.Studio.Core.Native";

    /// <summary>
    /// Utf16 marshalling passes modelPath as a wide-character string; Prewarm uses the same
    /// setting.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "vl_onnx_init",
        StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int Init(
        string modelPath,
        int width,
        int height,
        OnnxConfig cfg,
        out OnnxDiagnostic diagnostic);

    /// <summary>
    /// Besides the int status, returns the mask pointer, its width and height, and a version
    /// number.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "vl_onnx_process")]
    internal static partial int Process(
        int handle,
        nint src,
        int width,
        int height,
        int stride,
        int format,
        int isFullRange,
        int isBt709,
        out nint maskPtr,
        out int maskW,
        out int maskH,
        out long version);

    [LibraryImport(Lib, EntryPoint = "vl_onnx_reconfigure")]
    internal static partial int Reconfigure(
        int handle,
        OnnxConfig cfg,
        out OnnxDiagnostic diagnostic);

    [LibraryImport(Lib, EntryPoint = "vl_onnx_get_diagnostic")]
    internal static partial int GetDiagnostic(int handle, out OnnxDiagnostic diagnostic);

    [LibraryImport(Lib, EntryPoint = "vl_onnx_shutdown")]
    internal static partial int Shutdown(int handle, out OnnxDiagnostic diagnostic);

    [LibraryImport(Lib, EntryPoint = "vl_onnx_prewarm",
        StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int Prewarm(string modelPath, out OnnxDiagnostic diagnostic);

    [LibraryImport(Lib, EntryPoint = "vl_onnx_clear_sessions")]
    internal static partial int ClearSessions(out OnnxDiagnostic diagnostic);
}

/// <summary>
/// Must match VL_OnnxConfig layout in callavia_onnx.h (sizeof == 28 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct OnnxConfig
{
    /// <summary>
    /// Seven four-byte fields in declaration order make up the 28 bytes, so reordering, adding or
    /// retyping a field breaks the native layout.
    /// </summary>
    public int Enabled;
    public int Quality;
    public int FrameSkipFactor;
    public float TemporalSmoothing;
    public int MaskThresholdU8;
    public int MaskDilateIters;
    public int MaskBlurRadius;
}

/// <summary>
/// Prewarm and ClearSessions are not part of this interface and are reachable only through
/// NativeOnnx.
/// </summary>
internal interface IOnnxNativeApi
{
    int Init(
        string modelPath,
        int width,
        int height,
        OnnxConfig config,
        out OnnxDiagnostic diagnostic);

    /// <summary>
    /// Takes the frame as a FrameSurface passed by readonly reference, in place of
    /// NativeOnnx.Process's separate pointer, size, stride and format arguments.
    /// </summary>
    int Process(int handle, in FrameSurface input, out nint mask, out int width, out int height, out long version);

    int GetDiagnostic(int handle, out OnnxDiagnostic diagnostic);

    int Reconfigure(int handle, OnnxConfig config, out OnnxDiagnostic diagnostic);

    int Shutdown(int handle, out OnnxDiagnostic diagnostic);
}
