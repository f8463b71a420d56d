/*
 * Reports playback time in seconds from the number of interleaved samples the audio consumer has
 * taken from the shared ring buffer, plus a seek offset. When audio cannot be had or has run out,
 * it switches to a Stopwatch wall clock. The wall clock is anchored at the last sample-derived
 * time, so the reported time carries on without a jump. Start, Pause and Resume drive both modes.
 * SetOffset re-anchors after a seek, and RebaseTo moves the wall-clock origin to a given
 * timestamp. Reset and SetOffset both clear the shared ring buffer, discarding any queued audio.
 */
using System.Diagnostics;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer;

public sealed class AudioMasterClock : IMediaClock
{
    private readonly int _sampleRate;
    private readonly int _channels;
    /// <summary>
    /// Its TotalSamplesRead counts interleaved samples, so every time conversion divides by both
    /// channels and sample rate.
    /// </summary>
    private readonly AudioRingBuffer _ringBuffer;

    private double _seekOffset;
    private volatile bool _isRunning;
    private volatile bool _isPaused;
    /// <summary>
    /// Count frozen at Pause; while paused, CurrentTime uses it, so samples consumed meanwhile do
    /// not advance time.
    /// </summary>
    private long _pausedAtSamples;

    // 流媒体无音频退化路径：墙钟 + _seekOffset。
    // 语义：Seek(pts) 或未注入任何PTS 时 == 媒体时间；注入首 PTS 后 == 首PTS + 经过墙钟。
    // 两种场景共用，保证 CurrentTime 对上层连续，避免 seek/原点重置出现时间尖刺。
    // 该分支永不改变音频比特位；仅在拿不到媒体时钟时使用。
    private volatile bool _wallMode;          // true: CurrentTime 走墙钟而非采样计数
    private volatile bool _wallPermanent;     // true: 已判定无音频，永久墙钟，忽略后续采样计数
    private long _wallStartTs;                // Stopwatch 起点（ticks）
    private double _wallBaseSeconds;          // 墙钟分支的起始媒体时间；由 Seek 或首 PTS 设置
    private double _wallPausedAtSeconds;      // 墙钟分支暂停时冻结的当前时间

    public double CurrentTime
    {
        get
        {
            if (_wallMode)
            {
                // Before Start, the wall branch reports its base, such as the seek target or a
                // rebased PTS.
                if (!_isRunning) return _wallBaseSeconds;
                if (_isPaused) return _wallPausedAtSeconds;
                return _wallBaseSeconds + ElapsedSince(_wallStartTs);
            }

            if (_isPaused)
                return (double)_pausedAtSamples / _channels / _sampleRate + _seekOffset;

            // Example: 96000 samples read, 2 channels, 48000 Hz gives 96000 / 2 / 48000 = 1.0 s,
            // plus the offset.
            return (double)_ringBuffer.TotalSamplesRead / _channels / _sampleRate + _seekOffset;
        }
    }

    public bool IsRunning => _isRunning && !_isPaused;

    /// <summary>
    /// Exposes the last SetOffset value, which the video scheduler treats as the seek target.
    /// </summary>
    public double TargetPosition => _seekOffset;

    public AudioMasterClock(AudioRingBuffer ringBuffer, int sampleRate = 48000, int channels = 2)
    {
        _ringBuffer = ringBuffer;
        _sampleRate = sampleRate;
        _channels = channels;
    }

    /// <summary>调用方声明当前媒体无法提供音频主时钟（已知音频解析失败）。
    /// 时钟立刻进入永久墙钟模式，使视频按墙钟推进而非冻结于0。</summary>
    public void UseWallClock()
    {
        // The permanent flag is set before switching, so later SetOffset and Reset calls keep wall
        // mode instead of returning to sample counting.
        _wallPermanent = true;
        SwitchToWall();
    }

    /// <summary>信号表明没有音频数据会到达（EOF）。
    /// 时钟从最后已知的采样位置起改走墙钟，使视频继续推进。</summary>
    public void NotifyAudioDrained()
    {
        SwitchToWall();
    }

    private void SwitchToWall()
    {
        // Returns early if already in wall mode, so a second call keeps the existing anchor rather
        // than re-reading the sample count.
        if (_wallMode) return;
        // 基于最后已知的采样计数构造媒体时间，并以全新原点（Elapsed = 0）启动墙钟，
        // 因而切换前后的 CurrentTime 保持连续（无尖刺）。
        _wallBaseSeconds = (double)_ringBuffer.TotalSamplesRead / _channels / _sampleRate + _seekOffset;
        _wallStartTs = Stopwatch.GetTimestamp();
        _wallMode = true;
        // If the switch happens while paused, the frozen time is set to the new base, so a paused
        // read returns the same value as before.
        if (_isPaused) _wallPausedAtSeconds = _wallBaseSeconds;
    }

    public void Reset()
    {
        _isRunning = false;
        _isPaused = false;
        _seekOffset = 0;
        _pausedAtSamples = 0;
        // Only a non-permanent wall mode is undone here.
        if (!_wallPermanent) _wallMode = false;
        _wallBaseSeconds = 0;
        _wallStartTs = Stopwatch.GetTimestamp();
        _ringBuffer.Clear();
    }

    public void Pause()
    {
        // Pause and Resume before Start are ignored.
        if (!_isRunning) return;
        _pausedAtSamples = _ringBuffer.TotalSamplesRead;
        if (_wallMode) _wallPausedAtSeconds = _wallBaseSeconds + ElapsedSince(_wallStartTs);
        _isPaused = true;
    }

    public void Resume()
    {
        if (!_isRunning) return;
        if (_wallMode)
        {
            // Continues from the frozen time with a fresh Stopwatch origin, so the paused interval
            // is not counted.
            _wallBaseSeconds = _wallPausedAtSeconds;
            _wallStartTs = Stopwatch.GetTimestamp();
        }
        _isPaused = false;
    }

    public void SetOffset(double seconds)
    {
        _seekOffset = seconds;
        _pausedAtSamples = 0;
        // Clearing zeroes TotalSamplesRead, so time restarts exactly at the new offset.
        _ringBuffer.Clear();
        if (_wallPermanent)
        {
            _wallBaseSeconds = seconds;
            _wallStartTs = Stopwatch.GetTimestamp();
            _wallPausedAtSeconds = seconds;
        }
        else
        {
            _wallMode = false; // 回到采样计数时钟：由清零后的 TotalSamplesRead 加新偏移重新锚定
        }
    }

    public void Start()
    {
        // The wall origin restarts only on a stopped-to-running transition.
        if (_wallMode && !_isRunning)
            _wallStartTs = Stopwatch.GetTimestamp(); // 新的墙钟起始原点
        _isRunning = true;
        _isPaused = false;
    }

    /// <summary>仅在墙钟模式下，将墙钟重设为给定 PTS（如首个呈现帧的 PTS）。</summary>
    public void RebaseTo(double pts)
    {
        // No effect while time comes from the sample count.
        if (!_wallMode) return;
        _wallBaseSeconds = pts;
        _wallStartTs = Stopwatch.GetTimestamp();
        if (_isPaused) _wallPausedAtSeconds = pts;
    }

    private static double ElapsedSince(long startTs)
    {
        // Converts Stopwatch ticks to seconds using Stopwatch.Frequency.
        return (double)(Stopwatch.GetTimestamp() - startTs) / Stopwatch.Frequency;
    }
}
