using CallaVia.Studio.Core.Diagnostics;
using CallaVia.Studio.Core.Media;
using System.Threading.Tasks;

namespace CallaVia.Studio.MediaPlayer.Interfaces;

/// <summary>
/// 媒体引擎接口
/// </summary>
public interface IMediaEngine : System.IDisposable
{
    /// <summary>
    /// 打开媒体文件
    /// </summary>
    /// <param name="uri">媒体文件路径或 URI</param>
    Task OpenAsync(string uri);

    /// <summary>
    /// 播放
    /// </summary>
    void Play();

    /// <summary>
    /// 暂停
    /// </summary>
    void Pause();

    /// <summary>
    /// 恢复播放
    /// </summary>
    void Resume();

    /// <summary>
    /// 停止
    /// </summary>
    void Stop();

    /// <summary>
    /// 跳转到指定位置
    /// </summary>
    Task SeekAsync(System.TimeSpan position);

    /// <summary>获取或设置循环播放当前媒体。</summary>
    bool IsLooping { get; set; }

    /// <summary>
    /// 获取当前播放状态
    /// </summary>
    MediaState State { get; }

    /// <summary>
    /// 获取媒体总时长
    /// </summary>
    System.TimeSpan Duration { get; }

    /// <summary>
    /// 获取当前播放位置
    /// </summary>
    System.TimeSpan Position { get; }

    /// <summary>
    /// 获取当前打开的媒体信息
    /// </summary>
    MediaInfo MediaInfo { get; }

    /// <summary>
    /// 音量 (0.0 to 1.0)
    /// </summary>
    float Volume { get; set; }

    /// <summary>
    /// 是否静音
    /// </summary>
    bool IsMuted { get; set; }

    /// <summary>
    /// 当前容器内置的字幕流数量
    /// </summary>
    int SubtitleTrackCount { get; }

    /// <summary>
    /// 当前激活的字幕轨道索引 (-1 关闭)
    /// </summary>
    int ActiveSubtitleTrack { get; set; }

    /// <summary>
    /// 视频帧准备事件
    /// </summary>
    event System.Action<IVideoFrame> VideoFrameReady;

    /// <summary>
    /// 字幕变更事件
    /// </summary>
    event System.Action<SubtitleText> SubtitleChanged;

    /// <summary>
    /// 状态变更事件
    /// </summary>
    event System.Action<MediaState> StateChanged;

    /// <summary>
    /// 媒体播放结束事件
    /// </summary>
    event System.Action MediaEnded;

    /// <summary>
    /// 错误事件
    /// </summary>
    event System.Action<System.Exception> ErrorOccurred;
}
