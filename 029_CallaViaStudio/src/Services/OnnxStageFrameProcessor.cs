/*
 * Runs an AI background-mask stage for one camera, creating it lazily when a frame arrives and no
 * stage exists or the visible size has changed. Frames reach the stage from CPU memory through
 * ProcessMask or as D3D11 textures through Process, depending on whether the current stage
 * implements the GPU interface. Settings events are debounced by a one-shot timer that either
 * reconfigures the live stage or retires it, so the next frame rebuilds it. Masks the stage raises
 * are kept only while an inference call on the current owner is running; each one updates the
 * auto-frame crop and goes into a store that readers lease. _stageLock guards stage replacement,
 * _trackingLock guards the crop and mask publication, and _maskProcessing keeps the CPU and GPU
 * inference paths from overlapping.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Camera.Tracking;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Registry;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// 摄像头通道用的 AI 背景去除帧处理器。
/// 效果由 <see cref="GlobalCameraEffectState.ChromakeyEnabled"/>（BG 开关）门控；后端由 CameraEffectsSettings 选择。
/// </summary>
internal sealed class OnnxStageFrameProcessor
    : IAiCameraProcessor, ICameraMaskProcessor, IAiMaskSource, IGpuD3D11AiMaskCapabilitySource, IDisposable, IGpuD3D11AiMaskProcessor
    , ICameraAutoFrameSource {
    private readonly CameraEffectRegistry _registry;
    private readonly CameraEffectsSettings _settings;
    private readonly FrameSurfaceCapabilities _requiredInput;
    private readonly Lock _stageLock = new();
    /// <summary>
    /// Current stage wrapped in an owner whose TryEnter/Exit brackets every call into it. It is
    /// swapped under _stageLock and read without a lock through Volatile.
    /// </summary>
    private CameraEffectStageOwner? _stageOwner;
    /// <summary>
    /// Provider id of the current stage. ApplyPendingReconfigure compares it with the provider the
    /// registry now selects to detect a provider switch.
    /// </summary>
    private string? _stageProviderId;
    /// <summary>
    /// Visible size the current stage was created for. A frame whose visible size differs makes
    /// ProcessMask start a new initialization.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;
    /// <summary>
    /// Background initialization task. TryStartInit will not start another while this one is still
    /// running.
    /// </summary>
    private Task? _initTask;
    private CancellationTokenSource? _initCts;
    private volatile bool _disposed;
    private readonly CameraAiStatusHub? _statusHub;
    private readonly string? _deviceId;
    /// <summary>
    /// Delegates subscribed to the current stage's events, kept so DetachStage can unsubscribe the
    /// exact same instances.
    /// </summary>
    private Action<CameraEffectStatus, string?>? _stageStatusHandler;
    private Action<AiMaskFrame>? _stageMaskHandler;
    /// <summary>
    /// Holds the mask store's publication epoch only for the duration of an inference call, and is
    /// zero otherwise. OnLowResMaskAvailable drops any mask unless this is nonzero and still equals
    /// the store's epoch.
    /// </summary>
    private long _inferenceEpoch;
    /// <summary>
    /// 0/1 flag taken with CompareExchange, so only one of ProcessMask or Process runs inference at
    /// a time; the other returns at once.
    /// </summary>
    private int _maskProcessing;
    private VideoRotation _inferenceRotation;
    /// <summary>
    /// Starts at 1 and is incremented each time a new config is recorded for the stage, so
    /// consumers can detect a change by comparing numbers.
    /// </summary>
    private long _configurationVersion = 1;

    private readonly Lock _trackingLock = new();
    private readonly AutoFrameController _autoFrame = new();
    /// <summary>
    /// Last crop computed by the tracker. It is reset to the full frame whenever tracking or mask
    /// publication is cleared.
    /// </summary>
    private CameraAutoFrameCrop _autoFrameCrop = CameraAutoFrameCrop.FullFrame(0L, VideoRotation.None);
    private readonly AiMaskFrameStore _aiMasks = new();

    public CameraAutoFrameCrop AutoFrameCrop {
        get {
            // When auto-frame is off in settings, the full frame is returned whatever crop is
            // stored.
            if (!_settings.CaptureAiRuntimeSettings().AutoFrameEnabled) {
                return CameraAutoFrameCrop.FullFrame(0L, VideoRotation.None);
            }
            using (_trackingLock.EnterScope()) return _autoFrameCrop;
        }
    }

    public bool TryAcquireAiMask(out AiMaskReadLease lease) =>
        _aiMasks.TryAcquireAiMask(out lease);
    /// <summary>
    /// Exposes this object only when the current stage supports the D3D11 path; callers get null
    /// otherwise and use the CPU path.
    /// </summary>
    public IGpuD3D11AiMaskProcessor? GpuD3D11AiMaskProcessor =>
        Volatile.Read(in _stageOwner)?.Stage is IGpuD3D11CameraEffectStage ? this : null;

    public long ConfigurationVersion => Volatile.Read(in _configurationVersion);

    /// <summary>
    /// Holding the config inside a record lets it be replaced with one Volatile.Write and read
    /// elsewhere without a lock.
    /// </summary>
    private sealed record CameraEffectConfigSnapshot(CameraEffectConfig Value);
    private CameraEffectConfigSnapshot _lastConfig = new(default(CameraEffectConfig));

    // 配置变更防抖定时器（50ms）：连续拖滑块时避免每个事件都重新配置 Stage。
    private const int ReconfigureDebounceMs = 50;
    private readonly Lock _reconfigureTimerLock = new();
    /// <summary>
    /// Created lazily with an infinite due time, so it only fires after Change arms it.
    /// </summary>
    private Timer? _reconfigureTimer;

    public OnnxStageFrameProcessor(
        CameraEffectRegistry registry,
        CameraEffectsSettings settings,
        FrameSurfaceCapabilities requiredInput,
        CameraAiStatusHub? statusHub = null,
        string? deviceId = null) {
        _registry = registry;
        _settings = settings;
        _requiredInput = requiredInput;
        _statusHub = statusHub;
        _deviceId = deviceId;

        // The status hub is used only when a device id is given; the same check guards BindStage,
        // Publish and Remove.
        if (!string.IsNullOrEmpty(_deviceId)) {
            _statusHub?.Register(_deviceId, this, CameraAiEffectChannel.BackgroundMask);  // 注册 sinks
        }

        _settings.AiSettingsChanged += OnSettingsChanged;
        // The handler also subscribes to a static event, which keeps this instance reachable until
        // Dispose unsubscribes it.
        GlobalCameraEffectState.Changed += OnSettingsChanged;
    }

    /// <summary>
    /// AI work is needed when auto-frame is on, or when background removal and the global chromakey
    /// switch are both on. BuildConfig computes its enable flag with the same expression.
    /// </summary>
    private bool AiEnabled =>
        _settings.CaptureAiRuntimeSettings() is { } settings &&
        (settings.AutoFrameEnabled ||
         (settings.BackgroundRemovalEnabled && GlobalCameraEffectState.ChromakeyEnabled));

    public bool WantsCpuFrame(int width, int height) {
        if (_disposed || !AiEnabled)
            return false;

        // A CPU frame is wanted while there is no stage or the stored size differs, because
        // ProcessMask is where initialization gets triggered; otherwise only a non-GPU stage needs
        // one.
        var owner = Volatile.Read(in _stageOwner);
        if (owner is null ||
            Volatile.Read(in _lastWidth) != width ||
            Volatile.Read(in _lastHeight) != height)
        {
            return true;
        }

        return owner.Stage is not IGpuD3D11CameraEffectStage;
    }

    public bool ProcessMask(nint srcPtr, int width, int height, int srcStride, VideoSurfaceDescriptor surfaceDescriptor,
        VideoRotation rotation, long frameVersion) {
        if (_disposed || !AiEnabled)
            return false;
        var input = CameraAiCpuInput.Validate(srcPtr, width, height, srcStride, surfaceDescriptor);
        // The stage is sized by the size VideoRotations.VisibleSize returns for this rotation, not
        // by the raw buffer dimensions.
        var (visibleWidth, visibleHeight) = VideoRotations.VisibleSize(rotation, width, height);
        // The crop advances on every accepted frame, even when no stage is ready, so tracking
        // keeps moving between masks.
        AdvanceAutoFrame(frameVersion, rotation);

        var owner = Volatile.Read(in _stageOwner);
        if (owner is null ||
            Volatile.Read(in _lastWidth) != visibleWidth ||
            Volatile.Read(in _lastHeight) != visibleHeight)
        {
            // Initialization publishes the new owner and size at once, so later frames pass this
            // check but still return false at the status test until the stage reports Ready.
            TryStartInit(visibleWidth, visibleHeight);
            return false;
        }

        if (!owner.TryEnter())
            return false;
        // The owner was already entered, so it must be exited before returning when the other path
        // holds the flag.
        if (Interlocked.CompareExchange(ref _maskProcessing, 1, 0) != 0) {
            owner.Exit();
            return false;
        }

        try {
            var stage = owner.Stage;
            // A GPU-capable stage is fed only through Process, so CPU frames are refused here.
            if (stage.Status != CameraEffectStatus.Ready || stage is IGpuD3D11CameraEffectStage) {
                return false;
            }

            // The epoch set here lets masks raised during this call be published. Resetting it in
            // finally makes any mask that arrives later get rejected.
            _inferenceEpoch = _aiMasks.PublicationEpoch;
            _inferenceRotation = rotation;
            try {
                owner.CpuInput.ProcessMask(stage, in input, frameVersion, rotation);
            }
            finally {
                _inferenceEpoch = 0;
                _inferenceRotation = VideoRotation.None;
            }
            return true;
        }
        finally {
            // The flag is cleared before the owner is exited, so the next call cannot enter while
            // the flag is still set.
            Volatile.Write(ref _maskProcessing, 0);
            owner.Exit();
        }
    }

    public GpuD3D11AiMaskProcessResult Process(in GpuD3D11AiMaskProcessRequest request) {
        // Closed is reported only after Dispose; every other failure before inference is a
        // TemporarySkip, so the caller can retry on a later frame.
        if (_disposed)
            return new(GpuD3D11AiMaskProcessStatus.Closed, GpuD3D11AiMaskDiagnostic.StageClosed,
                0, 0, 0, 0, 0, default);

        var owner = Volatile.Read(in _stageOwner);
        if (owner is null || !owner.TryEnter()) {
            return new(GpuD3D11AiMaskProcessStatus.TemporarySkip, GpuD3D11AiMaskDiagnostic.StageNotReady,
                0, 0, 0, 0, 0, default);
        }
        if (Interlocked.CompareExchange(ref _maskProcessing, 1, 0) != 0) {
            owner.Exit();
            return new(GpuD3D11AiMaskProcessStatus.TemporarySkip, GpuD3D11AiMaskDiagnostic.StageNotReady,
                0, 0, 0, 0, 0, default);
        }

        try {
            if (owner.Stage is not IGpuD3D11CameraEffectStage gpuStage ||
                owner.Stage.Status != CameraEffectStatus.Ready) {
                return new(GpuD3D11AiMaskProcessStatus.TemporarySkip, GpuD3D11AiMaskDiagnostic.StageNotReady,
                    0, 0, 0, 0, 0, default);
            }
            var effectRequest = new GpuD3D11CameraEffectRequest(
                request.InputBgraTexture, request.OutputA8Texture, request.Width, request.Height,
                request.SourceFrameVersion, request.DeviceGeneration);
            // The crop is advanced with this frame's version before inference, so a mask raised
            // during the call lines up with it.
            AdvanceAutoFrame(request.SourceFrameVersion, request.Rotation);
            _inferenceEpoch = _aiMasks.PublicationEpoch;
            _inferenceRotation = request.Rotation;
            GpuD3D11CameraEffectResult result;
            try {
                result = gpuStage.ProcessGpuD3D11(ref effectRequest);
            }
            finally {
                _inferenceEpoch = 0;
                _inferenceRotation = VideoRotation.None;
            }
            // The compositing settings come from the last config given to the stage, not from live
            // settings, so they match the config the mask was produced under.
            var config = _lastConfig.Value;
            var settings = new GpuD3D11AiMaskSettings(
                (int)config.BackgroundMode,
                config.BackgroundColor.R,
                config.BackgroundColor.G,
                config.BackgroundColor.B,
                config.BackgroundColor.A,
                config.BackgroundBlurStrength,
                config.AiMaskThreshold,
                config.AiEdgeSharpness);
            return new(
                MapGpuStatus(result.Status),
                MapGpuDiagnostic(result.Diagnostic),
                result.NativeStatus,
                result.MaskVersion,
                result.SourceFrameVersion,
                result.Width,
                result.Height,
                settings);
        }
        finally {
            Volatile.Write(ref _maskProcessing, 0);
            owner.Exit();
        }
    }

    /// <summary>
    /// Forwards a device-generation release to a GPU stage. It does nothing when there is no owner,
    /// the owner cannot be entered, or the stage is CPU-only.
    /// </summary>
    public void ReleaseDevice(long deviceGeneration) {
        var owner = Volatile.Read(in _stageOwner);
        if (owner is null || !owner.TryEnter()) {
            return;
        }

        try {
            if (owner.Stage is IGpuD3D11CameraEffectStage gpuStage) {
                gpuStage.ReleaseGpuD3D11Device(deviceGeneration);
            }
        }
        finally {
            owner.Exit();
        }
    }

    /// <summary>
    /// Status values not listed here map to TemporarySkip.
    /// </summary>
    private static GpuD3D11AiMaskProcessStatus MapGpuStatus(GpuD3D11CameraEffectStatus status) => status switch {
        GpuD3D11CameraEffectStatus.Produced => GpuD3D11AiMaskProcessStatus.Produced,
        GpuD3D11CameraEffectStatus.PortableFallbackRequired => GpuD3D11AiMaskProcessStatus.PortableFallbackRequired,
        GpuD3D11CameraEffectStatus.Reconfiguring => GpuD3D11AiMaskProcessStatus.Reconfiguring,
        GpuD3D11CameraEffectStatus.Closed => GpuD3D11AiMaskProcessStatus.Closed,
        _ => GpuD3D11AiMaskProcessStatus.TemporarySkip
    };

    /// <summary>
    /// Diagnostic values not listed here map to None.
    /// </summary>
    private static GpuD3D11AiMaskDiagnostic MapGpuDiagnostic(GpuD3D11CameraEffectDiagnostic diagnostic) =>
        diagnostic switch {
            GpuD3D11CameraEffectDiagnostic.RejectedDefaultDevice => GpuD3D11AiMaskDiagnostic.RejectedDefaultDevice,
            GpuD3D11CameraEffectDiagnostic.UnavailableFeature11_1 => GpuD3D11AiMaskDiagnostic.UnavailableFeature11_1,
            GpuD3D11CameraEffectDiagnostic.ReflectionFailed => GpuD3D11AiMaskDiagnostic.ReflectionFailed,
            GpuD3D11CameraEffectDiagnostic.ProviderCapacityExceeded => GpuD3D11AiMaskDiagnostic.ProviderCapacityExceeded,
            GpuD3D11CameraEffectDiagnostic.InferenceFailed => GpuD3D11AiMaskDiagnostic.InferenceFailed,
            GpuD3D11CameraEffectDiagnostic.RetiredWithoutInference => GpuD3D11AiMaskDiagnostic.RetiredWithoutInference,
            GpuD3D11CameraEffectDiagnostic.StaleOutput => GpuD3D11AiMaskDiagnostic.StaleOutput,
            GpuD3D11CameraEffectDiagnostic.VersionOverflow => GpuD3D11AiMaskDiagnostic.VersionOverflow,
            GpuD3D11CameraEffectDiagnostic.StageClosed => GpuD3D11AiMaskDiagnostic.StageClosed,
            GpuD3D11CameraEffectDiagnostic.StageNotReady => GpuD3D11AiMaskDiagnostic.StageNotReady,
            GpuD3D11CameraEffectDiagnostic.StaleResources => GpuD3D11AiMaskDiagnostic.StaleResources,
            _ => GpuD3D11AiMaskDiagnostic.None
        };

    private void TryStartInit(int width, int height) {
        lock (_stageLock) {
            if (_disposed)
                return;
            // While an initialization is running, new requests are ignored. If the size changes
            // meanwhile, the stored size stays mismatched and a later frame retries once the task
            // finishes.
            if (_initTask is { IsCompleted: false })
                return;

            var settings = _settings.CaptureAiRuntimeSettings();
            // "auto" passes a null provider id, so the registry chooses one itself.
            var providerId = settings.Provider == "auto" ? null : settings.Provider;
            var selection = _registry.SelectProvider(CameraEffectCapabilities.BackgroundMask,
                providerId, _requiredInput);
            var provider = selection.Provider;
            // With no provider, nothing changes and each later frame retries selection.
            if (provider is null)
                return;

            var retiredOwner = Volatile.Read(in _stageOwner);
            // Detaching must happen before _stageMaskHandler and _stageStatusHandler are
            // overwritten below, or the old stage's subscriptions could no longer be removed.
            if (retiredOwner is not null)
                DetachStage(retiredOwner.Stage);
            var newStage = provider.CreateStage();
            // Masks and crops from the previous stage are discarded before the new stage can
            // publish.
            ClearAiMaskPublication();

            var newOwner = new CameraEffectStageOwner(newStage);
            // The closure captures newOwner, so the handlers can tell when this stage is no longer
            // the current one.
            _stageMaskHandler = mask => OnLowResMaskAvailable(newOwner, mask);
            newStage.LowResMaskAvailable += _stageMaskHandler;
            if (!string.IsNullOrEmpty(_deviceId)) {
                _statusHub?.BindStage(_deviceId, this, newOwner, CameraAiEffectChannel.BackgroundMask); // 绑定 Stage 到当前设备的写入门控
            }
            _stageStatusHandler = (status, detail) => OnStageStatusChanged(newOwner, provider.Id, status, detail);
            newStage.StatusChanged += _stageStatusHandler;

            Volatile.Write(ref _stageOwner, newOwner);
            _stageProviderId = provider.Id;
            Volatile.Write(ref _lastWidth, width);
            Volatile.Write(ref _lastHeight, height);

            // Cancelling the previous token makes an earlier initialization still in progress stop
            // with OperationCanceledException.
            _initCts?.Cancel();
            _initCts?.Dispose();
            _initCts = new CancellationTokenSource();
            var ct = _initCts.Token;
            var config = BuildConfig();
            Volatile.Write(ref _lastConfig, new(config));
            Interlocked.Increment(ref _configurationVersion);
            // The new stage waits for the old owner's close, so the two stages are not initialized
            // and active at the same time.
            var oldTerminal = retiredOwner?.CloseAsync() ?? Task.CompletedTask;

            _initTask = Task.Run(async () => {
                try {
                    await oldTerminal.ConfigureAwait(false);
                    // TryEnter fails if the new owner was already retired by replacement or
                    // Dispose, and initialization is skipped.
                    if (!newOwner.TryEnter())
                        return;
                    try {
                        await newStage.InitializeAsync(width, height, config, ct).ConfigureAwait(false);
                    }
                    finally {
                        newOwner.Exit();
                    }
                }
                catch (OperationCanceledException) {
                    // Instance disposed or replaced before initialization completed.
                }
                catch (Exception) {
                    // A failed initialization drops the owner only if it is still current, so the
                    // next frame retries; a newer stage installed meanwhile is left alone.
                    lock (_stageLock) {
                        if (ReferenceEquals(Volatile.Read(ref _stageOwner), newOwner)) {
                            DetachStage(newStage);
                            Volatile.Write(ref _stageOwner, null);
                            _stageProviderId = null;
                            ClearAiMaskPublication();
                        }
                    }
                    await ObserveStageRetirementAsync(newOwner).ConfigureAwait(false);
                }
            });
        }
    }

    private void OnSettingsChanged() {
        lock (_stageLock) {
            if (_disposed)
                return;
            // With AI off, masks and the crop are cleared at once; with AI on but auto-frame off,
            // only the tracker and crop are reset.
            if (!AiEnabled)
                ClearAiMaskPublication();
            else if (!_settings.CaptureAiRuntimeSettings().AutoFrameEnabled) {
                using (_trackingLock.EnterScope()) {
                    _autoFrame.Reset();
                    _autoFrameCrop = CameraAutoFrameCrop.FullFrame(0L, VideoRotation.None);
                }
            }
            EnsureReconfigureTimer();
            // Each event pushes the due time back. For example, with slider events every 20 ms the
            // timer fires once, 50 ms after the last event, and applies only the final settings.
            _reconfigureTimer?.Change(ReconfigureDebounceMs, Timeout.Infinite);  // 每次事件重置 50ms 计时
        }
    }

    private void EnsureReconfigureTimer() {
        // The unlocked null check is a fast path; the lock and the disposed check stop a timer
        // being created after Dispose has run.
        if (_reconfigureTimer is not null)
            return;
        lock (_reconfigureTimerLock) {
            if (_disposed)
                return;
            _reconfigureTimer ??= new Timer(_ => ApplyPendingReconfigure(),
                null, Timeout.Infinite, Timeout.Infinite);
        }
    }

    private void ApplyPendingReconfigure() {
        CameraEffectStageOwner? retiredOwner = null;
        lock (_stageLock) {
            var owner = Volatile.Read(ref _stageOwner);
            // Without a stage nothing is applied; the next initialization reads the settings fresh
            // through BuildConfig.
            if (_disposed || owner is null)
                return;

            var settings = _settings.CaptureAiRuntimeSettings();
            var providerId = settings.Provider == "auto" ? null : settings.Provider;
            var selection = _registry.SelectProvider(CameraEffectCapabilities.BackgroundMask,
                providerId, _requiredInput);
            var provider = selection.Provider;
            if (provider is null ||
                provider.Id != _stageProviderId ||
                owner.Stage.Status == CameraEffectStatus.Closed) {
                // Provider changed, or the stage has permanently terminated itself:
                // retire it so the next camera frame recreates it at the same resolution.
                _initCts?.Cancel();
                DetachStage(owner.Stage);
                Volatile.Write(ref _stageOwner, null);
                _stageProviderId = null;
                ClearAiMaskPublication();
                retiredOwner = owner;
            }
            else {
                var config = BuildConfig();
                // An unchanged config is skipped. Because BuildConfig rounds and clamps, small
                // slider jitter often yields an equal config.
                if (config.Equals(Volatile.Read(ref _lastConfig).Value))
                    return;
                // If the owner cannot be entered, the new config is not recorded, so a later
                // settings event will try it again.
                if (!owner.TryEnter())
                    return;
                try {
                    Volatile.Write(ref _lastConfig, new(config));
                    Interlocked.Increment(ref _configurationVersion);
                    owner.Stage.Reconfigure(config);
                }
                catch (Exception) {
                    DetachStage(owner.Stage);
                    Volatile.Write(ref _stageOwner, null);
                    _stageProviderId = null;
                    ClearAiMaskPublication();
                    retiredOwner = owner;
                }
                finally {
                    owner.Exit();
                }

                // The config's enable flag is false only when neither auto-frame nor background
                // removal with chromakey is on; stale masks are then withdrawn.
                if (!config.BackgroundRemovalEnabled)
                    ClearAiMaskPublication();
            }
        }
        // Closing is awaited outside _stageLock, so a slow close does not block frames or settings
        // events.
        if (retiredOwner is not null)
            ObserveStageRetirement(retiredOwner);
    }

    private void ClearAiMaskPublication() {
        // Store, tracker and crop are cleared together under the lock that OnLowResMaskAvailable
        // publishes under, so a publish cannot interleave partway through.
        using (_trackingLock.EnterScope()) {
            _aiMasks.Clear();
            _autoFrame.Reset();
            _autoFrameCrop = CameraAutoFrameCrop.FullFrame(0L, VideoRotation.None);
        }
    }

    /// <summary>
    /// The elapsed time since timestamp 0, in 100 ns TimeSpan ticks, is converted to nanoseconds.
    /// For example, 1.5 s is 15,000,000 ticks, which gives 1,500,000,000 ns.
    /// </summary>
    private static long TrackingTimestampNs() =>
        Stopwatch.GetElapsedTime(0L, Stopwatch.GetTimestamp()).Ticks * 100L;

    private void AdvanceAutoFrame(long frameVersion, VideoRotation rotation) {
        // Frames without a positive version are not tracked.
        if (frameVersion <= 0)
            return;
        var settings = _settings.CaptureAiRuntimeSettings();
        if (!settings.AutoFrameEnabled)
            return;
        using (_trackingLock.EnterScope())
            _autoFrameCrop = _autoFrame.Advance(TrackingTimestampNs(), frameVersion, rotation,
                settings.AutoFrameSettings);
    }

    /// <summary>
    /// Only the handlers stored in the fields are removed, so this must run while they still belong
    /// to the given stage. Both fields are nulled afterwards.
    /// </summary>
    private void DetachStage(ICameraEffectStage stage) {
        if (_stageMaskHandler is not null)
            stage.LowResMaskAvailable -= _stageMaskHandler;
        _stageMaskHandler = null;
        if (_stageStatusHandler is not null)
            stage.StatusChanged -= _stageStatusHandler;
        _stageStatusHandler = null;
    }

    private void OnStageStatusChanged(CameraEffectStageOwner owner,
        string providerId, CameraEffectStatus status, string? detail) {
        using (_trackingLock.EnterScope()) {
            // Events from an owner that is no longer current are ignored. ClearAiMaskPublication
            // re-enters _trackingLock here, which Lock allows for the same thread.
            if (_disposed || !ReferenceEquals(Volatile.Read(in _stageOwner), owner))
                return;
            if (status == CameraEffectStatus.Closed)
                ClearAiMaskPublication();
        }
        // The status is pushed to the hub outside the tracking lock.
        if (!string.IsNullOrEmpty(_deviceId))  // 推送 Stage 状态到 hub
            _statusHub?.Publish(_deviceId, this,
                new CameraAiRuntimeStatus(providerId, status, detail), owner, CameraAiEffectChannel.BackgroundMask);
    }

    private unsafe void OnLowResMaskAvailable(CameraEffectStageOwner owner, AiMaskFrame mask) {
        if (_disposed)
            return;
        // The pixel count is computed in long. A mask whose count exceeds int.MaxValue, for
        // example 70,000 x 70,000 = 4.9 billion, is rejected because the span length is an int.
        long pixelCount = (long)mask.Width * mask.Height;
        if (mask.Width <= 0 || mask.Height <= 0 || pixelCount > int.MaxValue ||
            mask.Data == nint.Zero || mask.SourceFrameVersion <= 0) {
            return;
        }
        using (_trackingLock.EnterScope()) {
            long inferenceEpoch = _inferenceEpoch;
            // A mask is kept only if its owner is current and an inference call opened the current
            // publication epoch; masks arriving outside ProcessMask or Process fail this check.
            if (_disposed || !ReferenceEquals(Volatile.Read(in _stageOwner), owner) ||
                inferenceEpoch == 0 || inferenceEpoch != _aiMasks.PublicationEpoch) {
                return;
            }
            var config = _lastConfig.Value;
            var settings = _settings.CaptureAiRuntimeSettings();
            // The mask is read as one byte per pixel straight from native memory, and only within
            // this call.
            var raw = new ReadOnlySpan<byte>((void*)mask.Data, (int)pixelCount);
            // The crop is updated from the mask before publishing, using the rotation recorded for
            // the running inference.
            if (settings.AutoFrameEnabled)
                _autoFrameCrop = _autoFrame.UpdateMask(raw, mask.Width, mask.Height,
                    mask.SourceFrameVersion, _inferenceRotation, TrackingTimestampNs(), settings.AutoFrameSettings);
            _aiMasks.TryPublish(inferenceEpoch, raw, mask.Width, mask.Height, mask.MaskVersion,
                mask.SourceFrameVersion, (int)config.BackgroundMode, config.BackgroundColor.R,
                config.BackgroundColor.G, config.BackgroundColor.B, config.BackgroundColor.A,
                config.BackgroundBlurStrength, config.AiMaskThreshold, config.AiEdgeSharpness, _inferenceRotation);
        }
    }

    private CameraEffectConfig BuildConfig() {
        var settings = _settings.CaptureAiRuntimeSettings();
        // Quality 0 is Fast and 2 is Quality; every other value, such as 1 or 7, becomes Balanced.
        var quality = settings.Quality switch {
            0 => BackgroundRemovalQuality.Fast,
            2 => BackgroundRemovalQuality.Quality,
            _ => BackgroundRemovalQuality.Balanced,
        };

        var backgroundMode = (BackgroundFillMode)settings.BackgroundMode;
        var backgroundColor = new RgbaColor(settings.BackgroundColor.R, settings.BackgroundColor.G, settings.BackgroundColor.B, settings.BackgroundColor.A);
        // Integer settings are clamped, so a threshold of 300 becomes 255 and a blur radius of 20
        // becomes 16.
        var maskThresholdU8 = (byte)Math.Clamp(settings.MaskThresholdU8, 0, 255);
        var maskDilateIters = Math.Clamp(settings.MaskDilateIters, 0, 3);
        var maskBlurRadius = Math.Clamp(settings.MaskBlurRadius, 0, 16);
        // Floats are rounded to two decimals, so 0.456 becomes 0.46; this keeps nearly identical
        // slider values equal for the comparison in ApplyPendingReconfigure.
        var temporalSmoothing = MathF.Round((float)settings.TemporalSmoothing, 2);
        var backgroundBlurStrength = MathF.Round((float)settings.BackgroundBlurStrength, 2);
        var maskShaderThreshold = MathF.Round((float)settings.MaskShaderThreshold, 2);
        var edgeSharpness = MathF.Round((float)settings.EdgeSharpness, 2);

        // The enable flag matches AiEnabled. Beauty, cat ears and head gesture are always off
        // here, and the target rate is fixed at 1.
        return new CameraEffectConfig(
            settings.AutoFrameEnabled || (settings.BackgroundRemovalEnabled && GlobalCameraEffectState.ChromakeyEnabled),
            quality,
            backgroundMode,
            backgroundBlurStrength,
            settings.BackgroundImagePath,
            backgroundColor,
            Beauty: false,
            BeautySmoothing: 0.0f,
            CatEars: false,
            HeadGesture: false,
            TargetFps: 1,
            TemporalSmoothing: temporalSmoothing,
            MaskThresholdU8: maskThresholdU8,
            MaskDilateIters: maskDilateIters,
            MaskBlurRadius: maskBlurRadius,
            MaskThreshold: maskShaderThreshold,
            EdgeSharpness: edgeSharpness
        ) { AutoFrameEnabled = settings.AutoFrameEnabled };
    }

    public void Dispose() {
        CameraEffectStageOwner? owner;
        lock (_stageLock) {
            // A repeated Dispose returns at once. Setting _disposed under _stageLock stops
            // TryStartInit and ApplyPendingReconfigure from installing or changing a stage
            // afterwards.
            if (_disposed)
                return;
            _disposed = true;
            _settings.AiSettingsChanged -= OnSettingsChanged;
            GlobalCameraEffectState.Changed -= OnSettingsChanged;
            _initCts?.Cancel();
            _initCts?.Dispose();
            _initCts = null;
            _reconfigureTimer?.Dispose();
            _reconfigureTimer = null;
            ClearAiMaskPublication();
            // The store is cleared before it is disposed, under the same lock order as other
            // clears.
            _aiMasks.Dispose();
            owner = Volatile.Read(in _stageOwner);
            Volatile.Write(ref _stageOwner, null);
            _stageProviderId = null;
            if (owner is not null) {
                DetachStage(owner.Stage);
            }
        }
        // Hub removal and stage closing happen outside _stageLock, so close completions that need
        // the lock cannot deadlock against Dispose.
        if (!string.IsNullOrEmpty(_deviceId)) {           // 从 hub 注销
            _statusHub?.Remove(_deviceId, this, CameraAiEffectChannel.BackgroundMask);
        }
        if (owner is not null) {
            ObserveStageRetirement(owner);
        }
    }

    /// <summary>
    /// Starts the close without waiting for it; failures are handled inside
    /// ObserveStageRetirementAsync.
    /// </summary>
    private static void ObserveStageRetirement(CameraEffectStageOwner owner) {
        _ = ObserveStageRetirementAsync(owner);
    }

    private static async Task ObserveStageRetirementAsync(CameraEffectStageOwner owner) {
        try {
            await owner.CloseAsync().ConfigureAwait(false);
        }
        catch (Exception ex) {
            // A failed close is logged as a warning and not rethrown, so fire-and-forget callers
            // do not see an unobserved fault.
            DiagnosticsLogger.Warn("CameraEffects", $"Stage retirement failed; owner retained: {ex}");
        }
    }
}
