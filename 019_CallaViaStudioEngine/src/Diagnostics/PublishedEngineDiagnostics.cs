/*
 * Captures a point-in-time snapshot of process-local engine metrics from static exporter gauges
 * and histograms. Each value is checked, and any value that is negative, non-finite or
 * unconfigured is published as null with its field name recorded. Capture checks scalar values
 * through local helpers that share two name builders. It then summarizes each histogram through
 * Summary, which appends prefixed names to the same invalid builder. Stopwatch timestamps bracket
 * the reads. The page record reports its snapshot as non-atomic and its producer freshness as
 * unknown, whatever its fields hold.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record OutputRuntimePublishedPage(
    long RegistryRevision,
    int Offset,
    int? TotalCount,
    int? NextOffset,
    bool Busy,
    bool StaleCursor,
    bool Truncated,
    bool MembershipChangedDuringRead,
    OutputRuntimePublishedObservation[] Outputs,
    long? TerminalSnapshotEvictions)
{
    /// <summary>
    /// Constant values, independent of the positional fields.
    /// </summary>
    internal bool SnapshotAtomic => false;
    internal string ProducerFreshness => "unknown";
}

/// <summary>Process-local engine metrics.</summary>
internal static class PublishedEngineMetrics
{
    internal static PublishedEngineMetricsSnapshot Capture(CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the reads and after the snapshot is built, so a
        // cancel during capture discards the finished result rather than stopping partway.
        cancellationToken.ThrowIfCancellationRequested();
        // Paired with wallEnd and Stopwatch.Frequency so a consumer can convert the tick
        // difference into the capture's duration.
        var wallStart = Stopwatch.GetTimestamp();
        var takenAt = DateTimeOffset.UtcNow;
        // Capacities are only initial sizes; the builders grow if more names are added.
        var invalid = ImmutableArray.CreateBuilder<string>(63);
        var unavailable = ImmutableArray.CreateBuilder<string>(3);
        int? Configuration(int value, string field)
        {
            // Zero means the setting is unavailable, not invalid. A width of 0 yields null with
            // "canvasWidth" in the unavailable list, while -1 falls through to Integer and lands
            // in the invalid list.
            if (value == 0) { unavailable.Add(field); return null; }
            return Integer(value, field);
        }

        int? Integer(int value, string field)
        {
            if (value >= 0) return value;
            invalid.Add(field);
            return null;
        }

        long? Count(long value, string field)
        {
            if (value >= 0) return value;
            invalid.Add(field);
            return null;
        }

        double? Duration(double value, string field)
        {
            // Rejects NaN, both infinities and negatives, so a NaN draw time publishes as null
            // with "lastDrawMs" marked invalid.
            if (double.IsFinite(value) && value >= 0) return value;
            invalid.Add(field);
            return null;
        }

        var width = Configuration(MetricsExporter.CanvasWidth, "canvasWidth");
        var height = Configuration(MetricsExporter.CanvasHeight, "canvasHeight");
        var fps = Configuration(MetricsExporter.CanvasFramesPerSecond, "canvasFramesPerSecond");
        var recordings = Integer(MetricsExporter.ActiveRecordingOutputs, "activeRecordingOutputs");
        var streams = Integer(MetricsExporter.ActiveStreamingOutputs, "activeStreamingOutputs");
        var sharedRecordings = Integer(MetricsExporter.SharedSurfaceRecordingOutputs, "sharedSurfaceRecordingOutputs");
        var sharedStreams = Integer(MetricsExporter.SharedSurfaceStreamingOutputs, "sharedSurfaceStreamingOutputs");
        var videoFrames = Count(MetricsExporter.TotalVideoFrames, "totalVideoFrames");
        var audioFrames = Count(MetricsExporter.TotalAudioFrames, "totalAudioFrames");
        var dropped = Count(MetricsExporter.DroppedFrames, "droppedFrames");
        var lagged = Count(MetricsExporter.LaggedFrames, "laggedFrames");
        var composite = Duration(MetricsExporter.LastCompositeMs, "lastCompositeMs");
        var draw = Duration(MetricsExporter.LastDrawMs, "lastDrawMs");
        var readback = Duration(MetricsExporter.LastReadbackMs, "lastReadbackMs");
        var encode = Duration(MetricsExporter.LastEncodeMs, "lastEncodeMs");
        var queue = Integer(MetricsExporter.EncoderQueueDepth, "encoderQueueDepth");
        var mapCount = Count(MetricsExporter.Nv12CpuReadbackMapCount, "nv12CpuReadbackMapCount");
        var mapBytes = Count(MetricsExporter.Nv12CpuReadbackBytes, "nv12CpuReadbackBytes");
        // Null when no GPU memory gauge is present. Otherwise the LUID is cast to ulong and
        // formatted as 16 zero-padded uppercase hex digits, so 255 becomes 0x00000000000000FF.
        var adapter = MemoryCacheGauges.GpuMemory is { } identity
            ? new PublishedGpuAdapterIdentity(
                "0x" + ((ulong)identity.AdapterLuid).ToString("X16", CultureInfo.InvariantCulture),
                identity.AdapterEpoch)
            : null;
        // Each summary records invalid entries under its prefix plus a suffix, for example
        // "histograms.programRender.p99Ms".
        var histograms = new PublishedEngineHistograms(
            Summary(MetricsExporter.ProgramRender.Summarize(), "histograms.programRender", invalid),
            Summary(MetricsExporter.ProjectionNativeRender.Summarize(), "histograms.projectionNativeRender", invalid),
            Summary(MetricsExporter.GpuOutputCompletionWait.Summarize(), "histograms.gpuOutputCompletionWait", invalid),
            Summary(MetricsExporter.GpuInputCompletionWait.Summarize(), "histograms.gpuInputCompletionWait", invalid),
            Summary(MetricsExporter.GpuDisplayCompletionWait.Summarize(), "histograms.gpuDisplayCompletionWait", invalid),
            Summary(MetricsExporter.GpuReadbackCopy.Summarize(), "histograms.gpuReadbackCopy", invalid),
            Summary(MetricsExporter.GpuReadbackMap.Summarize(), "histograms.gpuReadbackMap", invalid),
            Summary(MetricsExporter.GpuReadbackCpuCopy.Summarize(), "histograms.gpuReadbackCpuCopy", invalid),
            Summary(MetricsExporter.GpuReadbackUnmap.Summarize(), "histograms.gpuReadbackUnmap", invalid));
        // Frozen only after every histogram is summarized, because Summary appends to the same
        // builder.
        var invalidFields = invalid.ToImmutable();
        var unavailableFields = unavailable.ToImmutable();
        var wallEnd = Stopwatch.GetTimestamp();
        var result = new PublishedEngineMetricsSnapshot(
            Environment.ProcessId, takenAt, wallStart, wallEnd, Stopwatch.Frequency,
            width, height, fps, recordings, streams, sharedRecordings, sharedStreams,
            videoFrames, audioFrames, dropped, lagged, composite, draw, readback, encode,
            queue, mapCount, mapBytes, histograms, invalidFields, unavailableFields, adapter);
        // A cancel that arrives while the snapshot is being built is only observed here, after the
        // work is done.
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Applies the same finite, non-negative duration rule as Capture, but names each field by
    /// prefix and suffix.
    /// </summary>
    private static PublishedEngineDurationSummary Summary(DurationSummary source, string prefix,
        ImmutableArray<string>.Builder invalid)
    {
        double? Duration(double value, string suffix)
        {
            if (double.IsFinite(value) && value >= 0) return value;
            invalid.Add(prefix + suffix);
            return null;
        }

        // A negative count publishes as null and adds prefix plus ".count" to the invalid list.
        var count = source.Count >= 0 ? source.Count : (long?)null;
        if (source.Count < 0) invalid.Add(prefix + ".count");
        var p50 = Duration(source.P50Ms, ".p50Ms");
        var p99 = Duration(source.P99Ms, ".p99Ms");
        var max = Duration(source.MaxMs, ".maxMs");
        var mean = Duration(source.MeanMs, ".meanMs");
        // Percentiles are kept only when the count is valid and positive. A count of 0 nulls all
        // four durations, yet any invalid names already added for them stay in the list.
        return count is > 0
            ? new(count, p50, p99, max, mean)
            : new(count, null, null, null, null);
    }
}
