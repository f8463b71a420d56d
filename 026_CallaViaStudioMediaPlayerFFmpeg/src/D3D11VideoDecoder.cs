using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;
using CallaVia.Studio.Shared.FFmpeg;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public partial class D3D11VideoDecoder : IDisposable
{
    /// <summary>
    /// Source of packets, stream metadata, the current generation and end-of-stream state; the
    /// worker reads from its VideoPackets queue.
    /// </summary>
    private readonly EnhancedDemuxer _demuxer;
    /// <summary>
    /// Receives every output frame; its QueueSize of 8 or more stalls both the packet loop and
    /// frame publication.
    /// </summary>
    private readonly VideoFrameScheduler _scheduler;
    /// <summary>
    /// Device snapshot whose Epoch stamps telemetry and failure-cache entries, and whose
    /// IsAvailable flag affects the dedicated D3D11 fallback reason.
    /// </summary>
    private readonly GpuDeviceSnapshot _deviceSnapshot;
    private readonly MediaDeviceEpochTelemetry _deviceEpochTelemetry;
    private readonly MediaArraySliceSrvTelemetry _arraySliceSrvTelemetry;
    /// <summary>
    /// When set, the d3d11va device is created on this adapter index, passed to FFmpeg as an
    /// invariant-culture string.
    /// </summary>
    private readonly int? _privateD3D11AdapterIndex;
    /// <summary>
    /// True skips TryEnableHardwareAcceleration entirely, so the codec opens in software.
    /// </summary>
    private readonly bool _disableHardwareAcceleration;
    /// <summary>
    /// LUID of the adapter behind a decoder-created d3d11va device; written with Interlocked and
    /// reset to zero by ReleaseCodecAndHardware.
    /// </summary>
    private long _decoderAdapterLuid;
    /// <summary>
    /// Incremented each time a plane-view pool creation is attempted; the value tags pools,
    /// descriptors and fallback telemetry records.
    /// </summary>
    private long _arraySlicePoolGeneration;
    /// <summary>
    /// Owned codec context; null before Initialize, after a failed Initialize and after disposal,
    /// which is what IsOperational and Start test.
    /// </summary>
    private unsafe AVCodecContext* _codecCtx;
    /// <summary>
    /// Our own reference to the hardware device context; the codec context holds a separate
    /// reference taken with av_buffer_ref.
    /// </summary>
    private unsafe AVBufferRef* _hwDeviceCtx;
    /// <summary>
    /// Set when TryEnableHardwareAcceleration creates a device context and cleared by
    /// ReleaseCodecAndHardware.
    /// </summary>
    private bool _hwAccelEnabled;
    /// <summary>
    /// DecodedFrameKind of the most recent frame, held as an int so it can be swapped with
    /// Interlocked.Exchange; a change republishes DeviceRoute.
    /// </summary>
    private int _actualFrameKind = (int)DecodedFrameKind.Unknown;
    /// <summary>
    /// Last VAAPI acquisition outcome; a warning is traced only when a new frame's outcome differs
    /// from this one.
    /// </summary>
    private VaapiFrameFailure _lastVaapiFailure = VaapiFrameFailure.None;
    /// <summary>
    /// Exception that stopped the worker or a frame; cleared by Flush and read through Failure.
    /// </summary>
    private Exception? _failure;
    private bool _sharedDeviceActive;
    private bool _sharedDeviceSetupFailed;
    private bool _nv12ShaderLoadSupported;
    private bool _p010ShaderLoadSupported;
    private float _cachedToneMapInputPeakNits;
    private HdrToneMapParameters _cachedToneMapParameters = HdrToneMapParameters.Sdr;
    /// <summary>
    /// Full-size BGRA converter used by ConvertToBitmap; disposed in TryDisposeAfterDrain together
    /// with the preview converter.
    /// </summary>
    private readonly FfmpegSoftwareVideoConverter _primaryConverter = new();
    private readonly FfmpegSoftwareVideoConverter _previewConverter = new();
    /// <summary>
    /// Seconds per stream timestamp tick; when it is not positive, timestamps are ignored and
    /// _fallbackFps is filled instead.
    /// </summary>
    private double _videoTimeBase;
    /// <summary>
    /// Stays zero whenever the stream time base is positive, so CalculatePts then consults the
    /// codec frame rate.
    /// </summary>
    private double _fallbackFps;
    /// <summary>
    /// Frames handled since the last Flush, including those that produced no output; the timestamp
    /// fallback in CalculatePts divides it by the fps.
    /// </summary>
    private int _frameNumber;
    /// <summary>
    /// Worker task running DecodeLoop; Start does nothing while it is still incomplete.
    /// </summary>
    private System.Threading.Tasks.Task? _task;
    private System.Threading.CancellationTokenSource? _cts;
    private bool _disposed;
    /// <summary>
    /// Written only through SetCpuPreviewDemand under _previewTransferLock, read with
    /// Volatile.Read.
    /// </summary>
    private bool _cpuPreviewRequired;
    /// <summary>
    /// Counts requested, successful and failed GPU preview readbacks.
    /// </summary>
    private readonly MediaPreviewTransferTelemetry _previewTransferTelemetry =
        new();

    /// <summary>
    /// Native D3D11 compositor device pointer; non-zero enables the
    /// shared-device path and the GPU-downscaled CPU preview.
    /// </summary>
    private nint _compositorDevicePtr;

    /// <summary>
    /// Hardware frames context reference, released after the codec context in
    /// ReleaseCodecAndHardware.
    /// </summary>
    private unsafe AVBufferRef* _hwFramesRef;
    /// <summary>
    /// Plane-view pool for the one decoder array texture currently in use; replaced and retired
    /// when the texture pointer changes.
    /// </summary>
    private D3D11BiPlanarPlaneViewPool? _arraySliceViewPool;
    /// <summary>
    /// Remembers the last pool creation failure per texture pointer and device epoch, so the same
    /// failing texture is not retried on every frame.
    /// </summary>
    private D3D11BiPlanarPlaneViewFailureCache? _arraySliceViewFailureCache;
    private AVCodecContext_get_format? _getFormatDelegate; // hold a strong reference so the GC cannot reclaim the delegate FFmpeg calls back through while it is still installed
    /// <summary>
    /// Pixel format of the FFmpeg hardware config matched for the chosen device type.
    /// </summary>
    private AVPixelFormat _hardwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
    /// <summary>
    /// Set to 1 by GetHWFormat when format selection throws; the pump polls it through
    /// IsSoftwareFallbackRequested.
    /// </summary>
    private int _softwareFallbackRequested;
    /// <summary>
    /// Nonzero makes DeviceRoute report a software route with HardwareDecoderInitializationFailed
    /// unless the last frame kind decides first.
    /// </summary>
    private int _hardwareInitializationFailed;
    /// <summary>
    /// Created once on first decode and reused so the pump gets the same callback for every packet.
    /// </summary>
    private DecoderRecoveryRequested? _recoveryRequested;

    /// <summary>
    /// When set, frames are produced as CPU bitmap previews instead of
    /// <see cref="CpuNv12VideoFrame"/>; GPU preview transfers are bounded to
    /// 1920 instead of 640 and are not throttled.
    /// </summary>
    private bool _viewerPreview;

    // _busy marks an in-flight pump iteration; _drainedGeneration records the
    // generation whose end of stream the worker fully drained. It is reset on
    // Flush.
    private int _busy;
    /// <summary>
    /// -1 means no generation has been drained; DecodeLoop writes the drained generation number
    /// after its final null-packet flush.
    /// </summary>
    private int _drainedGeneration = -1;

    // End time (pts + duration) of the last enqueued frame, stored as double bits.
    private long _terminalTimeBits = BitConverter.DoubleToInt64Bits(-1d);

    /// <summary>
    /// Built lazily on the first decode and cached so each packet reuses one delegate to
    /// PublishDecodedFrame.
    /// </summary>
    private DecodedFrameConsumer? _frameConsumer;

    /// <summary>
    /// Serializes codec access between the decode worker and
    /// Flush, SetViewerPreview and disposal.
    /// </summary>
    private readonly System.Threading.Lock _codecLock = new();
    /// <summary>
    /// Guards the preview scaler, its NV12 readback frame, _previewScalerUnavailable and
    /// _lastPreviewMs.
    /// </summary>
    private readonly System.Threading.Lock _previewTransferLock = new();
    /// <summary>
    /// Set by Flush and cleared when the first frame after it is processed.
    /// </summary>
    private volatile bool _logNextFrameAfterFlush;

    /// <summary>
    /// Set on Flush and when a reopened software decoder would start mid-GOP;
    /// the worker discards packets until the next keyframe.
    /// </summary>
    private volatile bool _requireKeyframe;
    /// <summary>
    /// Created lazily by the GPU preview path and released by DisposePreviewScaler whenever the
    /// preview path resets.
    /// </summary>
    private D3D11MediaPreviewScaler? _previewScaler;
    /// <summary>
    /// Reusable NV12 readback target sized to the current transfer plan; _previewSoftwareFrameW and
    /// _previewSoftwareFrameH record that size.
    /// </summary>
    private unsafe AVFrame* _previewSoftwareFrame;
    private int _previewSoftwareFrameW;
    private int _previewSoftwareFrameH;
    /// <summary>
    /// Once true, GPU preview attempts return null until Flush or SetCpuPreviewDemand(false) clears
    /// it.
    /// </summary>
    private bool _previewScalerUnavailable;
    /// <summary>
    /// Environment.TickCount64 of the last throttled preview readback; zero lets the next attempt
    /// through at once.
    /// </summary>
    private long _lastPreviewMs;
    /// <summary>
    /// With a 100 ms interval, throttled readbacks happen at most about ten times per second.
    /// </summary>
    private const long PreviewIntervalMs = 100;
    private readonly Stack<SKBitmap> _previewPool = new();
    private readonly Lock _previewPoolLock = new();
    /// <summary>
    /// At most 12 idle preview bitmaps are kept; extra returns are disposed.
    /// </summary>
    private const int PreviewPoolCap = 12;

    /// <summary>
    /// Unknown, the kind before the first frame, counts as hardware here, so this is true as soon
    /// as a device is enabled and turns false when frames arrive in software form.
    /// </summary>
    public bool IsHardwareAccelerated =>
        _hwAccelEnabled &&
        Volatile.Read(ref _actualFrameKind) != (int)DecodedFrameKind.Software;

    /// <summary>
    /// Volatile read because the worker thread writes the failure.
    /// </summary>
    internal Exception? Failure => Volatile.Read(ref _failure);

    /// <summary>
    /// Name of the hardware device type in use, or empty for software.
    /// </summary>
    public string HardwareDecoderName { get; private set; } = "";

    /// <summary>
    /// True while a registered viewer-preview frame needs CPU-readable
    /// pixels; only then do GPU frames transfer NV12 CPU preview buffers.
    /// </summary>
    public bool IsCpuPreviewDemanded =>
        Volatile.Read(ref _cpuPreviewRequired);

    /// <summary>
    /// Snapshot of the preview readback counters.
    /// </summary>
    internal MediaPreviewTransferTelemetrySnapshot CpuPreviewTransferTelemetry =>
        _previewTransferTelemetry.GetSnapshot();

    /// <summary>
    /// Snapshot of the array-slice view fallback counters.
    /// </summary>
    internal MediaArraySliceSrvTelemetrySnapshot ArraySliceSrvTelemetry =>
        _arraySliceSrvTelemetry.GetSnapshot();

    /// <summary>
    /// False when no video stream exists or the decoder has not been initialized.
    /// </summary>
    public unsafe bool IsOperational => _codecCtx != null;

    /// <summary>
    /// Uses the process-wide GpuDeviceProvider.Current snapshot and a new epoch telemetry instance,
    /// with null and false as the last two arguments.
    /// </summary>
    public D3D11VideoDecoder(EnhancedDemuxer demuxer, VideoFrameScheduler scheduler)
        : this(
            demuxer,
            scheduler,
            GpuDeviceProvider.Current,
            new MediaDeviceEpochTelemetry(),
            null,
            false)
    {
    }

    /// <summary>
    /// Epoch of the device snapshot taken when the decoder was built.
    /// </summary>
    internal long DeviceEpoch => _deviceSnapshot.Epoch;

    /// <summary>
    /// Zero until a decoder-owned d3d11va device reports its adapter.
    /// </summary>
    internal long DecoderAdapterLuid =>
        Interlocked.Read(ref _decoderAdapterLuid);

    /// <summary>
    /// Resolves the route in a fixed priority order: the observed frame kind first, then a recorded
    /// initialization failure, then shared-device use, then a merely enabled hardware device, and
    /// finally plain software.
    /// </summary>
    internal MediaDeviceRouteDescriptor DeviceRoute
    {
        get {
            // Example: the last frame on Linux was a VAAPI frame that failed mapping, so actual is
            // VaapiMapFailed and the route is HardwareDownload with VaapiMapFailed.
            var actual =
                (DecodedFrameKind)Volatile.Read(ref _actualFrameKind);
            if (actual == DecodedFrameKind.CudaFrame)
            {
                return new(
                    MediaDeviceRoute.CudaFrame,
                    MediaDeviceFallbackReason.None);
            }
            if (actual == DecodedFrameKind.CudaFrameIneligible)
            {
                return new(
                    MediaDeviceRoute.HardwareDownload,
                    MediaDeviceFallbackReason.CudaFrameIneligible);
            }
            if (actual == DecodedFrameKind.VideoToolboxIosurface)
            {
                return new(
                    MediaDeviceRoute.VideoToolboxIosurface,
                    MediaDeviceFallbackReason.None);
            }
            if (actual == DecodedFrameKind.VaapiDmaBuf)
            {
                return new(
                    MediaDeviceRoute.VaapiDmaBuf,
                    MediaDeviceFallbackReason.None);
            }
            if (actual is DecodedFrameKind.VaapiDmaBufUnsupported or
                DecodedFrameKind.VaapiFrameIneligible or
                DecodedFrameKind.VaapiMapFailed)
            {
                var reason = actual switch {
                    DecodedFrameKind.VaapiFrameIneligible =>
                        MediaDeviceFallbackReason.VaapiFrameIneligible,
                    DecodedFrameKind.VaapiMapFailed =>
                        MediaDeviceFallbackReason.VaapiMapFailed,
                    _ => MediaDeviceFallbackReason.VaapiDmaBufUnsupported,
                };
                return new(
                    MediaDeviceRoute.HardwareDownload,
                    reason);
            }
            // A hardware decoder that handed back a software-format frame is reported as software
            // with its own reason, ahead of the flag checks below.
            if (actual == DecodedFrameKind.Software && _hwAccelEnabled)
            {
                return new(
                    MediaDeviceRoute.Software,
                    MediaDeviceFallbackReason
                        .HardwareDecoderReturnedSoftwareFrame);
            }
            if (Volatile.Read(ref _hardwareInitializationFailed) != 0)
            {
                return new(
                    MediaDeviceRoute.Software,
                    MediaDeviceFallbackReason
                        .HardwareDecoderInitializationFailed);
            }
            // Reached only when the frame kind is Unknown or Hardware, or Software without
            // hardware enabled.
            if (_sharedDeviceActive)
            {
                return new(
                    MediaDeviceRoute.SharedD3D11,
                    MediaDeviceFallbackReason.None);
            }
            if (_hwAccelEnabled)
            {
                // On Windows the reason is HardwareDecoderInitializationFailed when the device
                // snapshot is available or the shared setup failed, otherwise UnsupportedDevice;
                // elsewhere it is HardwareDecoderUnavailable with a HardwareDownload route.
                var reason = !OperatingSystem.IsWindows()
                    ? MediaDeviceFallbackReason.HardwareDecoderUnavailable
                    : _deviceSnapshot.IsAvailable || _sharedDeviceSetupFailed
                        ? MediaDeviceFallbackReason.HardwareDecoderInitializationFailed
                        : MediaDeviceFallbackReason.UnsupportedDevice;
                var route = !OperatingSystem.IsWindows()
                    ? MediaDeviceRoute.HardwareDownload
                    : MediaDeviceRoute.DedicatedD3D11;
                return new(route, reason);
            }
            return new(
                MediaDeviceRoute.Software,
                MediaDeviceFallbackReason
                    .HardwareAccelerationUnavailable);
        }
    }

    public void SetCpuPreviewDemand(bool required)
    {
        // The lock orders demand changes against the GPU preview path, which reads this flag while
        // holding the same lock.
        using var scope = _previewTransferLock.EnterScope();
        // Repeating the current value changes nothing, so the throttle and scaler survive
        // redundant calls.
        if (Volatile.Read(ref _cpuPreviewRequired) == required)
        {
            return;
        }

        Volatile.Write(ref _cpuPreviewRequired, required);
        // Zero lets the first preview after a demand change transfer without waiting out the
        // throttle interval.
        _lastPreviewMs = 0;
        if (!required)
        {
            // Dropping demand frees the scaler and readback frame and re-arms preview attempts for
            // the next time demand returns.
            DisposePreviewScaler();
            _previewScalerUnavailable = false;
        }
    }

    public void SetViewerPreview(bool enabled)
    {
        // The codec lock keeps the flag from changing while the worker is inside a frame; taking
        // it before the preview lock matches Flush and disposal.
        using var codecScope = _codecLock.EnterScope();
        _viewerPreview = enabled;
        using var previewScope = _previewTransferLock.EnterScope();
        // Resets the throttle so a preview can transfer on the next frame under the new bound.
        _lastPreviewMs = 0;
    }

    /// <summary>
    /// Provide the renderer's native D3D11 device. Must be called before
    /// <see cref="Initialize"/> to take effect for hardware negotiation.
    /// </summary>
    public void SetCompositorDevice(nint compositorDevicePtr)
    {
        // Read by TryEnableHardwareAcceleration during Initialize and later by the view pool and
        // preview scaler; a later change does not renegotiate the codec.
        _compositorDevicePtr = compositorDevicePtr;
    }

    public unsafe void Initialize()
    {
        // Calling twice throws; a failed call leaves _codecCtx null, so Initialize can be called
        // again.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_codecCtx != null)
        {
            throw new InvalidOperationException(
                "The video decoder is already initialized.");
        }

        try {
            InitializeCodecAndHardware();
        } catch {
            // Frees whatever was partly created, so the decoder returns to the uninitialized
            // state.
            ReleaseCodecAndHardware();
            throw;
        }
    }

    /// <summary>
    /// Opens the codec and negotiates hardware acceleration; a failed
    /// hardware open is retried once on a fresh software context.
    /// </summary>
    private unsafe void InitializeCodecAndHardware()
    {
        // Without a video stream the method returns with no codec context, leaving IsOperational
        // false and Start a no-op.
        if (_demuxer.VideoStreamIndex < 0)
        {
            return;
        }

        AVStream* videoStream = _demuxer.FormatContext->streams[_demuxer.VideoStreamIndex];

        // Example: a 1/90000 time base gives about 0.0000111 s per tick; a zero or negative result
        // switches to frame-count timing.
        _videoTimeBase = ffmpeg.av_q2d(videoStream->time_base);
        if (_videoTimeBase <= 0)
        {
            // The fps fallback prefers avg_frame_rate, then r_frame_rate, then 25; for example
            // 30000/1001 yields about 29.97.
            double fps = 0.0;
            if (videoStream->avg_frame_rate.num > 0 && videoStream->avg_frame_rate.den > 0)
            {
                fps = ffmpeg.av_q2d(videoStream->avg_frame_rate);
            }
            else if (videoStream->r_frame_rate.num > 0 && videoStream->r_frame_rate.den > 0)
            {
                fps = ffmpeg.av_q2d(videoStream->r_frame_rate);
            }

            _fallbackFps = fps > 0 ? fps : 25.0;
        }

        AVCodec* codec = ffmpeg.avcodec_find_decoder(videoStream->codecpar->codec_id);
        if (codec == null)
        {
            throw new NotSupportedException(
                $"No FFmpeg decoder is available for {videoStream->codecpar->codec_id}.");
        }

        // The context is created with the stream's codec parameters before any hardware fields are
        // set on it.
        _codecCtx = AllocateCodecContext(codec, videoStream->codecpar);

        // Unknown, MJPEG and raw video streams keep the software path.
        if (_codecCtx->codec_id is not (AVCodecID.AV_CODEC_ID_NONE
            or AVCodecID.AV_CODEC_ID_MJPEG
            or AVCodecID.AV_CODEC_ID_RAWVIDEO)
            && !_disableHardwareAcceleration)
        {
            TryEnableHardwareAcceleration();
        }

        int openRet = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        if (openRet < 0 && _hwAccelEnabled)
        {
            // Hardware open can fail after partial setup (e.g. d3d11va rejecting a
            // profile); retry on a fresh software context rather than failing.
            ReleaseCodecAndHardware();
            // ReleaseCodecAndHardware cleared _hwAccelEnabled and released the device references,
            // so this fresh context carries no hardware device or get_format callback and opens in
            // software.
            _codecCtx = AllocateCodecContext(codec, videoStream->codecpar);
            openRet = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        }

        // A second failure, or a software-only failure, is reported with FFmpeg's error code.
        if (openRet < 0)
        {
            throw new InvalidOperationException(
                $"avcodec_open2({videoStream->codecpar->codec_id}) failed: {openRet}.");
        }
    }

    /// <summary>
    /// Returns an owned context with the stream parameters copied in; the context is freed here if
    /// copying fails, so the caller never receives a half-built one.
    /// </summary>
    private static unsafe AVCodecContext* AllocateCodecContext(
        AVCodec* codec,
        AVCodecParameters* parameters)
    {
        AVCodecContext* context = ffmpeg.avcodec_alloc_context3(codec);
        if (context == null)
        {
            throw new OutOfMemoryException(
                "avcodec_alloc_context3 could not allocate a video decoder.");
        }

        try {
            int copyRet = ffmpeg.avcodec_parameters_to_context(context, parameters);
            if (copyRet < 0)
            {
                throw new InvalidOperationException(
                    $"avcodec_parameters_to_context(video) failed: {copyRet}.");
            }
            return context;
        } catch {
            ffmpeg.avcodec_free_context(&context);
            throw;
        }
    }

    private unsafe void ReleaseCodecAndHardware()
    {
        // The view pool and failure cache are dropped before the codec and frame contexts are
        // freed.
        RetireArraySliceViewPool();

        if (_codecCtx != null)
        {
            // avcodec_free_context takes a pointer to a pointer and nulls it, so a local copy is
            // freed and the field is cleared afterwards.
            AVCodecContext* codecCtx = _codecCtx;
            ffmpeg.avcodec_free_context(&codecCtx);
            _codecCtx = null;
        }

        if (_hwFramesRef != null)
        {
            AVBufferRef* hwFramesRef = _hwFramesRef;
            ffmpeg.av_buffer_unref(&hwFramesRef);
            _hwFramesRef = null;
        }

        if (_hwDeviceCtx != null)
        {
            AVBufferRef* hwCtx = _hwDeviceCtx;
            ffmpeg.av_buffer_unref(&hwCtx);
            _hwDeviceCtx = null;
        }

        // Drops the rooted get_format delegate only after the codec context that referenced it is
        // gone.
        _getFormatDelegate = null;
        // Resetting these flags makes DeviceRoute, IsHardwareAccelerated and HardwareDecoderName
        // report no hardware until a new negotiation succeeds.
        _hwAccelEnabled = false;
        _sharedDeviceActive = false;
        Interlocked.Exchange(ref _decoderAdapterLuid, 0);
        HardwareDecoderName = string.Empty;
    }

    /// <summary>
    /// Whether an injected device may share one FFmpeg-owned D3D11VA
    /// <c>hw_frames_ctx</c> with the compositor: it must be multithread
    /// protected and able to shader-load NV12 or P010.
    /// </summary>
    internal static bool CanUseSharedDevice(
        bool multithreadProtected,
        bool nv12ShaderLoadSupported,
        bool p010ShaderLoadSupported = false)
    {
        // Example: protected with only P010 shader-load support is accepted; an unprotected device
        // is rejected whatever formats it supports.
        return multithreadProtected
            && (nv12ShaderLoadSupported || p010ShaderLoadSupported);
    }

    /// <summary>
    /// Wraps a native device pointer in an owned reference (AddRef), releasing
    /// that reference again if wrapping fails.
    /// </summary>
    private static Vortice.Direct3D11.ID3D11Device OwnD3D11Device(nint pointer)
    {
        // AddRef gives the wrapper its own reference, so disposing the wrapper releases only that
        // and leaves the caller's reference intact.
        Marshal.AddRef(pointer);
        try {
            return new Vortice.Direct3D11.ID3D11Device(pointer);
        } catch {
            Marshal.Release(pointer);
            throw;
        }
    }

    /// <summary>
    /// True when the device has multithread protection enabled.
    /// </summary>
    private static bool IsMultithreadProtected(nint devicePointer)
    {
        // A zero pointer or any COM failure counts as unprotected, which turns the shared path
        // down.
        if (devicePointer == nint.Zero)
        {
            return false;
        }

        try {
            using Vortice.Direct3D11.ID3D11Device device = OwnD3D11Device(devicePointer);
            using ID3D11Multithread multithread = device.QueryInterface<ID3D11Multithread>();
            return multithread.GetMultithreadProtected();
        } catch (Exception ex) {
            Trace.TraceWarning(
                "D3D11VideoDecoder could not verify multithread protection: " +
                ex.Message);
            return false;
        }
    }

    /// <summary>
    /// True only when CheckFormatSupport reports the ShaderLoad bit for the format; a zero pointer
    /// or any exception gives false.
    /// </summary>
    private static bool SupportsShaderLoad(nint devicePointer, Format format)
    {
        if (devicePointer == nint.Zero)
        {
            return false;
        }

        try {
            using Vortice.Direct3D11.ID3D11Device device = OwnD3D11Device(devicePointer);
            return (device.CheckFormatSupport(format) &
                FormatSupport.ShaderLoad) != 0;
        } catch (Exception ex) {
            Trace.TraceWarning(
                $"D3D11VideoDecoder could not query {format} shader-load support: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Walks the platform priority list and stops at the first device type that both has a
    /// device-context config on this codec and creates successfully; if none does, the codec stays
    /// in software.
    /// </summary>
    private unsafe void TryEnableHardwareAcceleration()
    {
        if (_codecCtx == null)
        {
            return;
        }

        foreach (string deviceName in GetHwPriorities())
        {
            // Names this FFmpeg build does not know map to NONE and are skipped.
            AVHWDeviceType type = ffmpeg.av_hwdevice_find_type_by_name(deviceName);
            if (type == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            {
                continue;
            }

            bool configFound = false;
            int index = 0;
            // avcodec_get_hw_config returns null once the index passes the last config, which ends
            // the scan.
            while (true)
            {
                AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(_codecCtx->codec, index);
                if (config == null)
                {
                    break;
                }

                if (config->device_type == type &&
                    (config->methods & ffmpeg.AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX) != 0)
                {
                    configFound = true;
                    // Records the pixel format of the matching config; a later candidate that also
                    // matches overwrites it.
                    _hardwarePixelFormat = config->pix_fmt;
                    break;
                }

                index++;
            }

            if (!configFound)
            {
                continue;
            }

            bool isD3D11 = deviceName == "d3d11va";
            // With a compositor device, d3d11va first tries the shared device; success ends
            // negotiation without creating a private device.
            if (isD3D11 && _compositorDevicePtr != nint.Zero && TrySetupSharedDevice())
            {
                return;
            }

            if (isD3D11 && _compositorDevicePtr != nint.Zero)
            {
                // Recorded so DeviceRoute reports an initialization failure instead of an
                // unsupported device when the dedicated fallback is used.
                _sharedDeviceSetupFailed = true;
            }

            AVBufferRef* newDeviceCtx = null;
            // Example: a private adapter index of 1 becomes the device string "1"; null lets
            // FFmpeg choose the default adapter.
            string? deviceArg = isD3D11 && _privateD3D11AdapterIndex is { } adapterIndex
                ? adapterIndex.ToString(CultureInfo.InvariantCulture)
                : null;
            int deviceRet = ffmpeg.av_hwdevice_ctx_create(
                &newDeviceCtx,
                type,
                deviceArg,
                null,
                0);
            // A nonzero return moves on to the next device name in priority order.
            if (deviceRet == 0)
            {
                _hwDeviceCtx = newDeviceCtx;
                // The codec takes its own reference, so both this field and the codec's copy are
                // released separately.
                _codecCtx->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceCtx);
                // Strong reference: assigning the unmanaged function pointer below must keep the delegate rooted for the decoder's whole lifetime, never inline-constructed.
                _getFormatDelegate = GetHWFormat;
                _codecCtx->get_format = _getFormatDelegate;
                // From here on GetHWFormat chooses the output format during decoding.
                _hwAccelEnabled = true;
                if (isD3D11)
                {
                    // Only d3d11va devices are queried for an adapter LUID; other device types
                    // leave it at zero.
                    Interlocked.Exchange(
                        ref _decoderAdapterLuid,
                        GetD3D11AdapterLuid(newDeviceCtx));
                }
                HardwareDecoderName = deviceName;
                return;
            }
        }
    }

    /// <summary>
    /// Query the adapter LUID of a decoder-owned hardware device context.
    /// </summary>
    private static unsafe long GetD3D11AdapterLuid(AVBufferRef* deviceContext)
    {
        // Reads the native device from the d3d11va hwctx and asks DXGI for its adapter LUID; any
        // null link or COM failure gives zero.
        if (deviceContext == null)
        {
            return 0;
        }

        try {
            var hardwareDevice = (AVHWDeviceContext*)deviceContext->data;
            if (hardwareDevice == null || hardwareDevice->hwctx == null)
            {
                return 0;
            }

            var hardwareContext = (AVD3D11VADeviceContext*)hardwareDevice->hwctx;
            nint nativeDevice = (nint)hardwareContext->device;
            if (nativeDevice == nint.Zero)
            {
                return 0;
            }

            using var device = OwnD3D11Device(nativeDevice);
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            return (long)adapter.Description.Luid;
        } catch (Exception ex) {
            Trace.TraceWarning(
                "D3D11VideoDecoder could not query the decoder adapter LUID: " +
                ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// FFmpeg calls this from native code, so an exception cannot be allowed to escape; on failure
    /// it flags a software reopen and returns FFmpeg's default format choice so decoding can
    /// continue until the pump acts on the flag.
    /// </summary>
    private unsafe AVPixelFormat GetHWFormat(AVCodecContext* ctx, AVPixelFormat* pix_fmts)
    {
        try
        {
            return SelectHardwareFormat(ctx, pix_fmts);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"Hardware video format callback failed; requesting software reopen: {ex}");
            Volatile.Write(ref _softwareFallbackRequested, 1);
            return ffmpeg.avcodec_default_get_format(ctx, pix_fmts);
        }
    }

    /// <summary>
    /// Order is preference: Windows tries d3d11va before dxva2, Linux tries cuda, then vaapi, then
    /// vdpau; other platforms get an empty list and stay in software.
    /// </summary>
    private static string[] GetHwPriorities()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new[] { "d3d11va", "dxva2" };
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return new[] { "cuda", "vaapi", "vdpau" };
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new[] { "videotoolbox" };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// True while the worker is inside one packet or the final drain.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _busy) != 0;

    /// <summary>
    /// True once the worker drained the current generation at its end of
    /// stream. Nonblocking poll.
    /// </summary>
    internal bool IsDrained =>
        Volatile.Read(ref _drainedGeneration) == _demuxer.Generation;

    internal double TerminalTime
    {
        get {
            // The double is kept as its bit pattern so a single 64-bit atomic read and exchange
            // publish it; it is -1 before any frame and 0 after Flush.
            long bits = Interlocked.Read(ref _terminalTimeBits);
            return BitConverter.Int64BitsToDouble(bits);
        }
    }

    public unsafe void Start()
    {
        // An uninitialized or streamless decoder never starts a worker.
        if (_codecCtx == null)
        {
            return;
        }

        // A still-running worker is kept; a completed or faulted one is replaced together with its
        // token source.
        if (_task is { IsCompleted: false }) return;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _task = System.Threading.Tasks.Task.Run(() => DecodeLoop(_cts.Token));
    }

    /// <summary>
    /// Cooperative stop with a bounded drain wait. Throws
    /// <see cref="TimeoutException"/> when the worker does not stop in time;
    /// the native decoder resources then stay owned.
    /// </summary>
    public void Stop()
    {
        // A timed-out stop throws so the caller knows the native decoder cannot be released yet.
        if (!StopAndDrain().IsSuccessful)
        {
            throw new TimeoutException(
                "D3D11 video decoder worker did not stop within the ownership timeout; native decoder resources remain owned.");
        }
    }

    internal MediaDeviceDrainResult StopAndDrain()
    {
        // Cancellation is requested first so a worker blocked in TryTake or frame backpressure
        // wakes up within the wait.
        _cts?.Cancel();

        if (_task is null)
        {
            return MediaDeviceDrainResult.Succeeded;
        }

        try
        {
            // Waits at most two seconds; a timeout reports DecoderWorkerDrainTimedOut.
            if (!_task.Wait(TimeSpan.FromSeconds(2)))
            {
                // A still-running worker may keep using the codec and hardware
                // frames context, so ownership is retained.
                Trace.TraceError(
                    "D3D11 video decoder drain timed out; retaining codec and hw_frames_ctx ownership.");
                return MediaDeviceDrainResult.Failed(
                    MediaDeviceFallbackReason.DecoderWorkerDrainTimedOut);
            }
        }
        catch (AggregateException ex)
        {
            // A faulted worker has still exited, so the fault is only traced and the drain counts
            // as successful.
            Trace.TraceError($"D3D11 video decoder worker faulted before drain: {ex.Flatten()}");
        }

        return MediaDeviceDrainResult.Succeeded;
    }

    /// <summary>
    /// Drop decoder state and pending queue content for a fresh seek start.
    /// The codec is flushed under the codec lock.
    /// </summary>
    public unsafe void Flush()
    {
        // The drained marker, failure and terminal time are reset before the codec is flushed.
        Volatile.Write(ref _drainedGeneration, 0);
        Volatile.Write(ref _failure, null);
        Interlocked.Exchange(
            ref _terminalTimeBits,
            BitConverter.DoubleToInt64Bits(0d));

        using (var codecScope = _codecLock.EnterScope())
        {
            // Holding the codec lock means the flush never lands in the middle of a packet the
            // worker is decoding.
            if (_codecCtx != null)
            {
                ffmpeg.avcodec_flush_buffers(_codecCtx);
            }

            // Preview state sits under the preview lock, taken inside the codec lock as everywhere
            // else.
            using (var previewScope = _previewTransferLock.EnterScope())
            {
                // Release the preview scaler and allow preview attempts again.
                DisposePreviewScaler();
                _previewScalerUnavailable = false;
            }
        }

        // Queued frames from before the seek are dropped by the scheduler.
        _scheduler.Flush();
        // Frame numbering (used for fallback timestamps) restarts at zero.
        _frameNumber = 0;
        // The flag is cleared by the first frame processed after this flush.
        _logNextFrameAfterFlush = true;
        // Discard packets until the next keyframe.
        _requireKeyframe = true;
    }

    // Worker loop: takes packets from the demuxer's video queue for the
    // generation captured at entry and drains the decoder at that generation's
    // end of stream.
    private unsafe void DecodeLoop(CancellationToken token)
    {
        // One frame is allocated per worker run, reused for every decode and freed when the loop
        // exits.
        var frame = ffmpeg.av_frame_alloc();
        var packetQueue = _demuxer.VideoPackets;
        // The queue and generation are captured once, so this run drains only the end of stream of
        // the generation current when it started.
        int generation = _demuxer.Generation;

        try
        {
            if (frame == null)
            {
                throw new OutOfMemoryException("Could not allocate video decoder frame.");
            }

            // The loop ends on queue completion, cancellation, an exception, or a completed
            // end-of-stream drain.
            while (!packetQueue.IsCompleted && !token.IsCancellationRequested)
            {
                // Example: with 8 frames already queued the worker sleeps 2 ms and rechecks
                // without taking a packet.
                if (_scheduler.QueueSize >= 8) // producer backpressure
                {
                    Thread.Sleep(2);
                    continue;
                }

                IntPtr packetPtr;
                try
                {
                    // Waits up to 10 ms for a packet; a false return is either an idle tick or
                    // this generation's end of stream.
                    if (!packetQueue.TryTake(out packetPtr, 10, token))
                    {
                        if (!_demuxer.IsGenerationEof(generation))
                        {
                            // Timed poll tick: keep waiting until this
                            // generation reaches its end of stream.
                            continue;
                        }

                        // Generation-local drain: flush the decoder with a null
                        // packet to retrieve any frames still held in the decode
                        // pipeline, then mark this generation drained.
                        Interlocked.Exchange(ref _busy, 1);
                        // The busy flag brackets the drain so IsBusy stays true until the last
                        // frames are published.
                        try {
                            DecodePacket(null, frame, token);
                            // Written only after the drain decode returns, so IsDrained never
                            // reports a generation whose final frames are still being decoded.
                            Volatile.Write(ref _drainedGeneration, generation);
                        } finally {
                            Interlocked.Exchange(ref _busy, 0);
                        }
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Set before the packet is handled and cleared in the finally below, so IsBusy
                // covers exactly one packet.
                Interlocked.Exchange(ref _busy, 1);
                AVPacket* packet = (AVPacket*)packetPtr;
                try {
                    // After a flush, skip packets until a keyframe.
                    if (_requireKeyframe)
                    {
                        // The continue still runs the finally, so skipped non-keyframe packets are
                        // freed and the busy flag is cleared.
                        if ((packet->flags & ffmpeg.AV_PKT_FLAG_KEY) == 0)
                        {
                            continue;
                        }
                        _requireKeyframe = false;
                    }
                    // A null-checked codec is not required here; DecodePacket returns immediately
                    // when no codec exists.
                    DecodePacket(packet, frame, token);
                }
                finally {
                    // Each packet taken from the queue is freed here, whether it was decoded,
                    // skipped or hit an exception.
                    ffmpeg.av_packet_free(&packet);
                    Interlocked.Exchange(ref _busy, 0);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The exception is kept for Failure and the loop ends; the frame is still freed in the
            // finally.
            Volatile.Write(ref _failure, ex);
            Trace.TraceError($"Video decoder worker failed: {ex}");
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
        }
    }

    /// <summary>
    /// Decodes one packet, or drains with a null packet, under the codec lock, and reopens the
    /// decoder in software when the pump asks for recovery.
    /// </summary>
    private unsafe void DecodePacket(AVPacket* packet, AVFrame* frame, CancellationToken token)
    {
        if (_codecCtx == null)
        {
            return;
        }

        // The lock is held through decoding and frame publication, so Flush and SetViewerPreview
        // wait until this packet's frames are published.
        using var codecScope = _codecLock.EnterScope();

        // The pump polls IsSoftwareFallbackRequested and returns RecoveryRequired when a reopen is
        // needed; any other result ends the packet here.
        if (FfmpegDecoderPump.Process(
            _codecCtx,
            packet,
            frame,
            _frameConsumer ??= new DecodedFrameConsumer(PublishDecodedFrame),
            token,
            _recoveryRequested ??= new DecoderRecoveryRequested(IsSoftwareFallbackRequested)) != DecoderPumpResult.RecoveryRequired)
        {
            return;
        }

        token.ThrowIfCancellationRequested();
        // Checked after cancellation so a stopping worker does not rebuild the decoder.
        ReopenSoftwareDecoder();
        // Drops any partial frame left from the hardware attempt before the frame is reused.
        ffmpeg.av_frame_unref(frame);
        // A null drain packet falls through and is resubmitted like a keyframe.
        if (packet != null &&
            (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) == 0)
        {
            // The reopened software decoder cannot start mid-GOP; wait for the
            // next keyframe.
            _requireKeyframe = true;
            return;
        }

        // Resubmit the keyframe (or the drain packet) to the reopened software
        // decoder.
        FfmpegDecoderPump.Process(
            _codecCtx,
            packet,
            frame,
            _frameConsumer!,
            token,
            null);
    }

    /// <summary>
    /// Polled by the pump to learn whether GetHWFormat asked for a software reopen.
    /// </summary>
    private bool IsSoftwareFallbackRequested()
    {
        return Volatile.Read(ref _softwareFallbackRequested) != 0;
    }

    /// <summary>
    /// Blocks in 2 ms steps while the scheduler holds 8 or more frames; WaitOne returns true only
    /// when cancellation is signalled, which then throws.
    /// </summary>
    private unsafe void PublishDecodedFrame(
        AVFrame* frame,
        CancellationToken token)
    {
        // This runs inside DecodePacket's codec lock, so a full scheduler queue also delays Flush
        // and SetViewerPreview until space frees up or the token is cancelled.
        while (_scheduler.QueueSize >= 8)
        {
            if (token.WaitHandle.WaitOne(2))
            {
                token.ThrowIfCancellationRequested();
            }
        }

        token.ThrowIfCancellationRequested();
        ProcessDecodedFrame(frame);
    }

    /// <summary>
    /// Picks the output form by platform and frame format in a fixed order (VideoToolbox on macOS,
    /// CUDA then VAAPI on Linux, the shared D3D11 texture, a hardware download, then software),
    /// records the resulting frame kind, tags color range and matrix, enqueues the frame and
    /// advances the terminal time.
    /// </summary>
    private unsafe void ProcessDecodedFrame(AVFrame* frame)
    {
        // A starting guess that the platform branches below refine; VideoToolbox frames that
        // cannot be wrapped keep Hardware.
        var actualFrameKind =
            IsHardwareFrame(frame)
            ? DecodedFrameKind.Hardware
            : DecodedFrameKind.Software;
        // Timestamp is computed before _frameNumber is incremented, so the fallback timing counts
        // from zero after a flush.
        double framePts = CalculatePts(frame);

        if (_logNextFrameAfterFlush)
        {
            _logNextFrameAfterFlush = false;
        }

        IVideoFrame? outputFrame = null;

        try
        {
            // VideoToolbox frames are wrapped as IOSurface-backed frames when
            // possible; otherwise they are downloaded.
            if (OperatingSystem.IsMacOS() &&
                frame->format == (int)AVPixelFormat.AV_PIX_FMT_VIDEOTOOLBOX)
            {
                // Color fields missing on the frame are filled from the codec context before the
                // native wrapper sees them.
                AVFrame colorEvidence = ResolveSoftwareMetadata(frame);
                outputFrame = VideoToolboxVideoFrame.TryCreate(
                    frame,
                    in colorEvidence,
                    framePts,
                    _deviceEpochTelemetry);
                if (outputFrame is not null)
                {
                    actualFrameKind = DecodedFrameKind.VideoToolboxIosurface;
                }
                else if (IsHardwareFrame(frame))
                {
                    outputFrame = CreateHwFrameOutputs(
                        frame,
                        framePts);
                }
            }
            else if (OperatingSystem.IsLinux() &&
                frame->format == (int)AVPixelFormat.AV_PIX_FMT_CUDA)
            {
                AVFrame colorEvidence = ResolveSoftwareMetadata(frame);
                outputFrame = CudaVideoFrame.TryCreate(
                    frame,
                    in colorEvidence,
                    framePts,
                    _demuxer.Generation,
                    _deviceEpochTelemetry);
                // A CUDA frame that cannot be wrapped is marked ineligible and downloaded, which
                // DeviceRoute reports as HardwareDownload.
                actualFrameKind = outputFrame is null
                    ? DecodedFrameKind.CudaFrameIneligible
                    : DecodedFrameKind.CudaFrame;
                if (outputFrame is null)
                {
                    outputFrame = CreateHwFrameOutputs(frame, framePts);
                }
            }
            else if (OperatingSystem.IsLinux() &&
                frame->format == (int)AVPixelFormat.AV_PIX_FMT_VAAPI)
            {
                AVFrame colorEvidence = ResolveSoftwareMetadata(frame);
                outputFrame = VaapiVideoFrame.TryCreate(
                    frame,
                    in colorEvidence,
                    framePts,
                    _deviceEpochTelemetry,
                    out VaapiFrameFailure acquisition);
                // Only changes in the acquisition outcome are traced, so a steady fallback does
                // not log on every frame.
                if (acquisition != _lastVaapiFailure)
                {
                    _lastVaapiFailure = acquisition;
                    if (acquisition.Rejection != VaapiFrameRejection.None)
                    {
                        Trace.TraceWarning(
                            "VAAPI native frame fallback: " +
                            $"reason={acquisition.FallbackReason}, " +
                            $"detail={acquisition.Rejection}, " +
                            $"avError={acquisition.NativeError}, " +
                            $"size={frame->width}x{frame->height}.");
                    }
                }
                // The fallback reason maps to the frame kind: None means DMA-BUF, two specific
                // reasons keep their own kinds, and any other reason counts as unsupported.
                actualFrameKind = acquisition.FallbackReason switch {
                    MediaDeviceFallbackReason.None =>
                        DecodedFrameKind.VaapiDmaBuf,
                    MediaDeviceFallbackReason.VaapiFrameIneligible =>
                        DecodedFrameKind.VaapiFrameIneligible,
                    MediaDeviceFallbackReason.VaapiMapFailed =>
                        DecodedFrameKind.VaapiMapFailed,
                    _ => DecodedFrameKind.VaapiDmaBufUnsupported,
                };
                if (outputFrame is null)
                {
                    outputFrame = CreateHwFrameOutputs(frame, framePts);
                }
            }
            else if (_sharedDeviceActive && IsHardwareFrame(frame))
            {
                // Shared device: publish the decoded texture directly,
                // optionally paired with a CPU preview.
                D3D11VideoFrame? playback = null;
                // Until ownership moves into outputFrame, the finally below disposes these locals.
                IVideoFrame? preview = null;
                Exception? ableException = null;
                try
                {
                    // Set when a P010 surface, or a view failure that may hide one, must not fall
                    // back to a CPU preview.
                    bool arraySliceViewRequiredForP010 = false;
                    if (TryResolveDecodedSurface(
                            frame,
                            out VideoSurfaceDescriptor surface,
                            out HdrToneMapParameters toneMap,
                            out var misplacementReason))
                    {
                        // Returns null when the texture reference or plane views cannot be had,
                        // and always for P010 without direct views.
                        playback = CreateD3D11Frame(
                            frame,
                            framePts,
                            surface,
                            toneMap);
                        arraySliceViewRequiredForP010 = playback is null &&
                            RequiresP010FailClosed(
                                surface.PixelFormat,
                                D3D11BiPlanarPlaneViewFallbackReason.None);
                    }
                    else
                    {
                        // A surface that cannot be resolved is recorded with the reason reported
                        // for it.
                        _arraySliceSrvTelemetry.RecordFallback(
                            Interlocked.Read(ref _arraySlicePoolGeneration),
                            _deviceSnapshot.Epoch,
                            misplacementReason);
                        arraySliceViewRequiredForP010 =
                            RequiresP010FailClosed(
                                VideoPixelFormat.Unknown,
                                misplacementReason);
                    }

                    // With no playback frame, a bitmap preview is built only when the P010 rule
                    // allows it; otherwise outputFrame stays null.
                    if (playback is null)
                    {
                        // P010 cannot fall through to a Y-only preview plane.
                        if (!arraySliceViewRequiredForP010)
                        {
                            preview = CreateBitmapFrame(
                                frame,
                                framePts);
                        }
                    }
                    else
                    {
                        // CPU-preview readbacks are throttled to one per
                        // PreviewIntervalMs unless viewer preview is active.
                        using var previewScope =
                            _previewTransferLock.EnterScope();
                        // Example: without viewer preview, a readback at tick 10 000 blocks
                        // another at 10 050, since 50 is under 100, but allows one at 10 120.
                        long now = Environment.TickCount64;
                        bool newest = _viewerPreview ||
                            now - _lastPreviewMs >= PreviewIntervalMs;
                        MediaPreviewTransferPlan transferPlan =
                            MediaPreviewTransferPolicy.CreatePlan(
                                frame->width,
                                frame->height,
                                IsCpuPreviewDemanded,
                                newest,
                                _viewerPreview ? 1920 : 640);

                        // Only NV12 surfaces use this preview; the readback target is an NV12
                        // frame.
                        if (CanUseLegacyCpuPreview(
                                surface.PixelFormat) &&
                            transferPlan.ShouldTransfer)
                        {
                            // The throttle clock is stamped before the transfer, so a failed
                            // readback also waits out the interval.
                            _lastPreviewMs = now;
                            preview = CreateGpuDownscaledPreviewBitmapFrame(
                                frame,
                                framePts,
                                transferPlan);
                        }
                    }

                    // Playback and preview are paired when both exist; otherwise whichever one
                    // exists is published, or null.
                    if (playback is not null && preview is not null)
                    {
                        outputFrame = new HybridVideoFrame(playback, preview);
                    }
                    else if (playback is not null)
                    {
                        outputFrame = playback;
                    }
                    else
                    {
                        outputFrame = preview;
                    }

                    // Clearing the locals marks ownership as moved, so the finally does not
                    // dispose the published frame.
                    playback = null;
                    preview = null;
                }
                catch (Exception ex)
                {
                    ableException = ex;
                    throw;
                }
                finally
                {
                    // Dispose whatever ownership was not transferred, without
                    // masking the primary exception.
                    Exception? cleanupException = null;
                    // Each dispose runs even if the other throws; two cleanup failures are
                    // combined into one AggregateException.
                    try
                    {
                        playback?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        cleanupException = ex;
                    }
                    try
                    {
                        preview?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        cleanupException = cleanupException is null
                            ? ex
                            : new AggregateException(cleanupException, ex);
                    }
                    // A cleanup failure is joined with the primary exception, or rethrown alone
                    // with its original stack trace.
                    if (cleanupException is not null)
                    {
                        if (ableException is not null)
                        {
                            throw new AggregateException(
                                ableException,
                                cleanupException);
                        }
                        ExceptionDispatchInfo.Capture(cleanupException).Throw();
                    }
                }
            }
            else if (_hwAccelEnabled && IsHardwareFrame(frame))
            {
                outputFrame = CreateHwFrameOutputs(
                    frame,
                    framePts);
            }
            else
            {
                outputFrame = CreateSoftwareFrameOutputs(
                    frame,
                    framePts);
            }

            // The route is republished only when the frame kind actually changes, not on every
            // frame.
            if (System.Threading.Interlocked.Exchange(
                    ref _actualFrameKind,
                    (int)actualFrameKind) != (int)actualFrameKind)
            {
                _deviceEpochTelemetry.PublishRoute(_deviceSnapshot, DeviceRoute);
            }

            if (outputFrame != null)
            {
                // JPEG range in FFmpeg denotes full range; every other value, including
                // unspecified, leaves IsFullRange false.
                outputFrame.IsFullRange =
                    ResolveSoftwareMetadata(frame).color_range == AVColorRange.AVCOL_RANGE_JPEG;

                // Example: an untagged 1280x720 frame is treated as BT.709 and an untagged 720x576
                // frame is not; explicit BT.601-family or BT.2020 tags set false.
                if (ResolveSoftwareMetadata(frame).colorspace == AVColorSpace.AVCOL_SPC_BT709)
                {
                    outputFrame.IsBt709 = true;
                }
                else if (ResolveSoftwareMetadata(frame).colorspace is AVColorSpace.AVCOL_SPC_BT470BG or AVColorSpace.AVCOL_SPC_SMPTE170M or AVColorSpace.AVCOL_SPC_SMPTE240M or AVColorSpace.AVCOL_SPC_BT2020_CL or AVColorSpace.AVCOL_SPC_BT2020_NCL)
                {
                    outputFrame.IsBt709 = false;
                }
                else
                {
                    // Size heuristic for streams without an explicit colorspace: HD is BT.709.
                    outputFrame.IsBt709 = frame->width >= 1280 || frame->height >= 720;
                }

                // The terminal time is advanced only after the frame has been handed to the
                // scheduler.
                _scheduler.EnqueueFrame(outputFrame);

                // duration is in stream time_base (same pts space); without it,
                // fall back to the stream frame rate.
                double frameDuration =
                    frame->duration > 0 && _videoTimeBase > 0
                    ? frame->duration * _videoTimeBase
                    : 1.0 /
                      (_demuxer.VideoFps > 0
                          ? _demuxer.VideoFps
                          : _fallbackFps);
                // Example: duration 1001 at a 1/30000 time base gives about 0.0334 s; without a
                // duration at 25 fps it is 0.04 s, added to the frame's pts.
                Interlocked.Exchange(
                    ref _terminalTimeBits,
                    BitConverter.DoubleToInt64Bits(
                        framePts + frameDuration));
            }

            // Counts every processed frame, including ones that produced no output.
            _frameNumber++;
        }
        catch (Exception ex)
        {
            // The unpublished frame is disposed and the failure recorded before the exception
            // propagates to the caller.
            outputFrame?.Dispose();
            Volatile.Write(ref _failure, ex);
            Trace.TraceError($"Video decoder stopped after a frame failure: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Example: P010 with any reason returns true; NV12 with TextureGeometryInvalid returns true;
    /// NV12 with ViewPoolUnavailable returns false.
    /// </summary>
    internal static bool RequiresP010FailClosed(
        VideoPixelFormat pixelFormat,
        D3D11BiPlanarPlaneViewFallbackReason reason)
    {
        return pixelFormat == VideoPixelFormat.P010 ||
            reason is D3D11BiPlanarPlaneViewFallbackReason.ResourceHasNoArraySlices or
                D3D11BiPlanarPlaneViewFallbackReason.ArraySliceUnresolved or
                D3D11BiPlanarPlaneViewFallbackReason.TextureGeometryInvalid;
    }

    /// <summary>
    /// Only NV12 surfaces may use the GPU-downscaled NV12 readback preview.
    /// </summary>
    internal static bool CanUseLegacyCpuPreview(VideoPixelFormat pixelFormat)
    {
        return pixelFormat == VideoPixelFormat.Nv12;
    }

    /// <summary>
    /// Bundles the bi-planar-resolved color fields, with size-based defaults unless explicit HDR
    /// fields are required.
    /// </summary>
    private unsafe FfmpegDecodedVideoColorFields ResolveDecodedColorFields(
        AVFrame* frame,
        bool requireExplicitHdrFields)
    {
        AVFrame colorEvidence = ResolveBiPlanarMetadata(
            frame,
            _codecCtx,
            requireExplicitHdrFields);
        return new FfmpegDecodedVideoColorFields(
            colorEvidence.color_primaries,
            colorEvidence.color_trc,
            colorEvidence.colorspace,
            colorEvidence.color_range,
            colorEvidence.chroma_location);
    }

    private unsafe D3D11VideoFrame? CreateD3D11Frame(
        AVFrame* frame,
        double pts,
        VideoSurfaceDescriptor surface,
        HdrToneMapParameters toneMapParameters)
    {
        // For D3D11VA hardware frames FFmpeg keeps the texture pointer in data[0]
        // and the array slice in data[1].
        var texturePointer = (nint)frame->data[0];
        // A missing texture is recorded as ArrayTextureReferenceUnavailable and no playback frame
        // is built.
        if (texturePointer == nint.Zero)
        {
            D3D11BiPlanarPlaneViewFallbackReason unavailable =
                D3D11BiPlanarPlaneViewFallbackReason
                    .ArrayTextureReferenceUnavailable;
            _arraySliceSrvTelemetry.RecordFallback(
                Interlocked.Read(ref _arraySlicePoolGeneration),
                _deviceSnapshot.Epoch,
                unavailable);
            return null;
        }

        // The extra frame reference keeps the decoder surface alive while the published frame uses
        // it; it is freed here on every early exit and otherwise handed to the D3D11VideoFrame.
        AVFrame* referencedFrame = ffmpeg.av_frame_alloc();
        if (referencedFrame is null)
        {
            D3D11BiPlanarPlaneViewFallbackReason unavailable =
                D3D11BiPlanarPlaneViewFallbackReason
                    .ArrayTextureReferenceUnavailable;
            _arraySliceSrvTelemetry.RecordFallback(
                Interlocked.Read(ref _arraySlicePoolGeneration),
                _deviceSnapshot.Epoch,
                unavailable);
            return null;
        }

        if (ffmpeg.av_frame_ref(referencedFrame, frame) < 0)
        {
            ffmpeg.av_frame_free(&referencedFrame);
            D3D11BiPlanarPlaneViewFallbackReason unavailable =
                D3D11BiPlanarPlaneViewFallbackReason
                    .ArrayTextureReferenceUnavailable;
            _arraySliceSrvTelemetry.RecordFallback(
                Interlocked.Read(ref _arraySlicePoolGeneration),
                _deviceSnapshot.Epoch,
                unavailable);
            return null;
        }

        int arraySlice = (int)frame->data[1];
        // On success with direct views, planeViewPool carries a frame reference this method must
        // either pass on or release.
        D3D11BiPlanarPlaneViewDescriptor planeViews =
            ResolveArraySlicePlaneViews(
                texturePointer,
                arraySlice,
                out D3D11BiPlanarPlaneViewPool? planeViewPool);
        // Direct plane views require even visible geometry that fits the texture.
        if (planeViews.IsDirect &&
            !HasValidBiPlanarVisibleGeometry(
                frame->width,
                frame->height,
                planeViews.TextureWidth,
                planeViews.TextureHeight))
        {
            planeViewPool?.ReleaseFrameReference();
            planeViewPool = null;
            _arraySliceSrvTelemetry.RecordFallback(
                planeViews.PoolGeneration,
                planeViews.DeviceEpoch,
                D3D11BiPlanarPlaneViewFallbackReason
                    .TextureGeometryInvalid);
            planeViews = D3D11BiPlanarPlaneViewDescriptor.Unavailable(
                surface.PixelFormat,
                planeViews.PoolGeneration,
                planeViews.DeviceEpoch,
                D3D11BiPlanarPlaneViewFallbackReason.TextureGeometryInvalid);
        }

        // P010 frames are published only with direct plane views.
        if (surface.PixelFormat == VideoPixelFormat.P010 && !planeViews.IsDirect)
        {
            // P010 frames are never published through the fallback path; the pool reference was
            // already released or never taken.
            ffmpeg.av_frame_free(&referencedFrame);
            return null;
        }

        if (planeViews.IsDirect)
        {
            // Recorded only when direct views are actually published.
            planeViewPool!.RecordDirectPublication();
        }

        // If construction throws, both the pool reference and the FFmpeg frame reference are
        // released before rethrowing.
        try {
            return new D3D11VideoFrame(
                texturePointer,
                arraySlice,
                frame->width,
                frame->height,
                pts,
                referencedFrame,
                surface,
                toneMapParameters,
                planeViews,
                planeViewPool);
        } catch {
            planeViewPool?.ReleaseFrameReference();
            ffmpeg.av_frame_free(&referencedFrame);
            throw;
        }
    }

    /// <summary>
    /// NV12 and P010 chroma is subsampled by two in each direction, so visible sizes must be even;
    /// example: 1920x1080 in a 1920x1088 texture is valid, 1919 wide is not.
    /// </summary>
    private static bool HasValidBiPlanarVisibleGeometry(
        int visibleWidth,
        int visibleHeight,
        int textureWidth,
        int textureHeight)
    {
        return visibleWidth > 0 &&
            visibleHeight > 0 &&
            textureWidth >= visibleWidth &&
            textureHeight >= visibleHeight &&
            (visibleWidth & 1) == 0 &&
            (visibleHeight & 1) == 0;
    }

    /// <summary>
    /// Resolves plane views for one array slice through a pool tied to the current decoder texture,
    /// creating or replacing the pool when the texture changes and consulting the failure cache
    /// first.
    /// </summary>
    private CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewDescriptor
        ResolveArraySlicePlaneViews(
            nint texturePointer,
            int arraySlice,
            out D3D11BiPlanarPlaneViewPool? frameViewPool)
    {
        frameViewPool = null;
        D3D11BiPlanarPlaneViewPool? cachedPool = Volatile.Read(
            ref _arraySliceViewPool);
        CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewDescriptor
            cachedFailure;
        if (cachedPool is null || cachedPool.TexturePointer !=
                texturePointer)
        {
            // A cached failure for this texture and device epoch is returned without trying to
            // create a pool again.
            if (Volatile.Read(ref _arraySliceViewFailureCache)?.TryGet(
                    texturePointer,
                    _deviceSnapshot.Epoch,
                    out cachedFailure) == true)
            {
                return cachedFailure;
            }

            // The generation is bumped before the attempt, so success and failure are both tagged
            // with a new number.
            long generation = Interlocked.Increment(
                ref _arraySlicePoolGeneration);
            if (!D3D11BiPlanarPlaneViewPool.TryCreate(
                    _compositorDevicePtr,
                    texturePointer,
                    generation,
                    _deviceSnapshot.Epoch,
                    _arraySliceSrvTelemetry,
                    out D3D11BiPlanarPlaneViewPool? createdPool,
                    out var createFailure))
            {
                // A failed creation also retires the previous pool, so no pool for an older
                // texture stays cached.
                Interlocked.Exchange(
                    ref _arraySliceViewPool,
                    null)?.RetireOwner();
                Volatile.Write(
                    ref _arraySliceViewFailureCache,
                    new D3D11BiPlanarPlaneViewFailureCache(
                        texturePointer,
                        _deviceSnapshot.Epoch,
                        createFailure));
                return createFailure;
            }

            // Success clears the failure cache and retires whichever pool this one replaces.
            Volatile.Write(ref _arraySliceViewFailureCache, null);
            Interlocked.Exchange(
                ref _arraySliceViewPool,
                createdPool)?.RetireOwner();
            cachedPool = createdPool;
        }

        // The frame reference keeps the pool alive for the published frame; if it cannot be taken,
        // the view pool is reported as unavailable.
        if (cachedPool is null ||
            cachedPool.TexturePointer != texturePointer ||
            !cachedPool.TryAcquireFrameReference())
        {
            return D3D11BiPlanarPlaneViewDescriptor.Unavailable(
                VideoPixelFormat.Unknown,
                Interlocked.Read(ref _arraySlicePoolGeneration),
                _deviceSnapshot.Epoch,
                D3D11BiPlanarPlaneViewFallbackReason
                    .ViewPoolUnavailable);
        }

        try {
            CallaVia.Studio.MediaPlayer.Interfaces.D3D11BiPlanarPlaneViewDescriptor
                planeViews = cachedPool.GetDescriptor(
                    texturePointer,
                    arraySlice);
            // Only direct descriptors keep the reference; all other outcomes release it here.
            if (planeViews.IsDirect)
            {
                frameViewPool = cachedPool;
                // Ownership of this frame reference transfers on success.
                return planeViews;
            }

            cachedPool.ReleaseFrameReference();
            return planeViews;
        } catch {
            cachedPool.ReleaseFrameReference();
            throw;
        }
    }

    private void RetireArraySliceViewPool()
    {
        // The failure cache is cleared before the pool is retired, so a later texture starts
        // fresh.
        Volatile.Write(ref _arraySliceViewFailureCache, null);
        Interlocked.Exchange(
            ref _arraySliceViewPool,
            null)?.RetireOwner();
    }

    private unsafe IVideoFrame? CreateHwFrameOutputs(AVFrame* frame, double pts)
    {
        // Throws if the frame has no hardware frames context or the transfer fails.
        AVFrame* swFrame = DownloadHardwareFrame(frame);
        try
        {
            // The downloaded frame is a scratch copy owned here and freed once the
            // outputs have been built.
            return CreateSoftwareFrameOutputs(swFrame, pts);
        }
        finally
        {
            ffmpeg.av_frame_free(&swFrame);
        }
    }

    private unsafe AVFrame* DownloadHardwareFrame(AVFrame* frame)
    {
        // Only frames with a hardware frames context can be transferred.
        if (frame is null || frame->hw_frames_ctx is null)
        {
            throw new InvalidOperationException(
                "A hardware download requires an owned FFmpeg hardware frame context.");
        }

        // av_hwframe_transfer_data allocates the destination buffers because the
        // new frame has none.
        var swFrame = ffmpeg.av_frame_alloc();
        if (swFrame is null)
        {
            throw new OutOfMemoryException(
                "av_frame_alloc could not allocate the hardware download destination.");
        }

        try
        {
            int transferRet = ffmpeg.av_hwframe_transfer_data(swFrame, frame, 0);
            if (transferRet < 0)
            {
                throw new InvalidOperationException(
                    $"av_hwframe_transfer_data(video download) failed: {transferRet}.");
            }

            // Counted after a successful transfer and before properties are copied.
            RecordPrimaryHardwareTransfer(swFrame);

            // Copies timestamps, color tags and other side properties so the downloaded copy
            // resolves the same metadata as the hardware frame.
            int propertyRet = ffmpeg.av_frame_copy_props(swFrame, frame);
            if (propertyRet < 0)
            {
                throw new InvalidOperationException(
                    $"av_frame_copy_props(video download) failed: {propertyRet}.");
            }

            return swFrame;
        }
        catch
        {
            ffmpeg.av_frame_free(&swFrame);
            throw;
        }
    }

    /// <summary>
    /// Turns a software frame into a viewer-preview bitmap, an HDR10 CPU frame, a CPU NV12 frame
    /// with an optional preview, or a converted bitmap, in that order of checks.
    /// </summary>
    internal unsafe IVideoFrame? CreateSoftwareFrameOutputs(AVFrame* swFrame, double pts)
    {
        if (_viewerPreview)
        {
            return CreateBitmapFrame(swFrame, pts);
        }

        // Missing color fields are filled from the codec context, then validated before any output
        // is built.
        AVFrame colorEvidence = ResolveSoftwareMetadata(swFrame);
        FfmpegSoftwareVideoConverter.ValidateColor(&colorEvidence);
        // HDR10 frames that this type accepts take precedence over every other CPU form.
        Hdr10CpuVideoFrame? hdr = Hdr10CpuVideoFrame.TryCreate(
            swFrame,
            in colorEvidence,
            pts);
        if (hdr is not null)
        {
            return hdr;
        }

        // HDR, non-NV12 and odd-sized frames take the bitmap conversion path.
        if (FfmpegSoftwareVideoConverter.IsHdr(colorEvidence.color_trc) ||
            swFrame->format != (int)AVPixelFormat.AV_PIX_FMT_NV12 ||
            (swFrame->width & 1) != 0 ||
            (swFrame->height & 1) != 0)
        {
            return CreateBitmapFrame(swFrame, pts);
        }

        // A struct copy that shares the frame's plane pointers but carries size-based color
        // defaults.
        AVFrame biPlanarEvidence = ResolveBiPlanarMetadata(
            swFrame,
            _codecCtx,
            requireExplicitHdrFields: false);
        // Color that cannot be resolved as SDR NV12 falls back to the bitmap path; example: a
        // 1921x1080 NV12 frame already went there because its width is odd.
        if (!NativeBiPlanarFrameMetadata.TryResolveColor(
                in biPlanarEvidence,
                AVPixelFormat.AV_PIX_FMT_NV12,
                out _,
                allowHdr: false))
        {
            return CreateBitmapFrame(swFrame, pts);
        }

        CpuNv12VideoFrame? nv12 = null;
        IVideoFrame? preview = null;
        try
        {
            nv12 = CpuNv12VideoFrame.Create(
                swFrame,
                in biPlanarEvidence,
                pts,
                _deviceEpochTelemetry);
            if (IsCpuPreviewDemanded)
            {
                // The preview is built from the same planes as the NV12 frame but with the
                // resolved color fields.
                preview = CreatePreviewFromSwFrame(&biPlanarEvidence, pts);
                if (preview is not null)
                {
                    nv12.SetPreview(preview);
                    preview = null; // Ownership belongs to the composite frame.
                }
            }

            return nv12;
        }
        catch
        {
            // Both partial outputs are disposed; the finally makes sure the preview is disposed
            // even if the NV12 dispose throws.
            try
            {
                nv12?.Dispose();
            }
            finally
            {
                preview?.Dispose();
            }
            throw;
        }
    }

    // Preview bitmaps are recycled through a small pool to avoid large
    // per-frame allocations; a bitmap is returned to the pool only once its
    // consumer is done with it.
    private SKBitmap RentPreviewBitmap(
        int w,
        int h,
        SKAlphaType alpha)
    {
        using (var scope = _previewPoolLock.EnterScope())
        {
            // Mismatched bitmaps are disposed while searching, so the pool drains of stale sizes
            // after a resolution change.
            while (_previewPool.Count > 0)
            {
                SKBitmap rented = _previewPool.Pop();
                if (rented.Width == w && rented.Height == h
                    && rented.AlphaType == alpha)
                {
                    return rented;
                }
                rented.Dispose(); // Stale geometry or alpha type.
            }
        }

        // New bitmaps are BGRA with the requested alpha type, matching what the pool checks on
        // reuse.
        return new SKBitmap(w, h, SKColorType.Bgra8888, alpha);
    }

    private void ReturnPreviewBitmap(SKBitmap bmp)
    {
        using var previewScope = _previewPoolLock.EnterScope();
        // Checked under the pool lock, the same lock disposal uses, so a bitmap returned after
        // disposal is disposed instead of pooled.
        if (!_disposed && _previewPool.Count < PreviewPoolCap)
        {
            _previewPool.Push(bmp);
            return;
        }

        bmp.Dispose(); // Pool full or decoder disposed.
    }

    /// <summary>
    /// Builds a CPU preview from a D3D11VA frame by a GPU downscale and
    /// readback into an NV12 software frame. Returns null when the GPU path
    /// is unavailable.
    /// </summary>
    private unsafe IVideoFrame? CreateGpuDownscaledPreviewBitmapFrame(
        AVFrame* frame,
        double pts,
        MediaPreviewTransferPlan transferPlan)
    {
        // Runs with _previewTransferLock held by ProcessDecodedFrame, so scaler and readback-frame
        // state is not shared with another thread here.
        _previewTransferTelemetry.RecordTransferRequest(
            transferPlan,
            frame->width,
            frame->height);
        if (!TryEnsurePreviewSoftwareFrame(transferPlan))
        {
            return null;
        }

        // The scaler is created lazily and kept until a failure, Flush, demand loss or disposal
        // releases it.
        _previewScaler ??= new D3D11MediaPreviewScaler();

        // The same data[0] texture and data[1] slice layout used for playback frames.
        nint texturePointer = (nint)frame->data[0];
        int arraySlice = (int)frame->data[1];
        // Downscales on the compositor device and reads back directly into the NV12 luma and
        // chroma planes of the reusable software frame.
        bool previewReady = _previewScaler.TryScaleAndReadback(
            _compositorDevicePtr,
            texturePointer,
            arraySlice,
            frame->width,
            frame->height,
            transferPlan.TransferWidth,
            transferPlan.TransferHeight,
            _previewSoftwareFrame->data[0],
            _previewSoftwareFrame->linesize[0],
            _previewSoftwareFrame->data[1],
            _previewSoftwareFrame->linesize[1]);

        if (!previewReady)
        {
            return FailCpuPreviewTransfer();
        }

        _previewTransferTelemetry.RecordSuccessfulTransfer(
            transferPlan,
            frame->width,
            frame->height);
        // The reused readback frame is only read here; the preview is built from its current
        // contents.
        return CreatePreviewFromSwFrame(_previewSoftwareFrame, pts);
    }

    private unsafe bool TryEnsurePreviewSoftwareFrame(
        MediaPreviewTransferPlan transferPlan)
    {
        // After a failure no frame is allocated until the flag is reset.
        if (_previewScalerUnavailable)
        {
            return false;
        }

        // Example: a plan that stays at 640x360 reuses the frame; a change to 1280x720 frees it
        // and allocates a new one.
        if (_previewSoftwareFrame is not null &&
            _previewSoftwareFrameW == transferPlan.TransferWidth &&
            _previewSoftwareFrameH == transferPlan.TransferHeight)
        {
            return true;
        }

        if (_previewSoftwareFrame is not null)
        {
            AVFrame* stale = _previewSoftwareFrame;
            ffmpeg.av_frame_free(&stale);
            _previewSoftwareFrame = null;
            _previewSoftwareFrameW = 0;
            _previewSoftwareFrameH = 0;
        }

        // Any allocation failure marks the scaler unavailable, so later frames stop trying.
        AVFrame* software = ffmpeg.av_frame_alloc();
        if (software is null)
        {
            return MarkPreviewScalerUnavailable();
        }

        software->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
        software->width = transferPlan.TransferWidth;
        software->height = transferPlan.TransferHeight;
        // Buffers are aligned to 32 bytes; the resulting linesizes are what the readback writes
        // with.
        if (ffmpeg.av_frame_get_buffer(software, 32) < 0)
        {
            ffmpeg.av_frame_free(&software);
            return MarkPreviewScalerUnavailable();
        }

        _previewSoftwareFrame = software;
        _previewSoftwareFrameW = transferPlan.TransferWidth;
        _previewSoftwareFrameH = transferPlan.TransferHeight;
        return true;
    }

    private bool MarkPreviewScalerUnavailable()
    {
        // Records a zero HRESULT at the SoftwareFrame stage, since no GPU call was involved.
        _previewTransferTelemetry.RecordScaleFailure(
            0,
            D3D11MediaPreviewFailureStage.SoftwareFrame);
        _previewScalerUnavailable = true;
        return false;
    }

    /// <summary>
    /// Records the scaler failure, releases this player's preview scaler and
    /// stops further preview attempts until they are allowed again.
    /// </summary>
    private IVideoFrame? FailCpuPreviewTransfer()
    {
        // The failure details are read before DisposePreviewScaler nulls the scaler.
        _previewTransferTelemetry.RecordScaleFailure(
            _previewScaler?.LastFailureHResult ?? 0,
            _previewScaler?.LastFailureStage ??
                D3D11MediaPreviewFailureStage.Unknown);
        DisposePreviewScaler();
        _previewScalerUnavailable = true;
        return null;
    }

    /// <summary>
    /// Callers in this class hold _previewTransferLock; both the scaler and its readback frame are
    /// freed and the size fields zeroed.
    /// </summary>
    private unsafe void DisposePreviewScaler()
    {
        _previewScaler?.Dispose();
        _previewScaler = null;
        if (_previewSoftwareFrame is not null)
        {
            AVFrame* stale = _previewSoftwareFrame;
            ffmpeg.av_frame_free(&stale);
            _previewSoftwareFrame = null;
        }
        _previewSoftwareFrameW = 0;
        _previewSoftwareFrameH = 0;
    }

    /// <summary>
    /// No D3D surface available: CPU-convert via SKBitmap. Hardware frames
    /// are downloaded first since swscale handles only software pix_fmts.
    /// </summary>
    internal unsafe IVideoFrame? CreateBitmapFrame(AVFrame* frame, double pts)
    {
        // Works on the frame as given unless a hardware frame must be downloaded first; the
        // downloaded copy is freed in the finally.
        AVFrame* input = frame;
        bool inputDownloaded = false;
        try
        {
            if (_hwAccelEnabled && IsHardwareFrame(frame))
            {
                input = DownloadHardwareFrame(frame);
                inputDownloaded = true;
            }

            // Viewer preview uses the preview path even here; other calls get a full-size bitmap.
            if (_viewerPreview)
            {
                return CreatePreviewFromSwFrame(input, pts);
            }

            SKBitmap? bmp = ConvertToBitmap(input);
            if (bmp is null)
            {
                return null;
            }

            return new BitmapVideoFrame(bmp, pts);
        }
        finally
        {
            if (inputDownloaded && input is not null)
            {
                ffmpeg.av_frame_free(&input);
            }
        }
    }

    /// <summary>
    /// Allocates a premultiplied BGRA bitmap of the frame's size and converts into it with resolved
    /// color metadata; the bitmap is disposed if conversion throws.
    /// </summary>
    internal unsafe SKBitmap? ConvertToBitmap(AVFrame* frame)
    {
        int width = frame->width;
        int height = frame->height;

        var bmp = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        try
        {
            AVFrame sourceMetadata = ResolveSoftwareMetadata(frame);
            _primaryConverter.Convert(&sourceMetadata, bmp);
            return bmp;
        }
        catch
        {
            bmp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Complete software-frame metadata. Stream/codec context fills
    /// colorspace/range/primaries/transfer/chroma; pix_fmt stays frame-owned.
    /// A missing context preserves only explicit frame fields.
    /// </summary>
    private unsafe AVFrame ResolveSoftwareMetadata(AVFrame* frame)
    {
        return ResolveSoftwareMetadata(frame, _codecCtx);
    }

    /// <summary>
    /// Returns a shallow struct copy whose plane pointers still belong to the frame; only
    /// unspecified color fields are taken from the codec context, and a null context leaves the
    /// copy unchanged.
    /// </summary>
    internal static unsafe AVFrame ResolveSoftwareMetadata(
        AVFrame* frame,
        AVCodecContext* codecContext)
    {
        AVFrame resolved = *frame;
        if (codecContext == null)
        {
            return resolved;
        }

        // Example: a frame tagged unspecified under a BT.709 codec context resolves to BT.709,
        // while an explicitly tagged frame keeps its own value.
        if (resolved.colorspace == AVColorSpace.AVCOL_SPC_UNSPECIFIED)
        {
            resolved.colorspace = codecContext->colorspace;
        }
        if (resolved.color_range == AVColorRange.AVCOL_RANGE_UNSPECIFIED)
        {
            resolved.color_range = codecContext->color_range;
        }
        if (resolved.color_primaries == AVColorPrimaries.AVCOL_PRI_UNSPECIFIED)
        {
            resolved.color_primaries = codecContext->color_primaries;
        }
        if (resolved.color_trc == AVColorTransferCharacteristic.AVCOL_TRC_UNSPECIFIED)
        {
            resolved.color_trc = codecContext->color_trc;
        }
        if (resolved.chroma_location == AVChromaLocation.AVCHROMA_LOC_UNSPECIFIED)
        {
            resolved.chroma_location = codecContext->chroma_sample_location;
        }

        return resolved;
    }

    /// <summary>
    /// Adds SDR defaults after the codec-context fill unless explicit HDR fields are required or
    /// the transfer is already HDR.
    /// </summary>
    internal static unsafe AVFrame ResolveBiPlanarMetadata(
        AVFrame* frame,
        AVCodecContext* codecContext,
        bool requireExplicitHdrFields)
    {
        AVFrame resolved = ResolveSoftwareMetadata(frame, codecContext);
        if (requireExplicitHdrFields ||
            FfmpegSoftwareVideoConverter.IsHdr(resolved.color_trc))
        {
            return resolved;
        }

        // Example: an untagged 720x480 frame becomes SMPTE 170M colorspace, primaries and transfer
        // with limited range and left chroma siting; untagged 1920x1080 becomes BT.709 for all
        // three.
        bool isBt709Size = resolved.width >= 1280 || resolved.height >= 720;
        if (resolved.colorspace == AVColorSpace.AVCOL_SPC_UNSPECIFIED)
        {
            resolved.colorspace = isBt709Size
                ? AVColorSpace.AVCOL_SPC_BT709
                : AVColorSpace.AVCOL_SPC_SMPTE170M;
        }
        if (resolved.color_primaries == AVColorPrimaries.AVCOL_PRI_UNSPECIFIED)
        {
            resolved.color_primaries = resolved.colorspace == AVColorSpace.AVCOL_SPC_BT709
                ? AVColorPrimaries.AVCOL_PRI_BT709
                : AVColorPrimaries.AVCOL_PRI_SMPTE170M;
        }
        if (resolved.color_trc == AVColorTransferCharacteristic.AVCOL_TRC_UNSPECIFIED)
        {
            resolved.color_trc = resolved.colorspace == AVColorSpace.AVCOL_SPC_BT709
                ? AVColorTransferCharacteristic.AVCOL_TRC_BT709
                : AVColorTransferCharacteristic.AVCOL_TRC_SMPTE170M;
        }
        if (resolved.color_range == AVColorRange.AVCOL_RANGE_UNSPECIFIED)
        {
            resolved.color_range = AVColorRange.AVCOL_RANGE_MPEG;
        }
        if (resolved.chroma_location == AVChromaLocation.AVCHROMA_LOC_UNSPECIFIED)
        {
            resolved.chroma_location = AVChromaLocation.AVCHROMA_LOC_LEFT;
        }

        return resolved;
    }

    // Presentation time: pts (or the best-effort timestamp) times time_base;
    // without a usable timestamp, the frame number over the stream fps.
    private unsafe double CalculatePts(AVFrame* frame)
    {
        // Example: pts 90090 at a 1/90000 time base gives 1.001 s; best_effort_timestamp is used
        // only when pts is missing.
        if (_videoTimeBase > 0)
        {
            if (frame->pts != ffmpeg.AV_NOPTS_VALUE)
            {
                return frame->pts * _videoTimeBase;
            }

            if (frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
            {
                return frame->best_effort_timestamp * _videoTimeBase;
            }
        }

        // Without usable timestamps, the frame number is divided by the fps: frame 50 at 25 fps is
        // 2.0 s.
        double fps = _fallbackFps;
        // Consulted only when no fallback fps was set, which is the case whenever the time base is
        // positive.
        if (fps <= 0 && _codecCtx != null && _codecCtx->framerate.num > 0)
        {
            fps = (double)_codecCtx->framerate.num / _codecCtx->framerate.den;
        }

        if (fps <= 0)
        {
            fps = 25.0;
        }

        return _frameNumber / fps;
    }

    /// <summary>
    /// Kinds are stored as ints in _actualFrameKind, with Unknown as zero; DeviceRoute maps each to
    /// a route and fallback reason.
    /// </summary>
    private enum DecodedFrameKind
    {
        Unknown,
        Software,
        Hardware,
        VideoToolboxIosurface,
        VaapiDmaBuf,
        VaapiFrameIneligible,
        VaapiMapFailed,
        VaapiDmaBufUnsupported,
        CudaFrame,
        CudaFrameIneligible,
    }

    public void Dispose()
    {
        // A retained worker is logged rather than thrown, so Dispose never throws for a slow
        // worker.
        if (!TryDisposeAfterDrain())
        {
            Trace.TraceError(
                "D3D11 video decoder Dispose retained native resources because its worker is still active.");
        }
    }

    /// <summary>
    /// Returns false without marking the decoder disposed when the worker does not stop, so a later
    /// call can try again; repeat calls after success return true.
    /// </summary>
    internal bool TryDisposeAfterDrain()
    {
        if (_disposed)
        {
            return true;
        }

        if (!StopAndDrain().IsSuccessful)
        {
            return false;
        }

        // The flag is set before the pool is emptied, so late ReturnPreviewBitmap calls dispose
        // their bitmaps.
        _disposed = true;
        _cts?.Dispose();
        _cts = null;
        // Takes the codec lock and then the preview lock, the same order Flush and
        // SetViewerPreview use.
        using (var codecScope = _codecLock.EnterScope())
        {
            using var previewScope = _previewTransferLock.EnterScope();
            DisposePreviewScaler();
        }

        _previewConverter.Dispose();
        _primaryConverter.Dispose();
        using (var previewScope = _previewPoolLock.EnterScope())
        {
            while (_previewPool.Count > 0)
            {
                _previewPool.Pop().Dispose();
            }
        }
        // The codec and hardware contexts are freed last, after every preview resource that might
        // reference them.
        ReleaseCodecAndHardware();
        return true;
    }
}
