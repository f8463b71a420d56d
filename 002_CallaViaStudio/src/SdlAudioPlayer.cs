using System;
using SDL2;

namespace CallaVia.Studio
{
    /// <summary>
    /// Plays PCM through an SDL2 device fed from a fixed 64 KB byte ring; producers write under a
    /// lock and the SDL audio thread reads under the same lock.
    /// </summary>
    public class SdlAudioPlayer : IDisposable
    {
        // SDL2 audio device and format configuration
        private const int RingBufferSize = 65536; // 64 KB ring buffer size
        private byte[] _ringBuffer = new byte[RingBufferSize];
        private int _writePos = 0;
        private int _readPos = 0;
        private readonly object _lock = new object();
        private uint _deviceId;
        private SDL.SDL_AudioSpec _obtainedSpec;
        private bool _initialized = false;
        private SDL.SDL_AudioCallback _callback;

        public SdlAudioPlayer()
        {
            // Initialize SDL audio subsystem
            if (SDL.SDL_Init(SDL.SDL_INIT_AUDIO) < 0)
            {
                throw new Exception("SDL_Init failed: " + SDL.SDL_GetError());
            }

            // Set up desired audio format: 44.1kHz, 16-bit signed, stereo, 512 sample buffer
            var desiredSpec = new SDL.SDL_AudioSpec
            {
                freq = 44100,      // 44.1 kHz sample rate
                format = SDL.AUDIO_S16, // 16-bit signed samples (native endianness)
                channels = 2,      // Stereo
                samples = 512,     // Buffer size of 512 frames (approx 11.6ms at 44.1 kHz)
                callback = _callback = AudioCallback
            };

            // The obtained spec may differ from the requested one, yet incoming bytes are copied
            // without conversion, so callers must already supply data in the format the device
            // actually opened with.
            _deviceId = SDL.SDL_OpenAudioDevice(null, 0, ref desiredSpec, out _obtainedSpec, 0);
            if (_deviceId == 0)
            {
                throw new Exception("SDL_OpenAudioDevice failed: " + SDL.SDL_GetError());
            }

            // Start playback (unpause device)
            SDL.SDL_PauseAudioDevice(_deviceId, 0);
            // Set only after the device opens, so EnqueueSamples ignores data whenever
            // construction failed or Dispose has run.
            _initialized = true;
        }

        /// <summary>
        /// Enqueue one frame of interleaved 16-bit PCM data (actually this adds data into the ring buffer).
        /// </summary>
        /// <param name="data">Raw interleaved 16-bit PCM bytes</param>
        public void EnqueueSamples(byte[] data)
        {
            // Null or empty input is dropped quietly rather than rejected.
            if (!_initialized || data == null || data.Length == 0)
                return;

            // Push samples into the ring buffer (with a lock to ensure thread safety).
            lock (_lock)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // One slot always stays empty so full and empty can be told apart: at most
                    // 65535 bytes are held, about 0.37 s of 44.1 kHz stereo 16-bit audio.
                    int next = (_writePos + 1) % RingBufferSize;
                    // On overflow the tail of this array is dropped and the bytes already written
                    // stay, so a frame can be cut off partway through.
                    if (next == _readPos)
                    {
                        // Write position caught up to read position => buffer is full, drop the rest of the data.
                        return;
                    }
                    _ringBuffer[_writePos] = data[i];
                    _writePos = next;
                }
            }
        }

        /// <summary>
        /// SDL audio callback that feeds audio data from the ring buffer into the provided stream buffer.
        /// This runs on an internal SDL audio thread when more audio is needed by the hardware.
        /// </summary>
        /// <param name="userdata">Pointer parameter (unused in this implementation).</param>
        /// <param name="stream">Pointer to the audio output buffer (unmanaged memory).</param>
        /// <param name="len">Length of the output buffer in bytes.</param>
        private unsafe void AudioCallback(IntPtr userdata, IntPtr stream, int len)
        {
            // Shares the lock with EnqueueSamples, so a long enqueue holds up the audio thread for
            // that long.
            lock (_lock)
            {
                // Wrap the SDL stream buffer as a Span<byte> for easy filling.
                Span<byte> outputBuffer = new Span<byte>((void*)stream, len);

                // Determine how many bytes are available to read from ring buffer.
                int available = GetAvailableBytes();
                // Underrun produces silence instead of stale ring data; SDL does not zero the
                // stream before the callback.
                if (available == 0)
                {
                    // No data available, fill the buffer with silence (0)
                    outputBuffer.Clear();
                    return;
                }

                // Copy from ring buffer to SDL output buffer as much as we have
                int toCopy = Math.Min(len, available);
                for (int i = 0; i < toCopy; i++)
                {
                    outputBuffer[i] = _ringBuffer[_readPos];
                    _readPos = (_readPos + 1) % RingBufferSize;
                }

                // If we didn't have enough data to fill the whole buffer, fill the rest with silence
                if (toCopy < len)
                {
                    // A partly filled buffer is padded with zeros up to len, so short data is
                    // heard as a gap, not as a repeat.
                    outputBuffer.Slice(toCopy).Clear();
                }
            }
        }

        /// <summary>
        /// Calculate how many bytes are available for reading in the ring buffer (i.e., written but not yet read).
        /// </summary>
        private int GetAvailableBytes()
        {
            // Equal positions mean empty; when the writer has wrapped, e.g. read 65000 and write
            // 100 gives 65536 - 65000 + 100 = 636 bytes.
            if (_writePos >= _readPos)
                return _writePos - _readPos;
            else
                return RingBufferSize - _readPos + _writePos;
        }

        public void Dispose()
        {
            if (_deviceId != 0)
            {
                SDL.SDL_CloseAudioDevice(_deviceId);
                _deviceId = 0;
            }
            // Shuts down the whole SDL audio subsystem, which also affects any other SDL audio
            // user in the process.
            SDL.SDL_QuitSubSystem(SDL.SDL_INIT_AUDIO);
            _initialized = false;
        }
        /// <summary>
        /// No work is needed here because SDL pulls data through its callback; kept so it can be
        /// swapped with OpenALAudioPlayer.
        /// </summary>
        public void Update()
        {
        }
    }
}
