using System;

namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>
/// Capture-free, renderer-neutral contract for a camera frame.
///
/// Carries a resolved frame across the decoder -> native -> renderer boundary with an
/// explicit format + memory space + capability so callers stop inferring behavior from
/// unrelated optional stages. Pipeline negotiation and stage seams consume this directly.
/// </summary>
/// <param name="Format">Pixel format.</param>
/// <param name="MemSpace">Where the bytes live.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="CpuPtr">Pinned CPU buffer pointer (zero if MemSpace is GpuD3D11 / GpuCuda).</param>
/// <param name="CpuStride">Bytes per luma row for the CPU buffer.</param>
/// <param name="GpuTexture">ID3D11Texture* pointer (zero if MemSpace is CpuPinned / GpuCuda).</param>
/// <param name="CudaPtr">CUDA device pointer (zero outside GpuCuda).</param>
/// <param name="FrameVersion">Monotonic version for cache invalidation.</param>
/// <param name="IsFullRange">NV12 YUV range (full vs limited).</param>
/// <param name="IsBt709">NV12 colorimetry (BT.709 vs BT.601).</param>
public readonly record struct FrameSurface(
    CameraFrameFormat Format,
    CameraFrameMemSpace MemSpace,
    int Width,
    int Height,
    nint CpuPtr,
    int CpuStride,
    nint GpuTexture,
    nint CudaPtr,
    long FrameVersion,
    bool IsFullRange,
    bool IsBt709)
{
    /// <summary>The empty surface (no format, no buffers). Used as a safe default.</summary>
    public static FrameSurface Empty => default;

    /// <summary>Convenience constructor for a pinned CPU BGRA8888 surface.</summary>
    public static FrameSurface CpuBgra(nint ptr, int width, int height, int stride, long version = 0)
    {
        // Range and colorimetry flags are false because they only describe NV12 data; consumers of
        // BGRA surfaces should not read them.
        return new FrameSurface(
            Format: CameraFrameFormat.Bgra8888,
            MemSpace: CameraFrameMemSpace.CpuPinned,
            Width: width,
            Height: height,
            CpuPtr: ptr,
            CpuStride: stride,
            GpuTexture: IntPtr.Zero,
            CudaPtr: IntPtr.Zero,
            FrameVersion: version,
            IsFullRange: false,
            IsBt709: false);
    }

    /// <summary>Convenience constructor for a pinned CPU NV12 semi-planar surface.</summary>
    public static FrameSurface CpuNv12(
        nint yPlanePtr,
        int width,
        int height,
        int stride,
        bool isFullRange,
        bool isBt709,
        long version = 0)
    {
        // CpuPtr holds the Y plane start, and CpuStride is the luma row pitch. Range and
        // colorimetry come from the caller rather than being inferred, unlike the GPU factories.
        return new FrameSurface(
            Format: CameraFrameFormat.Nv12,
            MemSpace: CameraFrameMemSpace.CpuPinned,
            Width: width,
            Height: height,
            CpuPtr: yPlanePtr,
            CpuStride: stride,
            GpuTexture: IntPtr.Zero,
            CudaPtr: IntPtr.Zero,
            FrameVersion: version,
            IsFullRange: isFullRange,
            IsBt709: isBt709);
    }

    /// <summary>Convenience constructor for a GPU D3D11 surface.</summary>
    public static FrameSurface GpuD3D11(
        CameraFrameFormat format,
        nint texture,
        int width,
        int height,
        long version = 0)
    {
        // Colorimetry is inferred from width only: 1280 or wider is tagged BT.709, narrower is
        // tagged BT.601, and range is always limited. CpuStride stays 0 because the bytes live in
        // the texture, so callers must not read stride for this memory space.
        return new FrameSurface(
            Format: format,
            MemSpace: CameraFrameMemSpace.GpuD3D11,
            Width: width,
            Height: height,
            CpuPtr: IntPtr.Zero,
            CpuStride: 0,
            GpuTexture: texture,
            CudaPtr: IntPtr.Zero,
            FrameVersion: version,
            IsFullRange: false,
            IsBt709: width >= 1280);
    }

    /// <summary>Convenience constructor for a GPU CUDA surface.</summary>
    public static FrameSurface GpuCuda(
        CameraFrameFormat format,
        nint cudaPtr,
        int width,
        int height,
        long version = 0)
    {
        // Same derivation as the D3D11 factory: range is always limited, and colorimetry is picked
        // by width alone, so 1280 and wider becomes BT.709 and anything narrower BT.601. A
        // 1920x1080 surface gets BT.709, a 640x480 one gets BT.601.
        return new FrameSurface(
            Format: format,
            MemSpace: CameraFrameMemSpace.GpuCuda,
            Width: width,
            Height: height,
            CpuPtr: IntPtr.Zero,
            CpuStride: 0,
            GpuTexture: IntPtr.Zero,
            CudaPtr: cudaPtr,
            FrameVersion: version,
            IsFullRange: false,
            IsBt709: width >= 1280);
    }

    /// <summary>Effective capability combining Format + MemSpace. Used by pipeline negotiation.</summary>
    public FrameSurfaceCapabilities Capability => CameraFrameExtensions.ToCapability(Format, MemSpace);

    /// <summary>True if the surface has no backing buffers and no usable format.</summary>
    public bool IsEmpty => Format == CameraFrameFormat.Unspecified
        && CpuPtr == IntPtr.Zero
        && GpuTexture == IntPtr.Zero
        && CudaPtr == IntPtr.Zero;
}
