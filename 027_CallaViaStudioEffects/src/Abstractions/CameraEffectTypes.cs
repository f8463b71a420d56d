using System;

namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>能力簇 bitflags。</summary>
[Flags]
public enum CameraEffectCapabilities : uint
{
    /// <summary>
    /// Flag values are powers of two so a provider can advertise several capabilities in one value;
    /// None is zero so an empty set tests false.
    /// </summary>
    None = 0,
    BackgroundRemoval = 1 << 0,
    BackgroundBlur = 1 << 1,
    Denoise = 1 << 2,
    SuperResolution = 1 << 3,
    EyeContact = 1 << 4,
    FaceTracking = 1 << 5,
    ArtifactReduction = 1 << 6,
    VirtualBackground = 1 << 7,
    /// <summary>
    /// Names the effect parts and the app use for the capabilities above.
    /// </summary>
    BackgroundMask = BackgroundRemoval,
    Denoiser = Denoise,
    VideoDenoise = Denoise,
    GpuSurfacePreview = Denoise,
}

/// <summary>
/// 单个 provider 的可用性语义。
/// 注册必然成功（轻量元数据）；本状态由 probe 阶段产出。
/// </summary>
public enum CameraEffectStatus
{
    /// <summary>
    /// NotProbed is the default value, so a status that was never assigned reads as not yet probed.
    /// </summary>
    NotProbed,
    Probing,
    Available,
    NotInstalled,
    NoGpu,
    UnsupportedResolution,
    Failed,
    TransientFailure,
    Closed,
    /// <summary>
    /// Names the stages and the app use for the states above; Unavailable through Failed stay the
    /// failure range.
    /// </summary>
    NotAttempted = NotProbed,
    Uninitialized = NotProbed,
    Unloaded = NotProbed,
    Initializing = Probing,
    Loading = Probing,
    Ready = Available,
    Active = Available,
    Runtime = Available,
    Unavailable = NotInstalled,
    ModelNotFound = NotInstalled,
    GpuUnavailable = NoGpu,
    UnsupportedGeometry = UnsupportedResolution,
    Unsupported = UnsupportedResolution,
    Faulted = Failed,
    Error = Failed,
    Stopped = Closed,
}

/// <summary>背景填充方式。</summary>
public enum BackgroundFillMode
{
    Transparent,
    Blur,
    Image,
    SolidColor,
}

/// <summary>背景移除质量档位。</summary>
public enum BackgroundRemovalQuality
{
    Fast,
    Balanced,
    Best,
    Performance = Fast,
    Quality = Best,
}

/// <summary>
/// GPU D3D11 shared-texture 相机效果处理的结果分类。
/// </summary>
public enum GpuD3D11CameraEffectStatus
{
    /// <summary>
    /// NotReady is the default value of this enum, so a zeroed result reports not ready rather than
    /// success.
    /// </summary>
    NotReady,
    Produced,
    Reused,
    Disabled,
    Failed,
    Passthrough,
    Reconfiguring,
    PortableFallbackRequired,
    Closed,
    Success = Produced,
    SkippedStaleMask = Reused,
}

/// <summary>
/// 最新 GPU D3D11 共享纹理相机效果打开结果的诊断分类。
/// </summary>
public enum GpuD3D11CameraEffectDiagnostic
{
    /// <summary>
    /// None is the default, so a result with no failure recorded carries no diagnostic.
    /// </summary>
    None,
    InvalidRequest,
    StageNotReady,
    StageDisposed,
    D3D11InteropInitializationFailed,
    D3D11InputMapFailed,
    D3D11InputTransferFailed,
    D3D11InputUnmapFailed,
    InferenceFailed,
    D3D11OutputMapFailed,
    D3D11OutputTransferFailed,
    D3D11OutputUnmapFailed,
    AcceptedD3D11Input,
    UnsupportedInput,
    RejectedDefaultDevice,
    UnavailableFeature11_1,
    ReflectionFailed,
    ProviderCapacityExceeded,
    RetiredWithoutInference,
    StaleOutput,
    StaleResources,
    VersionOverflow,
    StageClosed,
    RegisterResource = D3D11InteropInitializationFailed,
    MapInput = D3D11InputMapFailed,
    TransferInput = D3D11InputTransferFailed,
    UnmapInput = D3D11InputUnmapFailed,
    Run = InferenceFailed,
    MapOutput = D3D11OutputMapFailed,
    TransferOutput = D3D11OutputTransferFailed,
    UnmapOutput = D3D11OutputUnmapFailed,
}
