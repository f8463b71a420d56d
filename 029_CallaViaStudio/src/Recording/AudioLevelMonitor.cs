/*
 * Turns blocks of audio samples into a 0–1 meter level on a 60 dB scale. It also keeps a held peak
 * that drops to zero once 1.5 s pass without a new maximum, and raises LevelUpdated with every new
 * level. The byte overload decodes 16-bit little-endian PCM and passes it to the float overload,
 * so both inputs share one computation. The current level, peak and peak time are read and written
 * only under _lock, so readers on other threads see a consistent pair. The event is raised after
 * the lock is released.
 */
using System;

namespace CallaVia.Studio.Recording
{
    /// <summary>
    /// Монитор уровня аудиосигнала с пиковыми индикаторами
    /// </summary>
    public class AudioLevelMonitor
    {
        private double _currentLevel;
        private double _peakLevel;
        /// <summary>
        /// Time of the last new maximum. It is only set when a sample block raises the peak or when
        /// Reset runs.
        /// </summary>
        private DateTime _lastPeakTime;
        private readonly object _lock = new();

        /// <summary>
        /// Уровень аудиосигнала (0.0 - 1.0)
        /// </summary>
        public double CurrentLevel
        {
            get { lock (_lock) { return _currentLevel; } }
        }

        /// <summary>
        /// Пиковый уровень (0.0 - 1.0)
        /// </summary>
        public double PeakLevel
        {
            get
            {
                lock (_lock)
                {
                    // Сбрасываем пиковый уровень через 1.5 секунды
                    if ((DateTime.UtcNow - _lastPeakTime).TotalSeconds > 1.5)
                    {
                        // The reset happens inside the getter, so reading PeakLevel changes state.
                        // A peak is held until the first read that comes more than 1.5 s after it
                        // was set.
                        _peakLevel = 0;
                    }
                    return _peakLevel;
                }
            }
        }

        /// <summary>
        /// Событие об обновлении уровня
        /// </summary>
        public event Action<double>? LevelUpdated;

        /// <summary>
        /// Обработать семплы аудио
        /// </summary>
        public void ProcessSamples(float[] samples)
        {
            // Null or empty input leaves level and peak unchanged and raises no event.
            if (samples == null || samples.Length == 0)
                return;

            // Вычисляем RMS (Root Mean Square) - действующее значение сигнала
            double sum = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                sum += samples[i] * samples[i];
            }
            // Example: a full-scale square wave of ±1.0 squares to 1 for every sample, so rms = 1.
            double rms = Math.Sqrt(sum / samples.Length);

            // Конвертируем в децибелы и нормализуем
            // 0 дБ = 1.0, -60 дБ = 0.0
            double db = 20 * Math.Log10(Math.Max(rms, 0.00001));
            // Example: rms 0.1 gives db = −20 and level = (−20+60)/60 ≈ 0.667, while rms 1 gives
            // 1. Anything at or below −60 dB (rms ≤ 0.001) gives 0. The 0.00001 floor keeps Log10
            // off zero (−100 dB), and the clamp maps that to 0.
            double normalizedLevel = Math.Clamp((db + 60) / 60, 0, 1);

            lock (_lock)
            {
                _currentLevel = normalizedLevel;

                // Обновляем пиковый уровень
                if (normalizedLevel > _peakLevel)
                {
                    // The peak only rises here. It falls only through the PeakLevel timeout or
                    // Reset, and the time is refreshed only on a new maximum.
                    _peakLevel = normalizedLevel;
                    _lastPeakTime = DateTime.UtcNow;
                }
            }

            // Handlers run on the caller's thread with the lock already released.
            LevelUpdated?.Invoke(normalizedLevel);
        }

        /// <summary>
        /// Обработать семплы аудио в формате byte[]
        /// </summary>
        public void ProcessSamples(byte[] samples)
        {
            // Fewer than two bytes is less than one 16-bit sample. An odd trailing byte is dropped
            // by the integer division below.
            if (samples == null || samples.Length < 2)
                return;

            // Конвертируем byte[] в float[]
            int floatCount = samples.Length / 2;
            float[] floatSamples = new float[floatCount];

            for (int i = 0; i < floatCount; i++)
            {
                // Целочисленные семплы к float (-1.0 до 1.0)
                short sample = (short)((samples[i * 2]) | (samples[i * 2 + 1] << 8));
                // The low byte comes first. For example, bytes 0x00,0x80 give short −32768 and
                // −1.0, and bytes 0xFF,0x7F give 32767 and about 0.99997.
                floatSamples[i] = sample / 32768f;
            }

            ProcessSamples(floatSamples);
        }

        /// <summary>
        /// Получить цвет для индикатора уровня
        /// </summary>
        public static (byte r, byte g, byte b) GetLevelColor(double level)
        {
            // Below 0.5, red rises from 0 toward 255 with green at full. From 0.5 to 0.8, green
            // falls from 255 toward 0. At 0.8 and above the colour is pure red. Example: level
            // 0.65 gives g = (1 − 0.5)·255 = 127.5, which is cast to 127.
            if (level < 0.5)
            {
                // Зелёный
                byte g = 255;
                return ((byte)(level * 2 * 255), g, (byte)0);
            }
            else if (level < 0.8)
            {
                // Жёлтый
                int r = 255;
                byte g = (byte)((1 - (level - 0.5) / 0.3) * 255);
                return ((byte)r, g, (byte)0);
            }
            else
            {
                // Красный
                return (255, 0, 0);
            }
        }

        /// <summary>
        /// Сбросить индикаторы
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _currentLevel = 0;
                _peakLevel = 0;
                _lastPeakTime = DateTime.UtcNow;
            }
        }
    }
}
