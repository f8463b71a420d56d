/*
 * Declares the contracts for WASAPI audio capture. A session factory opens a native session for an
 * endpoint identity and hands it a stop event, a generation counter and an evidence accumulator.
 * The session exposes its capture format plus Start, Run and Stop. Run delivers raw bytes together
 * with that format and packet timing to a WasapiPacketHandler. The capture source surface instead
 * raises PacketReady with float samples. It reports failure through CaptureFaulted as a
 * WasapiCaptureUnavailableException.
 */
using System.Runtime.ExceptionServices;
using System.Threading;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal delegate void AudioPacketReadyHandler(ReadOnlySpan<float> samples, in AudioPacketTiming timing);

internal delegate void WasapiFormatHandler(WasapiCaptureFormat format);

/// <summary>
/// Data is raw bytes, not samples, so the handler must read them according to the
/// WasapiCaptureFormat passed alongside.
/// </summary>
internal delegate void WasapiPacketHandler(ReadOnlySpan<byte> data, WasapiCaptureFormat format, in AudioPacketTiming timing);

internal delegate void WasapiStreamBoundaryHandler();

internal interface IWasapiAudioCaptureSource : IDisposable
{
    AudioEndpointIdentity Identity { get; }

    bool IsCapturing { get; }

    WasapiCaptureFormat CaptureFormat { get; }

    WasapiNativeCaptureEvidenceSnapshot NativeCaptureEvidence { get; }

    double Volume { get; set; }

    event AudioPacketReadyHandler? PacketReady;

    event Action<WasapiCaptureUnavailableException>? CaptureFaulted;

    void Start();
}

internal interface IWasapiNativeCaptureSessionFactory
{
    IWasapiNativeCaptureSession Open(
        AudioEndpointIdentity identity,
        EventWaitHandle stopEvent,
        WasapiGenerationCounter generationCounter,
        WasapiNativeCaptureEvidenceAccumulator nativeEvidence);
}

internal interface IWasapiNativeCaptureSession : IDisposable
{
    WasapiCaptureFormat Format { get; }

    void Start();

    void Run(WasapiPacketHandler packetHandler);

    void Stop();
}

[Flags]
internal enum WasapiAudioClientStreamFlags : uint
{
    None = 0,
    /// <summary>
    /// These bits mirror the Windows AUDCLNT_STREAMFLAGS_LOOPBACK and
    /// AUDCLNT_STREAMFLAGS_EVENTCALLBACK values, so Loopback | EventCallback is 0x00060000.
    /// </summary>
    Loopback = 0x00020000,
    EventCallback = 0x00040000,
}

internal enum WasapiCaptureFailureReason
{
    EndpointUnavailable,
    EndpointIdentityMismatch,
    EndpointDirectionMismatch,
    DeviceInvalidated,
    UnsupportedFormat,
    NativeCallFailed,
    UnexpectedSuccessStatus,
    WorkerStartupTimeout,
    WorkerStoppedUnexpectedly,
    FatalRuntimeFailure,
    DeviceRemoved,
}

internal enum WasapiDataFlow
{
    Render,
    Capture,
}

internal enum WasapiProcessLoopbackMode
{
    IncludeTargetProcessTree,
    ExcludeTargetProcessTree,
}

internal enum WasapiSampleEncoding
{
    Pcm,
    IeeeFloat,
}

internal enum ApplicationAudioResolutionStatus
{
    NotRunning,
    Resolved,
    Ambiguous,
    InvalidSnapshot,
    MetadataUnavailable,
}
