/*
 * Declares the submission side of a shared D3D11 video encoder and two enums that classify an
 * encoder failure by kind of error and by the step that failed. TryAdmitProgram turns program
 * metadata into the Nv12FrameMetadata that Submit takes, and TryAdmitSurface checks an actual
 * surface descriptor. Each Try method reports a refusal through a GpuFrameSubmissionResult out
 * parameter.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;

internal interface ID3D11SharedVideoEncoderSubmissionBackend
{
    bool RequiresCanonicalNv12Surface { get; }

    bool TryAdmitProgram(
        GpuProgramFrameMetadata program,
        out Nv12FrameMetadata outputRequest,
        out GpuFrameSubmissionResult rejection);

    bool TryAdmitSurface(VideoSurfaceDescriptor actual, out GpuFrameSubmissionResult rejection);

    GpuFrameSubmissionResult Submit(
        Nv12FrameMetadata frame,
        OutputFrameSpan? presentation);

    /// <summary>
    /// Asks for a keyframe at the given source generation or any later one, not necessarily on the
    /// very next frame.
    /// </summary>
    void RequestKeyframeAtOrAfter(long sourceGeneration);

    void ReportNv12PipelineFailure(Nv12PipelineFailure failure);
}

internal enum EncoderFailureDomain
{
    None,
    Invariant,
    KeyedMutexHResult,
    FFmpeg,
    Managed,
}

internal enum EncoderFailureOperation
{
    None,
    EncoderState,
    AcquireKeyedMutex,
    TransferLease,
    AllocateHwFrame,
    TransferHwFrame,
    MapQsvFrame,
    CopyResource,
    ReleaseKeyedMutex,
    MakeSoftwareFrameWritable,
}
