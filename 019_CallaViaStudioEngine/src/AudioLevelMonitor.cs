using System.Threading;
namespace CallaVia.Studio.Engine;
    /// <summary>
    /// Audio level monitor
    /// </summary>
    public class AudioLevelMonitor
    {
        /// <summary>
        /// One lock guards current level, peak and peak time, so readers never see a peak without
        /// its matching timestamp.
        /// </summary>
        private readonly Lock _lock = new();
        private double _currentLevel;
        private double _peakLevel;
        private DateTime _lastPeakTime;

        public event Action<double>? LevelUpdated;

        public double CurrentLevel { get { lock (_lock) { return _currentLevel; } } }
        /// <summary>
        /// Reading the peak can reset it, so this getter changes state; a peak set more than 1.5s
        /// ago reads as 0.
        /// </summary>
        public double PeakLevel { get
            {
                lock (_lock)
                {
                    // Peak lapses 1.5s after it was set so the meter doesn't
                    // stay frozen on a single value and the UI bar can fully drop.
                    if ((DateTime.UtcNow - _lastPeakTime).TotalSeconds > 1.5)
                        _peakLevel = 0;
                    return _peakLevel;
                }
            }
        }

        /// <summary>
        /// Process audio sample data
        /// </summary>
        public void ProcessSamples(float[] samples)
        {
            if (samples == null || samples.Length == 0) return;
            // The cast picks the span overload; without it the call would resolve back to this
            // array overload.
            ProcessSamples((ReadOnlySpan<float>)samples.AsSpan());
        }

        /// <summary>
        /// Process audio sample data without requiring heap allocations from callers.
        /// </summary>
        public void ProcessSamples(ReadOnlySpan<float> samples)
        {
            // An empty span returns early, which also keeps the RMS division below from dividing
            // by zero.
            if (samples.IsEmpty) return;

            // Calculate RMS
            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                sum += samples[i] * samples[i];
            }
            // RMS over the whole buffer; e.g. a full-scale square wave of ±1 gives rms 1, a
            // constant 0.5 gives 0.5.
            double rms = Math.Sqrt(sum / samples.Length);

            // Convert to dB (0 to 1 range, clamped)
            double db = 20 * Math.Log10(Math.Max(rms, 0.00001)); // Avoid log(0)
            // Maps -60 dB..0 dB linearly onto 0..1; e.g. rms 0.1 is -20 dB, giving (−20+60)/60 ≈
            // 0.667.
            double normalized = Math.Clamp((db + 60) / 60, 0, 1); // -60dB to 0dB

            lock (_lock)
            {
                _currentLevel = normalized;
                // The peak only rises here; it falls only through the 1.5s lapse in PeakLevel or
                // through Reset.
                if (normalized > _peakLevel)
                {
                    _peakLevel = normalized;
                    _lastPeakTime = DateTime.UtcNow;
                }
            }

            // Raised outside the lock so handlers that read CurrentLevel or PeakLevel cannot
            // deadlock against it.
            LevelUpdated?.Invoke(normalized);
        }

        /// <summary>
        /// Process audio byte data (PCM)
        /// </summary>
        public void ProcessSamples(byte[] samples)
        {
            // Fewer than 2 bytes cannot hold one 16-bit sample; an odd trailing byte is ignored by
            // the division below.
            if (samples == null || samples.Length < 2) return;
            
            // Assume 16-bit PCM
            int sampleCount = samples.Length / 2;
            var floatSamples = new float[sampleCount];
            
            for (int i = 0; i < sampleCount; i++)
            {
                // Little-endian: low byte first, high byte shifted; the short cast restores the
                // sign, e.g. 0x00,0x80 gives -32768.
                short sample = (short)(samples[i * 2] | (samples[i * 2 + 1] << 8));
                // Dividing by 32768 maps -32768..32767 into -1.0..just under 1.0.
                floatSamples[i] = sample / 32768f;
            }
            
            ProcessSamples(floatSamples);
        }

        /// <summary>
        /// Get color for level indicator (green → yellow → red)
        /// </summary>
        public static (byte R, byte G, byte B) GetLevelColor(double level)
        {
            // Green (0-50%) → Yellow (50-80%) → Red (80-100%)
            if (level < 0.5)
            {
                // Green to Yellow
                byte r = (byte)(level * 2 * 255);
                byte g = 255;
                byte b = 0;
                return (r, g, b);
            }
            else if (level < 0.8)
            {
                // Yellow to Red
                byte r = 255;
                // Green falls from 255 at level 0.5 to 0 at 0.8; e.g. level 0.65 gives g = 127.
                byte g = (byte)((1 - (level - 0.5) / 0.3) * 255);
                byte b = 0;
                return (r, g, b);
            }
            else
            {
                // Red
                return (255, 0, 0);
            }
        }

        /// <summary>
        /// Reset levels
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _currentLevel = 0;
                _peakLevel = 0;
                // Stamping the time now means a fresh peak starts its 1.5s window from this reset.
                _lastPeakTime = DateTime.UtcNow;
            }
        }
    }
