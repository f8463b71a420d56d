namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// 压力下的丢帧策略
/// </summary>
public enum DropPolicy
{
    /// <summary>
    /// Recording loses no frames; streaming drops only when the queue keeps growing; preview drops
    /// to catch up.
    /// </summary>
    Never,        // 任何压力下都不丢 (录制)
    OnOverload,   // 仅在队列无限增长时丢 (直播)
    Freely,       // 主动追赶 (预览)
    DropNew,
    KeepLatest,
    Off = Never,
    Block = Never,
    Backpressure = Never
}
