/*
 * Defines GPU-to-D3D11 AI mask production as a configuration version, a Process call that maps a
 * request to a result, and release of a device generation, plus two enums of status and diagnostic
 * values.
 */
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Abstraction for native GPU-to-D3D11 AI mask production.
/// </summary>
public interface IGpuD3D11AiMaskProcessor
{
    long ConfigurationVersion { get; }

    GpuD3D11AiMaskProcessResult Process(in GpuD3D11AiMaskProcessRequest request);

    void ReleaseDevice(long deviceGeneration);
}

/// <summary>
/// Members have no explicit values and so number from 0 in declaration order, making NotReady the
/// default of an unset field; inserting or reordering members renumbers every later one.
/// </summary>
public enum GpuD3D11AiMaskProcessStatus
{
    NotReady,
    Produced,
    Reused,
    Disabled,
    Failed,
    None,
    Processed,
    Pending,
    Ready,
    Closed,
    TemporarySkip,
    Reconfiguring,
    PortableFallbackRequired,
}

/// <summary>
/// None is 0 and therefore the default; appending keeps earlier numbers stable.
/// </summary>
public enum GpuD3D11AiMaskDiagnostic
{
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
    InvalidInput,
    MaskNotReady,
    ProviderCapacityExceeded,
    ReflectionFailed,
    RejectedDefaultDevice,
    ResourceAllocationFailed,
    RetiredWithoutInference,
    StageClosed,
    StaleOutput,
    StaleResources,
    UnavailableFeature11_1,
    VersionOverflow,
}
