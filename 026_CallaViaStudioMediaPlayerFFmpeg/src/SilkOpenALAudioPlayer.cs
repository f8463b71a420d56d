/*
 * Plays 16-bit stereo PCM at 44100 Hz through one OpenAL source, queuing each submitted block as
 * its own buffer. EnqueueSamples uploads a block into a pooled or newly generated buffer and
 * starts the source once three are queued. A 10 ms timer runs Update, which unqueues finished
 * buffers, adds their sample counts to _samplesPlayed, returns them to the pool and restarts the
 * source after an underrun. CurrentAudioClock combines that count with the source's sample offset.
 * One lock serializes the timer, the producer and the clock reader.
 */
using Silk.NET.OpenAL;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    /// <summary>
    /// 基于Silk.NET的OpenAL音频播放器实现（支持PCM动态输入）
    /// </summary>
    public unsafe class SilkOpenALAudioPlayer : IDisposable
    {
        private readonly AL _al;
        private readonly ALContext _alc;
        private Device* _device;
        private Context* _context;
        private uint _source;

        // 音频参数
        private long _samplesQueued = 0;  // 总加入样本数
        private long _samplesPlayed = 0;  // 已播放完样本数
        private double _startTime = 0;    // 开始播放时间（系统Stopwatch）
        private bool _isPlaying = false;
        private Timer _updateTimer;
        private bool _disposed = false;

        // 缓冲区管理
        private const int BUFFER_COUNT = 8;  // 预创建8个缓冲区
        private const int MIN_BUFFERS_QUEUED = 3; // 最少入队3个缓冲区才播放

        /// <summary>
        /// Mirrors the source's buffer queue in order, with each buffer's sample count, so Update
        /// can credit played samples when OpenAL hands a buffer back.
        /// </summary>
        private readonly ConcurrentQueue<(uint Buffer, int Samples, double StartTime)> _queuedBuffers =
            new ConcurrentQueue<(uint, int, double)>();

        /// <summary>
        /// Buffers free for reuse. The pool starts with BUFFER_COUNT entries and gains any buffer
        /// EnqueueSamples had to generate, once that buffer has played.
        /// </summary>
        private readonly Queue<uint> _availableBuffers = new Queue<uint>();

        // 音频参数
        private readonly int _sampleRate = 44100;
        private readonly BufferFormat _format = BufferFormat.Stereo16;
        private readonly int _bytesPerSample = 4;

        // 线程安全
        private readonly object _lockObj = new object();

        public SilkOpenALAudioPlayer()
        {
            try
            {
                // 初始化Silk.NET OpenAL
                _al = AL.GetApi();
                _alc = ALContext.GetApi();

                // 打开默认设备
                _device = _alc.OpenDevice((string)null);
                if (_device == null)
                    throw new Exception("Failed to open OpenAL audio device");

                // 创建上下文
                _context = _alc.CreateContext(_device, null);
                // Right after this check the context is made current; alcMakeContextCurrent sets a
                // process-wide context, which lets the timer and producer threads issue AL calls
                // later.
                if (_context == null)
                    throw new Exception("Failed to create OpenAL context");

                // 激活上下文
                _alc.MakeContextCurrent(_context);

                // 清除错误
                _al.GetError();

                // 创建音源
                _source = _al.GenSource();

                // 预创建一批缓冲区
                for (int i = 0; i < BUFFER_COUNT; i++)
                {
                    uint buffer = _al.GenBuffer();
                    _availableBuffers.Enqueue(buffer);
                }

                // 创建定时器用于更新缓冲区状态
                _updateTimer = new Timer(_ => Update(), null, 0, 10); // 10ms更新
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// 入队PCM数据
        /// </summary>
        public void EnqueueSamples(byte[] pcmData)
        {
            if (_disposed || pcmData == null || pcmData.Length == 0)
                return;

            lock (_lockObj)
            {
                // 获取可用缓冲区
                uint buffer;
                // The pool runs dry when more blocks are queued than have been played back; a
                // newly generated buffer is then used.
                if (!_availableBuffers.TryDequeue(out buffer))
                {
                    // 如果没有可用的，创建新的
                    buffer = _al.GenBuffer();
                }

                // 计算采样数
                int samplesInBuffer = pcmData.Length / _bytesPerSample;

                // 上传数据到缓冲区
                fixed (byte* pcmPtr = pcmData)
                {
                    // A sample here is one stereo frame of 4 bytes, so a 4096-byte block is
                    // uploaded as 1024 samples.
                    _al.BufferData(buffer, _format, pcmPtr,
                        pcmData.Length, _sampleRate);
                }

                // 将缓冲区加入队列
                _al.SourceQueueBuffers(_source, 1, &buffer);

                // 计算缓冲区的开始时间
                double bufferStartTime = _samplesQueued / (double)_sampleRate;

                // 记录入队信息
                _queuedBuffers.Enqueue((buffer, samplesInBuffer, bufferStartTime));
                _samplesQueued += samplesInBuffer;

                // 检查是否需要自动开始播放
                _al.GetSourceProperty(_source, GetSourceInteger.SourceState,
                    out int state);
                _al.GetSourceProperty(_source, GetSourceInteger.BuffersQueued,
                    out int queuedCount);

                // Playback is started only when the source is not already playing or paused, so a
                // running or paused source is never restarted mid-stream.
                if (state != (int)SourceState.Playing && state != (int)SourceState.Paused &&
                    queuedCount >= MIN_BUFFERS_QUEUED)
                {
                    _al.SourcePlay(_source);
                    _startTime = GetCurrentTime();
                    _isPlaying = true;
                }
            }
        }

        /// <summary>
        /// 更新缓冲区状态（由定时器调用）
        /// </summary>
        private void Update()
        {
            if (_disposed) return;

            lock (_lockObj)
            {
                // 检查已处理的缓冲区
                _al.GetSourceProperty(_source, GetSourceInteger.BuffersProcessed,
                    out int processedCount);

                // 逐个卸载已完成的缓冲区
                for (int i = 0; i < processedCount; i++)
                {
                    // OpenAL returns processed buffers oldest first, in the order they were
                    // queued, so each id should match the head of _queuedBuffers.
                    uint buffer = 0;
                    _al.SourceUnqueueBuffers(_source, 1, &buffer);

                    // 查找对应的样本信息
                    while (_queuedBuffers.TryPeek(out var bufferInfo) && bufferInfo.Buffer == buffer)
                    {
                        // Only a buffer found at the head is credited and returned to the pool.
                        _queuedBuffers.TryDequeue(out bufferInfo);
                        _samplesPlayed += bufferInfo.Samples;

                        // 归还缓冲区到可用池
                        _availableBuffers.Enqueue(buffer);
                    }
                }

                // 检查播放状态
                _al.GetSourceProperty(_source, GetSourceInteger.SourceState,
                    out int state);
                _al.GetSourceProperty(_source, GetSourceInteger.BuffersQueued,
                    out int queuedCount);

                // 如果缓冲区不足，继续播放
                if (_isPlaying && state != (int)SourceState.Playing &&
                    queuedCount > 0)
                {
                    // OpenAL stops a source that runs out of queued audio; if _isPlaying is still
                    // set and new buffers have arrived, playback restarts here. Pause clears
                    // _isPlaying, so this does not undo a pause.
                    _al.SourcePlay(_source);
                }
            }
        }

        /// <summary>
        /// 获取当前音频时钟（秒）
        /// </summary>
        public double CurrentAudioClock
        {
            get
            {
                if (_disposed) return 0;

                lock (_lockObj)
                {
                    // 方法1：使用OpenAL自带的采样偏移（最精确）
                    _al.GetSourceProperty(_source,
                        GetSourceInteger.SampleOffset, out int sampleOffset);

                    // 计算：已播放完的样本数 + 当前正在播放的偏移
                    long totalSamples = _samplesPlayed + sampleOffset;
                    // _samplesPlayed counts only buffers Update has unqueued, and the offset is
                    // measured from the first buffer still queued on the source. Example: ten
                    // finished 1024-sample buffers plus an offset of 512 give 10752 / 44100 ≈
                    // 0.244 s.
                    return totalSamples / (double)_sampleRate;
                }
            }
        }

        /// <summary>
        /// 获取当前系统时间（秒）
        /// </summary>
        private double GetCurrentTime()
        {
            // 使用高精度计时器
            return System.Diagnostics.Stopwatch.GetTimestamp() /
                                (double)System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// 暂停播放
        /// </summary>
        public void Pause()
        {
            if (_disposed) return;
            lock (_lockObj)
            {
                _al.SourcePause(_source);
                // Clearing _isPlaying keeps Update from restarting the source.
                _isPlaying = false;
            }
        }

        /// <summary>
        /// 继续播放
        /// </summary>
        public void Resume()
        {
            if (_disposed) return;
            lock (_lockObj)
            {
                _al.SourcePlay(_source);
                _isPlaying = true;
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Set before the timer is disposed, so an Update tick that starts afterwards returns
            // early.
            _disposed = true;

            // 停止定时器
            _updateTimer?.Dispose();

            lock (_lockObj)
            {
                // 停止播放
                if (_source != 0)
                {
                    _al.SourceStop(_source);

                    // 卸载所有队列的缓冲区
                    _al.GetSourceProperty(_source, GetSourceInteger.BuffersQueued,
                        out int queuedCount);
                    if (queuedCount > 0)
                    {
                        // Stopping marks every queued buffer as processed, which lets all of them
                        // be unqueued in one call.
                        uint* bufferIds = stackalloc uint[queuedCount];
                        _al.SourceUnqueueBuffers(_source, queuedCount, bufferIds);
                        // 不需要明确删除，下面会删除所有缓冲区
                    }

                    // 删除音源
                    _al.DeleteSource(_source);
                }

                // 删除所有缓冲区
                while (_availableBuffers.TryDequeue(out uint buffer))
                {
                    _al.DeleteBuffer(buffer);
                }

                // Buffers still listed as queued never returned to the pool, so they are deleted
                // here.
                while (_queuedBuffers.TryDequeue(out var bufferInfo))
                {
                    _al.DeleteBuffer(bufferInfo.Buffer);
                }

                // 关闭上下文和设备
                if (_context != null)
                {
                    // The context is released as current before it is destroyed.
                    _alc.MakeContextCurrent(null);
                    _alc.DestroyContext(_context);
                }

                if (_device != null)
                {
                    _alc.CloseDevice(_device);
                }
            }
        }
    }
}
