using System.Runtime.InteropServices;

namespace CallaVia.Studio.Effects.Maxine.Audio;

internal enum NvAFXStatus
{
    NVAFX_STATUS_SUCCESS = 0,
    NVAFX_STATUS_FAILED = 1,
    NVAFX_STATUS_INVALID_HANDLE = 2,
    NVAFX_STATUS_INVALID_PARAM = 3,
    NVAFX_STATUS_IMMUTABLE_PARAM = 4,
    NVAFX_STATUS_INSUFFICIENT_DATA = 5,
    NVAFX_STATUS_EFFECT_NOT_AVAILABLE = 6,
    NVAFX_STATUS_OUTPUT_BUFFER_TOO_SMALL = 7,
    NVAFX_STATUS_MODEL_LOAD_FAILED = 8,
    NVAFX_STATUS_MODEL_NOT_LOADED = 9,
}

/// <summary>Imports from NVAudioEffects.dll; selectors and parameter names are ANSI strings.</summary>
internal static unsafe class NvAFXAPI
{
    private const string Lib = "NVAudioEffects.dll";

    [DllImport(Lib)]
    public static extern NvAFXStatus NvAFX_GetEffectList(out int count, out nint effects);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvAFXStatus NvAFX_CreateEffect(string code, out nint effect);

    [DllImport(Lib)]
    public static extern NvAFXStatus NvAFX_DestroyEffect(nint effect);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvAFXStatus NvAFX_SetString(nint effect, string paramName, string value);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern NvAFXStatus NvAFX_GetU32(nint effect, string paramName, out uint value);

    [DllImport(Lib)]
    public static extern NvAFXStatus NvAFX_Load(nint effect);

    /// <summary>Input and output are arrays of one pointer per channel.</summary>
    [DllImport(Lib)]
    public static extern NvAFXStatus NvAFX_Run(nint effect, float** input, float** output, uint numSamples, uint numChannels);
}
