/*
 * Feeds PCM blocks to an IAudioSource from SharedAudioManager and keeps a MasterClock as the
 * reported audio clock. EnqueueSamples passes each block on and starts the clock once the source
 * holds three buffers. A 10 ms timer runs Update, which tells the source to play whenever the
 * clock runs but the source is idle. Pause, Resume and Stop are applied to both the source and the
 * clock under one lock.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;
/// <summary>
/// 基于 SharedAudioManager 的音频播放器
/// 使用共享的 OpenAL 资源管理音频播放
/// </summary>
public class UnifiedSilkOpenALAudioPlayer : IDisposable
{
    private readonly IAudioSource _audioSource;
    private Timer _updateTimer;
    private bool _disposed = false;

    // 音频参数
    private long _samplesQueued = 0;
    private long _samplesPlayed = 0;
    private const int SAMPLE_RATE = 44100;
    private const int BYTES_PER_SAMPLE = 4;
    
    // 时钟管理
    private readonly MasterClock _masterClock = new MasterClock();

    /// <summary>
    /// Measures wall time from when three buffers were first queued, not samples consumed by the
    /// source.
    /// </summary>
    public double CurrentAudioClock => _masterClock.CurrentTime;
    public bool IsPlaying => _masterClock.IsPlaying;

    // 线程安全
    private readonly object _lockObj = new object();

    public UnifiedSilkOpenALAudioPlayer()
    {
        try
        {
            // 从共享管理器创建音频源
            _audioSource = SharedAudioManager.Instance.CreateAudioSource();

            // 创建定时器用于更新缓冲区状态
            _updateTimer = new Timer(_ => Update(), null, 0, 10);
        }
        catch (Exception)
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// 入队 PCM 数据
    /// </summary>
    public void EnqueueSamples(byte[] pcmData)
    {
        if (_disposed || pcmData == null || pcmData.Length == 0)
            return;

        lock (_lockObj)
        {
            _audioSource.EnqueueSamples(pcmData);
            int sampleCount = pcmData.Length / BYTES_PER_SAMPLE;
            _samplesQueued += sampleCount;
            
            // 缓冲足够时启动主时钟
            if (!_masterClock.IsPlaying && _audioSource.QueuedBuffersCount >= 3)
            {
                // The clock starts here, but the source is told to play only by the next Update
                // tick, up to about 10 ms later.
                _masterClock.Start();
            }
        }
    }

    /// <summary>
    /// 更新缓冲区状态
    /// </summary>
    private void Update()
    {
        if (_disposed) return;

        lock (_lockObj)
        {
            // 获取已处理的缓冲区数量
            int processedCount = _audioSource.ProcessedBuffersCount;
            if (processedCount > 0)
            {
                // Each processed buffer is credited as 1024 samples whatever its real size, so
                // three processed buffers add 3072.
                _samplesPlayed += processedCount * 1024; // 假设每个缓冲区 1024 samples
            }

            // 检查主时钟状态以确定是否需要播放
            if (_masterClock.IsPlaying && !_audioSource.IsPlaying && _audioSource.QueuedBuffersCount > 0)
            {
                // Covers both the first start and restarts after the source runs dry while the
                // clock is running.
                _audioSource.Play();
            }
        }
    }

    /// <summary>
    /// 暂停播放
    /// </summary>
    public void Pause()
    {
        if (_disposed) return;

        lock (_lockObj)
        {
            _audioSource.Pause();
            _masterClock.Pause();
        }
    }

    /// <summary>
    /// 恢复播放
    /// </summary>
    public void Resume()
    {
        if (_disposed) return;

        lock (_lockObj)
        {
            _audioSource.Resume();
            _masterClock.Resume();
        }
    }

    /// <summary>
    /// 停止播放
    /// </summary>
    public void Stop()
    {
        if (_disposed) return;

        lock (_lockObj)
        {
            _audioSource.Stop();
            // Reset leaves the clock at 0, so the next EnqueueSamples that finds three queued
            // buffers starts it again from zero.
            _masterClock.Reset();
            _samplesQueued = 0;
            _samplesPlayed = 0;
        }
    }

    /// <summary>
    /// 清理资源
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        // Set first, so Update ticks and calls made during teardown return early.
        _disposed = true;

        // 停止定时器
        _updateTimer?.Dispose();

        lock (_lockObj)
        {
            // 释放音频源
            _audioSource?.Dispose();
        }
    }
}
