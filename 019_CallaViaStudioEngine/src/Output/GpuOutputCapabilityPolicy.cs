/*
 * Decides whether a GPU video output may go ahead. When it may not, it throws a capability
 * exception that carries a diagnostic record of the stage, the capability, the frame geometry, the
 * pixel rate and any native error codes. Each policy check first validates its arguments and
 * computes width × height × fps. It then compares that rate with the 4K60 and 8K30 thresholds, or
 * checks request and availability flags. A GpuOutputNativeFailureException passed back in as the
 * failure supplies its codes for any arguments the caller left null. A separate struct checks that
 * hardware-positioned audio packets follow one another without gaps.
 */
using System;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Names the capability recorded in a diagnostic; the policy methods below use SharedNv12Surface,
/// HardwareEncoder and RuntimeBitrateReconfigure.
/// </summary>
public enum GpuOutputCapability
{
    SharedNv12Surface,
    HardwareEncoder,
    RallyPointFence,
    Flushless,
    TimingPrecision,
    BitstreamOutput,
    EncoderCompletionSync,
    RuntimeBitrateReconfigure,
    HardwareDeviceOrSurface,
    HardwareVideoEncoder,
}

/// <summary>
/// Names the step at which a capability check failed; EnsureSharedSurface takes it from its caller,
/// while the other checks fix it to EncoderOpen or RuntimeBitrateReconfigure.
/// </summary>
public enum GpuOutputTransactionStage
{
    SharedSurfaceOpen,
    EncoderOpen,
    EncoderHeader,
    RallyPointOpen,
    RallyPointSignal,
    RallyPointRetire,
    TimingDependency,
    BitstreamOpen,
    EncoderCompletionPoll,
    RuntimeBitrateReconfigure,
    SurfaceCopy,
    FrameFlush,
    Start,
    Commit,
    Publish,
}

/// <summary>
/// Evidence attached to GpuOutputCapabilityException; nullable fields are left out of the message
/// when null or, for the strings, blank.
/// </summary>
public sealed record GpuOutputCapabilityDiagnostic(
    string OutputKind,
    GpuOutputTransactionStage Stage,
    GpuOutputCapability Capability,
    int Width,
    int Height,
    int Fps,
    long PixelRate,
    string? EncoderBackend = null,
    string? AdapterIdentity = null,
    int? RawHResult = null,
    int? DeviceRemovedReasonHResult = null,
    int? FfmpegErrorCode = null);

/// <summary>
/// Wraps a failed native call so that its HRESULT, device-removed reason and FFmpeg error code
/// travel with the exception and can later be merged into a capability diagnostic.
/// </summary>
public sealed class GpuOutputNativeFailureException : Exception
{
    /// <summary>
    /// The message is built in the base-constructor call, so the argument checks in CreateMessage
    /// throw before this body runs.
    /// </summary>
    public GpuOutputNativeFailureException(
        string operation,
        string detail,
        int? rawHResult,
        int? deviceRemovedReasonHResult,
        Exception? innerException = null,
        int? ffmpegErrorCode = null) :
        base(CreateMessage(operation, detail, rawHResult, deviceRemovedReasonHResult, ffmpegErrorCode),
            innerException)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        Operation = operation;
        RawHResult = rawHResult;
        DeviceRemovedReasonHResult = deviceRemovedReasonHResult;
        FfmpegErrorCode = ffmpegErrorCode;
    }

    /// <summary>A failure with no HRESULT or device-removed reason to report.</summary>
    public GpuOutputNativeFailureException(
        string operation,
        string detail,
        Exception? innerException = null,
        int? ffmpegErrorCode = null)
        : this(operation, detail, null, null, innerException, ffmpegErrorCode)
    {
    }

    public string Operation { get; }
    public int? RawHResult { get; }
    public int? DeviceRemovedReasonHResult { get; }
    public int? FfmpegErrorCode { get; }

    private static string CreateMessage(
        string operation,
        string detail,
        int? rawHResult,
        int? deviceRemovedReasonHResult,
        int? ffmpegErrorCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        // Absent codes print as unavailable, so the message always has the same fields; HRESULTs
        // print as eight hex digits (for example, -1 becomes 0xFFFFFFFF) and the FFmpeg code
        // prints in decimal.
        return $"{operation} failed: {detail}; " +
               $"operationHRESULT={(rawHResult is { } raw ? $"0x{raw:X8}" : "unavailable")}; " +
               $"deviceRemovedReason={(deviceRemovedReasonHResult is { } reason ? $"0x{reason:X8}" : "unavailable")}; " +
               $"ffmpeg={(ffmpegErrorCode is { } ffmpeg ? ffmpeg.ToString() : "unavailable")}.";
    }
}

/// <summary>
/// Derives from NotSupportedException, so handlers for that type also catch a missing GPU
/// capability; the full diagnostic stays available as a property.
/// </summary>
public sealed class GpuOutputCapabilityException : NotSupportedException
{
    public GpuOutputCapabilityException(
        GpuOutputCapabilityDiagnostic diagnostic,
        string detail,
        Exception? innerException = null) :
        base(CreateMessage(diagnostic, detail), innerException)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        Diagnostic = diagnostic;
    }

    public GpuOutputCapabilityDiagnostic Diagnostic { get; }

    private static string CreateMessage(GpuOutputCapabilityDiagnostic diagnostic, string detail)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        // Evidence is appended only for values that are present, and each entry starts with a
        // comma so it follows pixelRate directly.
        var evidence = string.Empty;
        if (diagnostic.RawHResult is { } raw)
            evidence += $", operationHRESULT=0x{raw:X8}";
        if (diagnostic.DeviceRemovedReasonHResult is { } reason)
            evidence += $", deviceRemovedReason=0x{reason:X8}";
        if (diagnostic.FfmpegErrorCode is { } ffmpeg)
            evidence += $", ffmpeg={ffmpeg}";
        if (!string.IsNullOrWhiteSpace(diagnostic.EncoderBackend))
            evidence += ", encoderBackend=" + diagnostic.EncoderBackend;
        if (!string.IsNullOrWhiteSpace(diagnostic.AdapterIdentity))
            evidence += ", adapter=" + diagnostic.AdapterIdentity;
        // For example, a 7680x4320 output at 30 fps gives "<kind> 7680x4320@30 cannot continue"
        // with pixelRate 995,328,000; the digit grouping follows the current culture.
        return $"{diagnostic.OutputKind} {diagnostic.Width}x{diagnostic.Height}@{diagnostic.Fps} " +
               $"cannot continue: capability={diagnostic.Capability}, stage={diagnostic.Stage}, " +
               $"pixelRate={diagnostic.PixelRate:N0}{evidence}. {detail}";
    }
}

public static class GpuOutputCapabilityPolicy
{
    /// <summary>
    /// Equals 497,664,000 pixels per second; EnsureSharedSurface uses it only when hardware
    /// encoding was selected.
    /// </summary>
    public const long FourK60PixelRate = 3840L * 2160L * 60L;
    /// <summary>
    /// Equals 995,328,000 pixels per second, exactly twice FourK60PixelRate; at or above it, both a
    /// hardware encoder and a shared surface are mandatory.
    /// </summary>
    public const long EightK30PixelRate = 7680L * 4320L * 30L;

    /// <summary>
    /// Throws only when the pixel rate is at least 8K30 and no hardware encoder is active; below
    /// that threshold, a CPU encoder is accepted whatever the flag says.
    /// </summary>
    public static void EnsureHardwareEncoder(
        string outputKind,
        int width,
        int height,
        int fps,
        bool hardwareEncoderActive,
        Exception? failure = null,
        string? encoderBackend = null,
        string? adapterIdentity = null,
        int? rawHResult = null,
        int? deviceRemovedReasonHResult = null,
        int? ffmpegErrorCode = null)
    {
        // Codes carried by a native failure fill only the arguments left null, so codes passed
        // explicitly take precedence.
        if (failure is GpuOutputNativeFailureException nativeFailure)
        {
            rawHResult ??= nativeFailure.RawHResult;
            deviceRemovedReasonHResult ??= nativeFailure.DeviceRemovedReasonHResult;
            ffmpegErrorCode ??= nativeFailure.FfmpegErrorCode;
        }
        // Validation runs before the early return, so bad geometry throws even when the encoder
        // check itself would pass.
        var pixelRate = ValidateAndGetPixelRate(outputKind, width, height, fps);
        if (pixelRate < EightK30PixelRate || hardwareEncoderActive)
            return;

        var diagnostic = new GpuOutputCapabilityDiagnostic(
            outputKind,
            GpuOutputTransactionStage.EncoderOpen,
            GpuOutputCapability.HardwareEncoder,
            width,
            height,
            fps,
            pixelRate,
            encoderBackend,
            adapterIdentity,
            rawHResult,
            deviceRemovedReasonHResult,
            ffmpegErrorCode);
        throw new GpuOutputCapabilityException(
            diagnostic,
            "A final hardware encoder and zero-copy GPU path are required; the opened encoder fell back to CPU.",
            failure);
    }

    /// <summary>
    /// Throws when no shared surface is active and any of three demands holds: the output layout
    /// needs it, hardware selection was made at 4K60 or above, or the pixel rate is at least 8K30.
    /// </summary>
    public static void EnsureSharedSurface(
        string outputKind,
        int width,
        int height,
        int fps,
        bool sharedSurfaceActive,
        Exception? failure = null,
        bool requiredByOutputLayout = false,
        bool requiredByHardwareSelection = false,
        GpuOutputTransactionStage stage = GpuOutputTransactionStage.SharedSurfaceOpen,
        string? encoderBackend = null,
        string? adapterIdentity = null,
        int? rawHResult = null,
        int? deviceRemovedReasonHResult = null,
        int? ffmpegErrorCode = null)
    {
        if (failure is GpuOutputNativeFailureException nativeFailure)
        {
            rawHResult ??= nativeFailure.RawHResult;
            deviceRemovedReasonHResult ??= nativeFailure.DeviceRemovedReasonHResult;
            ffmpegErrorCode ??= nativeFailure.FfmpegErrorCode;
        }
        var pixelRate = ValidateAndGetPixelRate(outputKind, width, height, fps);
        var requiredBySelectedHardwarePipeline =
            requiredByHardwareSelection && pixelRate >= FourK60PixelRate;
        // Because && binds tighter than ||, an active surface always returns; otherwise the method
        // returns only when none of the three demands applies. For example, 1920x1080 at 60 fps is
        // 124,416,000, which is below 4K60, so it returns even with hardware selection set.
        if (!requiredByOutputLayout &&
            !requiredBySelectedHardwarePipeline &&
            pixelRate < EightK30PixelRate ||
            sharedSurfaceActive)
        {
            return;
        }

        var diagnostic = new GpuOutputCapabilityDiagnostic(
            outputKind,
            stage,
            GpuOutputCapability.SharedNv12Surface,
            width,
            height,
            fps,
            pixelRate,
            encoderBackend,
            adapterIdentity,
            rawHResult,
            deviceRemovedReasonHResult,
            ffmpegErrorCode);
        throw new GpuOutputCapabilityException(
            diagnostic,
            requiredByOutputLayout
                ? "An active shared NV12 zero-copy surface is required because the output layout cannot use the canvas-sized CPU readback; compositor/encoder surface setup is unavailable."
                : requiredBySelectedHardwarePipeline
                    ? "An active shared NV12 zero-copy surface is required because hardware encoding was selected for a 4K60-class output; silent full-frame CPU readback is not an authorized fallback."
                    : "An active shared NV12 zero-copy surface is required; compositor/encoder surface setup is unavailable.",
            failure);
    }

    /// <summary>
    /// Throws only when reconfiguration is requested but unavailable; the diagnostic records an
    /// FFmpeg code if one is given, but no HRESULTs.
    /// </summary>
    public static void EnsureRuntimeBitrateReconfiguration(
        string outputKind,
        int width,
        int height,
        int fps,
        bool requested,
        bool available,
        string? encoderBackend = null,
        string? adapterIdentity = null,
        int? ffmpegErrorCode = null,
        string? unavailableReason = null)
    {
        var pixelRate = ValidateAndGetPixelRate(outputKind, width, height, fps);
        if (!requested || available)
            return;

        var diagnostic = new GpuOutputCapabilityDiagnostic(
            outputKind,
            GpuOutputTransactionStage.RuntimeBitrateReconfigure,
            GpuOutputCapability.RuntimeBitrateReconfigure,
            width,
            height,
            fps,
            pixelRate,
            encoderBackend,
            adapterIdentity,
            FfmpegErrorCode: ffmpegErrorCode);
        throw new GpuOutputCapabilityException(
            diagnostic,
            "Runtime bitrate reconfiguration was requested, but the opened encoder has no verified backend controller. " +
            (string.IsNullOrWhiteSpace(unavailableReason) ? string.Empty : unavailableReason.Trim() + " ") +
            "Streaming was stopped before network connect/header.");
    }

    /// <summary>
    /// Rejects a blank kind and any non-positive size or rate. The product uses checked long
    /// arithmetic, so int.MaxValue in all three throws OverflowException instead of wrapping.
    /// </summary>
    private static long ValidateAndGetPixelRate(
        string outputKind,
        int width,
        int height,
        int fps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputKind);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fps);
        return checked((long)width * height * fps);
    }
}

/// <summary>
/// Timestamp continuity check for hardware-positioned audio packets.
/// NativePacketFrameCount and OutputPacketFrameCount are constant while
/// PacketFrameOffset advances.
/// </summary>
internal struct HardwareAudioPacketContinuity
{
    /// <summary>
    /// _hasPacket stays false until the first hardware-positioned packet is accepted; the other
    /// fields describe the last accepted packet and the output offset expected next.
    /// </summary>
    private bool _hasPacket;
    private long _packetSequence;
    private ulong _devicePositionFrames;
    private int _nativePacketFrameCount;
    private int _nativeSampleRate;
    private int _outputPacketFrameCount;
    private int _nextOutputFrameOffset;

    /// <summary>
    /// Assigning default clears every field, so the next hardware packet must start again at offset
    /// 0.
    /// </summary>
    internal void Reset() => this = default;

    /// <summary>
    /// Returns false for a discontinuous or inconsistent packet and changes no state in that case;
    /// continuesHardwareFrames is true only when the packet follows one already accepted.
    /// </summary>
    internal bool TryAdvance(AudioPacketTiming packet, int outputSampleRate, out bool continuesHardwareFrames)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputSampleRate);
        continuesHardwareFrames = false;
        // A packet timed by anything other than the hardware position is accepted, but it breaks
        // the chain, so the next hardware packet starts fresh.
        if (packet.Authority != AudioTimestampAuthority.HardwarePosition)
        {
            Reset();
            return true;
        }

        var outputPacketFrameCount = packet.OutputPacketFrameCount;
        // A zero output count is replaced by the native count only when the native and output
        // rates match; otherwise it stays zero and is rejected below.
        if (outputPacketFrameCount == 0 &&
            packet.NativeSampleRate == outputSampleRate)
        {
            outputPacketFrameCount = packet.NativePacketFrameCount;
        }
        // The chunk must fit in the rest of the output packet. For example, an output count of 480
        // at offset 400 allows at most 80 frames.
        if (packet.NativePacketFrameCount <= 0 ||
            packet.NativeSampleRate <= 0 ||
            outputPacketFrameCount <= 0 ||
            packet.PacketFrameOffset < 0 ||
            packet.FrameCount > outputPacketFrameCount - packet.PacketFrameOffset)
        {
            return false;
        }

        var newPacket = !_hasPacket || packet.PacketSequence != _packetSequence;
        if (!_hasPacket)
        {
            // The first packet after construction or Reset must be read from its start.
            if (packet.PacketFrameOffset != 0)
                return false;
        }
        else if (!newPacket)
        {
            // A further chunk of the same packet must repeat its fields and begin exactly where
            // the previous chunk ended.
            if (packet.DevicePositionFrames != _devicePositionFrames ||
                packet.NativePacketFrameCount != _nativePacketFrameCount ||
                packet.NativeSampleRate != _nativeSampleRate ||
                outputPacketFrameCount != _outputPacketFrameCount ||
                packet.PacketFrameOffset != _nextOutputFrameOffset)
            {
                return false;
            }
            continuesHardwareFrames = true;
        }
        else
        {
            // A new packet needs all of the following: the previous one fully consumed, a sequence
            // exactly one higher, offset 0, an unchanged native rate, and a device position
            // advanced by the previous native frame count. For example, sequence 5 at position
            // 1000 with 480 native frames must be followed by sequence 6 at 1480. The MaxValue
            // checks reject wrap-around.
            if (_nextOutputFrameOffset != _outputPacketFrameCount ||
                _packetSequence == long.MaxValue ||
                packet.PacketSequence != _packetSequence + 1 ||
                packet.PacketFrameOffset != 0 ||
                packet.NativeSampleRate != _nativeSampleRate ||
                ulong.MaxValue - _devicePositionFrames <
                (ulong)_nativePacketFrameCount ||
                (long)packet.DevicePositionFrames !=
                (long)_devicePositionFrames + _nativePacketFrameCount)
            {
                return false;
            }
            continuesHardwareFrames = true;
        }

        // The earlier fit test already keeps this sum within the output packet count.
        var nextFrameOffset = checked(
            packet.PacketFrameOffset + packet.FrameCount);
        // Only a new packet replaces the stored header fields; a continuation just moves the
        // expected offset forward.
        if (newPacket)
        {
            _hasPacket = true;
            _packetSequence = packet.PacketSequence;
            _devicePositionFrames = packet.DevicePositionFrames;
            _nativePacketFrameCount = packet.NativePacketFrameCount;
            _nativeSampleRate = packet.NativeSampleRate;
            _outputPacketFrameCount = outputPacketFrameCount;
            _nextOutputFrameOffset = nextFrameOffset;
        }
        else
        {
            _nextOutputFrameOffset = nextFrameOffset;
        }
        return true;
    }
}
