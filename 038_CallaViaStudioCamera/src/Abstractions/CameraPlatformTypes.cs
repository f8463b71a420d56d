/*
 * Declares the shared types of the camera layer: enums for capture backends, decode and GPU
 * routes, retirement stages, reader milestones and frame rejection reasons, plus small records for
 * controls, CPU readbacks and audio packets. The [Flags] enums give each member its own bit so
 * members can be OR-combined. Several enums give two names to one value, so either spelling gives
 * the same number. The only logic is CameraControlDescriptor.CanWrite, which works out writability
 * from the descriptor's own fields.
 */
using System;
using System.Collections.Immutable;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Unknown and None are both 0, and Ffmpeg and FFmpeg are one value, so either spelling parses to
/// the same member and an unset field equals both Unknown and None.
/// </summary>
public enum CameraCaptureBackend { None, DirectShow, FFmpeg, V4L2, AVFoundation, DeckLink, MediaFoundation, Auto, Vfwcap, Unknown = None, Ffmpeg = FFmpeg }
/// <summary>
/// Unknown is 0, the empty set; a value of 3 means DirectShow | MediaFoundation.
/// </summary>
[Flags] public enum CameraNativeBackends { Unknown = 0, DirectShow = 1 << 0, MediaFoundation = 1 << 1 }
[Flags]
public enum CameraCaptureSettings
{
    None = 0, FpsMode = 1 << 0, ColorSpace = 1 << 1, ColorRange = 1 << 2,
    DecodeMode = 1 << 3, Buffering = 1 << 4, AutoRotation = 1 << 5,
    InputConnection = 1 << 6, CapturedAudioChannels = 1 << 7,
    SelectedAudioPair = 1 << 8,
    FrameRate = 1 << 9, Rotation = 1 << 10, Focus = 1 << 11, Exposure = 1 << 12,
    MirrorMode = 1 << 13, FormatFilter = 1 << 14, Resolution = 1 << 15, VideoInput = 1 << 16,
    VideoSignal = 1 << 17, AudioInput = 1 << 18, AudioChannels = 1 << 19, Options = 1 << 20,
    Debug = 1 << 21, State = 1 << 22, Telemetry = 1 << 23, Filters = 1 << 24,
    ColorCorrection = 1 << 25, ColorMetadata = 1 << 26, DecodePreference = 1 << 27,
    PixelFormat = 1 << 28, Vignetting = 1 << 29, WhiteBalance = 1 << 30,
    /// <summary>
    /// All ORs the 31 members from bit 0 to bit 30, giving 0x7FFFFFFF (int.MaxValue). The int
    /// backing leaves only bit 31, the sign bit, so a flag at 1 &lt;&lt; 31 would make values
    /// negative. A new member must also be added to All, or All will not include it.
    /// </summary>
    All = FpsMode | ColorSpace | ColorRange | DecodeMode | Buffering | AutoRotation |
        InputConnection | CapturedAudioChannels | SelectedAudioPair |
        FrameRate | Rotation | Focus | Exposure | MirrorMode | FormatFilter | Resolution |
        VideoInput | VideoSignal | AudioInput | AudioChannels | Options | Debug | State |
        Telemetry | Filters | ColorCorrection | ColorMetadata | DecodePreference | PixelFormat |
        Vignetting | WhiteBalance
}
public enum CameraDecodePreference { Auto, Software, Hardware, Cpu, Generic, HardwareOnly, RgbCpu }
/// <summary>
/// Because None is declared last it is 4, so a default-initialized value is DirectShow, not None.
/// </summary>
public enum CameraEncodedBackend { DirectShow, FFmpeg, MediaFoundation, D3D11Video, None }
public enum CameraCpuFrameWork
{
    Copy,
    PlanarRepack,
    Packed422ToNv12,
    SoftwareDecode,
    FfmpegGraph,
    DeviceToPoolCopy,
    PlaneSafetyClone,
    RawPublicationCopy,
    RingCopy,
    SoftwareDecodeCopy
}

/// <summary>
/// HostArrivalOnly is 0, so an unset clock kind means host arrival only; the alias names below add
/// no values, leaving five distinct ones.
/// </summary>
public enum CameraClockKind
{
    HostArrivalOnly,
    DirectShowSample,
    MediaFoundationSample,
    DeckLinkStream,
    DeckLinkHardware,
    // Other names of the same two sample clocks: DirectShow stamps frames on the monotonic QPC
    // stream clock, Media Foundation on QPC.
    Monotonic = DirectShowSample,
    Qpc = DirectShowSample,
    MediaFoundation = MediaFoundationSample,
    QueryPerformanceCounter = MediaFoundationSample
}

public enum CameraControlKind { Integer, Boolean, Menu }

[Flags]
public enum CameraControlFlags
{
    None = 0,
    Disabled = 1 << 0,
    ReadOnly = 1 << 1,
    Inactive = 1 << 2,
    Grabbed = 1 << 3,
    WriteOnly = 1 << 4,
    Volatile = 1 << 5
}

public sealed record CameraControlChoice(int Value, string Label);

public sealed record CameraControlDescriptor(
    uint Id,
    string Name,
    CameraControlKind Kind,
    int Minimum,
    int Maximum,
    int Step,
    int DefaultValue,
    int? CurrentValue,
    CameraControlFlags Flags,
    ImmutableArray<CameraControlChoice> Choices,
    int? ReadError)
{
    /// <summary>
    /// True only if a current value was read, no read error was recorded, and none of Disabled,
    /// ReadOnly, Inactive, Grabbed or WriteOnly is set; Volatile alone does not block writing.
    /// Example: Flags = Volatile, CurrentValue = 5 and ReadError = null give true, while Flags =
    /// WriteOnly with the same values gives false.
    /// </summary>
    public bool CanWrite => CurrentValue != null && ReadError == null &&
        (Flags & (CameraControlFlags.Disabled | CameraControlFlags.ReadOnly |
        CameraControlFlags.Inactive | CameraControlFlags.Grabbed |
        CameraControlFlags.WriteOnly)) == 0;
}
/// <summary>
/// None is 4, not 0, so default(CameraDeviceReservationReason) reads as ActiveCapture; a check for
/// no reservation must compare against None.
/// </summary>
public enum CameraDeviceReservationReason
{
    ActiveCapture,
    NativeRetirement,
    NativeCleanupFailed,
    NativeRetiring,
    None,
    Quarantined
}

/// <summary>
/// None is 8, so an uninitialized stage reads as ActiveCapture (0).
/// </summary>
public enum CameraNativeRetirementStage
{
    ActiveCapture,
    WaitingCallbacks,
    RequestingFlush,
    WaitingFlush,
    NativeStop,
    NativeRelease,
    ComApartmentTail,
    Quarantined,
    None,
    FlushRequested,
    FlushCompleted,
    WaitingForDrain,
    StoppingSdk,
    ReleasingNativeResources,
    CleanupStarted,
    CleanupCompleted,
    OwnershipQuarantined,
    Retired
}

/// <summary>
/// Unknown is the empty set (0); classes combine, e.g. HostCopied | CpuDecoded is 12.
/// </summary>
[Flags]
public enum CameraRouteClass
{
    Unknown,
    GpuResident = 1 << 0,
    HostLeased = 1 << 1,
    HostCopied = 1 << 2,
    CpuDecoded = 1 << 3,
    GpuDecoded = 1 << 4,
    Readback = 1 << 5,
    CpuConvert = 1 << 6,
    HardwareAllocated = 1 << 7
}

internal enum CameraD3D11FrameRetentionFailure
{
    None,
    InvalidFrame,
    UnsupportedOwner,
    OwnerClosed,
    OriginalAdmissionRevoked,
    FrameReferenceUnavailable,
    ResourceReplaced,
    AdmissionCapacity
}

public enum CameraNativeBackend { MediaFoundation, DeckLink, Windows }

internal enum CameraMfReaderMilestone
{
    ReservationAcquired,
    SessionCreated,
    MediaFoundationStarted,
    SourceCreated,
    ReaderCreated,
    NativeTypeSelected,
    OutputTypeSelected,
    FirstValidated,
    FirstPublished,
    FlushRequested,
    FlushReturned,
    FlushAcknowledged,
    NativeCleanupCompleted,
    ReservationReleased,
    // The Media Foundation source's names for the same milestones, in the order it reaches them.
    Open = ReservationAcquired,
    Startup = MediaFoundationStarted,
    Reservation = SessionCreated,
    DeviceSource = SourceCreated,
    Reader = ReaderCreated,
    NativeType = NativeTypeSelected,
    OutputType = OutputTypeSelected,
    FirstValidInput = FirstValidated,
    Publication = FirstPublished,
    FlushSubmitStarted = FlushRequested,
    FlushSubmitCompleted = FlushReturned,
    FlushReceived = FlushAcknowledged,
    ReaderReleaseStarted = NativeCleanupCompleted,
    ReaderReleaseCompleted = ReservationReleased,
    /// <summary>
    /// Failure and ReaderReleaseCompleted both equal ReservationReleased, so a recorded failure has
    /// the same value as a completed release, and ToString on a value with several names may return
    /// any of them.
    /// </summary>
    Failure = ReservationReleased
}

internal enum CameraMfReaderEventKind
{
    Callback,
    MediaType,
    DiagnosticFailure,
    ReadRequestFailure
}

public readonly record struct CameraCpuReadback(
    nint Data,
    int Width,
    int Height,
    int Stride,
    VideoSurfaceDescriptor Surface);

public readonly record struct CameraAudioPacket(
    long Sequence,
    long Generation,
    ulong DevicePositionFrames,
    int FrameCount,
    long ObservedTimestamp,
    long? FirstSampleOffsetNs,
    long UncertaintyNs,
    bool Discontinuity,
    bool NoInputSignal);

public enum CameraFrameProcessing
{
    Unknown,
    CpuCopy,
    CpuConversion,
    CpuDecode,
    GpuDecode,
    GpuConversion,
    GpuResident,
    Converted,
    CpuFallback,
    CpuVideoConvert,
    GpuTexture,
    GpuVideoConvert,
    HandoffCopy,
    Preserved,
    ReshapeForPlayback
}

public enum CameraTimestampConfidence { ArrivalOnly, RelativeCalibrated, HardwareCorrelated }

/// <summary>
/// Unknown is 0 and None is 4, so an unset route reads as Unknown, not None.
/// </summary>
public enum CameraGpuRoute
{
    Unknown, SameDeviceHardware, SoftwareCpuFallback, Rejected, None, NativeVideo, CpuFallback,
    CpuCopy, CpuRgbExplicit, CrossDeviceCopy, StagingCopy
}

public enum CameraGpuFallbackReason
{
    None, SharedDeviceUnavailable, HardwareDecoderSetupFailed,
    UnsupportedHardwarePixelFormat, AdapterMismatch, DeviceIdentityMismatch,
    DeviceEpochMismatch, Reconfigured, DeviceLost, SourceStopped,
    LeaseCapacityExhausted, SoftwareDecodeRequested, SetupFailed, TransferFailed,
    CodecUnsupported, ConsumerRebound, ContextAttachFailed, CpuPixelWorkRequired, CpuRequested,
    DecoderUnavailable, DeviceIdentityChanged, DeviceMismatch, DeviceRemoved, DeviceUnavailable,
    GenericRequested, GpuDeviceUnavailable, KeyedMutexFailed, RuntimeFault,
    TextureOutsideDecoderDevice, UnsupportedPixelFormat
}

/// <summary>
/// SizeMismatch is 0, so a default-initialized rejection reads as SizeMismatch.
/// </summary>
public enum CameraFrameRejection
{
    SizeMismatch, UnknownLayout, UnsupportedFormat, OddGeometry, NoDecodedFrame,
    ConversionFailed, PublishRejected, NoInputSignal, DecodeFailed, DimensionsInvalid,
    DimensionsUnchanged, FormatNotAdmitted, InvalidArguments, InvalidDimensions, MalformedLayout,
    NativeLayoutUnavailable, NoBuffer, NoNativeTexture, NoSignal, NotSameD3D11Device, OddPackedWidth,
    StrideAmbiguous
}

/// <summary>
/// The span is a ref struct that cannot be stored in a field or captured, so a handler that needs
/// the samples after it returns must copy them. The packet is passed as a read-only reference,
/// which avoids copying its nine fields.
/// </summary>
public delegate void CameraAudioPacketHandler(ReadOnlySpan<float> samples, in CameraAudioPacket packet);
