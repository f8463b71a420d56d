/*
 * Sets up the D3D11 hardware decoding path of the video decoder and its fallbacks.
 * TrySetupSharedDevice wraps the compositor's device in an FFmpeg D3D11VA device context and
 * installs GetHWFormat as the codec's format callback; SelectHardwareFormat, given the offered
 * formats, builds a shader-bindable frames context on the shared device or flags a software
 * fallback, which ReopenSoftwareDecoder acts on by rebuilding the codec in software. Decoded
 * hardware frames are classified by IsHardwareFrame and resolved by TryResolveDecodedSurface into
 * a surface descriptor and tone-map parameters or a fallback reason, while software frames become
 * downscaled pooled preview bitmaps.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public partial class D3D11VideoDecoder
{
    /// <summary>
    /// Only stores its inputs: demuxer, scheduler and telemetry must be non-null, while the device
    /// snapshot, adapter index and disable flag are taken as given; each decoder gets its own
    /// array-slice telemetry.
    /// </summary>
    internal D3D11VideoDecoder(
        EnhancedDemuxer demuxer,
        VideoFrameScheduler scheduler,
        GpuDeviceSnapshot deviceSnapshot,
        MediaDeviceEpochTelemetry deviceEpochTelemetry,
        int? privateD3D11AdapterIndex,
        bool disableHardwareAcceleration)
    {
        ArgumentNullException.ThrowIfNull(demuxer);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(deviceEpochTelemetry);
        _demuxer = demuxer;
        _scheduler = scheduler;
        _deviceSnapshot = deviceSnapshot;
        _deviceEpochTelemetry = deviceEpochTelemetry;
        _arraySliceSrvTelemetry = new MediaArraySliceSrvTelemetry();
        _privateD3D11AdapterIndex = privateD3D11AdapterIndex;
        _disableHardwareAcceleration = disableHardwareAcceleration;
    }

    /// <summary>
    /// Hands FFmpeg the compositor's own device so decoded textures can be sampled by the renderer
    /// without a copy. False leaves the codec untouched for the dedicated-device path.
    /// </summary>
    private unsafe bool TrySetupSharedDevice()
    {
        nint devicePointer = _compositorDevicePtr;
        bool multithreadProtected = IsMultithreadProtected(devicePointer);
        // Both format checks are kept in fields because TryResolveDecodedSurface consults them per
        // frame to choose the NV12 or P010 fallback reason.
        _nv12ShaderLoadSupported = SupportsShaderLoad(devicePointer, Format.NV12);
        _p010ShaderLoadSupported = SupportsShaderLoad(devicePointer, Format.P010);
        if (!CanUseSharedDevice(multithreadProtected, _nv12ShaderLoadSupported, _p010ShaderLoadSupported))
        {
            // The recorded reason names missing multithread protection when the device lacks it,
            // and otherwise NV12 shader-load support.
            _arraySliceSrvTelemetry.RecordFallback(
                Interlocked.Read(ref _arraySlicePoolGeneration),
                _deviceSnapshot.Epoch,
                multithreadProtected
                    ? D3D11BiPlanarPlaneViewFallbackReason.Nv12ShaderLoadUnsupported
                    : D3D11BiPlanarPlaneViewFallbackReason.MultithreadProtectionUnavailable);
            return false;
        }

        // An allocation failure leaves nothing to release and the codec context unchanged.
        AVBufferRef* deviceRef = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (deviceRef == null)
        {
            return false;
        }

        // FFmpeg releases the device when the context is freed, so it gets its own reference.
        var hardwareDevice = (AVHWDeviceContext*)deviceRef->data;
        Marshal.AddRef(devicePointer);
        ((AVD3D11VADeviceContext*)hardwareDevice->hwctx)->device = (global::FFmpeg.AutoGen.ID3D11Device*)devicePointer;
        // On init failure the new context is unreferenced before returning false, and the codec
        // context has not been changed yet.
        int initRet = ffmpeg.av_hwdevice_ctx_init(deviceRef);
        if (initRet < 0)
        {
            Trace.TraceWarning($"Shared D3D11VA device initialization failed: {initRet}.");
            ffmpeg.av_buffer_unref(&deviceRef);
            return false;
        }

        // _hwDeviceCtx keeps the allocation reference while the codec context gets its own through
        // av_buffer_ref, so each side releases its reference separately.
        _hwDeviceCtx = deviceRef;
        _codecCtx->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceCtx);
        // The delegate is kept in a field so the garbage collector cannot reclaim it while native
        // code holds the function pointer it was marshalled to.
        _getFormatDelegate = GetHWFormat;
        _codecCtx->get_format = _getFormatDelegate;
        _hwAccelEnabled = true;
        _sharedDeviceActive = true;
        // The adapter LUID is written atomically for readers on other threads.
        Interlocked.Exchange(ref _decoderAdapterLuid, GetD3D11AdapterLuid(deviceRef));
        HardwareDecoderName = "d3d11va";
        return true;
    }

    /// <summary>
    /// Picks the negotiated hardware format when the decoder offers it. On the shared device the
    /// frames context is built here so its textures are also shader-bindable for array-slice views.
    /// Without the hardware format, a software reopen is requested.
    /// </summary>
    private unsafe AVPixelFormat SelectHardwareFormat(AVCodecContext* ctx, AVPixelFormat* pixelFormats)
    {
        // FFmpeg's offered list ends with AV_PIX_FMT_NONE; only the format stored in
        // _hardwarePixelFormat is accepted, and the first match wins.
        for (AVPixelFormat* candidate = pixelFormats; *candidate != AVPixelFormat.AV_PIX_FMT_NONE; candidate++)
        {
            if (*candidate != _hardwarePixelFormat)
            {
                continue;
            }

            // Only the shared-device D3D11 format gets a frames context built here, and only once:
            // a codec context that already has hw_frames_ctx keeps it.
            if (_sharedDeviceActive && *candidate == AVPixelFormat.AV_PIX_FMT_D3D11 && ctx->hw_frames_ctx == null)
            {
                AVBufferRef* framesRef = null;
                int ret = ffmpeg.avcodec_get_hw_frames_parameters(ctx, ctx->hw_device_ctx, *candidate, &framesRef);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"avcodec_get_hw_frames_parameters failed: {ret}.");
                }

                var frames = (AVHWFramesContext*)framesRef->data;
                var d3d11Frames = (AVD3D11VAFramesContext*)frames->hwctx;
                // D3D11 allows shader resource views only on textures created with the
                // ShaderResource bind flag, so without it the array-slice views could not be made
                // over decoder textures.
                d3d11Frames->BindFlags |= (uint)(BindFlags.Decoder | BindFlags.ShaderResource);
                ret = ffmpeg.av_hwframe_ctx_init(framesRef);
                if (ret < 0)
                {
                    ffmpeg.av_buffer_unref(&framesRef);
                    throw new InvalidOperationException($"av_hwframe_ctx_init(shared D3D11) failed: {ret}.");
                }

                // The codec context holds its own reference and _hwFramesRef keeps the allocation
                // one; a frames reference from an earlier negotiation is dropped first so
                // replacing it does not leak it.
                ctx->hw_frames_ctx = ffmpeg.av_buffer_ref(framesRef);
                if (_hwFramesRef != null)
                {
                    AVBufferRef* stale = _hwFramesRef;
                    ffmpeg.av_buffer_unref(&stale);
                }
                _hwFramesRef = framesRef;
            }

            return *candidate;
        }

        // No offered format matched: a software reopen is flagged with a volatile write and
        // FFmpeg's default choice is returned meanwhile.
        Volatile.Write(ref _softwareFallbackRequested, 1);
        return ffmpeg.avcodec_default_get_format(ctx, pixelFormats);
    }

    /// <summary>
    /// Replaces the hardware codec with a software one after a hardware failure. The caller holds
    /// the codec lock.
    /// </summary>
    private unsafe void ReopenSoftwareDecoder()
    {
        // The decoder is looked up before anything is released, so a stream with no decoder throws
        // while the hardware codec is still in place.
        AVStream* videoStream = _demuxer.FormatContext->streams[_demuxer.VideoStreamIndex];
        AVCodec* codec = ffmpeg.avcodec_find_decoder(videoStream->codecpar->codec_id);
        if (codec == null)
        {
            throw new NotSupportedException(
                $"No FFmpeg decoder is available for {videoStream->codecpar->codec_id}.");
        }

        Trace.TraceWarning($"Hardware video decoding ({HardwareDecoderName}) failed; reopening in software.");
        ReleaseCodecAndHardware();
        // Marks hardware initialization as failed and clears the pending fallback request so it is
        // not acted on again; a NONE hardware format can never equal an offered candidate, so
        // SelectHardwareFormat matches nothing afterwards.
        Volatile.Write(ref _hardwareInitializationFailed, 1);
        Volatile.Write(ref _softwareFallbackRequested, 0);
        _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
        _codecCtx = AllocateCodecContext(codec, videoStream->codecpar);
        int openRet = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        if (openRet < 0)
        {
            throw new InvalidOperationException(
                $"avcodec_open2({videoStream->codecpar->codec_id}) software reopen failed: {openRet}.");
        }
    }

    private static unsafe bool IsHardwareFrame(AVFrame* frame)
    {
        if (frame == null)
        {
            return false;
        }
        // A frame counts as hardware when it carries a frames context, or else when its pixel
        // format descriptor has the HWACCEL flag, as AV_PIX_FMT_D3D11 does; a null frame is not
        // hardware.
        if (frame->hw_frames_ctx != null)
        {
            return true;
        }
        AVPixFmtDescriptor* descriptor = ffmpeg.av_pix_fmt_desc_get((AVPixelFormat)frame->format);
        return descriptor != null && (descriptor->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) != 0;
    }

    /// <summary>
    /// Resolves the surface descriptor and tone-map parameters of a shared-device D3D11 frame, or
    /// the typed reason it cannot be published directly.
    /// </summary>
    private unsafe bool TryResolveDecodedSurface(
        AVFrame* frame,
        out VideoSurfaceDescriptor surface,
        out HdrToneMapParameters toneMap,
        out D3D11BiPlanarPlaneViewFallbackReason reason)
    {
        surface = default;
        // The tone map stays SDR on every return except the final P010 success, so callers can use
        // it without checking the path taken.
        toneMap = HdrToneMapParameters.Sdr;
        if (frame->hw_frames_ctx == null || frame->hw_frames_ctx->data == null)
        {
            reason = D3D11BiPlanarPlaneViewFallbackReason.DecoderTextureUnavailable;
            return false;
        }

        AVPixelFormat softwareFormat = ((AVHWFramesContext*)frame->hw_frames_ctx->data)->sw_format;
        // P010 frames are treated as HDR and must carry explicit HDR colour fields; any other
        // format takes the SDR path that needs only NV12 shader-load support.
        bool p010 = softwareFormat == AVPixelFormat.AV_PIX_FMT_P010LE;
        FfmpegDecodedVideoColorFields fields = ResolveDecodedColorFields(frame, requireExplicitHdrFields: p010);
        if (!FfmpegDecodedVideoSurfaceMapper.TryMap(softwareFormat, fields, out surface, out var surfaceFallback))
        {
            // An unsupported pixel format wins; otherwise a P010 frame reports its colour metadata
            // and any other frame its surface descriptor.
            reason = surfaceFallback == FfmpegDecodedVideoSurfaceFallbackReason.PixelFormatUnsupported
                ? D3D11BiPlanarPlaneViewFallbackReason.DecoderTextureFormatUnsupported
                : p010
                    ? D3D11BiPlanarPlaneViewFallbackReason.P010ColorMetadataUnsupported
                    : D3D11BiPlanarPlaneViewFallbackReason.SurfaceDescriptorUnsupported;
            return false;
        }

        if (!p010)
        {
            // Non-P010 frames need no tone mapping, so the result depends only on NV12 shader-load
            // support.
            reason = _nv12ShaderLoadSupported
                ? D3D11BiPlanarPlaneViewFallbackReason.None
                : D3D11BiPlanarPlaneViewFallbackReason.Nv12ShaderLoadUnsupported;
            return reason == D3D11BiPlanarPlaneViewFallbackReason.None;
        }

        if (!_p010ShaderLoadSupported)
        {
            reason = D3D11BiPlanarPlaneViewFallbackReason.P010ShaderLoadUnsupported;
            return false;
        }

        // A missing source peak and an invalid one are reported as separate reasons.
        if (!FfmpegHdrToneMapParameterResolver.TryResolveInputPeakNits(frame, out float peak, out var peakFallback))
        {
            reason = peakFallback == FfmpegHdrToneMapFallbackReason.SourcePeakMetadataMissing
                ? D3D11BiPlanarPlaneViewFallbackReason.P010SourcePeakMetadataMissing
                : D3D11BiPlanarPlaneViewFallbackReason.P010SourcePeakMetadataInvalid;
            return false;
        }

        // Consecutive frames usually carry the same peak, so its parameters are reused.
        if (peak != _cachedToneMapInputPeakNits)
        {
            // For peaks 1000, 1000, 4000 on consecutive frames, parameters are built for the first
            // and third frames only, and the second gets the cached ones.
            _cachedToneMapParameters = HdrToneMapParameters.Create(peak, FfmpegHdrToneMapParameterResolver.SdrOutputPeakNits);
            _cachedToneMapInputPeakNits = peak;
        }
        toneMap = _cachedToneMapParameters;
        reason = D3D11BiPlanarPlaneViewFallbackReason.None;
        return true;
    }

    private unsafe void RecordPrimaryHardwareTransfer(AVFrame* softwareFrame)
    {
        // Alignment 1 gives the tightly packed size, so an NV12 1920x1080 frame counts 1920 × 1080
        // × 1.5 = 3,110,400 bytes whatever its linesize padding.
        int bytes = ffmpeg.av_image_get_buffer_size(
            (AVPixelFormat)softwareFrame->format,
            softwareFrame->width,
            softwareFrame->height,
            1);
        _deviceEpochTelemetry.RecordPrimaryHardwareTransfer(bytes);
    }

    /// <summary>
    /// Converts a software frame into a pooled preview bitmap, scaled down to fit 1920 (viewer
    /// preview) or 640 pixels. The bitmap returns to the pool when its last owner disposes it.
    /// </summary>
    private unsafe IVideoFrame? CreatePreviewFromSwFrame(AVFrame* softwareFrame, double pts)
    {
        if (softwareFrame == null || softwareFrame->width <= 0 || softwareFrame->height <= 0)
        {
            return null;
        }

        // For a 3840x2160 frame the viewer preview scales by 1920/3840 = 0.5 to 1920x1080, the
        // other path by 640/3840 to 640x360; a 320x240 frame keeps scale 1, and Max(1, …) keeps a
        // 4000x1 strip at least one pixel high.
        double bound = _viewerPreview ? 1920 : 640;
        double scale = Math.Min(1, bound / Math.Max(softwareFrame->width, softwareFrame->height));
        int width = Math.Max(1, (int)Math.Round(softwareFrame->width * scale));
        int height = Math.Max(1, (int)Math.Round(softwareFrame->height * scale));
        SKBitmap? bitmap = RentPreviewBitmap(width, height, SKAlphaType.Premul);
        try
        {
            AVFrame sourceMetadata = ResolveSoftwareMetadata(softwareFrame);
            _previewConverter.Convert(&sourceMetadata, bitmap);
            var preview = new BitmapVideoFrame(bitmap, pts, ReturnPreviewBitmap);
            // Ownership has passed to the frame, so clearing the local stops the finally block
            // from returning a bitmap still in use; if Convert or the constructor throws, the
            // bitmap goes straight back to the pool.
            bitmap = null;
            return preview;
        }
        finally
        {
            if (bitmap is not null)
            {
                ReturnPreviewBitmap(bitmap);
            }
        }
    }
}
