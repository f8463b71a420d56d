using System;
using System.ComponentModel;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// 音频效果器契约。
/// 与视频 <c>IEffect</c> 对称：供 EffectChain 编排、参数面板绑定。
/// 所有效果器都是“原地处理 float[] 采样”的纯函数拼装；
/// 需要 FFT 的效果器在实现端持有 scratch buffer。
/// 实现须 <see cref="INotifyPropertyChanged"/>，以便 <c>PropertyPanel</c> 双向绑定生效。
/// </summary>
public interface IAudioFilter : INotifyPropertyChanged, IDisposable
{
    /// <summary>稳定类型号，用于 filtergraph 输出与项目序列化（如 "loudnorm"）。</summary>
    string Kind { get; }

    /// <summary>界面展示名（如「响度归一化」）。</summary>
    string DisplayName { get; }

    /// <summary>
    /// Disabled filters are expected to be skipped by the chain, so Process need not check this
    /// itself.
    /// </summary>
    bool Enabled { get; set; }

    /// <summary>
    /// 引入的固有延迟（以“样本数/声道数”为单位的帧计数）。
    /// EffectChain 会汇总总延迟并通知 AudioRouter 做 ring 容量与视频 PTS 对齐决策。
    /// 没有固有延迟的效果器填 0。
    /// </summary>
    int LatencyFrames { get; }

    /// <summary>
    /// 处理一段采样。约定：
    /// - samples 长度始终为 <c>帧数 * channels</c>；
    /// - 声道交织（LRLR...）。
    /// 实现必须**原地**修改 samples（减少拷贝）。
    /// </summary>
    void Process(Span<float> samples, int sampleRate, int channels);

    /// <summary>播放 seek / STS pause 时调用，清空内部滤波状态（RNNoise 的 GRU state、TrueDynamics 的包络等）。</summary>
    void Reset();
}
