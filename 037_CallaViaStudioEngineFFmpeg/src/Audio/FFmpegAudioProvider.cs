using System;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Providers;

namespace CallaVia.Studio.Engine.FFmpeg.Audio
{
    /// <summary>
    /// Named-device audio source that captures through FFmpeg and buffers the captured samples.
    /// </summary>
    public sealed class FFmpegAudioProvider : IAudioProvider
    {
        private readonly FFmpegAudioCaptureSource _source;
        private readonly DesktopAudioProvider _buffer;
        private volatile bool _disposed;

        /// <summary>
        /// Gets whether live audio data is currently available.
        /// </summary>
        public bool IsActive => !_disposed && _source.IsCapturing && _buffer.IsActive;
        /// <summary>
        /// Gets the active native audio device name.
        /// </summary>
        public string DeviceName => _source.DeviceName;
        /// <summary>
        /// Gets or sets linear audio gain.
        /// </summary>
        public double Volume { get => _source.Volume; set => _source.Volume = value; }

        /// <summary>
        /// Initializes a native audio source for the selected FFmpeg input device.
        /// </summary>
        public FFmpegAudioProvider(string deviceName, double volume = 1.0, double bufferSeconds = 2.0)
        {
            _source = new FFmpegAudioCaptureSource(deviceName, volume);
            // The buffer is fixed at 48 kHz stereo, and OnSamplesReady relies on that two-channel
            // layout when it sizes each write.
            _buffer = new DesktopAudioProvider(48_000, 2, bufferSeconds);
        }

        /// <summary>
        /// Starts FFmpeg audio capture and subscribes to its buffer writes.
        /// </summary>
        public void Start()
        {
            if (_disposed) return;
            // The handler is attached before capture begins, so no early samples are missed.
            // Calling Start twice attaches it twice.
            _source.SamplesReady += OnSamplesReady;
            _source.Start();
        }

        /// <summary>
        /// Stops FFmpeg audio capture.
        /// </summary>
        public void Stop()
        {
            // Detaching comes first, so no samples reach the buffer while capture shuts down.
            _source.SamplesReady -= OnSamplesReady;
            _source.Stop();
        }

        private void OnSamplesReady(float[] samples, int sampleCount)
        {
            // Each frame holds two interleaved floats, one per stereo channel, so 480 frames cover
            // 960 floats of the array.
            var floats = sampleCount * 2;
            // An empty or negative count, or a count larger than the array holds, is dropped whole
            // instead of being cut down.
            if (floats <= 0 || floats > samples.Length) return;
            _buffer.WriteSamples(samples.AsSpan(0, floats));
        }

        /// <summary>
        /// Reads buffered audio samples.
        /// </summary>
        public int ReadSamples(Span<float> buffer, int sampleRate, int channels) => _buffer.ReadSamples(buffer, sampleRate, channels);
        /// <summary>
        /// Flushes captured but unconsumed audio.
        /// </summary>
        public void Flush() => _buffer.Flush();

        /// <summary>
        /// Stops capture and releases native audio resources.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before Stop, so IsActive reports false during teardown and a late
            // Start returns early.
            _disposed = true;
            Stop();
            // Only the capture source is disposed here. The buffer gets no separate release call.
            _source.Dispose();
        }
    }
}
