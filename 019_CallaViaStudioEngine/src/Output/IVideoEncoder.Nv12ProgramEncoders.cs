using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// 视频编码器接口 — 抽象 FFmpeg VideoEncoder (Windows C++ / Linux C-SHM) 与 QsvD3D11Encoder。
///
/// 线程模型: Capture thread 调用 EncodeFrame() (生产者);
/// 专用 Muxer thread 调用 TryGetPacket() (消费者)。
/// </summary>
public interface IVideoEncoder : IDisposable
{
    /// <summary>
    /// When true the encoder keeps ownership of external GPU frames, so the submitter must not
    /// release them.
    /// </summary>
    bool PreservesExternalGpuFrameOwnership { get; }

    /// <summary>
    /// 启动编码.
    /// </summary>
    void Initialize(EncoderConfig config);

    /// <summary>
    /// 编码一帧 CPU NV12 数据.
    /// Capture thread 上执行; 实现内部把数据推入线程安全队列交给 Muxer thread.
    /// </summary>
    void EncodeFrame(byte[] nv12Data, long ptsNs);

    /// <summary>
    /// Muxer thread 上拉取下一个已编码包. 配合 AVFormatContext 通过 MediaMuxer.WritePacket 写入容器.
    /// </summary>
    bool TryGetPacket(out EncodedPacket packet);

    /// <summary>
    /// 生产端 finalization edge. 声明 Capture-side final drain, 有限地等待 Muxer 消费.
    /// 不能替代整个 Program graph 的 durable reconciliation.
    /// </summary>
    void Flush();
}

/// <summary>
/// 可选的直接帧写入路径. 未消费的捕获路径继续使用
/// <see cref="IVideoEncoder.EncodeFrame"/>；新的同步渲染调用必须显式声明
/// presentation 时间身份.
/// </summary>
public interface IProgramVideoEncoder
{
    /// <summary>
    /// Captured frames carry only a PTS, while rendered frames need the full program span.
    /// </summary>
    void EncodeCapturedFrame(byte[] nv12Data, long ptsNs);
    bool EncodeRendered(byte[] nv12Data, in ProgramFrameSpan span);

    /// <summary>
    /// Outcome-bearing variant of <see cref="EncodeRendered"/>. Offline rendering
    /// uses this to distinguish a committed frame from a silently discarded one
    /// (zero-sized or whole-image clipped presentation). Only the identity
    /// contract defined on the backend's INTERNAL interface applies: the
    /// surviving bytes identify pre-enqueue rejection reasons and public
    /// durable-submitted results — never exception diagnosis, terminal state,
    /// post-acceptance pipeline/worker faults, or final durable output
    /// materialization. `bytes` must be non-empty NV12 and
    /// is neither retained nor mutated. Implementations without the
    /// capability keep the default: a committed presentation, which the
    /// cleanup contract preserves for those outputs.
    /// </summary>
    ProgramFrameAdmissionResult AdmitRendered(ReadOnlySpan<byte> bytes, in ProgramFrameSpan span)
        => ProgramFrameAdmissionResult.SubmittedToDurablePipeline;
}

public interface IGpuProgramVideoEncoder
{
    /// <summary>
    /// false means the descriptor was not encoded.
    /// </summary>
    bool EncodeGpu(GpuProgramFrameDescriptor descriptor, in ProgramFrameSpan span);

    /// <summary>
    /// Outcome-bearing variant of <see cref="EncodeGpu"/>; same identity
    /// contract as <see cref="IProgramVideoEncoder.AdmitRendered"/>.
    /// </summary>
    ProgramFrameAdmissionResult AdmitGpu(GpuProgramFrameDescriptor descriptor, in ProgramFrameSpan span)
        => ProgramFrameAdmissionResult.SubmittedToDurablePipeline;
}
