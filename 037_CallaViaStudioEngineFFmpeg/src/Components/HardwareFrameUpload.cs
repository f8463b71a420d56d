/*
 * Creates a VAAPI or CUDA device plus an NV12 hardware frames pool for an encoder, and copies CPU
 * NV12 frames into frames taken from that pool. Initialize runs first, on an encoder whose pixel
 * format is VAAPI or CUDA and which has no hardware context yet. It gives the encoder its own pool
 * reference and hands the device and pool references to the caller. Upload then uses that pool for
 * each frame: it validates both frame headers and the source plane layout, refills the destination
 * from the pool and transfers pixels and properties. Failures release whatever was acquired before
 * the exception propagates.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Owns the hardware pool used to upload software NV12 frames to VAAPI and
/// device-resident frames to CUDA. CUDA creates the concrete ordinal and exposes
/// it through the pinned FFmpeg API, avoiding private NVIDIA C++ types.
/// </summary>
internal static partial class HardwareFrameUpload
{
    /// <summary>
    /// The out parameters are nulled first, so a caller sees null after any exception. Width and
    /// height must be positive, even and equal to the encoder's, because NV12 chroma is subsampled
    /// by two in both directions. Ownership moves to the out parameters only after every call that
    /// can fail has succeeded; until then the finally block releases both local references.
    /// </summary>
    [SuppressMessage("Reliability", "CA2020:Prevent from casting a value to a different type that may result in overflow",
        Justification = "FFmpeg's hardware-frame lock fields are pointers, not arithmetic values.")]
    internal static unsafe void Initialize(AVCodecContext* codecContext, int width, int height,
        out AVBufferRef* deviceContext, out AVBufferRef* framesContext)
    {
        deviceContext = null;
        framesContext = null;
        if ((IntPtr)codecContext == IntPtr.Zero) {
            throw new ArgumentNullException(nameof(codecContext));
        }
        if ((IntPtr)codecContext->hw_frames_ctx != IntPtr.Zero || (IntPtr)codecContext->hw_device_ctx != IntPtr.Zero) {
            throw new InvalidOperationException("The encoder already owns a hardware context.");
        }
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0 || codecContext->width != width || codecContext->height != height) {
            throw new ArgumentException("Hardware upload requires matching positive, even NV12 dimensions.");
        }
        AVPixelFormat hardwareFormat = codecContext->pix_fmt;
        if (hardwareFormat is not (AVPixelFormat.AV_PIX_FMT_VAAPI or AVPixelFormat.AV_PIX_FMT_CUDA)) {
            throw new NotSupportedException($"Hardware upload does not support encoder format {hardwareFormat}.");
        }

        AVBufferRef* device = null;
        AVBufferRef* frames = null;
        try {
            device = hardwareFormat == AVPixelFormat.AV_PIX_FMT_VAAPI
                ? CreateVaapiDevice()
                : CreateCudaDevice(codecContext);
            // Format, software format and size are set between allocation and av_hwframe_ctx_init,
            // which reads them.
            frames = ffmpeg.av_hwframe_ctx_alloc(device);
            if ((IntPtr)frames == IntPtr.Zero || (IntPtr)frames->data == IntPtr.Zero) {
                throw new InvalidOperationException("av_hwframe_ctx_alloc returned no frames context.");
            }

            var frameContext = (AVHWFramesContext*)frames->data;
            frameContext->format = hardwareFormat;
            frameContext->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
            frameContext->width = width;
            frameContext->height = height;

            CheckError(ffmpeg.av_hwframe_ctx_init(frames), "av_hwframe_ctx_init(hardware upload)");
            // Pool creation fails here unless the pool reports NV12 as an upload source format.
            ValidateNv12Upload(frames);
            // The encoder gets a separate reference, so the caller's framesContext reference and
            // the encoder's can be released independently.
            var encoderFrames = ffmpeg.av_buffer_ref(frames);
            if ((IntPtr)encoderFrames == IntPtr.Zero) {
                throw new InvalidOperationException("av_buffer_ref(hardware encoder pool) failed.");
            }
            codecContext->hw_frames_ctx = encoderFrames;
            deviceContext = device;
            framesContext = frames;
            // Nulling the locals stops the finally block from releasing the references just handed
            // to the caller.
            device = null;
            frames = null;
        }
        finally {
            if ((IntPtr)frames != IntPtr.Zero) {
                ffmpeg.av_buffer_unref(&frames);
            }
            if ((IntPtr)device != IntPtr.Zero) {
                ffmpeg.av_buffer_unref(&device);
            }
        }
    }

    /// <summary>
    /// Expects the framesContext from Initialize, a CPU NV12 frame backed by its own buffers, and a
    /// separate destination header. On success the destination holds one pool frame carrying the
    /// source's pixels and properties; on failure it is left unreferenced.
    /// </summary>
    internal static unsafe void Upload(AVBufferRef* framesContext, AVFrame* softwareFrame, AVFrame* hardwareFrame)
    {
        if ((IntPtr)framesContext == IntPtr.Zero || (IntPtr)framesContext->data == IntPtr.Zero
            || framesContext->size < (ulong)sizeof(AVHWFramesContext)
            || softwareFrame == null || hardwareFrame == null) {
            throw new InvalidOperationException("Hardware upload requires an initialized pool and two owned frame headers.");
        }
        // One owned AVFrame header cannot simultaneously retain identity as
        // software data, release that retention, and then become the hardware
        // result. Reject aliasing before the mutable reset path runs.
        if ((IntPtr)softwareFrame == (IntPtr)hardwareFrame) {
            throw new InvalidOperationException("Hardware upload requires distinct source and destination frame headers.");
        }
        var hardwareContext = (AVHWFramesContext*)framesContext->data;
        if (hardwareContext->format is not (AVPixelFormat.AV_PIX_FMT_VAAPI or AVPixelFormat.AV_PIX_FMT_CUDA) ||
            hardwareContext->sw_format != AVPixelFormat.AV_PIX_FMT_NV12 ||
            hardwareContext->width <= 0 || hardwareContext->height <= 0 ||
            (hardwareContext->width & 1) != 0 || (hardwareContext->height & 1) != 0 ||
            softwareFrame->format != (int)AVPixelFormat.AV_PIX_FMT_NV12 || softwareFrame->width != hardwareContext->width ||
            softwareFrame->height != hardwareContext->height || (IntPtr)softwareFrame->hw_frames_ctx != IntPtr.Zero ||
            softwareFrame->nb_extended_buf != 0 || (IntPtr)softwareFrame->buf[0] == IntPtr.Zero ||
            (IntPtr)softwareFrame->data[0] == IntPtr.Zero || (IntPtr)softwareFrame->data[1] == IntPtr.Zero) {
            throw new InvalidOperationException("Hardware upload requires an owned CPU NV12 frame matching its VAAPI/CUDA pool dimensions.");
        }
        // Only data[0] and data[1] may be set, so a pointer in any of planes 2 to 7 is rejected.
        for (uint plane = 2; plane < 8; plane++) {
            if ((IntPtr)softwareFrame->data[plane] != IntPtr.Zero) {
                throw new InvalidOperationException("NV12 hardware upload requires exactly two software planes.");
            }
        }
        // Every non-null source buffer reference is compared with all eight destination buffer
        // slots, because the destination is unreferenced below and must not release a reference
        // the source still holds.
        for (uint index = 0; index < 8; ++index) {
            if ((IntPtr)softwareFrame->buf[index] == IntPtr.Zero) {
                continue;
            }
            for (uint outputIndex = 0; outputIndex < 8; ++outputIndex) {
                if ((IntPtr)softwareFrame->buf[index] == (IntPtr)hardwareFrame->buf[outputIndex]) {
                    throw new InvalidOperationException("Hardware upload source and destination cannot alias the same owned buffer reference.");
                }
            }
        }
        // Chroma is validated with half the rows at full width, since NV12 interleaves U and V in
        // one plane. Example: 1920x1080 with stride 1920 gives 2,073,600 luma bytes and 1,036,800
        // chroma bytes.
        nuint lumaBytes = ValidateSoftwarePlane(softwareFrame, 0, hardwareContext->width, hardwareContext->height);
        nuint chromaBytes = ValidateSoftwarePlane(softwareFrame, 1, hardwareContext->width, hardwareContext->height / 2);
        nuint lumaAddress = (nuint)softwareFrame->data[0];
        nuint chromaAddress = (nuint)softwareFrame->data[1];
        // Adjacent plane views are valid; only overlap is rejected.
        if (lumaAddress < chromaAddress + chromaBytes && chromaAddress < lumaAddress + lumaBytes) {
            throw new InvalidOperationException("NV12 hardware upload software planes cannot overlap.");
        }

        // Reset the caller-owned header before initialising it as hardware data.
        ffmpeg.av_frame_unref(hardwareFrame);
        try {
            // The pool owns device memory; every output pixel is overwritten by the transfer.
            CheckError(ffmpeg.av_hwframe_get_buffer(framesContext, hardwareFrame, 0), "av_hwframe_get_buffer(hardware upload)");
            // The dimensions are copied from the source after the pool buffer is obtained. The
            // checks above already made them equal to the pool's.
            hardwareFrame->width = softwareFrame->width;
            hardwareFrame->height = softwareFrame->height;
            // CUDA pools copy through CudaFrameTransfer, while VAAPI uses FFmpeg's generic
            // transfer.
            if (hardwareContext->format == AVPixelFormat.AV_PIX_FMT_CUDA) {
                CudaFrameTransfer.Copy(framesContext, softwareFrame, hardwareFrame);
            } else {
                CheckError(ffmpeg.av_hwframe_transfer_data(hardwareFrame, softwareFrame, 0), "av_hwframe_transfer_data(VAAPI upload)");
            }
            // Timestamps and picture type must be carried onto the hardware frame.
            CheckError(ffmpeg.av_frame_copy_props(hardwareFrame, softwareFrame), "av_frame_copy_props(hardware upload)");
        }
        catch {
            // A failure after av_frame_unref leaves the destination empty rather than holding a
            // partially filled pool buffer.
            ffmpeg.av_frame_unref(hardwareFrame);
            throw;
        }
    }

    /// <summary>
    /// Returns the byte span of one plane, stride times rows, and checks that it fits inside one of
    /// the frame's buffers. The stride must be at least the width. This also rejects zero and
    /// negative strides, because every caller passes a positive width.
    /// </summary>
    [SuppressMessage("Reliability", "CA2020:Prevent from casting a value to a different type that may result in overflow",
        Justification = "FFmpeg's plane fields are pointers/ordinals; all size/address products are checked explicitly.")]
    private static unsafe nuint ValidateSoftwarePlane(AVFrame* frame, uint plane, int width, int rows)
    {
        int stride = frame->linesize[plane];
        if (stride < width) {
            throw new InvalidOperationException("NV12 hardware upload requires positive software strides at least as wide as the frame.");
        }
        // Widening before the multiplication keeps the product exact.
        long required = (long)stride * (uint)rows;
        nuint base_ = (nuint)frame->data[plane];
        // The end address, base plus required bytes, must fit in nuint. The comparison is written
        // as a subtraction so that it cannot wrap.
        if ((ulong)required > nuint.MaxValue - base_) {
            throw new InvalidOperationException("NV12 hardware upload software plane address range overflows.");
        }
        nuint requiredBytes = (nuint)required;

        // The plane must lie entirely inside one of the frame's owned buffers.
        for (uint index = 0; index < 8; ++index) {
            AVBufferRef* buffer = frame->buf[index];
            if ((IntPtr)buffer == IntPtr.Zero || (IntPtr)buffer->data == IntPtr.Zero) {
                continue;
            }
            nuint bufferStart = (nuint)buffer->data;
            // A buffer is skipped if its own end would wrap or if it starts after the plane.
            // Otherwise, the plane's offset and the remaining size decide whether the whole plane
            // fits; if no buffer fits, the loop falls through to the exception.
            if (buffer->size <= nuint.MaxValue - bufferStart && base_ >= bufferStart) {
                nuint offset = base_ - bufferStart;
                if (offset <= buffer->size && requiredBytes <= buffer->size - offset) {
                    return requiredBytes;
                }
            }
        }

        throw new InvalidOperationException("NV12 hardware upload software plane exceeds its owned buffer allocation.");
    }

    /// <summary>
    /// Asks FFmpeg which software formats the pool accepts for uploads and succeeds only if NV12 is
    /// among them. The returned array ends with -1 and is freed in the finally block whether NV12
    /// was found, was missing or the query failed.
    /// </summary>
    internal static unsafe void ValidateNv12Upload(AVBufferRef* framesContext)
    {
        AVPixelFormat* formats = null;
        try {
            CheckError(ffmpeg.av_hwframe_transfer_get_formats(framesContext,
                    AVHWFrameTransferDirection.AV_HWFRAME_TRANSFER_DIRECTION_TO, &formats, 0),
                "av_hwframe_transfer_get_formats(hardware upload)");
            if ((IntPtr)formats != IntPtr.Zero) {
                for (AVPixelFormat* cursor = formats; (int)(*cursor) != -1; ++cursor) {
                    if ((int)(*cursor) == (int)AVPixelFormat.AV_PIX_FMT_NV12) {
                        return;
                    }
                }
            }
            throw new NotSupportedException("The hardware pool does not support NV12 software uploads.");
        }
        finally {
            ffmpeg.av_free(formats);
        }
    }

    /// <summary>
    /// Reads the NVENC gpu private option to choose which CUDA device to create, then writes the
    /// chosen ordinal back so the encoder and the upload device agree. Example: gpu -1 creates
    /// device "0" and sets gpu to 0, gpu 2 creates device "2", and -5 throws.
    /// </summary>
    private static unsafe AVBufferRef* CreateCudaDevice(AVCodecContext* codecContext)
    {
        if ((IntPtr)codecContext->priv_data == IntPtr.Zero) {
            throw new InvalidOperationException("CUDA upload requires an initialized NVENC encoder with a GPU option.");
        }
        CudaFrameTransfer.ValidateAvailability();

        long selected = 0;
        CheckError(ffmpeg.av_opt_get_int(codecContext->priv_data, "gpu", 0, &selected), "av_opt_get_int(NVENC gpu)");
        // Option value -1 selects any GPU; it maps to ordinal zero.
        long ordinal = selected == -1 ? 0 : selected;
        if (ordinal is < 0 or > int.MaxValue) {
            throw new NotSupportedException($"NVENC GPU selection {selected} is not a CUDA device ordinal.");
        }
        string deviceName = ordinal.ToString(CultureInfo.InvariantCulture);

        AVBufferRef* device = null;
        try {
            CheckError(ffmpeg.av_hwdevice_ctx_create(&device, AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA, deviceName, null, 0),
                "av_hwdevice_ctx_create(CUDA, " + deviceName + ")");
            if ((IntPtr)device == IntPtr.Zero) {
                throw new InvalidOperationException("CUDA device creation returned no context for ordinal " + deviceName + ".");
            }
            // Pin NVENC to the ordinal of the created CUDA device.
            CheckError(ffmpeg.av_opt_set_int(codecContext->priv_data, "gpu", ordinal, 0), "av_opt_set_int(NVENC gpu)");
            DiagnosticsLogger.Log("HardwareFrameUpload",
                $"CUDA NV12 CPU upload selected device ordinal {deviceName} (NVENC gpu={selected}).");
            // The local is nulled before returning, so the finally block does not release the
            // returned device.
            AVBufferRef* result = device;
            device = null;
            return result;
        }
        finally {
            if ((IntPtr)device != IntPtr.Zero) {
                ffmpeg.av_buffer_unref(&device);
            }
        }
    }

    /// <summary>
    /// Opens the first usable VAAPI render node. Candidates are files in /dev/dri named renderD
    /// followed by a number from 128 to 255, tried in ordinal path order. Each failure is recorded
    /// and logged before the next node is tried, and only when all fail is an AggregateException
    /// thrown carrying every failure.
    /// </summary>
    private static unsafe AVBufferRef* CreateVaapiDevice()
    {
        string[] candidates;
        try {
            // The kernel does not promise enumeration order. Stable path order keeps
            // diagnostics reproducible while VAAPI remains responsible for fitness.
            candidates = Directory.EnumerateFiles("/dev/dri", "renderD*")
                .Where(path => int.TryParse(Path.GetFileName(path).AsSpan("renderD".Length), out int node) && node is >= 128 and < 256)
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
        catch (DirectoryNotFoundException e) {
            throw new InvalidOperationException("No VAAPI device directory exists (/dev/dri).", e);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            throw new InvalidOperationException("VAAPI render-node enumeration failed; device availability is unknown.", e);
        }
        if (candidates.Length == 0) {
            throw new InvalidOperationException("No VAAPI render nodes found (/dev/dri/renderD128-255).");
        }

        var creationFailures = new List<Exception>();
        foreach (var device in candidates) {
            AVBufferRef* result = null;
            try {
                CheckError(ffmpeg.av_hwdevice_ctx_create(&result, AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI, device, null, 0),
                    "av_hwdevice_ctx_create(VAAPI, " + device + ")");
                if ((IntPtr)result == IntPtr.Zero) {
                    throw new InvalidOperationException("VAAPI device creation returned no context for '" + device + "'.");
                }
                // Moving the reference out of result before returning keeps the finally block from
                // releasing the device that is handed back.
                var selected = result;
                result = null;
                return selected;
            }
            catch (Exception e) {
                creationFailures.Add(e);
                DiagnosticsLogger.Warn("HardwareFrameUpload", $"VAAPI render node '{device}' rejected: {e}");
            }
            finally {
                if ((IntPtr)result != IntPtr.Zero) {
                    ffmpeg.av_buffer_unref(&result);
                }
            }
        }
        throw new AggregateException("No enumerated VAAPI render node could be opened.", creationFailures);
    }

    /// <summary>
    /// Converts a negative FFmpeg return code into an InvalidOperationException naming the failed
    /// operation; zero and positive codes pass.
    /// </summary>
    private static void CheckError(int result, string operation)
    {
        if (result < 0) {
            throw new InvalidOperationException($"{operation} failed with FFmpeg error {result}.");
        }
    }
}
