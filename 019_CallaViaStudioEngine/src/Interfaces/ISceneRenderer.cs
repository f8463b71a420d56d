using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.VirtualCamera;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// GPU request for a full-resolution NV12 conversion. ProgramSpan selects a
/// complete Program frame; UseRetainedProgramFrame lets pull/monitor consumers
/// reuse the exact retained frame and its source versions. Monotonic timestamps
/// alone intentionally never imply same-frame identity.
/// </summary>
public readonly record struct Nv12FrameRequest(
    long TimestampNs,
    bool CpuReadbackActive,
    bool CanonicalNv12Required = true,
    long CpuReadbackEpoch = 0,
    bool AllowCpuReadbackDrop = false,
    ProgramFrameSpan? ProgramSpan = null,
    bool UseRetainedProgramFrame = false,
    CameraProgramTimingStamp CameraTiming = default);

/// <summary>
/// Result of an NV12 conversion. A ready result produced canonical NV12 when
/// requested; preview-only and device-unavailable outcomes must remain
/// distinguishable so frame holds/drops stay bounded and truthful.
/// </summary>
public readonly record struct Nv12ConversionResult(
    Nv12ConversionStatus Status,
    Nv12FrameMetadata Metadata,
    bool CanonicalNv12Produced,
    GpuProgramFrameMetadata ProgramFrame = default)
{
    /// <summary>
    /// Only Ready counts; NotReady and DeviceUnavailable both report false, so callers must inspect
    /// Status to tell a missing device from a frame that is simply late.
    /// </summary>
    public bool IsReady => Status == Nv12ConversionStatus.Ready;

    /// <summary>
    /// Carries default metadata and no canonical NV12, so no frame identity can be read from an
    /// unavailable-device result.
    /// </summary>
    public static Nv12ConversionResult DeviceUnavailable() =>
        new(Nv12ConversionStatus.DeviceUnavailable, default, false);

    public static Nv12ConversionResult NotReady() => new(Nv12ConversionStatus.NotReady, default, false);
    /// <summary>
    /// Canonical NV12 defaults to produced; pass false for a preview-only outcome so it stays
    /// distinguishable from a canonical frame.
    /// </summary>
    public static Nv12ConversionResult Ready(
        Nv12FrameMetadata metadata,
        bool canonicalNv12Produced = true,
        GpuProgramFrameMetadata programFrame = default) =>
        new(Nv12ConversionStatus.Ready, metadata, canonicalNv12Produced, programFrame);
}

/// <summary>
/// CPU readback result for the declared NV12/TV-BT.709 contract. Ready pixels
/// carry the complete-frame metadata, are the full initial NV12 allocation
/// (Y + U/V), and are read-only; byte pitch equals Metadata.Width.
/// </summary>
public readonly record struct Nv12ReadbackResult
{
    /// <summary>
    /// Completes the push readback fence. RendererQueue already tags the
    /// backend result, so real backends keep the shape while tests can still
    /// supply bytes without separately constructing correlated metadata.
    /// </summary>
    internal Nv12ReadbackResult WithFrameMetadata(Nv12FrameMetadata metadata)
    {
        // Generation must be at least 1; zero or negative means the metadata was never assigned to
        // a frame.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(metadata.Generation);
        // Ready pixels keep the generation they were read for; only non-ready results, which carry
        // no pixels, may take new metadata.
        if (IsReady && metadata != Metadata)
            throw new InvalidOperationException("Ready pixels cannot be relabeled as another generation.");

        // Data is reused as is, so the relabeled result shares the same buffer rather than copying
        // it.
        return new Nv12ReadbackResult(Status, metadata, Data);
    }

    private Nv12ReadbackResult(
        Nv12ReadbackStatus status,
        Nv12FrameMetadata metadata,
        ReadOnlyMemory<byte> data)
    {
        Status = status;
        Metadata = metadata;
        Data = data;
    }

    public Nv12ReadbackStatus Status { get; }
    public Nv12FrameMetadata Metadata { get; }
    public ReadOnlyMemory<byte> Data { get; }

    public bool IsReady => Status == Nv12ReadbackStatus.Ready;

    public static Nv12ReadbackResult Ready(Nv12FrameMetadata metadata, ReadOnlyMemory<byte> data)
    {
        // A Ready result always holds pixels; empty data is rejected so consumers never see a
        // Ready frame with nothing to read.
        if (data.IsEmpty) throw new ArgumentException("Ready NV12 readback must contain pixels.", nameof(data));
        return new Nv12ReadbackResult(Nv12ReadbackStatus.Ready, metadata, data);
    }

    /// <summary>
    /// Non-ready results carry default metadata and empty data, so only Ready results identify a
    /// frame.
    /// </summary>
    public static Nv12ReadbackResult NotReady() =>
        new(Nv12ReadbackStatus.NotReady, default, ReadOnlyMemory<byte>.Empty);

    public static Nv12ReadbackResult DeviceUnavailable() =>
        new(Nv12ReadbackStatus.DeviceUnavailable, default, ReadOnlyMemory<byte>.Empty);

    public static Nv12ReadbackResult MapFailed() =>
        new(Nv12ReadbackStatus.MapFailed, default, ReadOnlyMemory<byte>.Empty);
}

/// <summary>
/// 統合シーンレンダラーのインターフェース
/// SceneRenderPipeline と MultiLayerSceneRenderer の両方がこのインターフェースを実装
/// </summary>
public interface ISceneRenderer : IDisposable
{
    void RenderFrame();
    bool HasRetainedProgramFrame { get; }
    void RetainProgramFrame();
    void DiscardRetainedProgramFrame();
    void PresentProjections();
    Nv12ConversionResult ConvertToNv12(Nv12FrameRequest request);
    Nv12ReadbackResult ReadBackNv12();

    /// <summary>Idle real-time consumer fills one caller-owned aligned/pooled buffer. Never falls back to managed NV12Image.</summary>
    Nv12ReadbackResult ReadBackNv12(Memory<byte> destination)
    {
        // Rejected before any readback, so an empty destination fails even when no frame is ready.
        if (destination.IsEmpty) throw new ArgumentException("NV12 readback destination must not be empty.", nameof(destination));
        var result = ReadBackNv12();
        // Non-ready results pass through unchanged and the destination is left untouched.
        if (!result.IsReady) return result;
        // The destination must hold the whole readback; a shorter buffer throws instead of
        // truncating the frame. Longer buffers are allowed and only the leading bytes are written.
        if (destination.Length < result.Data.Length)
            throw new ArgumentException($"NV12 readback destination has {destination.Length} bytes; {result.Data.Length} required.", nameof(destination));
        // The returned result points into the caller's buffer, sliced to the exact frame size, so
        // it stays valid only while the caller keeps that buffer.
        var data = destination[..result.Data.Length];
        result.Data.CopyTo(data);
        return Nv12ReadbackResult.Ready(result.Metadata, data);
    }

    /// <summary>Callback receives a borrowed completed readback only for consumption.</summary>
    void DrainNv12Readback(Action<Nv12ReadbackResult> consumer)
    {
        // The default body only validates the consumer and never calls it, so renderers that do
        // not override it deliver no readback here.
        ArgumentNullException.ThrowIfNull(consumer);
    }

    bool ReadBackBgra(Span<byte> dest);
    void EndFrame();
    /// <summary>
    /// By default the preview flag is ignored and the plain EndFrame runs.
    /// </summary>
    void EndFrame(bool publishPreview) => EndFrame();
    bool SupportsZeroCopy { get; }
    void SetAnimationContext(SceneItemRenderContext ctx);
    void EvictItemCaches(int itemId);
    void FlushPendingProjectionDisposals()
    {
    }
}

/// <summary>
/// シーンレンダラーファクトリ — Composition Root から注入
/// </summary>
public interface ISceneRendererFactory
{
    ISceneRenderer? TryCreate(RecordingScene scene, int width, int height, float baseWidth, float baseHeight);

    bool TrySetupZeroCopy(
        ISceneRenderer renderer,
        IVideoEncoder encoder,
        OutputVideoTransform outputTransform,
        out Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? zeroCopyCallback,
        out IDisposable? outputLease);

    /// <summary>
    /// VCam 出力のセットアップ — ConfigureAwait(false) コンテキスト回避のため Factory 側で処理
    /// </summary>
    bool TrySetupVCamOutput(ISceneRenderer renderer, out Action<IVirtualCameraBackend, long>? copyFrameCallback);

    void Dispose();

    /// <summary>
    /// 変換 sampler 付き CPU 読み戻しのセットアップ（実験出力はストリーミング ZC 退避先）。
    /// 返す callback は borrowed NV12（返り値スコープ内で消費）を返す。
    /// </summary>
    bool TrySetupTransformedCpuReadback(
        ISceneRenderer renderer,
        OutputVideoTransform outputTransform,
        out Func<Nv12FrameMetadata, Nv12ReadbackResult>? readbackCallback,
        out IDisposable? outputLease)
    {
        // The default reports no transformed readback support and hands out no callback or lease,
        // so the caller stays on its other path.
        readbackCallback = default;
        outputLease = default;
        return false;
    }

    /// <summary>
    /// ストリーミング ZC セットアップ。
    /// false を返した場合は callback を null にし、CPU 経路へ退避する。
    /// </summary>
    bool TrySetupStreamingZeroCopy(
        ISceneRenderer renderer,
        IVideoEncoder encoder,
        OutputVideoTransform outputTransform,
        out Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? streamingCallback,
        out IDisposable? outputLease)
    {
        // The default returns false with both outputs null, which sends the caller to the CPU
        // path.
        streamingCallback = null;
        outputLease = null;
        return false;
    }

    /// <summary>
    /// VCam チャンネルおよび対応する仮想カメラデバイスが GPU NV12 パブリッシュを公開できるか判定する
    /// </summary>
    bool TrySetupVCamGpuPublish(
        ISceneRenderer renderer,
        string channelId,
        string sharedTextureName,
        VCamCropPlan? cropPlan,
        bool flipHorizontal,
        out nint sharedHandle,
        out long adapterLuid,
        out VCamGpuCopyCallback gpuCopyCallback)
    {
        sharedHandle = nint.Zero;
        adapterLuid = 0;
        // The callback is null despite its non-nullable type; use it only when the method returns
        // true.
        gpuCopyCallback = null!;
        return false;
    }

    /// <summary>
    /// VCam チャンネル用フィルタチェーンを設定する（レンダラーにフィルタを転送）
    /// cpuFillCallback は CPU フレーム書き込み用コールバック（共有配列経路）
    /// </summary>
    bool SetVCamChannelFilters(
        ISceneRenderer renderer,
        string channelId,
        IReadOnlyList<Filters.IFilterInstance> chain,
        int width,
        int height,
        VCamCropPlan? cropPlan,
        bool flipHorizontal,
        out Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? cpuFillCallback)
    {
        // No CPU fill callback exists unless an implementation returns true.
        cpuFillCallback = null;
        return false;
    }

    /// <summary>
    /// VCam チャンネルのフィルタチェーンを差し替える
    /// </summary>
    bool SetVCamChannelFilterChain(string channelId, IReadOnlyList<Filters.IFilterInstance> chain) => false;

    /// <summary>
    /// VCam チャンネルのクロップと左右反転の設定を差し替える
    /// </summary>
    bool SetVCamChannelContent(string channelId, VCamCropPlan? cropPlan, bool flipHorizontal) => false;

    /// <summary>
    /// VCam チャンネルのフィルタをレンダラーからキャンセル
    /// </summary>
    void CleanupVCamFilters(string channelId) { }

    /// <summary>
    /// VCam GPU パブリッシュレンダラーのみをキャンセル。WPF モニター用 VideoControl は保持する
    /// </summary>
    void CleanupVCamGpuPublish(string sharedTextureName) { }
}
