/*
 * Models a leased D3D11 camera frame: a lease identity and read-access record, each with an
 * IsValid check, a disposable hold that asks the frame's owner to retain the read and releases it
 * on dispose, and the clock provenance a frame observed. TryAcquire needs a valid frame whose
 * owner also implements ICameraD3D11FrameRetainer. The hold keeps the frame the retainer returns,
 * and Dispose exits the read by that frame's identity.
 */
using System;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

public readonly record struct CameraD3D11FrameLeaseIdentity(
    long LeaseToken,
    long OwnerGeneration,
    int AdmissionSlot,
    long ResourceGeneration)
{
    /// <summary>
    /// All four parts must be set: token and both generations strictly positive, slot zero or
    /// above, so a default identity is invalid.
    /// </summary>
    public bool IsValid =>
        LeaseToken > 0 &&
        OwnerGeneration > 0 &&
        AdmissionSlot >= 0 &&
        ResourceGeneration > 0;
}

public readonly record struct CameraD3D11FrameReadAccess(
    IntPtr TexturePointer,
    int ArraySlice,
    int Width,
    int Height,
    long PresentationTimestampNs,
    long FrameVersion,
    bool IsFullRange,
    bool IsBt709,
    long DecoderGeneration,
    long DeviceEpoch,
    long DecoderAdapterLuid,
    ICameraD3D11FrameLeaseOwner Owner,
    CameraD3D11FrameLeaseIdentity Identity,
    CameraGpuPathTelemetry Telemetry)
{
    public VideoRotation Rotation { get; init; }
    public CameraFrameTiming Timing { get; init; } = default;
    internal IntPtr NativeOwnerPointer { get; init; } = IntPtr.Zero;

    /// <summary>
    /// Timestamp, rotation and Timing are not checked, so a frame with default timing can still be
    /// valid.
    /// </summary>
    public bool IsValid =>
        TexturePointer != IntPtr.Zero &&
        ArraySlice >= 0 &&
        Width > 0 &&
        Height > 0 &&
        FrameVersion > 0 &&
        DecoderGeneration > 0 &&
        DeviceEpoch > 0 &&
        DecoderAdapterLuid != 0 &&
        Owner is not null &&
        Identity.IsValid;
}

internal readonly struct CameraD3D11GpuFrameHold : IDisposable
{
    private CameraD3D11GpuFrameHold(in CameraD3D11FrameReadAccess frame)
    {
        Frame = frame;
    }

    public CameraD3D11FrameReadAccess Frame { get; }
    public bool IsValid => Frame.IsValid;

    internal static bool TryValidate(
        in CameraD3D11FrameReadAccess frame,
        out CameraD3D11FrameRetentionFailure failure)
    {
        // Failure is set before each check so a false return names the stage that failed; past the
        // owner check, the retainer's own failure value replaces it.
        failure = CameraD3D11FrameRetentionFailure.InvalidFrame;
        if (!frame.IsValid)
        {
            return false;
        }

        failure = CameraD3D11FrameRetentionFailure.UnsupportedOwner;
        return frame.Owner is ICameraD3D11FrameRetainer retainer &&
               retainer.TryValidateD3D11FrameRead(in frame, out failure);
    }

    public static bool TryAcquire(
        in CameraD3D11FrameReadAccess frame,
        out CameraD3D11GpuFrameHold hold,
        out CameraD3D11FrameRetentionFailure failure)
    {
        hold = default;
        failure = CameraD3D11FrameRetentionFailure.InvalidFrame;
        if (!frame.IsValid)
        {
            return false;
        }

        failure = CameraD3D11FrameRetentionFailure.UnsupportedOwner;
        if (frame.Owner is not ICameraD3D11FrameRetainer retainer)
        {
            return false;
        }

        if (!retainer.TryRetainD3D11FrameRead(in frame, out var retained, out failure))
        {
            return false;
        }

        // Wraps the retainer's returned frame, not the caller's argument.
        hold = new CameraD3D11GpuFrameHold(in retained);
        return true;
    }

    public void Dispose()
    {
        var identity = Frame.Identity;
        // A default hold has a null Owner, so disposing it does nothing.
        Frame.Owner?.ExitD3D11FrameRead(in identity);
    }
}

/// <summary>
/// Carries the clock provenance that a frame actually observed.
/// </summary>
public readonly record struct CameraFrameTiming(
    long SourceTimestampNs,
    long CaptureClockNs,
    long CaptureQpc,
    long CallbackEnterQpc,
    long PublishQpc,
    CameraClockKind ClockKind,
    CameraTimestampConfidence Confidence,
    long Epoch,
    long UncertaintyNs)
{
    /// <summary>
    /// Only epoch and the two QPC values decide validity; publish time and confidence do not.
    /// </summary>
    public bool IsValid => Epoch > 0 && CaptureQpc > 0 && CallbackEnterQpc > 0;

    public bool HasCalibratedCaptureTime =>
        IsValid && Confidence != default(CameraTimestampConfidence);

    /// <summary>
    /// The with expression returns a copy that differs only in PublishQpc.
    /// </summary>
    public CameraFrameTiming PublishedAt(long qpc) => this with { PublishQpc = qpc };

    /// <summary>
    /// The arrival QPC fills both capture and callback entry, so ArrivalOnly(pts, 0, 1) is invalid
    /// while ArrivalOnly(pts, 5, 1) is valid.
    /// </summary>
    public static CameraFrameTiming ArrivalOnly(long ptsNs, long arrival, long epoch) => new(
        ptsNs, CaptureClockNs: 0L, CaptureQpc: arrival, CallbackEnterQpc: arrival, PublishQpc: 0L,
        CameraClockKind.HostArrivalOnly, CameraTimestampConfidence.ArrivalOnly, epoch, UncertaintyNs: 0L);
}
