/*
 * Plays 16-bit stereo PCM through an SDL2 audio device fed from a 64 KB byte ring buffer.
 * Producers call EnqueueSamples, which blocks while the ring lacks room. SDL's callback thread
 * copies out whatever is buffered and pulses the shared lock to wake the producers. The reported
 * clock is a MasterClock driven by Start, Pause, Resume and Stop together with the device, so it
 * tracks elapsed wall time rather than bytes consumed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Silk.NET.SDL;
using Silk.NET.Core.Native;
using static Silk.NET.SDL.Sdl;
using CallaVia.Studio.MediaPlayer.FFmpeg.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    /// <summary>
    /// SDL2 音频播放器（Silk.NET 实现）
    /// </summary>
    public unsafe class SDL2AudioPlayer : IDisposable, IAudioPlayer
    {
        // 配置 - 使用环形缓冲
        private const int RingBufferSize = 65536; // 64KB 环形缓冲
        /// <summary>
        /// The bytes from _readPos up to _writePos are queued audio. The writer advances _writePos
        /// and the callback advances _readPos, both modulo RingBufferSize.
        /// </summary>
        private readonly byte[] _ringBuffer;
        private int _writePos = 0;
        private int _readPos = 0;

        // SDL2 资源
        private uint _deviceId;
        private AudioSpec _obtainedSpec;
        private bool _initialized = false;
        private bool _disposed = false;

        // 线程同步
        private readonly object _lock = new object();

        // Silk.NET SDL2 引用
        private readonly Sdl _sdl;

        // GCHandle 用于静态回调
        private GCHandle _gcHandle;

        // 时钟：使用 MasterClock
        private readonly MasterClock _masterClock;
        private bool _isPlaying = false;
        private bool _isPaused = false;

        // 对外接口保持兼容
        public double CurrentAudioClock => _masterClock.CurrentTime;
        public bool IsPlaying => _masterClock.IsPlaying;
        /// <summary>
        /// One stereo S16 sample frame is 4 bytes, so 8192 buffered bytes report 2048.
        /// </summary>
        public int QueuedSamples => GetAvailableBytes() / 4; // 4 bytes per sample for stereo 16-bit

        /// <summary>
        /// 创建 SDL2 音频播放器
        /// </summary>
        public SDL2AudioPlayer()
        {
            _ringBuffer = new byte[RingBufferSize];
            // Replaces the object created by the field initializer; a readonly field may be
            // reassigned inside the constructor.
            _lock = new object();
            _masterClock = new MasterClock();

            try
            {
                _sdl = Sdl.GetApi();

                // 初始化 SDL2 音频子系统
                if (_sdl.Init(Sdl.InitAudio) < 0)
                {
                    throw new Exception("SDL_Init failed: " + _sdl.GetErrorS());
                }

                // 创建音频规格
                var desired = default(AudioSpec);
                desired.Freq = 44100;
                desired.Format = 0x8010; // AUDIO_S16LSB
                desired.Channels = 2;
                // Samples is the callback size in sample frames, so with this format each callback
                // asks for 1024 × 2 × 2 = 4096 bytes.
                desired.Samples = 1024;
                desired.Callback = new PfnAudioCallback(AudioCallbackStatic); // 使用静态方法

                // 使用 GCHandle 固定 this
                _gcHandle = GCHandle.Alloc(this);
                // The GCHandle keeps this player reachable and turns it into a pointer that SDL
                // passes back unchanged to the static callback, which resolves it with
                // GCHandle.FromIntPtr.
                desired.Userdata = (void*)GCHandle.ToIntPtr(_gcHandle);

                // 打开音频设备
                var obtained = _obtainedSpec;
                // Passing 0 for the allowed changes asks SDL to keep the desired format and
                // convert to the hardware format itself.
                _deviceId = _sdl.OpenAudioDevice(null, 0, &desired, &obtained, 0);

                if (_deviceId == 0)
                {
                    throw _sdl.GetErrorAsException() ?? new Exception();
                }

                _initialized = true;

                // The device is unpaused right away; until Start sets _isPlaying, the callback
                // writes silence.
                _sdl.PauseAudioDevice(_deviceId, 0);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// 静态 SDL2 音频回调（使用 AudioCallback 委托签名）
        /// </summary>
        private static void AudioCallbackStatic(void* userdata, byte* stream, int len)
        {
            try
            {
                var gcHandle = GCHandle.FromIntPtr((IntPtr)userdata);
                if (gcHandle.IsAllocated)
                {
                    // Exceptions are swallowed here because this runs on SDL's native audio
                    // thread, which has no managed caller to handle them.
                    var player = gcHandle.Target as SDL2AudioPlayer;
                    if (player != null && !player._disposed)
                    {
                        player.AudioCallback(stream, len);
                    }
                }
            }
            catch
            {
                // 忽略所有异常
            }
        }

        /// <summary>
        /// SDL2 音频回调（实际实现）
        /// </summary>
        private void AudioCallback(byte* stream, int len)
        {
            // The whole stream is zeroed first, so any part not filled from the ring, or all of it
            // while stopped, plays as silence.
            lock (_lock)
            {
                // 清零
                _sdl.Memset(stream, 0, (nuint)len);

                if (!_isPlaying)
                {
                    return;
                }

                int available = GetAvailableBytes();
                // When the ring holds less than requested, the tail stays zero: with len 4096 and
                // 1000 bytes buffered, 3096 bytes are silence.
                int toCopy = Math.Min(len, available);

                // Bytes are copied one at a time with _readPos wrapping at the ring end. The pulse
                // that follows wakes a producer blocked in EnqueueSamples so it rechecks the free
                // space.
                for (int i = 0; i < toCopy; i++)
                {
                    stream[i] = _ringBuffer[_readPos];
                    _readPos = (_readPos + 1) % RingBufferSize;
                }

                // 通知 Producer 有空间
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// 添加解码后的 PCM 数据
        /// </summary>
        public void EnqueueSamples(byte[] data)
        {
            if (_disposed || !_initialized || data == null || data.Length == 0)
                return;

            // Each block must fit in the 65535 free bytes of an empty ring; a longer block keeps
            // the wait loop running until the player is disposed. The 1 ms timeout makes the loop
            // recheck even without a pulse.
            lock (_lock)
            {
                // 满则等待
                while (GetSpaceAvailable() < data.Length && !_disposed && _initialized)
                {
                    Monitor.Wait(_lock, 1);
                }

                if (_disposed) return;

                for (int i = 0; i < data.Length; i++)
                {
                    _ringBuffer[_writePos] = data[i];
                    _writePos = (_writePos + 1) % RingBufferSize;
                }

                // ✅ 自动启动：第一次送数据触发
                if (!_isPlaying && !_isPaused && GetAvailableBytes() >= 8192)
                {
                    // This runs once at least 8192 bytes are buffered, which is 2048 stereo frames
                    // or about 46 ms at 44100 Hz. _isPaused keeps it from undoing an explicit
                    // Pause. Start re-enters the lock already held.
                    Start();
                }
            }
        }

        /// <summary>
        /// 启动播放
        /// </summary>
        public void Start()
        {
            if (_disposed || !_initialized) return;

            lock (_lock)
            {
                _isPlaying = true;
                _isPaused = false;
                _masterClock.Start();
                // Unpausing the device matters after Pause or Stop has paused it.
                _sdl.PauseAudioDevice(_deviceId, 0);
            }
        }

        /// <summary>
        /// 暂停播放
        /// </summary>
        public void Pause()
        {
            if (_disposed || !_initialized) return;

            lock (_lock)
            {
                _isPlaying = false;
                _isPaused = true;
                _masterClock.Pause();
                _sdl.PauseAudioDevice(_deviceId, 1);
            }
        }

        /// <summary>
        /// 恢复播放
        /// </summary>
        public void Resume()
        {
            if (_disposed || !_initialized) return;

            lock (_lock)
            {
                _isPlaying = true;
                _isPaused = false;
                _masterClock.Resume();
                _sdl.PauseAudioDevice(_deviceId, 0);
            }
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public void Stop()
        {
            if (_disposed || !_initialized) return;

            lock (_lock)
            {
                _isPlaying = false;
                _isPaused = false;
                _masterClock.Reset();

                _sdl.PauseAudioDevice(_deviceId, 1);

                // Resetting both positions discards all buffered audio.
                _writePos = 0;
                _readPos = 0;
            }
        }

        /// <summary>
        /// 获取可用数据量
        /// </summary>
        private int GetAvailableBytes()
        {
            // When the writer has wrapped past the end, the queued bytes run from _readPos to the
            // end plus 0 to _writePos. With _readPos 65000 and _writePos 100 that is 536 + 100 =
            // 636.
            if (_writePos < _readPos)
            {
                return (RingBufferSize - _readPos) + _writePos;
            }
            return _writePos - _readPos;
        }

        /// <summary>
        /// 获取剩余空间
        /// </summary>
        private int GetSpaceAvailable()
        {
            // One byte is kept free so a full ring, with the writer just behind the reader,
            // differs from an empty one with equal positions.
            return RingBufferSize - GetAvailableBytes() - 1;
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            lock (_lock)
            {
                // Setting the flags under the lock makes a waiting EnqueueSamples leave its loop
                // and makes the static callback skip this player.
                _disposed = true;
                _initialized = false;
                _isPlaying = false;
            }

            if (_deviceId != 0)
            {
                _sdl.PauseAudioDevice(_deviceId, 1);
                _sdl.CloseAudioDevice(_deviceId);
                _deviceId = 0;
            }

            if (_gcHandle.IsAllocated)
            {
                _gcHandle.Free();
            }

            _sdl.QuitSubSystem(Sdl.InitAudio);
            _sdl.Dispose();
        }
    }
}
