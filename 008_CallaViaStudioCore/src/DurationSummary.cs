/*
 * Immutable value holding a sample count plus median, 99th-percentile, maximum and mean durations
 * in milliseconds.
 */
namespace CallaVia.Studio.Core;

public readonly record struct DurationSummary(
    long Count,
    double P50Ms,
    double P99Ms,
    double MaxMs,
    double MeanMs);
