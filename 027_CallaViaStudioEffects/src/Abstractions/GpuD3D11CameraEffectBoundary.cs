/*
 * Declares the D3D11 shared-texture effect boundary: two stage interfaces, one returning
 * GpuD3D11CameraEffectResult and one returning the frame result record, each also taking a device
 * generation to release, plus the status and diagnostic enums the frame result carries.
 */
namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>
/// Status gives the outcome class and Diagnostic the finer cause; NativeStatus and Detail carry
/// extra failure information, and OutputVersion and SourceFrameVersion carry version numbers for
/// the output and its source frame.
/// </summary>
public readonly record struct GpuD3D11CameraFrameEffectResult(
    GpuD3D11CameraFrameEffectStatus Status,
    GpuD3D11CameraFrameEffectDiagnostic Diagnostic,
    int NativeStatus,
    string? Detail,
    long OutputVersion,
    long SourceFrameVersion,
    int Width,
    int Height);

public interface IGpuD3D11CameraEffectStage
{
    GpuD3D11CameraEffectResult ProcessGpuD3D11(
        in GpuD3D11CameraEffectRequest request);

    void ReleaseGpuD3D11Device(long deviceGeneration);
}

public interface IGpuD3D11CameraFrameEffectStage
{
    GpuD3D11CameraFrameEffectResult ProcessGpuD3D11Frame(
        in GpuD3D11CameraFrameEffectRequest request);

    void ReleaseGpuD3D11Device(long deviceGeneration);
}

public enum GpuD3D11CameraFrameEffectStatus
{
    NotReady,
    Produced,
    Reused,
    Disabled,
    Failed,
    NeedsOutputFrame,
    Skipped,
    Unavailable,
    /// <summary>
    /// Alias members share values with the members above, so Processed == Produced and a switch
    /// cannot list both as case labels; which name ToString prints for a shared value is not
    /// defined.
    /// </summary>
    Processed = Produced,
    CachedOutput = Reused,
    SkippedDisabled = Disabled,
    Faulted = Failed,
}

public enum GpuD3D11CameraFrameEffectDiagnostic
{
    None,
    InvalidRequest,
    StageNotReady,
    StageDisposed,
    StaleSourceFrame,
    D3D11InteropInitializationFailed,
    D3D11InputMapFailed,
    D3D11InputTransferFailed,
    D3D11InputUnmapFailed,
    InferenceFailed,
    D3D11OutputMapFailed,
    D3D11OutputTransferFailed,
    D3D11OutputUnmapFailed,
    SynchronizeFailed,
    NativeCallUnavailable,
    ResetFailed,
    UnsupportedResolution,
    InvalidInput,
    LifecycleGate,
    OneFrameBudgetTimeout,
    Initializing,
    NotApplicable,
    Disabled,
    StageInactive,
    UnborrowedInput,
    InputVersionMismatch,
    DeviceRetired,
    ProviderBusy,
    ResourceChanged,
    ResourceInvalid,
    VersionInvalid,
    Fault,
    Cancelled,
    Unsupported,
    /// <summary>
    /// Aliases such as InferenceExecutionFailed and EffectRunFailed both equal InferenceFailed, so
    /// reporting code sees one value for either name.
    /// </summary>
    Disposed = StageDisposed,
    StaleFrameGeneration = StaleSourceFrame,
    RegistrationFailed = D3D11InteropInitializationFailed,
    InputMapFailed = D3D11InputMapFailed,
    InputConversionFailed = D3D11InputTransferFailed,
    InputUnmapFailed = D3D11InputUnmapFailed,
    EffectRunFailed = InferenceFailed,
    InferenceExecutionFailed = InferenceFailed,
    OutputMapFailed = D3D11OutputMapFailed,
    OutputConversionFailed = D3D11OutputTransferFailed,
    OutputUnmapFailed = D3D11OutputUnmapFailed,
    DeviceSynchronizationFailed = SynchronizeFailed,
    UnsupportedGeometry = UnsupportedResolution,
}
