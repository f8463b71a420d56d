using System.Runtime.InteropServices;

namespace CallaVia.Studio.Effects.Maxine.Interop;

/// <summary>Imports from NVCVImage.dll, resolved from the directory MaxineRuntime registers.</summary>
public static class NvCVImageAPI
{
    private const string Lib = "NVCVImage.dll";

    [DllImport(Lib, EntryPoint = "NvCVImage_Init")]
    private static extern NvCVStatus Init(ref NvCVImage im, uint width, uint height, int pitch, nint pixels,
        NvCVImagePixelFormat format, NvCVImageComponentType type, uint layout, uint memSpace);

    /// <summary>Wraps caller-owned pixels; the alignment argument only mirrors Alloc, since a wrap allocates nothing.</summary>
    public static NvCVStatus NvCVImage_Init(ref NvCVImage im, uint width, uint height, int pitch, nint pixels,
        NvCVImagePixelFormat format, NvCVImageComponentType type, NvCVLayout layout, NvCVMemSpace memSpace, uint alignment)
        => Init(ref im, width, height, pitch, pixels, format, type, (uint)layout, (uint)memSpace);

    [DllImport(Lib, EntryPoint = "NvCVImage_Alloc")]
    private static extern NvCVStatus Alloc(ref NvCVImage im, uint width, uint height,
        NvCVImagePixelFormat format, NvCVImageComponentType type, uint layout, uint memSpace, uint alignment);

    public static NvCVStatus NvCVImage_Alloc(ref NvCVImage im, uint width, uint height,
        NvCVImagePixelFormat format, NvCVImageComponentType type, NvCVLayout layout, NvCVMemSpace memSpace, uint alignment)
        => Alloc(ref im, width, height, format, type, (uint)layout, (uint)memSpace, alignment);

    [DllImport(Lib)]
    public static extern void NvCVImage_Dealloc(ref NvCVImage im);

    /// <summary>Converts and copies <paramref name="src"/> into <paramref name="dst"/>, staging through <paramref name="tmp"/> where the two differ.</summary>
    [DllImport(Lib)]
    public static extern NvCVStatus NvCVImage_Transfer(in NvCVImage src, in NvCVImage dst, float scale, nint stream, ref NvCVImage tmp);

    /// <summary>The same transfer with no staging buffer (a null <c>tmp</c>).</summary>
    [DllImport(Lib, EntryPoint = "NvCVImage_Transfer")]
    public static extern NvCVStatus NvCVImage_TransferNoStaging(in NvCVImage src, in NvCVImage dst, float scale, nint stream, nint tmp);

    [DllImport(Lib)]
    public static extern NvCVStatus NvCVImage_InitFromD3D11Texture(ref NvCVImage im, nint texture);

    [DllImport(Lib)]
    public static extern NvCVStatus NvCVImage_MapResource(ref NvCVImage im, nint stream);

    [DllImport(Lib)]
    public static extern NvCVStatus NvCVImage_UnmapResource(ref NvCVImage im, nint stream);

    [DllImport(Lib, EntryPoint = "NvCV_GetErrorStringFromCode")]
    private static extern nint GetErrorStringFromCode(NvCVStatus code);

    /// <summary>The library owns the returned text, so it is copied and never freed here.</summary>
    public static string? NvCV_GetErrorStringFromCode(NvCVStatus code) =>
        Marshal.PtrToStringAnsi(GetErrorStringFromCode(code));
}
