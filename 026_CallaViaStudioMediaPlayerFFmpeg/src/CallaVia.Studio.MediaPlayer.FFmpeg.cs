/*
 * Defines shared result, failure and fallback vocabularies for the FFmpeg media player, the audio
 * decoder and player contracts, and a macOS helper that checks a CoreVideo pixel buffer against
 * its backing IOSurface. The helper runs in a fixed order: TryDescribe checks dimensions, plane
 * count and the pixel-format code, then validates each plane before it builds a descriptor. A
 * surface obtained that way is not retained by TryDescribe. Holding it is a separate
 * Retain/Release pair that keeps a Core Foundation reference and an IOSurface use count in step.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Shared.FFmpeg;
namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
/// <summary>
/// Pairs a VAAPI rejection kind with an optional native error code, which stays 0 when the
/// rejection did not come from a native call.
/// </summary>
internal readonly record struct VaapiFrameFailure(VaapiFrameRejection Rejection, int NativeError = 0)
        {
            /// <summary>
            /// The default value of the struct, with NativeError 0 and Rejection at its zero value.
            /// </summary>
            internal static VaapiFrameFailure None => default;

            /// <summary>
            /// Translates the rejection into the device-level fallback vocabulary; any rejection
            /// not listed here, including future members, reports VaapiDmaBufUnsupported.
            /// </summary>
            internal MediaDeviceFallbackReason FallbackReason => Rejection switch
            {
                VaapiFrameRejection.None => MediaDeviceFallbackReason.None,
                VaapiFrameRejection.Ineligible => MediaDeviceFallbackReason.VaapiFrameIneligible,
                VaapiFrameRejection.MapFailed => MediaDeviceFallbackReason.VaapiMapFailed,
                _ => MediaDeviceFallbackReason.VaapiDmaBufUnsupported,
            };
        }

/// <summary>
/// Has no explicit values, so Unknown is member 0 and is what a default-initialized stage reads as.
/// </summary>
internal enum D3D11MediaPreviewFailureStage
{
    Unknown,
    DeviceOwnership,
    VideoInterfaces,
    InputTexture,
    Enumerator,
    Processor,
    InputViews,
    OutputTexture,
    OutputView,
    StagingTexture,
    VideoProcessorBlt,
    CopyResource,
    Map,
    CpuCopy,
    SoftwareFrame
}

/// <summary>
/// Synchronously processes one decoded video frame while ownership remains on the decoder thread.
/// </summary>
/// <param name="frame">The caller-owned decoded frame.</param>
/// <param name="cancellationToken">The playback cancellation token.</param>
internal unsafe delegate void DecodedFrameConsumer(AVFrame* frame, CancellationToken cancellationToken);
/// <summary>
/// Outcome of one decoder pump pass; RecoveryRequired is distinct from both input starvation and
/// end-of-stream drain.
/// </summary>
internal enum DecoderPumpResult
        {
            NeedsInput,
            Drained,
            RecoveryRequired
        }

internal delegate bool DecoderRecoveryRequested();
/// <summary>
/// Byte-backed with explicit values, so None is 0 and a default-initialized field means no
/// fallback.
/// </summary>
internal enum FfmpegDecodedVideoSurfaceFallbackReason : byte
{
    None = 0,
    PixelFormatUnsupported = 1,
    ColorPrimariesUnsupported = 2,
    TransferUnsupported = 3,
    MatrixUnsupported = 4,
    RangeUnsupported = 5,
    ChromaLocationUnsupported = 6,
    SurfaceContractInconsistent = 7,
}

internal enum FfmpegHdrToneMapFallbackReason : byte
{
    None = 0,
    SourcePeakMetadataMissing = 1,
    SourcePeakMetadataInvalid = 2,
}

/// <summary>
/// The doc comments below fix an order for a device epoch change: Quiesce first, then invalidate
/// and drain the retired epoch's frames, and dispose the decoder pool only after interop references
/// are drained.
/// </summary>
internal interface IMediaDeviceEpochPipeline
{
    /// <summary>
    /// Returns the same MediaDevicePlaybackState type that Restore accepts.
    /// </summary>
    MediaDevicePlaybackState CapturePlaybackState();

    /// <summary>
    /// Stops producers and returns only after worker admission is closed and owned native work is released.
    /// Incomplete quiescence must not return normally.
    /// </summary>
    MediaDeviceDrainResult Quiesce();

    /// <summary>
    /// Invalidates shared-device/session-derived frames while preserving caller-owned source contexts.
    /// </summary>
    void InvalidateExternalFrames(long retiredEpoch);

    /// <summary>
    /// Drains CPU, interop, deletion, and join-fallback items created for the retired epoch exactly once.
    /// </summary>
    void DrainOwnedFrames(long retiredEpoch);

    /// <summary>
    /// Disposes the decoder hardware-frame context only after interop references are drained.
    /// </summary>
    void DisposeDecoderPool(long retiredEpoch);

    /// <summary>
    /// Both this method and Rebuild take a device snapshot; only Rebuild yields a route descriptor.
    /// </summary>
    void RemainQuiesced(GpuDeviceSnapshot snapshot);

    MediaDeviceRouteDescriptor Rebuild(GpuDeviceSnapshot snapshot);

    void Restore(MediaDevicePlaybackState state);
}

internal enum MediaDeviceEpochTransitionResult
{
    Ignored,
    Quiesced,
    Restored,
    Faulted
}

/// <summary>
/// None is member 0, so an unset reason reads as no fallback; the three Vaapi members are the
/// targets of VaapiFrameFailure.FallbackReason.
/// </summary>
internal enum MediaDeviceFallbackReason
{
    None,
    SharedDeviceUnavailableAtOpen,
    SharedDeviceLost,
    SharedDeviceInitializationFailed,
    HardwareAccelerationUnavailable,
    HardwareDecoderReturnedSoftwareFrame,
    NativeSourceInteropUnavailable,
    DecoderWorkerDrainTimedOut,
    PresentationCallbackDrainTimedOut,
    DemuxWorkerDrainTimedOut,
    AudioWorkerDrainTimedOut,
    ExternalFrameDrainFailed,
    OwnedFrameDrainFailed,
    DecoderPoolDisposeFailed,
    DecoderRebuildFailed,
    PlaybackRestoreFailed,
    VaapiFrameIneligible,
    VaapiMapFailed,
    VaapiDmaBufUnsupported,
    CudaFrameIneligible,
    HardwareDecoderInitializationFailed,
    HardwareDecoderUnavailable,
    UnsupportedDevice
}

internal enum MediaDevicePlaybackState
{
    Stopped,
    Playing,
    Paused
}

/// <summary>
/// Unavailable is member 0 and is therefore the route of a default-initialized value.
/// </summary>
internal enum MediaDeviceRoute
{
    Unavailable,
    SharedD3D11,
    PrivateD3D11,
    HardwareDownload,
    Software,
    Faulted,
    VideoToolboxIosurface,
    VaapiDmaBuf,
    CudaFrame,
    DedicatedD3D11,
    ExternalMemory,
    DecoderFrameCopy,
    DownloadUpload,
}

/// <summary>
/// Has no None member, so a default-initialized value reads as InvalidGeometry.
/// </summary>
internal enum SoftwareVideoRejectionReason
        {
            InvalidGeometry,
            InvalidPlane,
            UnsupportedColor,
            HdrMetadataMissing,
            HdrMetadataInvalid,
            NativeConversionFailed
        }
}

namespace CallaVia.Studio.MediaPlayer.FFmpeg.Interfaces
{
    /// <summary>
    /// Decoded audio is delivered as raw byte arrays through the event rather than returned from a
    /// call.
    /// </summary>
    public interface IAudioDecoder
    {
        event Action<byte[]> AudioFrameDecoded;

        void Start();

        void Stop();
    }

    /// <summary>
    /// The clock and queue depth are read-only views; samples enter only through EnqueueSamples.
    /// </summary>
    public interface IAudioPlayer
    {
        double CurrentAudioClock { get; }

        bool IsPlaying { get; }

        int QueuedSamples { get; }

        void EnqueueSamples(byte[] data);

        void Start();

        void Pause();

        void Resume();

        void Stop();
    }
}

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
/// <summary>
/// Each native entry point is bound by an absolute macOS framework path, so these calls resolve
/// only where those frameworks exist.
/// </summary>
internal static unsafe class VideoToolboxIosurfaceInterop
    {
        private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const string IOSurface = "/System/Library/Frameworks/IOSurface.framework/IOSurface";
        /// <summary>
        /// Expected CVPixelBuffer format codes, matched by IsCompatibleFormat against the
        /// descriptor's pixel format and range.
        /// </summary>
        internal const uint Nv12VideoRange = 875704438u;
        internal const uint Nv12FullRange = 875704422u;
        internal const uint P010VideoRange = 2016686640u;
        internal const uint P010FullRange = 2019963440u;

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetIOSurface")]
        private static extern nint CVPixelBufferGetIOSurface(nint buffer);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetWidth")]
        private static extern nuint CVPixelBufferGetWidth(nint buffer);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetHeight")]
        private static extern nuint CVPixelBufferGetHeight(nint buffer);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetPlaneCount")]
        private static extern nuint CVPixelBufferGetPlaneCount(nint buffer);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetPixelFormatType")]
        private static extern uint CVPixelBufferGetPixelFormatType(nint buffer);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetWidthOfPlane")]
        private static extern nuint CVPixelBufferGetWidthOfPlane(nint buffer, nuint plane);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetHeightOfPlane")]
        private static extern nuint CVPixelBufferGetHeightOfPlane(nint buffer, nuint plane);

        [DllImport(CoreVideo, EntryPoint = "CVPixelBufferGetBytesPerRowOfPlane")]
        private static extern nuint CVPixelBufferGetBytesPerRowOfPlane(nint buffer, nuint plane);

        /// <summary>
        /// CFRetain/CFRelease and the IOSurface use-count calls below are used only in matched
        /// pairs by Retain and Release.
        /// </summary>
        [DllImport(CoreFoundation, EntryPoint = "CFRetain")]
        private static extern nint CFRetain(nint value);

        [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
        private static extern void CFRelease(nint value);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceIncrementUseCount")]
        private static extern void IOSurfaceIncrementUseCount(nint surface);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceDecrementUseCount")]
        private static extern void IOSurfaceDecrementUseCount(nint surface);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetPixelFormat")]
        private static extern uint IOSurfaceGetPixelFormat(nint surface);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetWidth")]
        private static extern nuint IOSurfaceGetWidth(nint surface);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetHeight")]
        private static extern nuint IOSurfaceGetHeight(nint surface);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetPlaneCount")]
        private static extern nuint IOSurfaceGetPlaneCount(nint surface);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetWidthOfPlane")]
        private static extern nuint IOSurfaceGetWidthOfPlane(nint surface, nuint plane);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetHeightOfPlane")]
        private static extern nuint IOSurfaceGetHeightOfPlane(nint surface, nuint plane);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetBytesPerRowOfPlane")]
        private static extern nuint IOSurfaceGetBytesPerRowOfPlane(nint surface, nuint plane);

        [DllImport(IOSurface, EntryPoint = "IOSurfaceGetBytesPerElementOfPlane")]
        private static extern nuint IOSurfaceGetBytesPerElementOfPlane(nint surface, nuint plane);

        internal static bool TryDescribe(
            nint buffer,
            int width,
            int height,
            VideoSurfaceDescriptor color,
            long timestampNs,
            out IosurfaceFrameDescriptor descriptor)
        {
            descriptor = default;
            // A bi-planar layout needs exactly two planes, luma and interleaved chroma; a null
            // buffer or mismatched size fails before any other query.
            if (buffer == 0 || (nint)CVPixelBufferGetWidth(buffer) != width ||
                (nint)CVPixelBufferGetHeight(buffer) != height || (nint)CVPixelBufferGetPlaneCount(buffer) != 2)
            {
                return false;
            }

            var fourCc = CVPixelBufferGetPixelFormatType(buffer);
            if (!IsCompatibleFormat(fourCc, color))
            {
                return false;
            }

            // The surface pointer is taken without a retain; callers that keep the descriptor must
            // call Retain themselves.
            var surface = CVPixelBufferGetIOSurface(buffer);
            // The IOSurface must agree with the CVPixelBuffer on format, size and plane count, so
            // both views describe the same memory.
            if (surface == 0 || IOSurfaceGetPixelFormat(surface) != fourCc ||
                (nint)IOSurfaceGetWidth(surface) != width || (nint)IOSurfaceGetHeight(surface) != height ||
                (nint)IOSurfaceGetPlaneCount(surface) != 2)
            {
                return false;
            }

            // P010 stores 2 bytes per sample and NV12 stores 1. Chroma is half size in each
            // direction with Cb and Cr interleaved, so its element doubles. For 1920x1080 P010,
            // luma is 1920x1080 at 2 bytes and chroma is 960x540 at 4 bytes. An odd width
            // truncates, so 1921 expects a 960-wide chroma plane.
            var bytesPerElement = color.PixelFormat == VideoPixelFormat.P010 ? 2 : 1;
            if (!TryReadPlane(buffer, surface, 0, width, height, bytesPerElement,
                    out var luma) ||
                !TryReadPlane(buffer, surface, 1, width / 2, height / 2, bytesPerElement * 2,
                    out var chroma))
            {
                return false;
            }

            descriptor = new(surface, width, height, color, luma, chroma, timestampNs);
            descriptor.Validate();
            return true;
        }

        /// <summary>
        /// Rejects anything outside the shared bi-planar SDR color contract first, then requires
        /// the exact format code for the format and range pair; any other pair is false.
        /// </summary>
        internal static bool IsCompatibleFormat(uint fourCc, VideoSurfaceDescriptor descriptor)
        {
            if (!BiPlanarSdrColorContract.IsSupported(descriptor))
            {
                return false;
            }

            return (descriptor.PixelFormat, descriptor.Color.Range) switch
            {
                (VideoPixelFormat.Nv12, VideoColorRange.Limited) => fourCc == Nv12VideoRange,
                (VideoPixelFormat.Nv12, VideoColorRange.Full) => fourCc == Nv12FullRange,
                (VideoPixelFormat.P010, VideoColorRange.Limited) => fourCc == P010VideoRange,
                (VideoPixelFormat.P010, VideoColorRange.Full) => fourCc == P010FullRange,
                _ => false,
            };
        }

        /// <summary>
        /// Both the CoreVideo and IOSurface views of the plane must report the expected width and
        /// height, and the IOSurface must report the expected element size.
        /// </summary>
        private static bool TryReadPlane(
            nint buffer,
            nint surface,
            nuint index,
            int width,
            int height,
            int bytesPerElement,
            out IosurfacePlane plane)
        {
            plane = default;
            if ((nint)CVPixelBufferGetWidthOfPlane(buffer, index) != width ||
                (nint)CVPixelBufferGetHeightOfPlane(buffer, index) != height ||
                (nint)IOSurfaceGetWidthOfPlane(surface, index) != width ||
                (nint)IOSurfaceGetHeightOfPlane(surface, index) != height ||
                (nint)IOSurfaceGetBytesPerElementOfPlane(surface, index) != bytesPerElement)
            {
                return false;
            }

            // The stride must match in both APIs. It must cover a full row, computed in long so
            // width times element size cannot overflow int. It must keep stride times height
            // within ulong and be a whole number of elements. For a 960-wide P010 chroma plane the
            // minimum is 960 × 4 = 3840 bytes.
            var stride = (ulong)IOSurfaceGetBytesPerRowOfPlane(surface, index);
            if (stride != (ulong)CVPixelBufferGetBytesPerRowOfPlane(buffer, index) ||
                stride < (ulong)((long)width * bytesPerElement) ||
                stride > ulong.MaxValue / (ulong)height ||
                stride % (ulong)bytesPerElement != 0)
            {
                return false;
            }

            plane = new(width, height, stride, bytesPerElement);
            return true;
        }

        /// <summary>
        /// Takes the Core Foundation reference before the use count, so a failure in the second
        /// step can be undone by releasing the first.
        /// </summary>
        internal static void Retain(nint surface)
        {
            CFRetain(surface);
            try
            {
                IOSurfaceIncrementUseCount(surface);
            }
            catch (Exception ex)
            {
                try
                {
                    // Rollback undoes the CFRetain so a failed Retain leaves no reference behind.
                    CFRelease(surface);
                }
                catch (Exception rollback)
                {
                    // When rollback also fails, both exceptions are reported together because the
                    // reference count is now uncertain.
                    throw new AggregateException(
                        "IOSurface retention and rollback both failed.", ex, rollback);
                }

                // Rethrows the original increment failure with its stack intact once rollback has
                // succeeded.
                throw;
            }
        }

        /// <summary>
        /// Reverses Retain's order: the use count is dropped while the Core Foundation reference
        /// still keeps the surface alive, then the reference is released.
        /// </summary>
        internal static void Release(nint surface)
        {
            IOSurfaceDecrementUseCount(surface);
            CFRelease(surface);
        }
    }
}
