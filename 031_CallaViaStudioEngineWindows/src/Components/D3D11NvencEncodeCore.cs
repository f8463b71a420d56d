/*
 * Drives one FFmpeg video encoder from three kinds of input. CPU BGRA or NV12 frames are converted
 * through swscale into a software frame. CPU NV12 buffers can also be uploaded into a D3D11
 * hardware frame. In the GPU route, shared textures opened on the encoder's D3D11 device are
 * copied under a keyed mutex into a pooled hardware frame. Every route ends in SendFrameToEncoder,
 * which stamps colour metadata, a source-generation tag and any pending keyframe request, then
 * hands the frame to AvcodecVideoIoMachine; each packet produced goes out through PacketEncoded
 * and is then unreferenced. The expected call order is Configure, SetupHwFrames (optionally after
 * AdoptHwDeviceContext), SetupSharedTextures, AttachVideoEncoder, AllocateEncodeBuffers, the
 * encode calls, FlushEncoder, then the release methods. The CPU and GPU routes each keep their own
 * flushed flag and last submitted PTS, while the frame and PTS counters are shared between them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ID3D11DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;
using CallaVia.Studio.Core.Media;
using static CallaVia.Studio.Core.Media.VideoSurfaceDescriptor;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Shared ядро NVENC кодирования для стриминга и записи.
/// Работает с D3D11 ID3D11Texture2D (GPU zero-copy) через kernel-shared surfaces из
/// capture композитора, а также с CPU BGRA/NV12 кадрами.
/// </summary>
public sealed unsafe partial class D3D11NvencEncodeCore : IDisposable
{
    /// <summary>
    /// SetupSharedTextures rejects any handle list whose count differs from this, so after a
    /// successful setup valid surface indices run from 0 to 9.
    /// </summary>
    private const int SharedSurfaceCount = 10;

    /// <summary>
    /// Selects the log tag and the diagnostic label, and decides what a zero-copy keyed-mutex stall
    /// does: streaming drops the frame, recording repeats the last one.
    /// </summary>
    private readonly bool _isStreaming;
    private readonly string _logTag;
    /// <summary>
    /// Both delegates are created once in the constructor, so each frame's SendFrame call reuses
    /// them instead of converting the method groups again.
    /// </summary>
    private readonly Action _publishCurrentPacket;
    private readonly Action _reportFrameAccepted;
    /// <summary>
    /// Stamp for the submission in progress. CameraTimingScope swaps it in and out, and
    /// ReportFrameAccepted records the encoder-submit time on it.
    /// </summary>
    private CameraProgramTimingStamp _submissionCameraTiming;

    /// <summary>
    /// Call this with a using statement. Disposing the returned scope puts back whatever stamp was
    /// active before, so nested scopes unwind in reverse order.
    /// </summary>
    internal CameraTimingScope EnterCameraTiming(CameraProgramTimingStamp timing)
    {
        return new CameraTimingScope(this, timing);
    }

    /// <summary>
    /// Being a ref struct, the scope cannot be boxed or stored on the heap. It therefore lives only
    /// inside the caller's using block.
    /// </summary>
    internal readonly ref struct CameraTimingScope
    {
        private readonly D3D11NvencEncodeCore _owner;
        private readonly CameraProgramTimingStamp _previous;

        internal CameraTimingScope(
            D3D11NvencEncodeCore owner,
            CameraProgramTimingStamp timing)
        {
            _owner = owner;
            // The outer stamp is saved before being overwritten, so that Dispose can restore it
            // for nested or sequential scopes.
            _previous = owner._submissionCameraTiming;
            owner._submissionCameraTiming = timing;
        }

        public void Dispose()
        {
            _owner._submissionCameraTiming = _previous;
        }
    }

    /// <summary>
    /// Pairs a texture opened on the encoder device with its keyed mutex. Dispose releases the
    /// mutex interface first and the texture second.
    /// </summary>
    private sealed class EncoderSharedSurface : IDisposable
    {
        internal EncoderSharedSurface(ID3D11Texture2D texture, IDXGIKeyedMutex mutex)
        {
            Texture = texture;
            Mutex = mutex;
        }

        internal ID3D11Texture2D Texture { get; }

        internal IDXGIKeyedMutex Mutex { get; }

        public void Dispose()
        {
            Mutex.Dispose();
            Texture.Dispose();
        }
    }

    // ── Output configuration ──
    // Публичные события для AVIO callbacks
    public event Action<nint>? PacketEncoded;
    /// <summary>
    /// Geometry and frame rate are set by Configure. They size every frame, pool, swscale context
    /// and validation check below.
    /// </summary>
    private int _width;
    private int _height;
    private int _frameRate;
    /// <summary>
    /// The default matches the one Configure applies when no surface is given.
    /// </summary>
    private VideoSurfaceDescriptor _inputSurface = SdrNv12Bt709Limited;
    private Hdr10OutputSettings? _hdr10Output;
    /// <summary>
    /// A non-null value switches the whole class to HDR10. That means P010 storage, a HEVC Main10
    /// NVENC requirement, its colour contract, and no CPU route.
    /// </summary>
    private FfmpegHdr10ColorContract? _hdrColor;
    /// <summary>
    /// Pixel format of _videoFrame. It stays NV12 unless a software encoder's pix_fmt asks for
    /// something else.
    /// </summary>
    private AVPixelFormat _swOutputFormat = AVPixelFormat.AV_PIX_FMT_NV12;

    // ── FFmpeg encoder pointer'ы ──
    private AVCodecContext* _videoCodecCtx;
    private AVFrame* _videoFrame;
    private AVPacket* _videoPacket;
    /// <summary>
    /// Converts BGRA into _swOutputFormat. _nv12ToOutSws exists only when that format is not NV12.
    /// </summary>
    private SwsContext* _swsCtx;
    private SwsContext* _nv12ToOutSws;

    // ── PTS counters ──
    private long _frameCount;
    /// <summary>
    /// Holds the PTS of the most recent submission on either route. The cadence policy reads and
    /// advances it.
    /// </summary>
    private long _videoPtsCounter;
    /// <summary>
    /// Counts streaming frames dropped on keyed-mutex timeouts, and throttles the matching warning.
    /// Configure does not reset it.
    /// </summary>
    private long _acquireSyncSkipCount;

    // ── Duplicate-frame accounting ──
    private long _duplicateFrameCount;
    private long _lifetimeAcceptedFrameCount;
    private long _lifetimeDuplicateFrameCount;
    /// <summary>
    /// Count and total bytes of shared-surface copies into encoder-owned hardware frames. They are
    /// added to only after a successful CopyResource.
    /// </summary>
    private long _encoderOwnershipD2DCount;
    private long _encoderOwnershipD2DBytes;
    /// <summary>
    /// True only while _hwFrame holds a surface that actually reached the encoder.
    /// RepeatLastGpuFrame and DuplicateLastFrameOnStall need it to be set.
    /// </summary>
    private bool _hasSubmittedGpuFrame;
    /// <summary>
    /// Starts at -1 so that a first scheduled PTS of 0 passes the strictly-increasing check.
    /// </summary>
    private long _lastSubmittedGpuPts = -1;
    /// <summary>
    /// Set by flush and release methods to block further GPU submissions. Configure,
    /// ResetPtsBaseline and AllocateEncodeBuffers clear it.
    /// </summary>
    private bool _gpuEncoderFlushed;
    private bool _hasSubmittedCpuProgramFrame;
    /// <summary>
    /// Records whether the last scheduled CPU frame sits in _hwFrame or _videoFrame, so that a
    /// repeat re-sends the right one.
    /// </summary>
    private bool _cpuProgramFrameIsHardware;
    private long _lastSubmittedCpuProgramPts = -1;
    private bool _cpuProgramEncoderFlushed;
    /// <summary>
    /// Set only for the duration of a scheduled CPU send. ReportFrameAccepted takes it and invokes
    /// it once the encoder accepts the frame.
    /// </summary>
    private Action? _pendingCpuProgramFrameAccepted;
    /// <summary>
    /// An int used as an atomic flag, 1 meaning a keyframe is pending, so that Interlocked.Exchange
    /// can consume it.
    /// </summary>
    private int _keyframeRequested;

    // diagnostics
    private OutputRuntimeMetricsSession? _runtimeMetrics;

    // ── HW frames (encode-only D3D11 zero-copy) ──
    private AVBufferRef* _hwDeviceCtx;
    private AVBufferRef* _hwFramesCtx;
    private AVFrame* _hwFrame;
    private AVFrame* _swTransferFrame;
    /// <summary>
    /// The caller sets this before AllocateEncodeBuffers. It decides whether a hardware frame and
    /// transfer frame are allocated.
    /// </summary>
    private bool _useHwFrames;

    // ── Zero-copy GPU path ──
    private ID3D11Device1? _encoderDevice1;
    /// <summary>
    /// Immediate context of the encoder device. Every shared-surface CopyResource runs on it.
    /// </summary>
    private ID3D11DeviceContext? _encoderContext;
    /// <summary>
    /// Empty until SetupSharedTextures succeeds. It is swapped back to empty before any teardown.
    /// </summary>
    private EncoderSharedSurface[] _sharedSurfaces = Array.Empty<EncoderSharedSurface>();
    private bool _useZeroCopy;

    // ── QSV zero-copy path ──
    private QsvDerivedFrameMapper? _qsvMapper;
    /// <summary>
    /// Must be set before SetupHwFrames, because RecreateQsvMapper reads it to decide whether to
    /// build a mapper.
    /// </summary>
    private bool _useQsvZeroCopy;

    // ── Abort flag ──
    public volatile bool AbortRequested;

    public D3D11NvencEncodeCore(bool isStreaming)
    {
        _isStreaming = isStreaming;
        // The tag goes into the QSV mapper's logging.
        _logTag = isStreaming ? "[AvcodecStreaming]" : "[AvcodecRecording]";
        _publishCurrentPacket = PublishCurrentPacket;
        _reportFrameAccepted = ReportFrameAccepted;
    }

    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // CompareExchange makes attachment one-shot even across threads. A second call throws,
        // even one passing the same session.
        if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) is not null)
        {
            throw new InvalidOperationException("Encode core already owns a runtime metrics session.");
        }
    }

    // ─────────────────────────────────────────────
    // Configuration
    // ─────────────────────────────────────────────

    public void Configure(
        int width,
        int height,
        int frameRate,
        VideoSurfaceDescriptor? surface = null,
        Hdr10OutputSettings? hdr10Output = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRate);
        // NV12 and P010 subsample chroma by two in both directions, so odd sizes such as 1921x1080
        // are rejected.
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentException("Encoder dimensions must be even.");
        }
        var inputSurface = surface ?? SdrNv12Bt709Limited;
        // OutputColorPlan decides which surface the requested HDR10 or SDR output needs. Any other
        // surface throws.
        if (inputSurface != OutputColorPlan.Resolve(hdr10Output).EncoderSurface)
        {
            throw new ArgumentException(
                "Encode input storage must match its explicit output color policy.",
                nameof(surface));
        }
        // While a codec or hardware-frame pool is held, Configure accepts only identical
        // parameters. In that case it acts purely as a counter and state reset.
        if (_hwFramesCtx is not null || _videoCodecCtx is not null)
        {
            if (_width != width || _height != height || _frameRate != frameRate ||
                _inputSurface != inputSurface || _hdr10Output != hdr10Output)
            {
                throw new InvalidOperationException(
                    "Release the previous encoder epoch before changing geometry or color policy.");
            }
        }
        // The HDR colour contract is built from the input surface and the mastering metadata; for
        // SDR it stays null.
        var hdrColor = hdr10Output is null
            ? null
            : FfmpegHdr10ColorContract.Create(inputSurface, hdr10Output.Metadata);
        _inputSurface = inputSurface;
        _hdr10Output = hdr10Output;
        _hdrColor = hdrColor;
        _width = width;
        _height = height;
        _frameRate = frameRate;
        // Per-epoch counters restart here. The skip counter and the copy ownership counters are
        // left untouched.
        _frameCount = 0;
        _videoPtsCounter = 0;
        _duplicateFrameCount = 0;
        _lifetimeAcceptedFrameCount = 0;
        _lifetimeDuplicateFrameCount = 0;
        // Passing false re-enables submissions on both routes and clears the last submitted PTS.
        ResetGpuSubmissionState(encoderFlushed: false);
        ResetCpuProgramSubmissionState(encoderFlushed: false);
        Volatile.Write(ref _keyframeRequested, 0);
        AbortRequested = false;
    }

    /// <summary>
    /// Software format of the D3D11 pool: NV12 for SDR, 10-bit P010 for HDR10.
    /// </summary>
    private AVPixelFormat HardwareSoftwareFormat =>
        _hdrColor is null ? AVPixelFormat.AV_PIX_FMT_NV12 : AVPixelFormat.AV_PIX_FMT_P010LE;

    /// <summary>
    /// Gives callers that set up the codec context before opening it the same colour tags that
    /// frames later receive.
    /// </summary>
    internal void ConfigureCodecColor(AVCodecContext* context)
    {
        if (_hdrColor is null)
        {
            SoftwareYuvColorContract.SdrBt709Limited.Apply(context);
        }
        else
        {
            _hdrColor.Apply(context);
        }
    }

    /// <summary>
    /// Runs on every send, so reused frames always carry the colour metadata of the active
    /// contract.
    /// </summary>
    private void ApplyFrameColor(AVFrame* frame)
    {
        if (_hdrColor is null)
        {
            SoftwareYuvColorContract.SdrBt709Limited.Apply(frame);
        }
        else
        {
            _hdrColor.Apply(frame);
        }
    }

    /// <summary>Copies a shared surface into FFmpeg's hardware frame texture on the encoder context.</summary>
    private static void CopyNativeResource(ID3D11DeviceContext? context, nint nativeTexture, ID3D11Texture2D source)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The wrapper releases what it holds, so it takes its own reference on FFmpeg's texture.
        Marshal.AddRef(nativeTexture);
        // Disposing the wrapper at the end of the method drops the extra reference, leaving
        // FFmpeg's own reference count where it was.
        using var destination = new ID3D11Resource(nativeTexture);
        context.CopyResource(destination, source);
    }

    private void ValidateTextureStorage(ID3D11Texture2D texture)
    {
        // Any texture handed to the encoder must be a single, unmipped, unsampled slice at the
        // configured size and in the format for the active colour mode.
        var description = texture.Description;
        // HDR10 expects P010 and SDR expects NV12. A 1920x1080 NV12 texture is therefore rejected
        // while an HDR10 contract is active.
        var expectedFormat = _hdrColor is null ? Format.NV12 : Format.P010;
        if (description.Format != expectedFormat ||
            description.Width != _width ||
            description.Height != _height ||
            description.ArraySize != 1 ||
            description.MipLevels != 1 ||
            description.SampleDescription.Count != 1)
        {
            throw new InvalidOperationException(
                $"Encoder texture must be single-surface {expectedFormat} {_width}x{_height}; " +
                $"actual={description.Format} {description.Width}x{description.Height}, " +
                $"array={description.ArraySize}.");
        }
    }
    /// <summary>
    /// The next SendFrameToEncoder consumes the flag. Several requests made before that send
    /// collapse into one keyframe.
    /// </summary>
    internal void RequestKeyframe() => Interlocked.Exchange(ref _keyframeRequested, 1);

    public bool UseHwFrames
    {
        get => _useHwFrames;
        set => _useHwFrames = value;
    }

    public bool IsUsingHwFrames => _useHwFrames;

    public bool UseZeroCopy => _useZeroCopy;

    public bool UseQsvZeroCopy
    {
        get => _useQsvZeroCopy;
        set => _useQsvZeroCopy = value;
    }

    /// <summary>
    /// Null whenever no QSV mapper exists.
    /// </summary>
    public AVBufferRef* QsvFramesCtx => _qsvMapper is null ? null : _qsvMapper.QsvFramesCtx;

    public AVBufferRef* HwDeviceCtx => _hwDeviceCtx;

    public AVBufferRef* HwFramesCtx => _hwFramesCtx;

    /// <summary>
    /// The pointers are exposed as addresses for callers that do not use unsafe code.
    /// </summary>
    internal nint HwDeviceContextAddress => (nint)_hwDeviceCtx;

    internal nint HwFramesContextAddress => (nint)_hwFramesCtx;

    public ID3D11Device1? EncoderDevice1 => _encoderDevice1;

    public ID3D11DeviceContext? EncoderContext => _encoderContext;

    /// <summary>
    /// Video AVCodecContext только (без audio).
    /// </summary>
    public AVCodecContext* VideoCodecCtx => _videoCodecCtx;

    public long FrameCount => _frameCount;

    public long VideoPtsCounter => _videoPtsCounter;

    /// <summary>
    /// These are read with volatile or interlocked loads because the encoder-accept callback and
    /// duplicate submissions update them.
    /// </summary>
    internal long DuplicateFrameCount =>
        Volatile.Read(ref _duplicateFrameCount);

    internal long LifetimeAcceptedFrameCount =>
        Volatile.Read(ref _lifetimeAcceptedFrameCount);

    internal long LifetimeDuplicateFrameCount =>
        Volatile.Read(ref _lifetimeDuplicateFrameCount);
    internal long EncoderOwnershipD2DCount =>
        Interlocked.Read(ref _encoderOwnershipD2DCount);
    internal long EncoderOwnershipD2DBytes =>
        Interlocked.Read(ref _encoderOwnershipD2DBytes);

    /// <summary>
    /// Сброс PTS baseline в 0.
    /// </summary>
    public void ResetPtsBaseline()
    {
        _frameCount = 0;
        _videoPtsCounter = 0;
        _duplicateFrameCount = 0;
        ResetGpuSubmissionState(encoderFlushed: false);
        ResetCpuProgramSubmissionState(encoderFlushed: false);
    }

    /// <summary>
    /// Adopts a cached AVHWDeviceContext owned by another graph epoch.
    /// </summary>
    public void AdoptHwDeviceContext(AVBufferRef* hwDeviceCtx)
    {
        // Adoption is allowed only before any device or pool is held. CleanupHwFrames later calls
        // av_buffer_unref on whatever pointer is stored here, whether adopted or created.
        if (hwDeviceCtx is null)
        {
            throw new ArgumentNullException(nameof(hwDeviceCtx));
        }
        if (_hwDeviceCtx is not null || _hwFramesCtx is not null)
        {
            throw new InvalidOperationException(
                "Cannot adopt a cached hardware device over an owned hardware epoch.");
        }
        _hwDeviceCtx = hwDeviceCtx;
    }

    // ─────────────────────────────────────────────
    // Hardware frames
    // ─────────────────────────────────────────────

    /// <summary>
    /// Создаёт (или переиспользует) D3D11 hw device и AVHWFramesContext для encoder'а.
    /// </summary>
    public void SetupHwFrames()
    {
        // The QSV mapping route has no HDR10 support, so the combination is refused before any
        // native object is made.
        if (_hdrColor is not null && _useQsvZeroCopy)
        {
            throw new NotSupportedException(
                "HDR10 encode requires the qualified D3D11 HEVC NVENC lane, not QSV mapping.");
        }

        // The reuse path keeps an existing pool only if it still matches D3D11 storage, the
        // current software format and the current size. Otherwise it throws rather than encode
        // into a mismatched pool.
        if (_hwFramesCtx is not null)
        {
            if (_hwDeviceCtx is null)
            {
                throw new InvalidOperationException(
                    "Cannot reuse hardware frames without their owning device context.");
            }
            var frames = (AVHWFramesContext*)_hwFramesCtx->data;
            if (frames->format != AVPixelFormat.AV_PIX_FMT_D3D11 ||
                frames->sw_format != HardwareSoftwareFormat ||
                frames->width != _width ||
                frames->height != _height)
            {
                throw new InvalidOperationException(
                    "The retained hardware frame pool belongs to a different surface epoch.");
            }
            // The QSV mapper is rebuilt even when the pool is reused, because reconnect teardown
            // disposes it.
            RecreateQsvMapper();
            return;
        }

        if (_hwDeviceCtx is null)
        {
            // Must match the compositor adapter.
            var selectedAdapterIndex = SharedGpuDevice.SelectedAdapterIndex;
            // A negative index passes a null device string, which leaves adapter choice to
            // FFmpeg's D3D11VA default. Otherwise the index becomes a decimal string, such as "1".
            var adapterString = selectedAdapterIndex >= 0
                ? selectedAdapterIndex.ToString(CultureInfo.InvariantCulture)
                : null;

            AVBufferRef* hwPtr = null;
            var status = ffmpeg.av_hwdevice_ctx_create(
                &hwPtr, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA, adapterString, null, 0);
            if (status < 0)
            {
                throw CreateHardwarePreparationFailure(
                    "av_hwdevice_ctx_create",
                    "FFmpeg could not create the selected D3D11VA hardware device.",
                    status);
            }
            _hwDeviceCtx = hwPtr;
        }

        // The new pool is bound to the device context, whether that context was adopted, retained
        // or just created.
        _hwFramesCtx = ffmpeg.av_hwframe_ctx_alloc(_hwDeviceCtx);
        if (_hwFramesCtx is null)
        {
            throw CreateHardwarePreparationFailure(
                "av_hwframe_ctx_alloc",
                "FFmpeg returned no hardware-frame context owner.");
        }

        // The pool is described as D3D11 textures in the colour-mode software format, sized to the
        // configured frame, with render-target binding.
        var fCtx = (AVHWFramesContext*)_hwFramesCtx->data;
        fCtx->format = AVPixelFormat.AV_PIX_FMT_D3D11;
        fCtx->sw_format = HardwareSoftwareFormat;
        fCtx->width = _width;
        fCtx->height = _height;
        fCtx->initial_pool_size = 0; // encoder destination pool; not preallocated shared NT slots
        var fFmts = (AVD3D11VAFramesContext*)fCtx->hwctx;
        fFmts->BindFlags = (uint)BindFlags.RenderTarget;

        var framesInitStatus = ffmpeg.av_hwframe_ctx_init(_hwFramesCtx);
        if (framesInitStatus < 0)
        {
            // A 256-byte stack buffer receives FFmpeg's error text, which goes into the exception
            // message.
            byte* msg = stackalloc byte[256];
            ffmpeg.av_strerror(framesInitStatus, msg, 256);
            var msgStr = Marshal.PtrToStringAnsi((nint)msg);
            throw CreateHardwarePreparationFailure(
                "av_hwframe_ctx_init",
                "FFmpeg could not initialize the D3D11 hardware-frame pool: " + msgStr + ".",
                framesInitStatus);
        }

        // QSV zero-copy: derive QSVFramesContext from D3D11 encoder frames
        RecreateQsvMapper();
    }

    /// <summary>
    /// Wraps a native preparation failure with the operation name and, when known, the FFmpeg error
    /// code.
    /// </summary>
    private static GpuOutputNativeFailureException
        CreateHardwarePreparationFailure(
            string operation,
            string detail,
            int? ffmpegErrorCode = null)
        => new(
            operation,
            detail,
            ffmpegErrorCode: ffmpegErrorCode);

    /// <summary>
    /// Any old mapper is always disposed first. A new one is derived from the current device and
    /// pool only when QSV zero-copy is enabled, so both must already exist.
    /// </summary>
    private void RecreateQsvMapper()
    {
        _qsvMapper?.Dispose();
        _qsvMapper = null;
        if (_useQsvZeroCopy)
        {
            _qsvMapper = new QsvDerivedFrameMapper(_logTag);
            _qsvMapper.SetupDerived(_hwDeviceCtx, _hwFramesCtx, _width, _height);
        }
    }

    /// <summary>
    /// Открывает kernel-shared NV12 или P010 textures внешнего producer'а на encoder device
    /// (не compositor) вместе с их keyed mutex'ами.
    /// Вызывать ПОСЛЕ SetupHwFrames и ПОСЛЕ того как compositor создал shared surfaces.
    /// </summary>
    public void SetupSharedTextures(IReadOnlyList<nint> sharedNv12Handles)
    {
        ArgumentNullException.ThrowIfNull(sharedNv12Handles);

        _useZeroCopy = false;
        DisposeSharedSurfaces();
        _encoderDevice1?.Dispose();
        _encoderDevice1 = null;
        _encoderContext = null;
        var invalidHandleIndex = -1;
        // Finds the first zero handle, if any, so the error can name it.
        for (var index = 0; index < sharedNv12Handles.Count; index++)
        {
            if (sharedNv12Handles[index] == IntPtr.Zero)
            {
                invalidHandleIndex = index;
                break;
            }
        }
        // The call fails unless there are exactly SharedSurfaceCount non-zero handles and a
        // hardware device to open them on.
        if (sharedNv12Handles.Count != SharedSurfaceCount ||
            invalidHandleIndex >= 0 ||
            _hwDeviceCtx is null)
        {
            var failure = CreateSharedSurfaceDiagnostic();
            throw new GpuOutputCapabilityException(
                failure,
                $"Expected {SharedSurfaceCount} non-zero shared handles; " +
                $"actual={sharedNv12Handles.Count}; invalidIndex={invalidHandleIndex}; " +
                $"encoder hardware device available={_hwDeviceCtx is not null}.");
        }

        // Stays -1 when the failure happens before the loop, for instance while querying the
        // device interface.
        var failedSurfaceIndex = -1;
        try
        {
            var hwCtx = (AVHWDeviceContext*)_hwDeviceCtx->data;
            var devCtx = (AVD3D11VADeviceContext*)hwCtx->hwctx;
            // The device comes from FFmpeg's D3D11VA context. ID3D11Device1 is needed for
            // OpenSharedResource1, which opens NT shared handles.
            using var device = D3D11BorrowedResource.OwnDevice((nint)devCtx->device);
            _encoderDevice1 = device.QueryInterface<ID3D11Device1>();
            _encoderContext = _encoderDevice1.ImmediateContext;

            var surfaces = new EncoderSharedSurface[sharedNv12Handles.Count];
            // The array is published before it is filled, so the outer catch's
            // DisposeSharedSurfaces also releases surfaces opened before a failure. Unfilled slots
            // are skipped.
            _sharedSurfaces = surfaces;
            for (var index = 0; index < sharedNv12Handles.Count; index++)
            {
                failedSurfaceIndex = index;
                var texture = _encoderDevice1.OpenSharedResource1<ID3D11Texture2D>(
                    sharedNv12Handles[index]);
                // A texture that fails validation or the mutex query never reaches the array, so
                // it is disposed here.
                try
                {
                    ValidateTextureStorage(texture);
                    var keyedMutex = texture.QueryInterface<IDXGIKeyedMutex>();
                    surfaces[index] = new EncoderSharedSurface(texture, keyedMutex);
                }
                catch
                {
                    texture.Dispose();
                    throw;
                }
            }
            _useZeroCopy = true;
        }
        catch (Exception ex)
        {
            // The device-removed reason is read before the device is disposed. It is reported as
            // null when the failure came before the device existed.
            var encoderDeviceRemovedReason = GetEncoderDeviceRemovedReason();
            int? resolvedDeviceRemovedReason = _encoderDevice1 is null
                ? null
                : encoderDeviceRemovedReason;
            _useZeroCopy = false;
            DisposeSharedSurfaces();
            _encoderDevice1?.Dispose();
            _encoderDevice1 = null;
            _encoderContext = null;
            var failure = CreateSharedSurfaceDiagnostic(
                ex.HResult,
                resolvedDeviceRemovedReason);
            throw new GpuOutputCapabilityException(
                failure,
                $"Opening shared {_inputSurface.PixelFormat} pool surface {failedSurfaceIndex} on the final " +
                "encoder device failed.",
                ex);
        }
    }

    private void DisposeSharedSurfaces()
    {
        // The field is swapped to empty before anything is disposed, so it never points at
        // disposed surfaces even if one Dispose throws.
        var surfaces = _sharedSurfaces;
        _sharedSurfaces = Array.Empty<EncoderSharedSurface>();
        // Surfaces are released in reverse order of opening. The null check covers a partially
        // filled array.
        for (var index = surfaces.Length - 1; index >= 0; index--)
        {
            surfaces[index]?.Dispose();
        }
    }

    private GpuOutputCapabilityDiagnostic CreateSharedSurfaceDiagnostic(
        int? rawHResult = null,
        int? deviceRemovedReasonHResult = null)
    {
        // The pixel rate uses a checked long product; for example, 3840x2160 at 60 fps gives
        // 497,664,000.
        return new GpuOutputCapabilityDiagnostic(
            _isStreaming ? "Streaming" : "Recording",
            GpuOutputTransactionStage.Publish,
            GpuOutputCapability.HardwareDeviceOrSurface,
            _width,
            _height,
            _frameRate,
            checked((long)_width * _height * _frameRate),
            "FFmpeg D3D11 hardware context",
            RawHResult: rawHResult,
            DeviceRemovedReasonHResult: deviceRemovedReasonHResult);
    }

    /// <summary>
    /// Associate encoder video AVCodecContext. Caller сам выбирает codec
    /// и прочие codec-specific параметры ДО AttachVideoEncoder.
    /// Этот метод только association ptr и packet.
    /// </summary>
    public void AttachVideoEncoder(AVCodecContext* codecCtx)
    {
        // From here on the class frees this codec context through FreeVideoCodecContext or
        // FreeEncoderForReconnect.
        _videoCodecCtx = codecCtx;
        // A single packet is reused for every receive. PublishCurrentPacket unreferences it after
        // each delivery.
        _videoPacket = ffmpeg.av_packet_alloc();
        RequireNativeAllocation((nint)_videoPacket, "av_packet_alloc(video)");
    }

    /// <summary>
    /// Вызывается после codec opened.
    /// Аллоцирует software frame + swsCtx + hw transfer frames.
    /// <paramref name="alwaysAllocSws"/> — sws нужен даже при HW frames.
    /// </summary>
    public void AllocateEncodeBuffers(bool alwaysAllocSws)
    {
        // New buffers begin a fresh epoch, so both routes forget any earlier submission and accept
        // frames again.
        ResetGpuSubmissionState(encoderFlushed: false);
        ResetCpuProgramSubmissionState(encoderFlushed: false);
        if (_hdrColor is not null)
        {
            // HDR10 accepts only one combination: hardware frames, shared zero-copy surfaces, no
            // QSV, no swscale, and an opened hevc_nvenc Main10 context taking D3D11 frames.
            if (!_useHwFrames ||
                !_useZeroCopy ||
                _useQsvZeroCopy ||
                alwaysAllocSws ||
                _videoCodecCtx is null ||
                _videoCodecCtx->codec_id != AVCodecID.AV_CODEC_ID_HEVC ||
                _videoCodecCtx->profile != ffmpeg.AV_PROFILE_HEVC_MAIN_10 ||
                _videoCodecCtx->pix_fmt != AVPixelFormat.AV_PIX_FMT_D3D11 ||
                _videoCodecCtx->codec is null ||
                Marshal.PtrToStringAnsi((nint)_videoCodecCtx->codec->name) != "hevc_nvenc")
            {
                throw new NotSupportedException(
                    "HDR10 encode requires prepared P010 shared textures and HEVC Main10 " +
                    "without a CPU fallback.");
            }
            // In HDR10 only the hardware frame is allocated, with no software frame, swscale
            // context or transfer frame, so both CPU routes later refuse input.
            _hwFrame = ffmpeg.av_frame_alloc();
            RequireNativeAllocation((nint)_hwFrame, "av_frame_alloc(hardware HDR video)");
            RequireInitialHardwareFrameAllocation(
                ffmpeg.av_hwframe_get_buffer(_hwFramesCtx, _hwFrame, 0));
            ApplyFrameColor(_hwFrame);
            // For D3D11 frames, FFmpeg stores the texture pointer in data[0]. Wrapping it checks
            // that the pool really produces P010 at the configured size.
            using var selectedTexture = D3D11BorrowedResource.OwnTexture2D((nint)_hwFrame->data[0]);
            ValidateTextureStorage(selectedTexture);
            return;
        }

        _swOutputFormat = AVPixelFormat.AV_PIX_FMT_NV12;
        // Software encoders may want another layout, such as planar 4:2:0. Their pix_fmt then
        // becomes the output of both swscale contexts.
        if (!_useHwFrames && _videoCodecCtx is not null && _videoCodecCtx->pix_fmt != AVPixelFormat.AV_PIX_FMT_NONE)
        {
            _swOutputFormat = _videoCodecCtx->pix_fmt;
        }

        // The BGRA converter is built when forced, or when CPU frames go straight into the
        // software frame.
        if (alwaysAllocSws || !_useHwFrames)
        {
            _swsCtx = ffmpeg.sws_getContext(
                _width, _height, AVPixelFormat.AV_PIX_FMT_BGRA,
                _width, _height, _swOutputFormat,
                ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            if (_swsCtx is null)
            {
                throw new InvalidOperationException(
                    $"sws_getContext BGRA→{_swOutputFormat} failed");
            }
            SoftwareYuvColorContract.SdrBt709Limited.ConfigureSws(_swsCtx);

            // NV12-вход конвертим в CPU-формат кодека, если он не NV12.
            if (_swOutputFormat != AVPixelFormat.AV_PIX_FMT_NV12)
            {
                _nv12ToOutSws = ffmpeg.sws_getContext(
                    _width, _height, AVPixelFormat.AV_PIX_FMT_NV12,
                    _width, _height, _swOutputFormat,
                    ffmpeg.SWS_FAST_BILINEAR, null, null, null);
                if (_nv12ToOutSws is null)
                {
                    throw new InvalidOperationException($"sws_getContext NV12→{_swOutputFormat} failed");
                }
                SoftwareYuvColorContract.SdrBt709Limited.ConfigureSws(_nv12ToOutSws);
            }
        }

        // Every SDR configuration gets this software frame, with 32-byte aligned planes, as the
        // target of CPU conversion.
        _videoFrame = ffmpeg.av_frame_alloc();
        RequireNativeAllocation((nint)_videoFrame, "av_frame_alloc(video)");
        SoftwareYuvColorContract.SdrBt709Limited.Apply(_videoFrame);
        _videoFrame->format = (int)_swOutputFormat;
        _videoFrame->width = _width;
        _videoFrame->height = _height;
        CheckError(ffmpeg.av_frame_get_buffer(_videoFrame, 32), "av_frame_get_buffer");

        if (_useHwFrames)
        {
            _hwFrame = ffmpeg.av_frame_alloc();
            RequireNativeAllocation((nint)_hwFrame, "av_frame_alloc(hardware video)");
            // A first pool buffer is fetched now, so a broken pool fails at setup rather than on
            // the first frame.
            RequireInitialHardwareFrameAllocation(
                ffmpeg.av_hwframe_get_buffer(_hwFramesCtx, _hwFrame, 0));
            SoftwareYuvColorContract.SdrBt709Limited.Apply(_hwFrame);

            // The transfer frame owns no buffer. EncodeHwFrame points its planes at the caller's
            // pinned array on each call.
            _swTransferFrame = ffmpeg.av_frame_alloc();
            RequireNativeAllocation((nint)_swTransferFrame, "av_frame_alloc(hardware transfer)");
            SoftwareYuvColorContract.SdrBt709Limited.Apply(_swTransferFrame);
            _swTransferFrame->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
            _swTransferFrame->width = _width;
            _swTransferFrame->height = _height;
        }
    }

    /// <summary>
    /// Source rows are packed, meaning the stride equals the width. Destination strides may be
    /// padded, as FFmpeg linesizes usually are.
    /// </summary>
    internal static void CopyPackedNv12Frame(
        ReadOnlySpan<byte> source,
        int width,
        int height,
        Span<byte> yDestination,
        int yDestinationStride,
        Span<byte> uvDestination,
        int uvDestinationStride)
    {
        PackedNv12FrameCopier.Copy(
            source,
            width,
            height,
            yDestination,
            yDestinationStride,
            uvDestination,
            uvDestinationStride);
    }

    /// <summary>
    /// CPU path: кадр BGRA или NV12 конвертируется в software frame и кодируется.
    /// presentationPts задан — PTS из часов графа; null — cadence-accumulator.
    /// </summary>
    internal EncoderFrameAdmissionResult EncodeAndWriteFrame(
        byte[] frameData,
        long captureTimestampNs,
        bool isNv12 = false,
        long? presentationPts = null,
        Action? programFrameAccepted = null)
    {
        // The PTS is checked before the state checks, so an out-of-order PTS throws instead of
        // returning a result.
        if (presentationPts is { } declaredPresentationPts)
        {
            ValidateCpuProgramPts(declaredPresentationPts);
        }
        // _videoFrame is about to be overwritten, so the previous frame stays unrepeatable unless
        // this submission completes.
        _hasSubmittedCpuProgramFrame = false;
        // Missing converters, an HDR10 contract, an uninitialised encoder or a flushed scheduled
        // route all return a terminal invariant result without touching the frame.
        if (_hdrColor is not null ||
            _videoCodecCtx is null ||
            _videoFrame is null ||
            _videoPacket is null ||
            (presentationPts is not null && _cpuProgramEncoderFlushed) ||
            (!isNv12 && _swsCtx is null) ||
            (isNv12 && _swOutputFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutSws is null))
        {
            return EncoderFrameAdmissionResult.TerminalInvariant(
                EncoderFailureOperation.EncoderState);
        }
        ValidateCpuInputExtent(frameData.Length, isNv12);

        // If the encoder still references the frame's buffers, FFmpeg gives it fresh ones, so the
        // conversion cannot overwrite data it has yet to read.
        var writableResult =
            ffmpeg.av_frame_make_writable(_videoFrame);
        if (writableResult < 0)
        {
            return EncoderFrameAdmissionResult.TerminalFfmpeg(
                EncoderFailureOperation.MakeSoftwareFrameWritable,
                writableResult,
                GetEncoderDeviceRemovedReason());
        }

        if (isNv12 && _swOutputFormat != AVPixelFormat.AV_PIX_FMT_NV12 && _nv12ToOutSws is not null)
        {
            fixed (byte* srcPtr = frameData)
            {
                byte_ptrArray4 srcPlanes = default;
                srcPlanes[0] = srcPtr;
                // Packed NV12 puts the interleaved UV plane right after Y. For 1920x1080 it starts
                // at byte 2,073,600, and both planes use a stride of 1920.
                srcPlanes[1] = srcPtr + (_width * _height);
                int_array4 srcStrides = default;
                srcStrides[0] = _width;
                srcStrides[1] = _width;

                var scaled = ffmpeg.sws_scale(
                    _nv12ToOutSws,
                    srcPlanes,
                    srcStrides,
                    0,
                    _height,
                    _videoFrame->data,
                    _videoFrame->linesize);
                if (scaled != _height)
                {
                    throw new InvalidOperationException(
                        $"CPU conversion produced {scaled} rows, expected {_height}.");
                }
            }
        }
        else if (isNv12)
        {
            // The copy follows FFmpeg's padded linesizes. The UV span covers half as many rows as
            // Y, and the checked block turns size overflow into an exception.
            var dstYStride = _videoFrame->linesize[0];
            var dstUVStride = _videoFrame->linesize[1];
            var dstY = _videoFrame->data[0];
            var dstUV = _videoFrame->data[1];
            checked
            {
                CopyPackedNv12Frame(
                    frameData,
                    _width,
                    _height,
                    new Span<byte>(dstY, dstYStride * _height),
                    dstYStride,
                    new Span<byte>(dstUV, dstUVStride * (_height / 2)),
                    dstUVStride);
            }
        }
        else
        {
            fixed (byte* srcPtr = frameData)
            {
                byte_ptrArray4 srcPlanes = default;
                srcPlanes[0] = srcPtr;

                int_array4 srcStrides = default;
                // Packed BGRA has four bytes per pixel, so a 1920-wide row is 7680 bytes.
                srcStrides[0] = _width * 4;

                var scaled = ffmpeg.sws_scale(
                    _swsCtx,
                    srcPlanes, srcStrides,
                    0, _height,
                    _videoFrame->data, _videoFrame->linesize);
                if (scaled != _height)
                {
                    throw new InvalidOperationException(
                        $"CPU conversion produced {scaled} rows, expected {_height}.");
                }
            }
        }

        return SubmitCpuFrame(
            _videoFrame,
            hardware: false,
            captureTimestampNs,
            presentationPts,
            programFrameAccepted);
    }

    /// <summary>
    /// Encode via CPU NV12 буфер, переносимый в hw frame.
    /// nv12Data = Y plane (width*height) + UV plane (width*height/2).
    /// </summary>
    internal EncoderFrameAdmissionResult EncodeHwFrame(
        byte[] nv12Data,
        long captureTimestampNs,
        long? presentationPts = null,
        Action? programFrameAccepted = null)
    {
        if (presentationPts is { } declaredPresentationPts)
        {
            ValidateCpuProgramPts(declaredPresentationPts);
        }
        _hasSubmittedCpuProgramFrame = false;
        if (_hdrColor is not null ||
            _hwFrame is null ||
            _swTransferFrame is null ||
            _hwFramesCtx is null ||
            (presentationPts is not null && _cpuProgramEncoderFlushed))
        {
            return EncoderFrameAdmissionResult.TerminalInvariant(
                EncoderFailureOperation.EncoderState);
        }
        ValidateCpuInputExtent(nv12Data.Length, isNv12: true);

        fixed (byte* srcPtr = nv12Data)
        {
            // The transfer frame borrows the pinned array only inside this block. Its plane
            // pointers are rewritten on every call.
            _swTransferFrame->data[0] = srcPtr;
            _swTransferFrame->data[1] = srcPtr + (_width * _height);
            _swTransferFrame->linesize[0] = _width;
            _swTransferFrame->linesize[1] = _width;

            // A new pool buffer per frame keeps the upload from landing in a texture the encoder
            // may still be reading.
            ffmpeg.av_frame_unref(_hwFrame);
            var allocResult = ffmpeg.av_hwframe_get_buffer(_hwFramesCtx, _hwFrame, 0);
            if (allocResult < 0)
            {
                return EncoderFrameAdmissionResult.TerminalFfmpeg(
                    EncoderFailureOperation.AllocateHwFrame,
                    allocResult,
                    GetEncoderDeviceRemovedReason());
            }
            SoftwareYuvColorContract.SdrBt709Limited.Apply(_hwFrame);

            var transferResult = ffmpeg.av_hwframe_transfer_data(_hwFrame, _swTransferFrame, 0);
            if (transferResult < 0)
            {
                return EncoderFrameAdmissionResult.TerminalFfmpeg(
                    EncoderFailureOperation.TransferHwFrame,
                    transferResult,
                    GetEncoderDeviceRemovedReason());
            }
        }

        return SubmitCpuFrame(
            _hwFrame,
            hardware: true,
            captureTimestampNs,
            presentationPts,
            programFrameAccepted);
    }

    private void ValidateCpuInputExtent(int dataLength, bool isNv12)
    {
        // Required sizes are checked with checked arithmetic. 1920x1080 needs 3,110,400 bytes of
        // NV12 or 8,294,400 of BGRA; larger buffers pass, and the extra bytes are ignored.
        if (_width <= 0 || _height <= 0 || (_width & 1) != 0 || (_height & 1) != 0)
        {
            throw new InvalidOperationException(
                "CPU video requires positive, even NV12 dimensions.");
        }

        var required = isNv12
            ? checked(_width * _height * 3) / 2
            : checked(_width * _height * 4);
        if (dataLength < required)
        {
            throw new ArgumentException(
                "The input buffer does not contain the configured video frame.",
                nameof(dataLength));
        }
    }

    /// <summary>
    /// The PTS must be non-negative and strictly above the last scheduled CPU PTS. After 41, for
    /// example, 41 throws and 42 passes.
    /// </summary>
    private void ValidateCpuProgramPts(long presentationPts)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(presentationPts);
        if (presentationPts <= _lastSubmittedCpuProgramPts)
        {
            throw new InvalidOperationException(
                "Scheduled CPU presentation PTS must increase strictly without renumbering.");
        }
    }

    /// <summary>
    /// Scheduled frames get duration 1 and update the program tracking state. Unscheduled frames
    /// take the cadence policy's PTS and leave repeat disabled.
    /// </summary>
    private EncoderFrameAdmissionResult SubmitCpuFrame(
        AVFrame* frame,
        bool hardware,
        long captureTimestampNs,
        long? presentationPts,
        Action? programFrameAccepted)
    {
        _hasSubmittedCpuProgramFrame = false;
        long resolvedPts;
        if (presentationPts is { } declaredPresentationPts)
        {
            resolvedPts = declaredPresentationPts;
        }
        else
        {
            // The cadence policy advances the shared counters itself, so this route returns
            // without touching the scheduled state.
            frame->pts = VideoPtsPolicy.Recording(
                ref _frameCount,
                ref _videoPtsCounter,
                _frameRate,
                captureTimestampNs);
            SendFrameToEncoder(frame);
            return EncoderFrameAdmissionResult.Accepted(
                EncoderFailureOperation.None,
                surfaceProgress: true);
        }
        ValidateCpuProgramPts(resolvedPts);
        // The next count is computed with overflow checking before sending, so an overflow throws
        // before the encoder sees the frame.
        var nextFrameCount = checked(_frameCount + 1);
        frame->pts = resolvedPts;
        frame->duration = 1;
        // The callback is exposed only during this send. The finally block makes sure a later
        // unscheduled send cannot fire it.
        _pendingCpuProgramFrameAccepted = programFrameAccepted;
        try
        {
            SendFrameToEncoder(frame);
        }
        finally
        {
            _pendingCpuProgramFrameAccepted = null;
        }
        // State is committed only after the send returns. A send that throws leaves counters, last
        // PTS and repeat eligibility untouched.
        _videoPtsCounter = resolvedPts;
        Interlocked.Exchange(ref _frameCount, nextFrameCount);
        _lastSubmittedCpuProgramPts = resolvedPts;
        _cpuProgramFrameIsHardware = hardware;
        _hasSubmittedCpuProgramFrame = true;
        return EncoderFrameAdmissionResult.Accepted(
            EncoderFailureOperation.None,
            surfaceProgress: true);
    }

    /// <summary>
    /// Duplicate the most recently submitted CPU program frame at an exact
    /// timeline position.
    /// </summary>
    internal EncoderFrameAdmissionResult RepeatLastCpuProgramFrame(
        long presentationPts,
        Action? programFrameAccepted = null)
    {
        var lastFrame = _cpuProgramFrameIsHardware ? _hwFrame : _videoFrame;
        if (_cpuProgramEncoderFlushed ||
            !_hasSubmittedCpuProgramFrame ||
            lastFrame is null ||
            _videoCodecCtx is null ||
            _videoPacket is null)
        {
            return EncoderFrameAdmissionResult.TerminalInvariant(
                EncoderFailureOperation.EncoderState);
        }
        ValidateCpuProgramPts(presentationPts);
        var submitted = SubmitCpuFrame(
            lastFrame,
            _cpuProgramFrameIsHardware,
            captureTimestampNs: 0,
            presentationPts,
            programFrameAccepted);
        if (!submitted.IsAccepted)
        {
            return submitted;
        }
        Interlocked.Increment(ref _duplicateFrameCount);
        Interlocked.Increment(ref _lifetimeDuplicateFrameCount);
        return EncoderFrameAdmissionResult.Accepted(
            EncoderFailureOperation.None,
            surfaceProgress: false);
    }

    /// <summary>
    /// Returns the CPU route to "nothing submitted". With true, scheduled submissions are refused
    /// until something resets it with false.
    /// </summary>
    private void ResetCpuProgramSubmissionState(bool encoderFlushed)
    {
        _hasSubmittedCpuProgramFrame = false;
        _cpuProgramFrameIsHardware = false;
        _pendingCpuProgramFrameAccepted = null;
        _lastSubmittedCpuProgramPts = -1;
        _cpuProgramEncoderFlushed = encoderFlushed;
    }

    /// <summary>
    /// GPU Zero-copy: acquire keyed mutex(1) → hwframe_get_buffer → CopyResource shared
    /// surface → hw frame → release keyed mutex → encode. Keyed mutex гарантирует что
    /// compositor не перезапишет surface mid-copy. Acquire wait is bounded to 100 ms.
    /// presentationPts задан — точное смещение в домене графа.
    /// </summary>
    internal EncoderFrameAdmissionResult EncodeGpuZeroCopy(long captureTimestampNs)
        => EncodeGpuZeroCopyWithLease(
            captureTimestampNs,
            0,
            default,
            -1,
            out _);

    internal EncoderFrameAdmissionResult EncodeGpuZeroCopyWithLease(
        long captureTimestampNs,
        int sharedSurfaceIndex,
        SharedSurfaceFrameLease sharedSurfaceLease,
        long sourceGeneration,
        out bool sharedSurfaceOwnershipConsumed,
        long? presentationPts = null)
    {
        // Tells the caller whether this call took over the shared surface. That becomes true only
        // once the keyed mutex is acquired.
        sharedSurfaceOwnershipConsumed = false;
        if (presentationPts is { } declaredPresentationPts)
        {
            ValidateGpuPresentationPts(declaredPresentationPts, _lastSubmittedGpuPts);
        }
        // The surface index must be inside the opened pool, and the GPU route must be prepared and
        // not flushed.
        if (_gpuEncoderFlushed ||
            _hwFrame is null ||
            _videoCodecCtx is null ||
            _encoderContext is null ||
            _hwFramesCtx is null ||
            sharedSurfaceIndex < 0 ||
            sharedSurfaceIndex >= _sharedSurfaces.Length)
        {
            return EncoderFrameAdmissionResult.TerminalInvariant(
                EncoderFailureOperation.EncoderState);
        }
        var slot = _sharedSurfaces[sharedSurfaceIndex];

        // В streaming — bounded cadence wait; stall → drop frame (no duplicate!).
        var mr = D3D11CompositorDevice.AcquireKeyedMutex(slot.Mutex, 1, 100);
        // The device-removed reason is read only for a non-zero acquire result.
        var acquireResult = EncoderFrameAdmissionResult.FromKeyedMutexResult(
            mr,
            mr == 0 ? 0 : GetEncoderDeviceRemovedReason());
        if (!acquireResult.IsAccepted)
        {
            // Results classed as NotAccepted go straight back to the caller, with no drop logging
            // or duplication.
            if (acquireResult.Status == EncoderFrameAdmissionStatus.NotAccepted)
            {
                return acquireResult;
            }
            if (_isStreaming)
            {
                // Streaming: кадр пропускается, без повтора.
                var skipCount = Interlocked.Increment(ref _acquireSyncSkipCount);
                // Only drops 1 to 3 and every 300th after that are logged, for example #1, #2, #3,
                // #300, #600.
                if (skipCount <= 3 || skipCount % 300 == 0)
                {
                    DiagnosticsLogger.Warn("D3D11NvencEncodeCore",
                        $"Streaming zero-copy AcquireSync timeout — кадр пропущен (#{skipCount}; GPU stall/contention)");
                }
                return acquireResult;
            }
            // Recording keeps the timeline full by re-sending the last surface at this frame's
            // PTS.
            return DuplicateLastFrameOnStall(captureTimestampNs, sourceGeneration, presentationPts);
        }

        // Keyed mutex taken after a valid sync acquisition.
        sharedSurfaceOwnershipConsumed = true;
        var submissionResult = EncoderFrameAdmissionResult.Accepted(
            EncoderFailureOperation.None,
            surfaceProgress: true);
        try
        {
            // An invalid lease is ignored. A valid lease that refuses transfer fails the frame,
            // although the mutex is still released below.
            if (sharedSurfaceLease.IsValid && !sharedSurfaceLease.TransferToEncoder())
            {
                submissionResult = EncoderFrameAdmissionResult.TerminalInvariant(
                    EncoderFailureOperation.TransferLease);
            }
            else
            {
                // Каждый кадр запрашиваем новый buffer из pool'a и
                // CopyResource shared surface → hw_frame.
                _hasSubmittedGpuFrame = false;
                ffmpeg.av_frame_unref(_hwFrame);
                var allocResult = ffmpeg.av_hwframe_get_buffer(_hwFramesCtx, _hwFrame, 0);
                if (allocResult < 0)
                {
                    submissionResult = EncoderFrameAdmissionResult.TerminalFfmpeg(
                        EncoderFailureOperation.AllocateHwFrame,
                        allocResult,
                        GetEncoderDeviceRemovedReason());
                }
                else
                {
                    var native = (nint)_hwFrame->data[0];
                    if (native == IntPtr.Zero)
                    {
                        submissionResult = EncoderFrameAdmissionResult.TerminalInvariant(
                            EncoderFailureOperation.AllocateHwFrame);
                    }
                    else
                    {
                        CopyNativeResource(_encoderContext, native, slot.Texture);
                        // Copied bytes are 1.5 samples per pixel at one byte each for NV12, or two
                        // bytes each for P010. At 1920x1080 that is 3,110,400 for SDR and
                        // 6,220,800 for HDR10.
                        var copiedBytes = checked(
                            checked((long)_width * _height) *
                            (_hdrColor is null ? 3 : 6)) / 2;
                        Interlocked.Add(ref _encoderOwnershipD2DBytes, copiedBytes);
                        Interlocked.Increment(ref _encoderOwnershipD2DCount);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            submissionResult = EncoderFrameAdmissionResult.TerminalManaged(
                EncoderFailureOperation.CopyResource,
                ex,
                GetEncoderDeviceRemovedReason());
        }
        finally
        {
            // Key 0 is released on every path. A release failure replaces the result only when the
            // copy had succeeded; otherwise it is logged and the first failure is kept.
            try
            {
                slot.Mutex.ReleaseSync(0);
            }
            catch (Exception ex) when (submissionResult.IsAccepted)
            {
                submissionResult = EncoderFrameAdmissionResult.TerminalManaged(
                    EncoderFailureOperation.ReleaseKeyedMutex,
                    ex,
                    GetEncoderDeviceRemovedReason());
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(
                    "D3D11NvencEncodeCore",
                    $"Secondary keyed-mutex release failure after {submissionResult.Operation}: " +
                    $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        if (!submissionResult.IsAccepted)
        {
            _hasSubmittedGpuFrame = false;
            return submissionResult;
        }
        // The PTS is resolved only after the mutex is released, so a rejected frame never advances
        // the counters.
        var presentationPtsResolved =
            ResolveGpuPresentationPts(captureTimestampNs, presentationPts);

        return SubmitGpuFrame(presentationPtsResolved, sourceGeneration);
    }

    private EncoderFrameAdmissionResult SubmitGpuFrame(
        long presentationPts,
        long presentationIdentity)
    {
        // The PTS goes onto the D3D11 frame first, so the QSV mapper can carry it over to the
        // frame it derives.
        _hwFrame->pts = presentationPts;
        try
        {
            var videoFrame = _hwFrame;
            if (_qsvMapper is not null)
            {
                var fresult = _qsvMapper.Map(_hwFrame, presentationPts, out videoFrame);
                if (!fresult.IsAccepted)
                {
                    _hasSubmittedGpuFrame = false;
                    return fresult;
                }
            }

            SendFrameToEncoder(videoFrame, presentationIdentity);
        }
        catch
        {
            _hasSubmittedGpuFrame = false;
            throw;
        }

        // The last PTS and repeat eligibility are committed only after the encoder took the frame.
        _lastSubmittedGpuPts = presentationPts;
        _hasSubmittedGpuFrame = true;
        return EncoderFrameAdmissionResult.Accepted(
            EncoderFailureOperation.None,
            surfaceProgress: true);
    }

    /// <summary>
    /// Shared by the GPU submission paths. It returns the PTS unchanged when it is non-negative and
    /// strictly greater than the previous one.
    /// </summary>
    internal static long ValidateGpuPresentationPts(
        long presentationPts,
        long lastSubmittedPts)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(presentationPts);
        if (presentationPts <= lastSubmittedPts)
        {
            throw new InvalidOperationException(
                $"Scheduled GPU presentation PTS must increase strictly: " +
                $"previous={lastSubmittedPts}, next={presentationPts}.");
        }
        return presentationPts;
    }

    private long ResolveGpuPresentationPts(
        long captureTimestampNs,
        long? presentationPts)
    {
        // Without a scheduled PTS, the cadence policy derives one from the counters, frame rate
        // and capture time.
        if (presentationPts is not { } resolvedPresentationPts)
        {
            return VideoPtsPolicy.Recording(
                ref _frameCount,
                ref _videoPtsCounter,
                _frameRate,
                captureTimestampNs);
        }
        var validated = ValidateGpuPresentationPts(
            resolvedPresentationPts,
            _lastSubmittedGpuPts);
        // A scheduled PTS replaces the PTS counter outright, while the frame count simply advances
        // by one.
        _frameCount++;
        _videoPtsCounter = validated;
        return validated;
    }

    /// <summary>
    /// Re-sends the surface last copied into _hwFrame. The PTS is always scheduled here, so the
    /// strictly-increasing rule applies.
    /// </summary>
    internal EncoderFrameAdmissionResult RepeatLastGpuFrame(
        long presentationPts,
        long presentationIdentity)
    {
        if (_gpuEncoderFlushed ||
            _hwFrame is null ||
            _videoCodecCtx is null ||
            !_hasSubmittedGpuFrame)
        {
            return EncoderFrameAdmissionResult.TerminalInvariant(
                EncoderFailureOperation.EncoderState);
        }
        // The identity must be non-negative so that it is stamped into the frame's opaque field
        // rather than dropped as null.
        ArgumentOutOfRangeException.ThrowIfNegative(presentationIdentity);

        var resolvedPresentationPts =
            ResolveGpuPresentationPts(
                captureTimestampNs: 0,
                presentationPts);

        return SubmitRepeatedGpuFrame(
            resolvedPresentationPts,
            presentationIdentity);
    }

    private EncoderFrameAdmissionResult SubmitRepeatedGpuFrame(
        long presentationPts,
        long presentationIdentity)
    {
        var result = SubmitGpuFrame(presentationPts, presentationIdentity);
        if (!result.IsAccepted)
        {
            return result;
        }
        // Both duplicate counters rise only for repeats the encoder accepted. Accepted repeats
        // report no surface progress.
        Interlocked.Increment(ref _duplicateFrameCount);
        Interlocked.Increment(ref _lifetimeDuplicateFrameCount);
        return EncoderFrameAdmissionResult.Accepted(
            EncoderFailureOperation.None,
            surfaceProgress: false);
    }

    private EncoderFrameAdmissionResult DuplicateLastFrameOnStall(
        long captureTimestampNs,
        long sourceGeneration,
        long? presentationPts)
    {
        if (_hwFrame is null || _videoCodecCtx is null || !_hasSubmittedGpuFrame)
        {
            // With nothing to repeat, the stall is reported as a keyed-mutex result built from the
            // fixed code used here.
            return EncoderFrameAdmissionResult.FromKeyedMutexResult(
                258,
                GetEncoderDeviceRemovedReason());
        }

        var presentationPtsResolved = ResolveGpuPresentationPts(captureTimestampNs, presentationPts);
        return SubmitRepeatedGpuFrame(presentationPtsResolved, sourceGeneration);
    }

    private void SendFrameToEncoder(AVFrame* frame, long sourceGeneration = -1)
    {
        if (_videoCodecCtx is null || _videoPacket is null)
        {
            throw new InvalidOperationException("Video encoder state is not initialized.");
        }

        ApplyFrameColor(frame);
        // Lets packets from this frame be traced back to the source generation that produced it.
        frame->opaque = EncodeSourceGeneration(sourceGeneration);

        // The request is consumed atomically, so a concurrent RequestKeyframe either lands on this
        // frame or stays pending for the next one.
        var forceKeyframe = Interlocked.Exchange(ref _keyframeRequested, 0) != 0;
        frame->pict_type = forceKeyframe
            ? AVPictureType.AV_PICTURE_TYPE_I
            : AVPictureType.AV_PICTURE_TYPE_NONE;
        if (forceKeyframe)
        {
            frame->flags |= ffmpeg.AV_FRAME_FLAG_KEY;
        }
        else
        {
            // Frames such as _hwFrame are reused, so a key flag left over from an earlier forced
            // keyframe is cleared.
            frame->flags &= ~ffmpeg.AV_FRAME_FLAG_KEY;
        }
        try
        {
            AvcodecVideoIoMachine.SendFrame(
                _videoCodecCtx,
                frame,
                _videoPacket,
                _publishCurrentPacket,
                _reportFrameAccepted);
        }
        catch
        {
            // A send that throws puts the request back, so the next frame still becomes the
            // keyframe.
            if (forceKeyframe)
            {
                Interlocked.Exchange(ref _keyframeRequested, 1);
            }
            throw;
        }
    }

    private static void* EncodeSourceGeneration(long sourceGeneration)
    {
        // Negative generations mean no tag. Other values are stored plus one, so 0 becomes 1 and
        // 41 becomes 42, and none of them collides with null.
        if (sourceGeneration < 0)
        {
            return null;
        }

        // long.MaxValue is refused because adding one would overflow.
        if (sourceGeneration == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourceGeneration),
                sourceGeneration,
                "Source generation cannot be represented as a non-null AVFrame opaque value.");
        }

        return (void*)(nint)(sourceGeneration + 1L);
    }

    /// <summary>
    /// Passed to AvcodecVideoIoMachine as the accepted callback. It counts the frame, stamps camera
    /// timing, reports to metrics, then runs any pending CPU program callback.
    /// </summary>
    private void ReportFrameAccepted()
    {
        Interlocked.Increment(ref _lifetimeAcceptedFrameCount);
        _submissionCameraTiming.RecordEncoderSubmit(Stopwatch.GetTimestamp());
        Volatile.Read(ref _runtimeMetrics)?.ReportEncoded();
        // The callback is taken and cleared before it is invoked, so it fires at most once per
        // send.
        var callback = _pendingCpuProgramFrameAccepted;
        _pendingCpuProgramFrameAccepted = null;
        callback?.Invoke();
    }

    private void PublishCurrentPacket()
    {
        // Packets carry the codec time base, so handlers can rescale timestamps without holding
        // the codec context.
        _videoPacket->time_base = _videoCodecCtx->time_base;
        try
        {
            PacketEncoded?.Invoke((nint)_videoPacket);
        }
        finally
        {
            // The packet is unreferenced even when a handler throws, so the reused packet is empty
            // for the next receive.
            ffmpeg.av_packet_unref(_videoPacket);
        }

        // Abort is checked after the packet was delivered. The exception then stops the send or
        // flush in progress.
        if (AbortRequested)
        {
            throw new InvalidOperationException(
                "Encoded video packet sink requested terminal abort.");
        }
    }

    public void FlushEncoder()
    {
        // Both routes are marked flushed before draining, so no frame can be submitted afterwards,
        // even when there is no codec to flush.
        ResetGpuSubmissionState(encoderFlushed: true);
        ResetCpuProgramSubmissionState(encoderFlushed: true);

        if (_videoCodecCtx is null || _videoPacket is null)
        {
            return;
        }

        AvcodecVideoIoMachine.Flush(_videoCodecCtx, _videoPacket, _publishCurrentPacket);
    }

    private void ResetGpuSubmissionState(bool encoderFlushed)
    {
        _hasSubmittedGpuFrame = false;
        _lastSubmittedGpuPts = -1;
        _gpuEncoderFlushed = encoderFlushed;
    }

    /// <summary>
    /// Releases in dependency order: shared surfaces and the device wrapper, then frames, the QSV
    /// mapper, the pool, and finally the device context. It also clears both hardware mode flags.
    /// </summary>
    public void CleanupHwFrames()
    {
        ResetGpuSubmissionState(encoderFlushed: true);
        ResetCpuProgramSubmissionState(encoderFlushed: true);
        _useZeroCopy = false;
        DisposeSharedSurfaces();
        _encoderDevice1?.Dispose();
        _encoderDevice1 = null;
        _encoderContext = null;
        // shared textures + keyed mutex'ы уже disposed выше
        if (_swTransferFrame is not null)
        {
            var f = _swTransferFrame;
            ffmpeg.av_frame_free(&f);
            _swTransferFrame = null;
        }
        if (_hwFrame is not null)
        {
            var f = _hwFrame;
            ffmpeg.av_frame_free(&f);
            _hwFrame = null;
        }
        // Dispose QSV mapper before destroying D3D11 frames (references parent)
        _qsvMapper?.Dispose();
        _qsvMapper = null;
        _useQsvZeroCopy = false;
        if (_hwFramesCtx is not null)
        {
            var f = _hwFramesCtx;
            ffmpeg.av_buffer_unref(&f);
            _hwFramesCtx = null;
        }
        if (_hwDeviceCtx is not null)
        {
            var d = _hwDeviceCtx;
            ffmpeg.av_buffer_unref(&d);
            _hwDeviceCtx = null;
        }
        _useHwFrames = false;
    }

    public void FreeVideoFrameAndPacket()
    {
        // Only the CPU route is marked flushed here, since the software frame it repeats is about
        // to be freed.
        ResetCpuProgramSubmissionState(encoderFlushed: true);
        if (_videoPacket is not null)
        {
            var p = _videoPacket;
            ffmpeg.av_packet_free(&p);
            _videoPacket = null;
        }
        if (_videoFrame is not null)
        {
            var f = _videoFrame;
            ffmpeg.av_frame_free(&f);
            _videoFrame = null;
        }
    }

    public void FreeVideoCodecContext()
    {
        ResetGpuSubmissionState(encoderFlushed: true);
        ResetCpuProgramSubmissionState(encoderFlushed: true);
        if (_videoCodecCtx is not null)
        {
            var c = _videoCodecCtx;
            ffmpeg.avcodec_free_context(&c);
            _videoCodecCtx = null;
        }
    }

    /// <summary>
    /// Each pointer is nulled after freeing, so repeated calls do nothing.
    /// </summary>
    public void FreeSws()
    {
        if (_swsCtx is not null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }
        if (_nv12ToOutSws is not null)
        {
            ffmpeg.sws_freeContext(_nv12ToOutSws);
            _nv12ToOutSws = null;
        }
    }

    /// <summary>
    /// Frames and packet go first, then the codec, then the hardware objects, then swscale. Every
    /// step nulls its pointers, so calling Dispose again is harmless.
    /// </summary>
    public void Cleanup()
    {
        Volatile.Write(ref _keyframeRequested, 0);
        FreeVideoFrameAndPacket();
        FreeVideoCodecContext();
        CleanupHwFrames();
        FreeSws();
    }

    /// <summary>
    /// Освобождает per-session ресурсы, привязанные к конкретному codec context:
    /// codec ctx, frames, packet, sws contexts, hw frame и QSV mapper.
    /// HW device/frames context и shared surfaces не трогает.
    /// </summary>
    public void FreeEncoderForReconnect()
    {
        ResetGpuSubmissionState(encoderFlushed: true);
        ResetCpuProgramSubmissionState(encoderFlushed: true);
        Volatile.Write(ref _keyframeRequested, 0);
        if (_videoCodecCtx is not null)
        {
            var c = _videoCodecCtx;
            ffmpeg.avcodec_free_context(&c);
            _videoCodecCtx = null;
        }
        if (_videoFrame is not null)
        {
            var f = _videoFrame;
            ffmpeg.av_frame_free(&f);
            _videoFrame = null;
        }
        if (_videoPacket is not null)
        {
            var p = _videoPacket;
            ffmpeg.av_packet_free(&p);
            _videoPacket = null;
        }
        if (_swsCtx is not null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }
        if (_nv12ToOutSws is not null)
        {
            ffmpeg.sws_freeContext(_nv12ToOutSws);
            _nv12ToOutSws = null;
        }
        if (_hwFrame is not null)
        {
            var f = _hwFrame;
            ffmpeg.av_frame_free(&f);
            _hwFrame = null;
        }
        if (_swTransferFrame is not null)
        {
            var f = _swTransferFrame;
            ffmpeg.av_frame_free(&f);
            _swTransferFrame = null;
        }
        _qsvMapper?.Dispose();
        _qsvMapper = null;
        _useQsvZeroCopy = false;
    }

    /// <summary>
    /// Сброс zero-copy состояния — shared surfaces и encoder device закрываются.
    /// Возвращает true, если zero-copy был активен.
    /// </summary>
    public bool ResetZeroCopyForReconnect()
    {
        if (_useZeroCopy && _sharedSurfaces.Length != 0)
        {
            _useZeroCopy = false;
            DisposeSharedSurfaces();
            _encoderDevice1?.Dispose();
            _encoderDevice1 = null;
            _encoderContext = null;
            return true;
        }
        return false;
    }

    // ─────────────────────────────────────────────
    // Helpers
    // ─────────────────────────────────────────────

    private static void CheckError(int error, string operation)
    {
        if (error < 0)
        {
            // A 1024-byte stack buffer holds FFmpeg's error text for the exception message.
            const int MaxErr = 1024;
            byte* errBuf = stackalloc byte[MaxErr];
            ffmpeg.av_strerror(error, errBuf, MaxErr);
            var msg = Marshal.PtrToStringAnsi((nint)errBuf);
            throw new InvalidOperationException($"{operation} failed: {msg} (error {error})");
        }
    }

    /// <summary>
    /// Turns a negative av_hwframe_get_buffer result at setup into an exception carrying the raw
    /// FFmpeg code.
    /// </summary>
    internal static void RequireInitialHardwareFrameAllocation(int result)
    {
        if (result < 0)
        {
            throw new InvalidOperationException(
                $"av_hwframe_get_buffer(initial hardware frame) failed: FFmpeg error {result}.");
        }
    }

    /// <summary>
    /// A null pointer from an FFmpeg allocator is reported as out of memory. A blank operation name
    /// is rejected as well.
    /// </summary>
    internal static void RequireNativeAllocation(nint pointer, string operation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        if (pointer == IntPtr.Zero)
        {
            throw new OutOfMemoryException($"{operation} returned a null native pointer.");
        }
    }

    /// <summary>
    /// Returns 0 when there is no encoder device or the query throws. Otherwise it returns the
    /// device-removed HRESULT that goes into failure results.
    /// </summary>
    private int GetEncoderDeviceRemovedReason()
    {
        if (_encoderDevice1 is null)
        {
            return 0;
        }

        try
        {
            return _encoderDevice1.DeviceRemovedReason.Code;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public void Dispose() => Cleanup();
}
