namespace CallaVia.Studio.MediaPlayer.Interfaces;


/// <summary>
/// 时钟接口，用于音视频同步
/// 所有的时间单位均为：秒 (double)
/// </summary>
public interface IMediaClock
{
    /// <summary>
    /// 获取当前时间
    /// </summary>
    double CurrentTime { get; }

    /// <summary>
    /// 是否正在运行
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 重置时钟到 0
    /// </summary>
    void Reset();

    /// <summary>
    /// 暂停时钟
    /// </summary>
    void Pause();

    /// <summary>
    /// 恢复时钟
    /// </summary>
    void Resume();

    /// <summary>
    /// 设置偏移量（用于 Seek 操作）
    /// </summary>
    /// <param name="seconds">偏移量（秒）</param>
    void SetOffset(double seconds);

    /// <summary>
    /// The default lets clocks that do not track a target position report 0.0.
    /// </summary>
    double TargetPosition => 0.0;

    /// <summary>
    /// The default is a no-op, so clocks that do not override it ignore rebasing.
    /// </summary>
    void RebaseTo(double pts) { }
}
