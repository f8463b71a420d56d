using System.Runtime.InteropServices;

namespace CallaVia.Studio.Effects.Maxine.Interop;

/// <summary>Status codes shared by NVCVImage.dll and NVVideoEffects.dll; zero is success.</summary>
public enum NvCVStatus
{
    NVCV_SUCCESS = 0,
    NVCV_ERR_GENERAL = -1,
    NVCV_ERR_UNIMPLEMENTED = -2,
    NVCV_ERR_MEMORY = -3,
    NVCV_ERR_EFFECT = -4,
    NVCV_ERR_SELECTOR = -5,
    NVCV_ERR_BUFFER = -6,
    NVCV_ERR_PARAMETER = -7,
    NVCV_ERR_MISMATCH = -8,
    NVCV_ERR_PIXELFORMAT = -9,
    NVCV_ERR_MODEL = -10,
    NVCV_ERR_LIBRARY = -11,
    NVCV_ERR_INITIALIZATION = -12,
    NVCV_ERR_FILE = -13,
    NVCV_ERR_FEATURENOTFOUND = -14,
    NVCV_ERR_MISSINGINPUT = -15,
    NVCV_ERR_RESOLUTION = -16,
    NVCV_ERR_UNSUPPORTEDGPU = -17,
    NVCV_ERR_WRONGGPU = -18,
    NVCV_ERR_UNSUPPORTEDDRIVER = -19,
    NVCV_ERR_MODELDEPENDENCIES = -20,
    NVCV_ERR_PARSE = -21,
    NVCV_ERR_MODELSUBSTITUTION = -22,
    NVCV_ERR_READ = -23,
    NVCV_ERR_WRITE = -24,
    NVCV_ERR_PARAMREADONLY = -25,
    NVCV_ERR_TRT_ENQUEUE = -26,
    NVCV_ERR_TRT_BINDINGS = -27,
    NVCV_ERR_TRT_CONTEXT = -28,
    NVCV_ERR_TRT_INFER = -29,
    NVCV_ERR_TRT_ENGINE = -30,
    NVCV_ERR_NPP = -31,
    NVCV_ERR_CONFIG = -32,
    NVCV_ERR_TOOSMALL = -33,
    NVCV_ERR_TOOBIG = -34,
    NVCV_ERR_WRONGSIZE = -35,
    NVCV_ERR_OBJECTNOTFOUND = -36,
    NVCV_ERR_SINGULAR = -37,
    NVCV_ERR_NOTHINGRENDERED = -38,
    NVCV_ERR_CONVERGENCE = -39,
    NVCV_ERR_OPENGL = -98,
    NVCV_ERR_DIRECT3D = -99,
    NVCV_ERR_CUDA_BASE = -100,
}

public enum NvCVImagePixelFormat
{
    NVCV_FORMAT_UNKNOWN = 0,
    NVCV_Y = 1,
    NVCV_A = 2,
    NVCV_YA = 3,
    NVCV_RGB = 4,
    NVCV_BGR = 5,
    NVCV_RGBA = 6,
    NVCV_BGRA = 7,
    NVCV_ARGB = 8,
    NVCV_ABGR = 9,
    NVCV_YUV420 = 10,
    NVCV_YUV422 = 11,
    NVCV_YUV444 = 12,
}

public enum NvCVImageComponentType
{
    NVCV_TYPE_UNKNOWN = 0,
    NVCV_U8 = 1,
    NVCV_U16 = 2,
    NVCV_S16 = 3,
    NVCV_F16 = 4,
    NVCV_U32 = 5,
    NVCV_S32 = 6,
    NVCV_F32 = 7,
    NVCV_U64 = 8,
    NVCV_S64 = 9,
    NVCV_F64 = 10,
}

/// <summary>Pixel layout; one byte in the image descriptor.</summary>
public enum NvCVLayout : byte
{
    NVCV_INTERLEAVED = 0,
    NVCV_PLANAR = 1,
    NVCV_UYVY = 2,
    NVCV_YUV = 3,
    NVCV_VYUY = 4,
    NVCV_YVU = 5,
    NVCV_YUYV = 6,
    /// <summary>Y plane followed by an interleaved UV plane (NV12).</summary>
    NVCV_YCUV = 7,
}

/// <summary>Where the pixels live; one byte in the image descriptor.</summary>
public enum NvCVMemSpace : byte
{
    NVCV_CPU = 0,
    NVCV_GPU = 1,
    NVCV_CPU_PINNED = 2,
    NVCV_CUDA_ARRAY = 3,
}

/// <summary>Image descriptor laid out as the native <c>NvCVImage</c>.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct NvCVImage
{
    public uint Width;
    public uint Height;
    public int Pitch;
    public NvCVImagePixelFormat PixelFormat;
    public NvCVImageComponentType ComponentType;
    public byte PixelBytes;
    public byte ComponentBytes;
    public byte NumComponents;
    public NvCVLayout Planar;
    public NvCVMemSpace GpuMem;
    public byte Colorspace;
    public byte Reserved0;
    public byte Reserved1;
    public nint Pixels;
    public nint DeletePtr;
    public nint DeleteProc;
    public ulong BufferBytes;
}
