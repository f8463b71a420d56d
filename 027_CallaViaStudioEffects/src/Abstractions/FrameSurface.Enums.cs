/*
 * Defines camera pixel formats, memory spaces and a flags set of surface capabilities; alias
 * members reuse existing values, so they compare equal to the member they name and add no new
 * states.
 */
using System;

namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>像素格式枚举（camera 侧）。</summary>
public enum CameraFrameFormat
{
    Unknown,
    Bgra8888,
    Nv12,
    Unspecified = Unknown,
    Bgra32 = Bgra8888,
}

/// <summary>内存空间枚举。</summary>
public enum CameraFrameMemSpace
{
    Unknown,
    CpuPinned,
    GpuD3D11,
    GpuCuda,
    GpuMetal,
    Cpu = CpuPinned,
}

[Flags]
public enum FrameSurfaceCapabilities : uint
{
    None = 0,
    CpuBgra = 1 << 0,
    CpuNv12 = 1 << 1,
    GpuD3D11Bgra = 1 << 2,
    GpuD3D11Nv12 = 1 << 3,
    GpuCudaBgr = 1 << 4,
    GpuCudaNv12 = 1 << 5,
    /// <summary>
    /// AnyCpu is 1|2 = 3 and AnyGpu is 4|8|16|32 = 60; AsymmetricCrop (64) and GpuWicBitmap (128)
    /// fall in neither group.
    /// </summary>
    AnyCpu = CpuBgra | CpuNv12,
    AnyGpu = GpuD3D11Bgra | GpuD3D11Nv12 | GpuCudaBgr | GpuCudaNv12,
    AsymmetricCrop = 1 << 6,
    GpuWicBitmap = 1 << 7,
    /// <summary>
    /// Names the effect parts and the app use for the surfaces above.
    /// </summary>
    Cpu = AnyCpu,
    CpuBgra32 = CpuBgra,
    CpuBitmap = CpuBgra,
    CpuRgbaBytes = CpuBgra,
    GpuBgraTextureD3D11 = GpuD3D11Bgra,
    GpuD3D11Frame = GpuD3D11Bgra,
    SharedCudaFrame = GpuCudaBgr,
}
