/*
 * Defines GPU camera denoising over imported input textures as a configuration version, a Process
 * call that maps a request to a result, release of a device generation, and disposal through
 * IDisposable, with two enums of status and diagnostic values.
 */
using System;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Abstraction for native GPU camera denoise over imported external input textures.
/// </summary>
public interface IGpuD3D11CameraDenoiseProcessor : IDisposable
{
    long ConfigurationVersion { get; }

    GpuD3D11CameraDenoiseResult Process(in GpuD3D11CameraDenoiseRequest request);

    void ReleaseDevice(long deviceGeneration);
}

/// <summary>
/// Values number from 0 in declaration order, so NotReady is the default of an unset field;
/// inserting or reordering members renumbers every later one.
/// </summary>
public enum GpuD3D11CameraDenoiseStatus
{
    NotReady,
    Produced,
    Reused,
    Disabled,
    Failed,
    Processed,
    ReusePreviousOutput,
    Unavailable,
    Disposed,
}

/// <summary>
/// None is 0 and thus the default diagnostic.
/// </summary>
public enum GpuD3D11CameraDenoiseDiagnostic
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
    ProviderUnavailable,
    Cancelled,
    DeviceRetired,
    Disabled,
    Disposed,
    Fault,
    Initializing,
    InputVersionMismatch,
    InvalidInput,
    NotApplicable,
    ProviderBusy,
    ResourceChanged,
    ResourceInvalid,
    StageInactive,
    UnborrowedInput,
    Unexpected,
    Unsupported,
    VersionInvalid,
}
