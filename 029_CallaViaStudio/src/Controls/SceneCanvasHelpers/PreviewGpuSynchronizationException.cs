using Vortice.Direct3D11;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Reports a failed preview GPU synchronization call together with its native
/// HRESULT or wait result.
/// </summary>
internal sealed class PreviewGpuSynchronizationException : Exception
{
    public PreviewGpuSynchronizationException(string operation, int nativeResult)
        : base(
            $"Preview GPU synchronization failed during {operation}: " +
            $"HRESULT/WAIT=0x{nativeResult:X8}.")
    {
        Operation = operation;
        NativeResult = nativeResult;
        // The native result is also set as HResult, so code that inspects HResult sees the native
        // value.
        HResult = nativeResult;
    }

    public string Operation { get; }

    public int NativeResult { get; }
}
