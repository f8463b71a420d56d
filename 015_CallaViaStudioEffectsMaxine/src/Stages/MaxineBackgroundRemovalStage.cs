/*
 * Runs a GreenScreen segmentation effect through the NvVFX and NvCVImage native APIs to turn
 * camera frames into a one-byte-per-pixel alpha mask. InitializeAsync builds the effect, CUDA
 * stream, state and bound GPU images on a worker thread, then sets the status to Active. After
 * that, TryProcessFrame handles CPU NV12 or BGRA frames and publishes masks through
 * LowResMaskAvailable, and ProcessGpuD3D11 maps D3D11 textures in and out. Both paths share the
 * GPU images, stream, skip counter and version counter under _inferenceLock, which they only try
 * to enter. CleanupNative takes the same lock, waits on the stream and frees everything in a fixed
 * order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Maxine.Interop;

namespace CallaVia.Studio.Effects.Maxine.Stages;

/// <summary>
/// AIGS background removal 阶段。
///
/// 关键参数：
/// - 模型路径通过 NvVFX_SetString(effect, "ModelDir", modelDir) 设置。
/// - Mode 0 = Quality，1 = Performance。
/// </summary>
public sealed class MaxineBackgroundRemovalStage : ICameraEffectStage, IAsyncDisposable, IGpuD3D11CameraEffectStage
{
    /// <summary>
    /// With int.MaxValue as the cap, the Math.Min in InitializeAsync leaves the processing size
    /// equal to the camera size, so 1280×720 stays 1280×720.
    /// </summary>
    private const int MaxAiProcessWidth = int.MaxValue;
    private const int MaxAiProcessHeight = int.MaxValue;
    /// <summary>
    /// Each caller reads the mask back or copies it out on the same stream right after Run, so one
    /// lock hold covers upload, inference and output.
    /// </summary>
    private const int AigsRunMode = 0; // 同步 Run

    private readonly string _modelDir;
    /// <summary>
    /// Guards every use of the effect, stream, GPU images, mask buffer and D3D11 binding table. The
    /// frame paths only TryEnter and skip on contention, while cleanup and device release block
    /// until they own it.
    /// </summary>
    private readonly Lock _inferenceLock = new();

    /// <summary>
    /// Native handles created in InitializeAsync. IntPtr.Zero means not created or already
    /// released, and CleanupNative tests each one before freeing it.
    /// </summary>
    private nint _effect;
    private nint _stream;
    private nint _state;
    /// <summary>
    /// This pointer-sized slot holds _state, and the effect is given a pointer to it. It is
    /// therefore freed only after NvVFX_DestroyEffect.
    /// </summary>
    private nint _batchOfStates; // 分配 __int64* 用于 SetObject
    private NvCVImage _srcGpu;   // BGR u8 GPU buffer（AIGS input）
    private NvCVImage _dstGpu;   // A u8 GPU buffer（AIGS output）
    /// <summary>
    /// Allocated lazily at full camera size by EnsureCpuPathResources; the D3D11 path never touches
    /// it.
    /// </summary>
    private NvCVImage _stagingGpu; // NV12 中转 GPU buffer（用于摄像头 CPU NV12 快路径）
    private byte[]? _maskCpuBuffer;
    /// <summary>
    /// Pins _maskCpuBuffer so its address can go to native transfers and to LowResMaskAvailable
    /// subscribers. The same address is reused for every mask, so its contents are overwritten by
    /// the next readback.
    /// </summary>
    private GCHandle _maskCpuHandle;

    // 配置快照通过 Volatile.Read/Write 整体替换引用，读取方总能看到完整的一份配置。
    private CameraEffectConfigSnapshot _config = new(default(CameraEffectConfig));

    /// <summary>
    /// Volatile because the frame paths read it without the lock to decide whether to do any work,
    /// while SetStatus writes it from any thread.
    /// </summary>
    private volatile CameraEffectStatus _status = CameraEffectStatus.Unavailable;
    private string? _statusDetail;

    /// <summary>
    /// Camera frame size fixed in InitializeAsync; CPU frames of any other size are rejected.
    /// </summary>
    private int _width;
    private int _height;

    /// <summary>AIGS 实际推理分辨率（处理分辨率）。CPU NV12 快路径用。</summary>
    private int _processWidth;
    private int _processHeight;

    /// <summary>发布的 mask 分辨率（与处理分辨率一致）。</summary>
    private int _publishedMaskWidth;
    private int _publishedMaskHeight;
    /// <summary>
    /// Mask version shared by both paths and bumped with Interlocked before each publish, so the
    /// first mask is version 1.
    /// </summary>
    private long _frameVersion;

    /// <summary>
    /// Counts completed calls, including those that reused the previous mask; _skippedFrames counts
    /// lock contention and CPU-path exceptions.
    /// </summary>
    private long _processedFrames;
    private long _skippedFrames;
    private double _emaLatencyMs;

    // ---- 跨帧推理状态 ----
    private bool _hasValidPrevMask;
    /// <summary>
    /// Shared by both paths, so alternating CPU and D3D11 calls advance a single skip cadence.
    /// </summary>
    private int _frameSkipCounter;
    /// <summary>
    /// Zero means the D3D11 path has no mask yet. Otherwise this holds the version of the mask the
    /// D3D11 path last left in _dstGpu, and the field below holds its source frame.
    /// </summary>
    private long _lastGpuMaskVersion;
    private long _lastGpuMaskSourceFrameVersion;
    /// <summary>
    /// D3D11 texture registrations keyed by device generation, texture pointer and size. Each one
    /// is created once and reused until its device generation is released or the stage is cleaned
    /// up.
    /// </summary>
    private readonly Dictionary<MaxineD3D11ImageBindingKey, MaxineD3D11ImageBinding> _d3d11ImageBindings = new();

    public event Action<CameraEffectStatus, string?>? StatusChanged;
    public event Action<AiMaskFrame>? LowResMaskAvailable;

    public MaxineBackgroundRemovalStage(string modelDir)
    {
        // Only stores the directory; no native work happens until InitializeAsync.
        _modelDir = modelDir;
    }

    public string ProviderName => "NVIDIA Maxine VFX (AIGS)";
    public CameraEffectStatus Status => _status;
    public string? StatusDetail => _statusDetail;
    public double LastLatencyMs => _emaLatencyMs;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read from tearing on 32-bit processes.
    /// </summary>
    public long SkippedFrameCount => Interlocked.Read(ref _skippedFrames);
    public FrameSurfaceCapabilities AcceptedInputs => FrameSurfaceCapabilities.CpuNv12 |
        FrameSurfaceCapabilities.CpuBgra32 | FrameSurfaceCapabilities.GpuD3D11Bgra;
    /// <summary>
    /// None, because the mask leaves through the event or a caller-supplied A8 texture, never as an
    /// output surface.
    /// </summary>
    public FrameSurfaceCapabilities ProducedOutputs => FrameSurfaceCapabilities.None;

    private void SetStatus(CameraEffectStatus newStatus, string? detail = null)
    {
        // An identical status and detail are not raised again, so repeated failures with the same
        // message notify listeners once.
        if (_status == newStatus && _statusDetail == detail) return;
        _status = newStatus;
        _statusDetail = detail;
        // Exceptions from listeners are swallowed, so a subscriber cannot abort initialization, a
        // frame call or cleanup.
        try { StatusChanged?.Invoke(newStatus, detail); }
        catch (Exception) { /* listeners should not crash pipeline */ }
    }

    public async ValueTask InitializeAsync(int width, int height, CameraEffectConfig config, CancellationToken ct)
    {
        // Undersized frames leave the stage Failed without any native call; 640×360 passes,
        // 480×270 does not.
        if (width < 512 || height < 288)
        {
            SetStatus(CameraEffectStatus.Failed, $"AIGS requires ≥ 512×288, got {width}×{height}");
            return;
        }
        if (string.IsNullOrEmpty(_modelDir))
        {
            SetStatus(CameraEffectStatus.Failed, "Models directory not configured");
            return;
        }

        // 必须先写入配置，否则以下早期初始化失败（如 DLL 缺失），SetStatus(Failed) 会触发
        // 渲染线程读到 _config.Value 仍是构造时的默认值（BackgroundRemovalEnabled=false）。
        Volatile.Write(ref _config, new CameraEffectConfigSnapshot(config));
        _width = width;
        _height = height;
        _processWidth = Math.Min(width, MaxAiProcessWidth);
        _processHeight = Math.Min(height, MaxAiProcessHeight);

        // Published mask dimensions match the processing resolution.
        (_publishedMaskWidth, _publishedMaskHeight) = ComputePublishedMaskDimensions(_processWidth, _processHeight);

        // Listeners see Initializing before the slow native work, and both frame paths return
        // early until the status becomes Active.
        SetStatus(CameraEffectStatus.Initializing);
        try
        {
            // NvVFX_Load 可能耗时较长，放到后台线程执行。
            await Task.Run(() =>
            {
                // Cancellation is checked once, before any native object exists; after that the
                // lambda either runs to the end or throws from Check.
                ct.ThrowIfCancellationRequested();
                // 1) 创建 GreenScreen 效果
                Check("NvVFX_CreateEffect(GreenScreen)",
                    NvVFXAPI.NvVFX_CreateEffect("GreenScreen", out _effect));

                // 2) 模型路径 = ModelDir
                Check("SetString(ModelDir)",
                    NvVFXAPI.NvVFX_SetString(_effect, "ModelDir", _modelDir));

                // 3) 启用 CUDA Graph
                Check("SetU32(CudaGraph=1)",
                    NvVFXAPI.NvVFX_SetU32(_effect, "CudaGraph", 1));

                // 4) CudaStreamCreate + SetCudaStream
                Check("NvVFX_CudaStreamCreate",
                    NvVFXAPI.NvVFX_CudaStreamCreate(out _stream));
                // Every later transfer, Run and synchronize in this class is queued on this one
                // stream.
                Check("SetCudaStream",
                    NvVFXAPI.NvVFX_SetCudaStream(_effect, "CudaStream", _stream));

                // 5) MaxInput 设为处理分辨率，单流
                Check("SetU32(MaxInputWidth)",
                    NvVFXAPI.NvVFX_SetU32(_effect, "MaxInputWidth", unchecked((uint)_processWidth)));
                Check("SetU32(MaxInputHeight)",
                    NvVFXAPI.NvVFX_SetU32(_effect, "MaxInputHeight", unchecked((uint)_processHeight)));
                // One stream, matching the single state slot written into _batchOfStates below.
                Check("SetU32(MaxNumberStreams=1)",
                    NvVFXAPI.NvVFX_SetU32(_effect, "MaxNumberStreams", 1));

                // 6) Mode 0=Quality / 1=Performance
                var mode = ResolveAigsMode(config.Quality);
                // ResolveAigsMode maps Performance to 1 and every other quality to 0.
                Check($"SetU32(Mode={mode})",
                    NvVFXAPI.NvVFX_SetU32(_effect, "Mode", mode));

                // The mode is fixed by this Load. Reconfigure only swaps the snapshot and does not
                // load again.
                Check($"NvVFX_Load(mode={mode})", NvVFXAPI.NvVFX_Load(_effect));

                // 查询 ModelBatch；查询失败按 0 处理。
                if (NvVFXAPI.NvVFX_GetU32(_effect, "ModelBatch", out var modelBatch) != 0)
                    modelBatch = 0;

                // 分配 state，并通过 SetStateObjectHandleArray 绑定到效果
                Check("NvVFX_AllocateState",
                    NvVFXAPI.NvVFX_AllocateState(_effect, out _state));
                // The one-element array of state handles lives in unmanaged memory because the
                // effect receives a pointer to the array rather than the handle itself.
                _batchOfStates = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(_batchOfStates, _state);
                Check("SetStateObjectHandleArray",
                    NvVFXAPI.NvVFX_SetStateObjectHandleArray(_effect, "State", _batchOfStates));

                // 7) 分配 GPU 缓冲区（处理分辨率，BGR u8 interleaved）
                Check("Alloc srcGpu BGR u8",
                    NvCVImageAPI.NvCVImage_Alloc(ref _srcGpu,
                        (uint)_processWidth, (uint)_processHeight,
                        NvCVImagePixelFormat.NVCV_BGR, NvCVImageComponentType.NVCV_U8,
                        NvCVLayout.NVCV_INTERLEAVED, NvCVMemSpace.NVCV_GPU, 1));
                // Single-channel 8-bit output with one byte per pixel, the same layout
                // WrapAlphaCpu describes for the CPU copy.
                Check("Alloc dstGpu A u8",
                    NvCVImageAPI.NvCVImage_Alloc(ref _dstGpu,
                        (uint)_processWidth, (uint)_processHeight,
                        NvCVImagePixelFormat.NVCV_A, NvCVImageComponentType.NVCV_U8,
                        NvCVLayout.NVCV_INTERLEAVED, NvCVMemSpace.NVCV_GPU, 1));

                // 8) SetImage 绑定到效果
                Check("SetImage(InputImage)",
                    NvVFXAPI.NvVFX_SetImage(_effect, "SrcImage0", in _srcGpu));
                // Once bound, Run reads _srcGpu and writes _dstGpu in place. Every path therefore
                // fills _srcGpu before Run and reads _dstGpu afterwards.
                Check("SetImage(OutputImage)",
                    NvVFXAPI.NvVFX_SetImage(_effect, "DstImage0", in _dstGpu));
            }, ct).ConfigureAwait(false);
            // Reached only when every Check inside the task passed.
            SetStatus(CameraEffectStatus.Active);
        }
        catch (OperationCanceledException)
        {
            // Cancellation tears down whatever was created and rethrows. Other failures are only
            // reported through the status, so callers check Status rather than catch.
            SetStatus(CameraEffectStatus.Stopped, "cancelled");
            CleanupNative();
            throw;
        }
        catch (Exception ex)
        {
            SetStatus(CameraEffectStatus.Failed, ex.GetType().Name + ": " + ex.Message);
            CleanupNative();
        }
    }

    public void Reconfigure(CameraEffectConfig config)
    {
        // An equal config returns without allocating a new snapshot.
        var oldValue = Volatile.Read(ref _config).Value;
        if (oldValue.Equals(config)) return;

        // 运行时只覆盖写配置。
        Volatile.Write(ref _config, new CameraEffectConfigSnapshot(config));
    }

    /// <summary>
    /// 同步推理入口：CPU 上传 → NvVFX_Run → 回读 → 发布 mask 都在一次调用里完成。
    /// </summary>
    public bool TryProcessFrame(in FrameSurface input, out FrameSurface output)
    {
        // Output is always Empty and every return is false; a produced mask shows up only through
        // LowResMaskAvailable and the counters.
        output = FrameSurface.Empty;
        var config = Volatile.Read(ref _config).Value;

        // The cheap checks run before the lock, so rejected frames never contend with inference or
        // cleanup.
        if (_status != CameraEffectStatus.Active)
            return false;

        // 本 stage 只实现了 CPU NV12/BGRA 两条上传路径。
        if (input.MemSpace != CameraFrameMemSpace.Cpu) return false;
        if (input.Format != CameraFrameFormat.Nv12 && input.Format != CameraFrameFormat.Bgra32) return false;
        // The size must equal the initialized camera size exactly; because the processing size
        // matches it, the staging, input and mask buffers all line up.
        if (input.Width != _width || input.Height != _height) return false;

        if (!config.BackgroundRemovalEnabled)
            return false;

        // _inferenceLock 防止与 dispose/reset 并发；已有推理在进行时直接跳过本帧。
        if (!_inferenceLock.TryEnter())
        {
            Interlocked.Increment(ref _skippedFrames);
            return false;
        }

        try
        {
            var start = Stopwatch.GetTimestamp();
            EnsureCpuPathResources();

            // 跳帧时沿用上一帧 mask，不做推理。
            int frameSkipFactor = Math.Max(1, config.FrameSkipFactor);
            // With FrameSkipFactor 3 after a first mask, the counter goes 1, 2, 3: frames 1 and 2
            // reuse the old mask and frame 3 runs inference. Until a mask exists, &&
            // short-circuits, so the counter does not advance and every frame runs.
            bool skipInference = _hasValidPrevMask && frameSkipFactor > 1 &&
                (++_frameSkipCounter % frameSkipFactor) != 0;
            if (!skipInference)
            {
                // ---- 上传：CPU → GPU srcGpu BGR u8 ----
                NvCVImage srcCpuView = default;
                // BGRA reaches the BGR input in one conversion transfer; NV12 takes two hops
                // through _stagingGpu.
                if (input.Format == CameraFrameFormat.Bgra32)
                {
                    // Init only wraps the caller's pointer and stride in a descriptor; nothing is
                    // copied until the transfer.
                    NvCVStatus initStatus = NvCVImageAPI.NvCVImage_Init(
                        ref srcCpuView,
                        (uint)input.Width, (uint)input.Height,
                        input.CpuStride,
                        input.CpuPtr,
                        NvCVImagePixelFormat.NVCV_BGRA,
                        NvCVImageComponentType.NVCV_U8,
                        NvCVLayout.NVCV_INTERLEAVED,
                        NvCVMemSpace.NVCV_CPU, 1);
                    if (initStatus != NvCVStatus.NVCV_SUCCESS)
                        throw new InvalidOperationException($"NvCVImage_Init BGRA failed: {initStatus}");

                    Check("Transfer BGRA CPU → BGR GPU",
                        NvCVImageAPI.NvCVImage_TransferNoStaging(in srcCpuView, in _srcGpu, 1.0f, _stream, IntPtr.Zero));
                }
                else
                {
                    // NV12 is described to NvCVImage as YUV420 with the YCUV layout and the
                    // caller's stride.
                    NvCVStatus initStatus = NvCVImageAPI.NvCVImage_Init(
                        ref srcCpuView,
                        (uint)input.Width, (uint)input.Height, input.CpuStride,
                        input.CpuPtr,
                        NvCVImagePixelFormat.NVCV_YUV420,
                        NvCVImageComponentType.NVCV_U8,
                        NvCVLayout.NVCV_YCUV,
                        NvCVMemSpace.NVCV_CPU, 1);
                    if (initStatus != NvCVStatus.NVCV_SUCCESS)
                        throw new InvalidOperationException($"NvCVImage_Init NV12 failed: {initStatus}");

                    // The first hop copies the raw NV12 bytes to the GPU at camera size; the
                    // second converts them to BGR on the GPU.
                    Check("Step 1: NV12 CPU → NV12 GPU",
                        NvCVImageAPI.NvCVImage_TransferNoStaging(in srcCpuView, in _stagingGpu, 1.0f, _stream, IntPtr.Zero));
                    Check("Step 2: NV12 GPU → BGR GPU",
                        NvCVImageAPI.NvCVImage_TransferNoStaging(in _stagingGpu, in _srcGpu, 1.0f, _stream, IntPtr.Zero));
                }

                // ---- 推理 ----
                Check("NvVFX_Run(sync)", NvVFXAPI.NvVFX_Run(_effect, AigsRunMode));

                // ---- mask 回读到自拥有的 CPU buffer（同步，无时序漂移） ----
                nint maskPtr = _maskCpuHandle.AddrOfPinnedObject();
                // Describes the pinned array as a packed alpha image with pitch equal to width,
                // matching the byte count EnsureCpuMaskResources allocated.
                NvCVImage dstCpuView = WrapAlphaCpu(maskPtr, _publishedMaskWidth, _publishedMaskHeight);
                Check("Transfer GPU A → CPU A (mask)",
                    NvCVImageAPI.NvCVImage_TransferNoStaging(in _dstGpu, in dstCpuView, 1.0f, _stream, IntPtr.Zero));
                // The transfers and Run are only queued on _stream. Waiting here guarantees the
                // mask bytes are complete before the event fires.
                Check("CudaStreamSynchronize", NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream));

                // ---- 发布 mask ----
                // 回读已同步完成，缓冲区数据对消费方立即可读。
                _hasValidPrevMask = true;

                // The event carries the new version and the camera frame it came from. The pointer
                // refers to the shared pinned buffer, which the next readback overwrites and
                // cleanup frees.
                long version = Interlocked.Increment(ref _frameVersion);
                LowResMaskAvailable?.Invoke(new AiMaskFrame(maskPtr,
                    _publishedMaskWidth, _publishedMaskHeight, version, input.FrameVersion));
            }

            // Ticks are converted to milliseconds. The average is seeded with the first sample,
            // then gives new samples a weight of 0.1, so a 20 ms average and a 30 ms frame give 21
            // ms. Calls that skip inference are measured too.
            double latencyMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            _emaLatencyMs = _emaLatencyMs == 0 ? latencyMs : 0.9 * _emaLatencyMs + 0.1 * latencyMs;
            Interlocked.Increment(ref _processedFrames);
            // mask 只通过 LowResMaskAvailable 事件发布，本 stage 不产出输出 surface。
            return false;
        }
        catch (Exception)
        {
            // On this path any native failure only counts as a skip and leaves Status unchanged,
            // so the next frame tries again.
            Interlocked.Increment(ref _skippedFrames);
            return false;
        }
        finally
        {
            // Released in finally, so an exception or early return never leaves cleanup or another
            // frame blocked.
            _inferenceLock.Exit();
        }
    }

    /// <summary>一次性分配 CPU 路径所需的 GPU/CPU buffer。
    /// 首次调用可能因 CUDA allocation 而让 TryProcessFrame 多耗时几 ms，
    /// 之后所有缓冲区都已就绪（指针非零）就是纯指针比较。</summary>
    private void EnsureCpuPathResources()
    {
        // Staging is sized to the camera frame because it holds the untouched NV12 input.
        if (_stagingGpu.Pixels == IntPtr.Zero)
        {
            Check("Alloc stagingGpu NV12 u8",
                NvCVImageAPI.NvCVImage_Alloc(ref _stagingGpu,
                    (uint)_width, (uint)_height,
                    NvCVImagePixelFormat.NVCV_YUV420,
                    NvCVImageComponentType.NVCV_U8,
                    NvCVLayout.NVCV_YCUV,
                    NvCVMemSpace.NVCV_GPU, 1));
        }

        // Once the pinned handle exists, the size check inside EnsureCpuMaskResources is skipped.
        if (_maskCpuHandle.IsAllocated)
            return;
        EnsureCpuMaskResources();
    }

    public GpuD3D11CameraEffectResult ProcessGpuD3D11(in GpuD3D11CameraEffectRequest request)
    {
        var config = Volatile.Read(ref _config).Value;
        // Not Active maps to Disabled, a disabled config to Passthrough and a bad request to
        // Failed; none of these take the lock or touch native state.
        if (_status != CameraEffectStatus.Active)
        {
            return new GpuD3D11CameraEffectResult(
                GpuD3D11CameraEffectStatus.Disabled,
                GpuD3D11CameraEffectDiagnostic.AcceptedD3D11Input);
        }

        if (!config.BackgroundRemovalEnabled)
        {
            return new GpuD3D11CameraEffectResult(
                GpuD3D11CameraEffectStatus.Passthrough,
                GpuD3D11CameraEffectDiagnostic.None);
        }

        // Textures must exist and match the processing size exactly, and frame versions and device
        // generations must be positive, because zero is what the mask bookkeeping uses for none.
        if (request.InputBgraTexture == IntPtr.Zero || request.OutputA8Texture == IntPtr.Zero ||
            request.Width != _processWidth || request.Height != _processHeight ||
            request.SourceFrameVersion <= 0 || request.DeviceGeneration <= 0)
        {
            return new GpuD3D11CameraEffectResult(
                GpuD3D11CameraEffectStatus.Failed,
                GpuD3D11CameraEffectDiagnostic.UnsupportedInput);
        }

        // Contention counts as a skipped frame and returns Disabled without changing Status.
        if (!_inferenceLock.TryEnter())
        {
            Interlocked.Increment(ref _skippedFrames);
            return new GpuD3D11CameraEffectResult(
                GpuD3D11CameraEffectStatus.Disabled,
                GpuD3D11CameraEffectDiagnostic.AcceptedD3D11Input);
        }

        try
        {
            // The output binding is needed on every successful path, including the cached one, so
            // it is resolved first; the input binding is resolved only when inference will run.
            if (!TryGetOrCreateD3D11ImageBinding(
                    request.DeviceGeneration, request.OutputA8Texture, request.Width, request.Height,
                    out var outputBinding, out var outputFailure))
            {
                return outputFailure;
            }

            bool autoFrameEnabled = config.AutoFrameEnabled;
            // For the same source frame as the last inference, _dstGpu still holds that mask. It
            // is copied again into the requested texture without rerunning, and the result carries
            // zero as the native code.
            if (_lastGpuMaskVersion > 0 &&
                request.SourceFrameVersion == _lastGpuMaskSourceFrameVersion)
            {
                if (!TryTransferGpuMaskToD3D11(outputBinding, out var transferFailure))
                    return transferFailure;

                return new GpuD3D11CameraEffectResult(
                    GpuD3D11CameraEffectStatus.Success,
                    GpuD3D11CameraEffectDiagnostic.None,
                    0,
                    _lastGpuMaskVersion,
                    request.SourceFrameVersion,
                    _processWidth,
                    _processHeight);
            }

            int frameSkipFactor = Math.Max(1, config.FrameSkipFactor);
            // A skipped frame copies nothing into the output texture; SkippedStaleMask reports the
            // old version and source frame instead. With a factor of 2, every second call after
            // the first mask runs inference.
            if (_lastGpuMaskVersion > 0 && frameSkipFactor > 1 &&
                (++_frameSkipCounter % frameSkipFactor) != 0)
            {
                return new GpuD3D11CameraEffectResult(
                    GpuD3D11CameraEffectStatus.SkippedStaleMask,
                    GpuD3D11CameraEffectDiagnostic.None,
                    0,
                    _lastGpuMaskVersion,
                    _lastGpuMaskSourceFrameVersion,
                    _processWidth,
                    _processHeight);
            }

            if (!TryGetOrCreateD3D11ImageBinding(
                    request.DeviceGeneration, request.InputBgraTexture, request.Width, request.Height,
                    out var inputBinding, out var inputFailure))
            {
                return inputFailure;
            }

            // Latency here covers mapping, transfer, Run and output, but not the binding lookups.
            var start = Stopwatch.GetTimestamp();
            using (inputBinding.EnterImageUse())
            {
                // The texture is mapped only for the single copy into _srcGpu, and the finally
                // block unmaps it even if the transfer throws.
                var mapStatus = NvCVImageAPI.NvCVImage_MapResource(ref inputBinding.Image, _stream);
                if (mapStatus != NvCVStatus.NVCV_SUCCESS)
                    return GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.MapInput, mapStatus);

                NvCVStatus transferStatus;
                NvCVStatus unmapStatus;
                try
                {
                    transferStatus = NvCVImageAPI.NvCVImage_TransferNoStaging(
                        in inputBinding.Image, in _srcGpu, 1.0f, _stream, IntPtr.Zero);
                }
                finally
                {
                    unmapStatus = NvCVImageAPI.NvCVImage_UnmapResource(
                        ref inputBinding.Image, _stream);
                }

                // Transfer failures are reported before unmap failures. Either one sets Status to
                // Failed through GpuD3D11Failure, and later calls then return Disabled.
                if (transferStatus != NvCVStatus.NVCV_SUCCESS)
                    return GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.TransferInput, transferStatus);
                if (unmapStatus != NvCVStatus.NVCV_SUCCESS)
                    return GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.UnmapInput, unmapStatus);

                // Run writes _dstGpu, and the copy into the output texture below is queued after
                // it on the same stream.
                var runStatus = NvVFXAPI.NvVFX_Run(_effect, AigsRunMode);
                if (runStatus != NvCVStatus.NVCV_SUCCESS)
                    return GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.Run, runStatus);

                if (!TryTransferGpuMaskToD3D11(outputBinding, out var maskFailure))
                    return maskFailure;

                // The bookkeeping is updated only after the output texture was written, so a
                // failed call never lets the cached path replay a mask that was not produced.
                long version = Interlocked.Increment(ref _frameVersion);
                _lastGpuMaskVersion = version;
                _lastGpuMaskSourceFrameVersion = request.SourceFrameVersion;
                _hasValidPrevMask = true;

                // CPU readback and the event happen only when AutoFrameEnabled was set in the
                // snapshot read at entry; otherwise this path never waits on the stream.
                if (autoFrameEnabled)
                {
                    // Allocates the pinned buffer on first need, because this path does not go
                    // through EnsureCpuPathResources.
                    EnsureCpuMaskResources();
                    nint maskPtr = _maskCpuHandle.AddrOfPinnedObject();
                    var dstCpuView = WrapAlphaCpu(maskPtr, _publishedMaskWidth, _publishedMaskHeight);
                    var cpuTransferStatus = NvCVImageAPI.NvCVImage_TransferNoStaging(
                        in _dstGpu, in dstCpuView, 1.0f, _stream, IntPtr.Zero);
                    // The synchronize runs only after a successful transfer, and a failure in
                    // either step marks the stage Failed.
                    if (cpuTransferStatus == NvCVStatus.NVCV_SUCCESS)
                    {
                        cpuTransferStatus = NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream);
                    }

                    if (cpuTransferStatus != NvCVStatus.NVCV_SUCCESS)
                    {
                        SetStatus(
                            CameraEffectStatus.Failed,
                            $"Auto Frame mask readback failed: {cpuTransferStatus}");
                        return GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.Run, cpuTransferStatus);
                    }

                    LowResMaskAvailable?.Invoke(new AiMaskFrame(
                        maskPtr,
                        _publishedMaskWidth,
                        _publishedMaskHeight,
                        version,
                        request.SourceFrameVersion));
                }

                double latencyMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                _emaLatencyMs = _emaLatencyMs == 0 ? latencyMs : 0.9 * _emaLatencyMs + 0.1 * latencyMs;
                Interlocked.Increment(ref _processedFrames);

                return new GpuD3D11CameraEffectResult(
                    GpuD3D11CameraEffectStatus.Success,
                    GpuD3D11CameraEffectDiagnostic.None,
                    0,
                    version,
                    request.SourceFrameVersion,
                    _processWidth,
                    _processHeight);
            }
        }
        catch (DllNotFoundException)
        {
            // A missing native library or entry point becomes a RegisterResource failure without
            // changing Status; other exceptions propagate after the lock is released.
            return new GpuD3D11CameraEffectResult(
                GpuD3D11CameraEffectStatus.Failed,
                GpuD3D11CameraEffectDiagnostic.RegisterResource);
        }
        catch (EntryPointNotFoundException)
        {
            return new GpuD3D11CameraEffectResult(
                GpuD3D11CameraEffectStatus.Failed,
                GpuD3D11CameraEffectDiagnostic.RegisterResource);
        }
        finally
        {
            _inferenceLock.Exit();
        }
    }

    public void ReleaseGpuD3D11Device(long deviceGeneration)
    {
        // ProcessGpuD3D11 never stores a non-positive generation, so there is nothing to release.
        if (deviceGeneration <= 0)
            return;

        // Holding the inference lock guarantees no D3D11-bound NvVFX_Run runs
        // while the bindings of this device generation are released.
        using var exclusive = _inferenceLock.EnterScope();
        // Keys are collected first because the dictionary cannot be modified while it is being
        // enumerated.
        var keysToRemove = new List<MaxineD3D11ImageBindingKey>();
        foreach (var key in _d3d11ImageBindings.Keys)
        {
            if (key.DeviceGeneration == deviceGeneration)
                keysToRemove.Add(key);
        }
        ReleaseD3D11ImageBindings(keysToRemove);

        // The reset runs only when this call removed something and the table is now empty;
        // releasing one of two device generations keeps the cached mask and the AIGS state.
        if (keysToRemove.Count > 0 && _d3d11ImageBindings.Count == 0)
        {
            _lastGpuMaskVersion = 0;
            _lastGpuMaskSourceFrameVersion = 0;
            // After the last bindings are gone, invalidate the previous mask and
            // reset the AIGS state so no stale internal state is reused on the
            // next device.
            _hasValidPrevMask = false;
            if (_effect != IntPtr.Zero && _state != IntPtr.Zero && _status == CameraEffectStatus.Active)
            {
                try
                {
                    Check("Reset AIGS after device/input change", NvVFXAPI.NvVFX_ResetState(_effect, _state));
                    Check("Synchronize AIGS reset", NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream));
                }
                catch (Exception ex)
                {
                    // A failed reset marks the stage Failed and still rethrows to the caller.
                    SetStatus(CameraEffectStatus.Failed, $"AIGS reset failed: {ex}");
                    throw;
                }
            }
        }
    }

    private bool TryGetOrCreateD3D11ImageBinding(
        long deviceGeneration,
        IntPtr texture,
        int width,
        int height,
        out MaxineD3D11ImageBinding binding,
        out GpuD3D11CameraEffectResult failure)
    {
        // A texture recreated at the same pointer but with a new device generation or size gets a
        // new key, and therefore a new registration.
        var key = new MaxineD3D11ImageBindingKey(deviceGeneration, texture, width, height);
        if (_d3d11ImageBindings.TryGetValue(key, out binding!))
        {
            failure = default;
            return true;
        }

        binding = MaxineD3D11ImageBinding.Acquire(key);

        // The binding is added before Initialize and removed again on failure, so the table never
        // keeps a registration whose initialization failed.
        _d3d11ImageBindings.Add(key, binding);
        var initStatus = binding.Initialize();
        if (initStatus != NvCVStatus.NVCV_SUCCESS)
        {
            failure = GpuD3D11Failure(
                GpuD3D11CameraEffectDiagnostic.RegisterResource,
                initStatus);
            binding.Dispose();
            _d3d11ImageBindings.Remove(key);
            binding = null!;
            return false;
        }

        failure = default;
        return true;
    }

    private bool TryTransferGpuMaskToD3D11(
        MaxineD3D11ImageBinding outputBinding,
        out GpuD3D11CameraEffectResult failure)
    {
        using (outputBinding.EnterImageUse())
        {
            // Mirrors the input mapping: map the output texture, copy _dstGpu into it, always
            // unmap, then report a transfer failure before an unmap failure.
            var mapStatus = NvCVImageAPI.NvCVImage_MapResource(ref outputBinding.Image, _stream);
            if (mapStatus != NvCVStatus.NVCV_SUCCESS)
            {
                failure = GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.MapOutput, mapStatus);
                return false;
            }

            NvCVStatus transferStatus;
            NvCVStatus unmapStatus;
            try
            {
                transferStatus = NvCVImageAPI.NvCVImage_TransferNoStaging(
                    in _dstGpu, in outputBinding.Image, 1.0f, _stream, IntPtr.Zero);
            }
            finally
            {
                unmapStatus = NvCVImageAPI.NvCVImage_UnmapResource(
                    ref outputBinding.Image, _stream);
            }

            if (transferStatus != NvCVStatus.NVCV_SUCCESS)
            {
                failure = GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.TransferOutput, transferStatus);
                return false;
            }
            if (unmapStatus != NvCVStatus.NVCV_SUCCESS)
            {
                failure = GpuD3D11Failure(GpuD3D11CameraEffectDiagnostic.UnmapOutput, unmapStatus);
                return false;
            }
        }

        failure = default;
        return true;
    }

    private GpuD3D11CameraEffectResult GpuD3D11Failure(
        GpuD3D11CameraEffectDiagnostic diagnostic,
        NvCVStatus nativeStatus)
    {
        // StatusDetail records the diagnostic name, the status name and its integer code in
        // parentheses.
        SetStatus(CameraEffectStatus.Failed, $"{diagnostic}: {nativeStatus} ({(int)nativeStatus})");
        return new GpuD3D11CameraEffectResult(
            GpuD3D11CameraEffectStatus.Failed,
            diagnostic,
            (int)nativeStatus);
    }

    private static void ReleaseD3D11ImageBinding(
        MaxineD3D11ImageBinding binding)
    {
        binding.Dispose();
    }

    private void SynchronizeBeforeCleanup()
    {
        // Without a stream, nothing can be queued or in flight.
        if (_stream == IntPtr.Zero) return;
        try
        {
            Check(
                "Synchronize before AIGS cleanup",
                NvVFXAPI.NvVFX_CudaStreamSynchronize(_stream));
        }
        catch (Exception ex)
        {
            // The stream could not be synchronized: quarantine every binding so
            // later cleanup does not release texture memory still in use.
            foreach (var binding in _d3d11ImageBindings.Values)
                binding.Quarantine();
            SetStatus(CameraEffectStatus.Failed, $"AIGS cleanup synchronization failed: {ex}");
            throw;
        }
    }

    private void ReleaseD3D11ImageBindings(
        IReadOnlyCollection<MaxineD3D11ImageBindingKey> keys)
    {
        // An empty key set returns without waiting on the stream.
        if (keys.Count == 0) return;
        // Waits for queued work before any registration is released, since a queued transfer may
        // still use a registered texture.
        SynchronizeBeforeCleanup();

        var failures = new List<Exception>();
        foreach (var key in keys)
        {
            try
            {
                // Remove runs only after a successful Dispose, so a binding that failed to release
                // stays in the table for a later release or cleanup.
                ReleaseD3D11ImageBinding(_d3d11ImageBindings[key]);
                _d3d11ImageBindings.Remove(key);
            }
            catch (Exception ex)
            {
                // A failed owner remains in the table.
                failures.Add(ex);
            }
        }

        if (failures.Count > 0)
        {
            // Every key is attempted before the failures are thrown together, so one bad binding
            // does not block the others.
            var aggregate = new AggregateException(
                "AIGS D3D11 cleanup failed; failed registration owners are retained.",
                failures);
            SetStatus(CameraEffectStatus.Failed, aggregate.Message);
            throw aggregate;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Status becomes Stopped first, so frame calls stop at their status check before cleanup
        // waits for the lock.
        SetStatus(CameraEffectStatus.Stopped);
        // Run native cleanup synchronously; failures surface through the returned ValueTask.
        try
        {
            CleanupNative();
            return ValueTask.CompletedTask;
        }
        catch (Exception ex)
        {
            // A failed cleanup replaces Stopped with Failed, and the exception is returned as a
            // faulted ValueTask rather than thrown.
            SetStatus(CameraEffectStatus.Failed, $"AIGS cleanup failed: {ex}");
            return ValueTask.FromException(ex);
        }
    }

    private void CleanupNative()
    {
        // _inferenceLock 保证清理与推理互斥。
        using var exclusive = _inferenceLock.EnterScope();

        // 销毁顺序：先同步 stream，确保无 in-flight 推理；state 先于 effect 释放；
        // 然后是 batch 内存、image、stream。
        SynchronizeBeforeCleanup();
        // ToArray copies the keys because ReleaseD3D11ImageBindings removes entries from the same
        // dictionary.
        ReleaseD3D11ImageBindings(_d3d11ImageBindings.Keys.ToArray());

        // A) 释放 state
        if (_state != IntPtr.Zero && _effect != IntPtr.Zero)
        {
            Check("Deallocate AIGS state", NvVFXAPI.NvVFX_DeallocateState(_effect, _state));
            // Each handle is zeroed right after release, so a second CleanupNative, such as
            // dispose after a failed initialize, skips it.
            _state = IntPtr.Zero;
        }

        // B) 效果对象
        if (_effect != IntPtr.Zero)
        {
            // The destroy status is ignored; the handle is cleared either way.
            _ = NvVFXAPI.NvVFX_DestroyEffect(_effect);
            _effect = IntPtr.Zero;
        }

        // C) batchOfStates buffer
        if (_batchOfStates != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_batchOfStates);
            _batchOfStates = IntPtr.Zero;
        }

        // D) NvCVImage GPU buffers
        if (_srcGpu.Pixels != IntPtr.Zero)
        {
            // Resetting to default makes Pixels zero, so EnsureCpuPathResources or a second
            // cleanup treats the image as unallocated.
            NvCVImageAPI.NvCVImage_Dealloc(ref _srcGpu);
            _srcGpu = default;
        }
        if (_dstGpu.Pixels != IntPtr.Zero)
        {
            NvCVImageAPI.NvCVImage_Dealloc(ref _dstGpu);
            _dstGpu = default;
        }
        if (_stagingGpu.Pixels != IntPtr.Zero)
        {
            NvCVImageAPI.NvCVImage_Dealloc(ref _stagingGpu);
            _stagingGpu = default;
        }

        // E) CUDA stream
        if (_stream != IntPtr.Zero)
        {
            // The stream is destroyed only after the effect and images bound to it are gone.
            Check("Destroy AIGS CUDA stream", NvVFXAPI.NvVFX_CudaStreamDestroy(_stream));
            _stream = IntPtr.Zero;
        }

        // The pinned mask buffer is freed last, after the stream was synchronized, so no queued
        // transfer still targets it.
        FreeCpuMaskResources();
    }

    private void EnsureCpuMaskResources()
    {
        // checked turns an overflowing width×height into an OverflowException; 1920×1080 gives
        // 2073600 bytes. Zero means InitializeAsync never set the size.
        int maskBytes = checked(_publishedMaskWidth * _publishedMaskHeight);
        if (maskBytes <= 0)
            throw new InvalidOperationException("Mask geometry has not been initialized.");
        // The pinned array is reused while its length still matches; otherwise the old pin is
        // freed and a new array is pinned.
        if (_maskCpuHandle.IsAllocated && _maskCpuBuffer?.Length == maskBytes)
            return;

        FreeCpuMaskResources();
        _maskCpuBuffer = new byte[maskBytes];
        _maskCpuHandle = GCHandle.Alloc(_maskCpuBuffer, GCHandleType.Pinned);
    }

    private void FreeCpuMaskResources()
    {
        // The IsAllocated test avoids GCHandle.Free on an unallocated handle, which throws.
        if (_maskCpuHandle.IsAllocated)
            _maskCpuHandle.Free();
        _maskCpuBuffer = null;
    }

    internal static (int Width, int Height) ComputePublishedMaskDimensions(int sourceWidth, int sourceHeight)
    {
        if (sourceWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        if (sourceHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceHeight));
        // Returns the size unchanged, so 1280×720 gives a 1280×720 mask.
        return (sourceWidth, sourceHeight);
    }

    internal static uint ResolveAigsMode(BackgroundRemovalQuality quality)
    {
        // Any quality other than Performance, including unknown values, selects mode 0.
        return quality == BackgroundRemovalQuality.Performance ? 1u : 0u;
    }

    private static NvCVImage WrapAlphaCpu(nint ptr, int width, int height)
    {
        // Built by hand rather than through NvCVImage_Init. Pitch equals width, so rows are packed
        // without padding and BufferBytes is width×height.
        return new NvCVImage
        {
            Width = (uint)width,
            Height = (uint)height,
            Pitch = width,
            PixelFormat = NvCVImagePixelFormat.NVCV_A,
            ComponentType = NvCVImageComponentType.NVCV_U8,
            PixelBytes = 1,
            ComponentBytes = 1,
            NumComponents = 1,
            Planar = NvCVLayout.NVCV_INTERLEAVED,
            GpuMem = NvCVMemSpace.NVCV_CPU,
            Pixels = ptr,
            BufferBytes = (ulong)(width * height),
        };
    }

    private static void Check(string label, NvCVStatus status)
    {
        // Turns a non-success status into an InvalidOperationException carrying the label, the
        // status name and code, and the library's error text. The text lookup is guarded, so Check
        // still throws its own message if that lookup fails.
        if (status == NvCVStatus.NVCV_SUCCESS) return;
        string errInfo;
        try { errInfo = NvCVImageAPI.NvCV_GetErrorStringFromCode(status) ?? "<unknown>"; }
        catch { errInfo = "<NvCV_GetErrorStringFromCode failed>"; }
        throw new InvalidOperationException($"{label} → {status} ({(int)status}) — {errInfo}");
    }

    bool ICameraEffectStage.TryProcessFrame(in FrameSurface input, out FrameSurface output)
        => TryProcessFrame(in input, out output);

    GpuD3D11CameraEffectResult IGpuD3D11CameraEffectStage.ProcessGpuD3D11(
        in GpuD3D11CameraEffectRequest request)
        => ProcessGpuD3D11(in request);

    /// <summary>
    /// Wrapping the config in a record lets the whole value be swapped with a single reference
    /// write through Volatile.Write.
    /// </summary>
    private sealed record CameraEffectConfigSnapshot(CameraEffectConfig Value);
}
