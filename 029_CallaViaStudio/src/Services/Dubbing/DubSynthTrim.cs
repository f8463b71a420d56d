namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Тримминг тишины вокруг речи в синтезированных сэмплах: ищутся первый и
/// последний сэмпл, чья амплитуда выше адаптивного порога, и отрезок между ними
/// расширяется на <see cref="GuardMs"/> влево и вправо.
/// </summary>
internal static class DubSynthTrim
{
    /// <summary>Абсолютный пол порога: ниже него сэмпл всегда считается тишиной.</summary>
    private const float AbsoluteFloor = 0.001f;

    /// <summary>Доля пика сегмента, выше которой сэмпл считается фактической
    /// речью.</summary>
    private const float PeakRatio = 0.02f;

    /// <summary>Оставляемый запас до/после первого/последнего сэмпла над порогом —
    /// 20 мс, не убить тихий хвост плавного затухания.</summary>
    private const int GuardMs = 20;

    /// <summary>Возвращает (смещение первого сэмпла, длина) отрезка с речью.
    /// Сегмент сплошь тих (или пуст, или частота некорректна): длина 0.</summary>
    public static (int Offset, int Length) FindSpeech(ReadOnlySpan<float> samples, int sampleRate)
    {
        // A non-positive rate is treated like silence rather than an error.
        if (samples.IsEmpty || sampleRate <= 0)
            return (0, 0);

        float peak = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float a = Math.Abs(samples[i]);
            if (a > peak) peak = a;
        }
        // A peak of 0.5 gives a threshold of 0.01. With a peak of 0.03, 0.03 * 0.02 = 0.0006 is
        // below the floor, so 0.001 is used instead.
        float threshold = Math.Max(AbsoluteFloor, peak * PeakRatio);

        int start = 0;
        while (start < samples.Length && Math.Abs(samples[start]) < threshold)
            start++;
        if (start == samples.Length)
            return (0, 0); // весь сегмент ниже порога — фронта нет

        int end = samples.Length - 1;
        // The condition end > start keeps end >= start, so the length is at least 1 once a loud
        // sample exists. A single loud sample yields just that sample plus the guard on both
        // sides.
        while (end > start && Math.Abs(samples[end]) < threshold)
            end--;

        // At 48000 Hz the guard is 20 * 48000 / 1000 = 960 samples.
        int guard = Math.Max(0, GuardMs * sampleRate / 1000);
        int from = Math.Max(0, start - guard);
        int to = Math.Min(samples.Length - 1, end + guard);
        // Both edges are clamped to the buffer. With start 100, end 5000, guard 960 and 10000
        // samples, the result is (0, 5961).
        return (from, to - from + 1);
    }

    /// <summary>Обрезает тишину по краям; для полностью беззвучного сегмента
    /// возвращает пустой массив, а если обрезать нечего — сам
    /// <paramref name="samples"/>.</summary>
    public static float[] Trim(float[] samples, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var (offset, length) = FindSpeech(samples, sampleRate);
        if (length == 0)
            return [];
        // When nothing is trimmed, the same array instance is returned, so changes to the result
        // also change the input.
        if (offset == 0 && length == samples.Length)
            return samples;
        var result = new float[length];
        Array.Copy(samples, offset, result, 0, length);
        return result;
    }
}
