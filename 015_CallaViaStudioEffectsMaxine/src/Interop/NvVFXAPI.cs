using System.Runtime.InteropServices;

namespace CallaVia.Studio.Effects.Maxine.Interop;

/// <summary>Imports from NVVideoEffects.dll; selectors and parameter names are ANSI strings.</summary>
public static class NvVFXAPI
{
    private const string Lib = "NVVideoEffects.dll";

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_GetVersion(out uint version);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_CreateEffect(string code, out nint effect);

    [DllImport(Lib, EntryPoint = "NvVFX_DestroyEffect")]
    private static extern void DestroyEffect(nint effect);

    /// <summary>The native call returns nothing; a return means the effect is gone.</summary>
    public static NvCVStatus NvVFX_DestroyEffect(nint effect)
    {
        DestroyEffect(effect);
        return NvCVStatus.NVCV_SUCCESS;
    }

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_SetU32(nint effect, string paramName, uint value);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_GetU32(nint effect, string paramName, out uint value);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_SetF32(nint effect, string paramName, float value);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_SetString(nint effect, string paramName, string value);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_SetCudaStream(nint effect, string paramName, nint stream);

    /// <summary>The effect keeps the descriptor's address, so it must stay where it is until the effect is destroyed.</summary>
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_SetImage(nint effect, string paramName, in NvCVImage image);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvCVStatus NvVFX_SetStateObjectHandleArray(nint effect, string paramName, nint handles);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_Load(nint effect);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_Run(nint effect, int async);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_AllocateState(nint effect, out nint state);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_DeallocateState(nint effect, nint state);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_ResetState(nint effect, nint state);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_CudaStreamCreate(out nint stream);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_CudaStreamDestroy(nint stream);

    [DllImport(Lib)]
    public static extern NvCVStatus NvVFX_CudaStreamSynchronize(nint stream);
}
