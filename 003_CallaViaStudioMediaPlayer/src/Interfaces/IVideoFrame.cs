using System;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.Interfaces;

/// <summary>
/// Platform hardware route or closed typed fallback for D3D11 BiPlanar plane
/// views.
/// </summary>
public enum D3D11BiPlanarPlaneViewRoute
{
    /// <summary>
    /// Paired with a non-None fallback reason, with zero views and zero dimensions.
    /// </summary>
    Unavailable = 0,
    /// <summary>
    /// IsDirect also requires views, sizes, format, generation and epoch to be valid.
    /// </summary>
    DirectArraySlice = 1,
    /// <summary>Array-slice pool telemetry: not (or no longer) on the direct route.</summary>
    Fallback = 2,
}

/// <summary>
/// Closed typed fallback reasons for plane-view preparation and publication.
/// </summary>
public enum D3D11BiPlanarPlaneViewFallbackReason
{
    /// <summary>
    /// Only valid with the DirectArraySlice route. Unavailable() rejects it.
    /// </summary>
    None = 0,
    MultithreadProtectionUnavailable = 1,
    DecoderTextureUnavailable = 2,
    DecoderDeviceMismatch = 3,
    DecoderTextureFormatUnsupported = 4,
    DecoderTextureNotArray = 5,
    DecoderTextureLayoutUnsupported = 6,
    DecoderTextureNotDecoderBindable = 7,
    DecoderTextureNotShaderBindable = 8,
    Nv12ShaderLoadUnsupported = 9,
    P010ShaderLoadUnsupported = 10,
    SurfaceDescriptorUnsupported = 11,
    P010ColorMetadataUnsupported = 12,
    P010SourcePeakMetadataMissing = 13,
    P010SourcePeakMetadataInvalid = 14,
    VisibleGeometryUnsupported = 15,
    InvalidArraySlice = 16,
    ShaderResourceViewUnavailable = 17,

    // Reasons reported by the array-slice view pool and its decoder.
    /// <summary>No route decided yet; never recorded as a fallback.</summary>
    Pending = 18,
    NullNativeHandle = 19,
    DeviceOwnershipMismatch = 20,
    UnsupportedPixelFormat = 21,
    NotArrayTexture = 22,
    UnsupportedTextureShape = 23,
    MissingVideoDecoderBind = 24,
    MissingShaderResourceBind = 25,
    P010ShaderSampleUnavailable = 26,
    Nv12ShaderSampleUnavailable = 27,
    ViewCreationFailed = 28,
    ResourceHasNoArraySlices = 29,
    ArraySliceUnresolved = 30,
    TextureGeometryInvalid = 31,
    ArrayTextureReferenceUnavailable = 32,
    ViewPoolUnavailable = 33,
    MissingStorageOrTargetBind = 34,
    DecoderSurfaceAlias = 35,
    ActiveResourceAlreadyHasSrv = 36,
    ActiveResourceAlreadyHasRtv = 37,
    ActiveResourceAlreadyHasUav = 38,
    SharedSurfaceSlotAlreadyHasBinding = 39,
    DriverReadbackCapabilityUnsupported = 40,
    DeviceEpochMismatch = 41,
    RenderCompatibilityRequested = 42,
}

/// <summary>
/// Immutable descriptor for two borrowed D3D11 shader resource views of a
/// BiPlanar frame (Y plane and UV plane).
/// </summary>
public readonly record struct D3D11BiPlanarPlaneViewDescriptor(
    nint YView,
    nint UvView,
    int TextureWidth,
    int TextureHeight,
    VideoPixelFormat PixelFormat,
    long PoolGeneration,
    long DeviceEpoch,
    D3D11BiPlanarPlaneViewRoute Route,
    D3D11BiPlanarPlaneViewFallbackReason FallbackReason)
{
    /// <summary>
    /// True when the descriptor carries two non-null views on the direct route
    /// with valid dimensions, pixel format, pool generation and device epoch.
    /// </summary>
    public bool IsDirect =>
        Route == D3D11BiPlanarPlaneViewRoute.DirectArraySlice &&
        FallbackReason == D3D11BiPlanarPlaneViewFallbackReason.None &&
        YView != nint.Zero &&
        UvView != nint.Zero &&
        TextureWidth > 0 &&
        TextureHeight > 0 &&
        PixelFormat is VideoPixelFormat.D3D11BiPlanarNv12P010 or VideoPixelFormat.D3D11BiPlanarNv12 &&
        PoolGeneration > 0 &&
        DeviceEpoch > 0;

    /// <summary>
    /// Builds a fallback descriptor. It keeps format, generation and epoch for diagnostics, but
    /// IsDirect is always false because the route is Unavailable.
    /// </summary>
    public static D3D11BiPlanarPlaneViewDescriptor Unavailable(
        VideoPixelFormat pixelFormat,
        long poolGeneration,
        long deviceEpoch,
        D3D11BiPlanarPlaneViewFallbackReason reason)
    {
        // A fallback without a typed reason would be indistinguishable from a direct descriptor's
        // reason.
        if (reason == D3D11BiPlanarPlaneViewFallbackReason.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "An unavailable plane-view descriptor requires a typed fallback reason.");
        }

        // Views and dimensions are zeroed, so no borrowed view leaks through a fallback.
        return new D3D11BiPlanarPlaneViewDescriptor(
            nint.Zero,
            nint.Zero,
            0,
            0,
            pixelFormat,
            poolGeneration,
            deviceEpoch,
            D3D11BiPlanarPlaneViewRoute.Unavailable,
            reason);
    }
}

/// <summary>
/// 视频帧接口
/// </summary>
public interface IVideoFrame : IDisposable
{
    /// <summary>呈现时间（秒）</summary>
    double PresentationTime { get; }

    /// <summary>帧宽</summary>
    int Width { get; }

    /// <summary>帧高</summary>
    int Height { get; }

    /// <summary>视频像素格式</summary>
    VideoPixelFormat Format { get; }

    /// <summary>
    /// 是否为全范围
    /// </summary>
    bool IsFullRange { get; set; }

    /// <summary>
    /// 是否使用 Rec.709 矩阵
    /// </summary>
    bool IsBt709 { get; set; }

    /// <summary>
    /// 尝试获取 D3D11 纹理句柄（硬件加速路径）
    /// </summary>
    /// <param name="texture">D3D11 纹理指针</param>
    /// <param name="arrayIndex">纹理数组索引</param>
    /// <returns>是否成功获取</returns>
    bool TryGetD3D11Texture(out nint texture, out int arrayIndex);

    /// <summary>
    /// D3D11 BiPlanar 平面视图描述；默认实现返回默认值。
    /// </summary>
    D3D11BiPlanarPlaneViewDescriptor D3D11BiPlanarPlaneViews => default;

    /// <summary>
    /// 尝试从 CPU 内存读取 NV12 数据；默认实现返回 false。
    /// </summary>
    bool TryGetNv12Bytes(out byte[] data, out int width, out int height) { data = null!; width = height = 0; return false; }

    /// <summary>
    /// Unlike the other accessors, this has no default and every frame must implement it.
    /// </summary>
    bool TryGetBitmap(out SkiaSharp.SKBitmap bitmap);

    /// <summary>
    /// 视频表面描述；默认实现返回默认值。
    /// </summary>
    VideoSurfaceDescriptor SurfaceDescriptor => default;

    /// <summary>
    /// HDR 色调映射参数；默认实现返回默认值。
    /// </summary>
    HdrToneMapParameters ToneMapParameters => default;

    /// <summary>
    /// 克隆帧；默认实现返回 null。
    /// </summary>
    IVideoFrame Clone() => null!;

    /// <summary>
    /// 克隆位图帧；默认实现返回 null。
    /// </summary>
    IVideoFrame CloneBitmap() => null!;
}
