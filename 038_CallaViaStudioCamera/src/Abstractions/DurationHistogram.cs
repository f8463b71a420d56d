using System.Diagnostics;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Stopwatch-tick durations over the most recent Capacity samples; Summarize reports them in
/// milliseconds.
/// </summary>
internal sealed class DurationHistogram
{
    private const int Capacity = 1024;
    private readonly Lock _gate = new();
    private readonly long[] _samples = new long[Capacity];
    private long _recorded;

    public void Record(long elapsedTicks)
    {
        if (elapsedTicks < 0) return;
        lock (_gate)
        {
            _samples[_recorded % Capacity] = elapsedTicks;
            _recorded++;
        }
    }

    public DurationSummary Summarize()
    {
        long[] window;
        lock (_gate)
        {
            window = _samples[..(int)Math.Min(_recorded, Capacity)];
        }
        if (window.Length == 0) return default;

        Array.Sort(window);
        double ToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        long At(double quantile) => window[(int)Math.Ceiling(quantile * window.Length) - 1];
        return new DurationSummary(
            window.Length,
            ToMs(At(0.50)),
            ToMs(At(0.99)),
            ToMs(window[^1]),
            ToMs((long)window.Average()));
    }
}
