/*
 * Declares the shared video encoder backend contract, its D3D11 variant, and the enums used around
 * surface return and the shared GPU device. A factory builds a backend from a
 * ResolvedVideoEncoderDescriptor. The backend is prepared and started asynchronously, stopped with
 * RequestStop or StopAsync, and disposed asynchronously. Through events it reports each encoded
 * packet, each completed generation number and any terminal failure. The D3D11 variant adds its
 * GPU sink, codec context address, presentation epoch, runtime snapshot and keyframe requests.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Core.Diagnostics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;

internal interface ISharedVideoEncoderBackend : IAsyncDisposable
{
    event Action<SharedEncodedVideoPacket> PacketEncoded;

    event Action<long> GenerationCompleted;

    event Action<Exception> TerminalFailure;

    Task PrepareAsync();

    Task StartAsync();

    /// <summary>
    /// Returns void while StopAsync returns a Task, so a caller can signal a stop without awaiting
    /// it.
    /// </summary>
    void RequestStop();

    Task StopAsync();
}

internal interface ISharedVideoEncoderBackendFactory
{
    ISharedVideoEncoderBackend Create(ResolvedVideoEncoderDescriptor descriptor);
}

internal interface ID3D11SharedVideoEncoderBackend : ISharedVideoEncoderBackend
{
    nint VideoCodecContextAddress { get; }

    long PresentationEpochTimestampNs { get; }

    D3D11SharedVideoEncoderGpuSink GpuSink { get; }

    D3D11SharedVideoEncoderRuntimeSnapshot GetRuntimeSnapshot();

    long GetOutputAttachmentActivationGeneration();

    void RequestKeyframe();

    void RequestKeyframeAtOrAfter(long sourceGeneration);
}

/// <summary>
/// Supplies a timestamp source and a backoff step, letting a wait loop be driven by injected
/// timing.
/// </summary>
internal interface ISharedSurfaceReturnTiming
{
    long GetTimestamp();

    void Backoff();
}

internal enum SharedSurfaceReturnStatus
{
    DeadlineExceeded,
    Returned,
    EpochInvalid,
    TerminalAbandoned,
    UnexpectedFailure,
}

internal enum SharedGpuDeviceAdapterKind
{
    Unknown,
    Physical,
    Warp,
    Software,
    Hardware,
}

internal enum SharedGpuDeviceCreationMode
{
    PreferHardware,
    WarpOnly,
}

internal enum SharedGpuDeviceTeardownStage
{
    ClearState,
    Flush,
    ReleaseContext,
    ReleaseDevice,
}
