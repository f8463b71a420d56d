/*
 * Pairs a count with p50, p99, max and mean figures; each may be null.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record PublishedEngineDurationSummary(
    long? Count,
    double? P50Ms,
    double? P99Ms,
    double? MaxMs,
    double? MeanMs);
