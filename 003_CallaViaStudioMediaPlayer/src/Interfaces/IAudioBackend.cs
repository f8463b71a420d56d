namespace CallaVia.Studio.MediaPlayer.Interfaces;

/// <summary>
/// 音频读取回调委托，参数为：目标缓冲区、请求的帧数、声道数
/// </summary>
public delegate void AudioReadDelegate(System.Span<float> buffer, int frameCount, int channels);

/// <summary>
/// 音频渲染后端接口。
/// 通过回调机制实现解耦：后端主动从播放器管线拉取音频数据。
/// </summary>
public interface IAudioBackend : System.IDisposable
{
    /// <summary>
    /// 创建音频输出流。
    /// </summary>
    IAudioSource CreateSource();

    /// <summary>
    /// 全局音量 (0.0 ~ 1.0)，作用于所有 Source 的混音输出。
    /// </summary>
    float MasterVolume { get; set; }

    /// <summary>
    /// 获取后端实际输出的**采样率**
    /// </summary>
    int SampleRate { get; }

    /// <summary>
    /// 当前输出设备支持的最大输出声道数
    /// </summary>
    int Channels { get; }
}

/// <summary>
/// 单个音频输出流接口。
/// 后端通过 <see cref="ReadRequested"/> 事件拉取需要播放的音频数据。
/// </summary>
public interface IAudioSource : System.IDisposable
{
    /// <summary>
    /// Per-stream volume. The backend's MasterVolume applies on top of it across all sources.
    /// </summary>
    float Volume { get; set; }

    /// <summary>
    /// Muting is a separate flag, so Volume keeps its value while muted.
    /// </summary>
    bool IsMuted { get; set; }

    /// <summary>
    /// 启动音频输出流，如果流是暂停或停止则开始（或恢复）正常播放
    /// </summary>
    void Play();

    /// <summary>
    /// 暂停当前流的输出
    /// </summary>
    void Pause();

    /// <summary>
    /// 完全停止音频输出
    /// </summary>
    void Stop();

    /// <summary>
    /// 已消费的样本总数
    /// </summary>
    long TotalSamplesConsumed { get; }

    /// <summary>
    /// 后端请求下一批音频样本时触发
    /// </summary>
    event AudioReadDelegate ReadRequested;
}
