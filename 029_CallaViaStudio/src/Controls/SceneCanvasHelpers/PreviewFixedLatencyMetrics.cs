/*
 * Records latency samples from any number of threads without locks and summarizes them as average,
 * percentiles and max in milliseconds. Record places each tick count in a fixed 250 µs histogram
 * bucket and updates the shared sample count, tick total and max with interlocked operations.
 * Snapshot reads those counters one at a time and scans the buckets for each percentile, so the
 * numbers in one snapshot are not taken atomically together.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal readonly record struct PreviewFixedLatencyMetricsSnapshot(
    long Samples,
    double AverageMilliseconds,
    double P50Milliseconds,
    double P95Milliseconds,
    double P99Milliseconds,
    double MaxMilliseconds);

internal sealed class PreviewFixedLatencyMetrics
{
    /// <summary>
    /// 20,001 buckets of 250 µs cover 0 to 5,000 ms, and the last bucket also collects every sample
    /// at or beyond 5,000 ms.
    /// </summary>
    private const int BucketWidthMicroseconds = 250;
    private const int BucketCount = 20_000 + 1;

    private readonly long _timestampFrequency;
    private long _samples;
    private long _totalTicks;
    private long _maxTicks;
    private readonly long[] _buckets = new long[BucketCount];

    internal PreviewFixedLatencyMetrics(long timestampFrequency)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampFrequency);
        _timestampFrequency = timestampFrequency;
    }

    internal void Record(long elapsedTicks)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(elapsedTicks);
        // Widening to UInt128 keeps ticks × 1,000,000 from overflowing; with a 10,000,000 Hz
        // clock, 12,345 ticks gives 12,345,000,000 / 2,500,000,000 = 4, the bucket for 1.00–1.25
        // ms.
        var numerator = (UInt128)(ulong)elapsedTicks * 1_000_000u;
        var denominator = (UInt128)(ulong)_timestampFrequency * BucketWidthMicroseconds;
        var quotient = numerator / denominator;
        var bucket = quotient >= BucketCount - 1u ? BucketCount - 1 : (int)quotient;

        Interlocked.Increment(ref _buckets[bucket]);
        AddTotalTicksSaturating(elapsedTicks);
        Interlocked.Increment(ref _samples);
        // The compare-exchange is retried only while this sample still exceeds the max that
        // another thread installed.
        var observedMax = Volatile.Read(ref _maxTicks);
        while (elapsedTicks > observedMax)
        {
            var previous = Interlocked.CompareExchange(ref _maxTicks, elapsedTicks, observedMax);
            if (previous == observedMax)
            {
                break;
            }

            observedMax = previous;
        }
    }

    private void AddTotalTicksSaturating(long elapsedTicks)
    {
        var current = Volatile.Read(ref _totalTicks);
        while (true)
        {
            // The total stops at long.MaxValue instead of wrapping to a negative average.
            var next = current > long.MaxValue - elapsedTicks
                ? long.MaxValue
                : current + elapsedTicks;
            var previous = Interlocked.CompareExchange(ref _totalTicks, next, current);
            if (previous == current)
            {
                break;
            }

            current = previous;
        }
    }

    internal PreviewFixedLatencyMetricsSnapshot Snapshot()
    {
        var samples = Volatile.Read(ref _samples);
        if (samples == 0)
        {
            // With no samples, every field of the snapshot is zero.
            return default;
        }

        var totalTicks = Volatile.Read(ref _totalTicks);
        var maxTicks = Volatile.Read(ref _maxTicks);
        return new PreviewFixedLatencyMetricsSnapshot(
            samples,
            totalTicks * 1000.0 / _timestampFrequency / samples,
            PercentileMilliseconds(samples, 50),
            PercentileMilliseconds(samples, 95),
            PercentileMilliseconds(samples, 99),
            maxTicks * 1000.0 / _timestampFrequency);
    }

    private double PercentileMilliseconds(long samples, int percentile)
    {
        // The threshold is the rank samples × percentile / 100, rounded up; 10 samples at p95
        // gives (950 + 99) / 100 = 10.
        var threshold = checked(samples * percentile + 99L) / 100L;
        var seen = 0L;
        for (var i = 0; i < BucketCount; i++)
        {
            seen += Volatile.Read(ref _buckets[i]);
            if (seen >= threshold)
            {
                // A percentile is reported as the upper edge of its bucket, so bucket 4 reports
                // 1.25 ms.
                return (i + 1) * (double)BucketWidthMicroseconds / 1000.0;
            }
        }

        // This equals the upper edge of the last bucket, (20,000 + 1) × 0.25 ms.
        return 5_000.25;
    }
}
