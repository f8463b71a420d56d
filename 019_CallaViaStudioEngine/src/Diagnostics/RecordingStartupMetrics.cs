/*
 * Collects startup timing for one recording attempt and exposes it as snapshots and JSON.
 * Milestone marks keep the first timestamp given. Render ticks and UI probes are aggregated only
 * while sampling is active, which ends on StopSampling, on Complete, or three seconds after sink
 * ready. Every member shares one lock. Snapshot reports milestone times as millisecond offsets
 * from the request timestamp, and WriteJson serializes a snapshot.
 */
using System.Text.Json;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Milestone offsets are null when the milestone was never marked; all other doubles are
/// milliseconds converted from nanosecond counters.
/// </summary>
internal readonly record struct RecordingStartupSnapshot(
    Guid AttemptId,
    string OutputPath,
    DateTimeOffset StartedUtc,
    long RequestTimestampNs,
    double? DurationStartedMs,
    double? SinkReadyMs,
    double? FirstAcceptedMs,
    long RenderTicks,
    double RendererWaitTotalMs,
    double RendererWaitMaxMs,
    double RenderTickMaxMs,
    long UiSamples,
    double UiLatencyMaxMs,
    double UiPendingAgeMs,
    bool SamplingStopped);

internal sealed class RecordingStartupMetrics
{
    /// <summary>
    /// Three seconds in nanoseconds; sampling expires this long after the sink-ready timestamp.
    /// </summary>
    internal const long ObservationWindowNs = 3_000_000_000L;
    private readonly System.Threading.Lock _sync = new();
    private readonly Guid _attemptId = Guid.NewGuid();
    private readonly string _outputPath;
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
    private readonly long _requestNs;
    /// <summary>
    /// Zero means not yet recorded, so a real timestamp of zero cannot be told apart from unset.
    /// </summary>
    private long _durationStartedNs, _sinkReadyNs, _firstAcceptedNs, _renderTicks;
    private long _waitTotalNs, _waitMaxNs, _tickMaxNs, _uiPendingNs, _uiSamples;
    private long _uiMaxNs, _samplingStoppedNs;
    private bool _complete;
    private bool _attached;
    private bool _failureRetained;

    internal RecordingStartupMetrics(string outputPath, long requestTimestampNs)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        // Zero is the unset sentinel and milestone offsets subtract this value, so it must be
        // positive.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(requestTimestampNs);
        _outputPath = outputPath;
        _requestNs = requestTimestampNs;
    }

    internal void MarkDurationStarted(long timestampNs)
    {
        using var _ = _sync.EnterScope();
        // The first mark wins, and marks after Complete are dropped.
        if (!_complete && _durationStartedNs == 0) _durationStartedNs = timestampNs;
    }

    internal void MarkAttached()
    {
        using var _ = _sync.EnterScope();
        _attached = true;
    }

    /// <summary>
    /// Yields a completed snapshot only once and only if MarkAttached never ran; any other call
    /// returns null.
    /// </summary>
    internal RecordingStartupSnapshot? TryRetainUnattachedFailure(long nowNs)
    {
        using var _ = _sync.EnterScope();
        if (_attached || _failureRetained) return null;
        _failureRetained = true;
        return Complete(nowNs);
    }

    internal void MarkSinkReady(long timestampNs)
    {
        using var _ = _sync.EnterScope();
        if (!_complete && _sinkReadyNs == 0) _sinkReadyNs = timestampNs;
    }

    internal void MarkFirstAccepted(long timestampNs)
    {
        // Lock-free early exit once set; the check is repeated under the lock so two racing
        // callers cannot both write.
        if (Volatile.Read(in _firstAcceptedNs) != 0) return;
        using var _ = _sync.EnterScope();
        if (!_complete && _firstAcceptedNs == 0) Volatile.Write(ref _firstAcceptedNs, timestampNs);
    }

    internal bool IsSampling(long nowNs) { using var _ = _sync.EnterScope(); return IsSamplingLocked(nowNs); }
    private bool IsSamplingLocked(long nowNs)
    {
        if (_samplingStoppedNs != 0) return false;
        // Example: sink ready at 10_000_000_000 and now at 14_000_000_000 is past the window, so
        // the stop is pinned to 13_000_000_000 rather than the later now.
        if (_sinkReadyNs != 0 && nowNs - _sinkReadyNs >= ObservationWindowNs)
        {
            _samplingStoppedNs = _sinkReadyNs + ObservationWindowNs;
            return false;
        }
        return true;
    }

    internal void RecordRenderTick(long ownershipWaitNs, long wholeTickNs, long nowNs)
    {
        using var _ = _sync.EnterScope();
        if (!IsSamplingLocked(nowNs)) return;
        _renderTicks++;
        _waitTotalNs += ownershipWaitNs;
        _waitMaxNs = Math.Max(_waitMaxNs, ownershipWaitNs);
        _tickMaxNs = Math.Max(_tickMaxNs, wholeTickNs);
    }

    /// <summary>
    /// Only one UI probe may be outstanding; a new one is refused until the pending one completes.
    /// </summary>
    internal bool TryBeginUiProbe(long nowNs) { using var _ = _sync.EnterScope(); if (!IsSamplingLocked(nowNs) || _uiPendingNs != 0) return false; _uiPendingNs = nowNs; return true; }
    /// <summary>
    /// Latency is the gap from probe start to completion; a completion after sampling ends leaves
    /// the probe pending.
    /// </summary>
    internal void CompleteUiProbe(long nowNs) { using var _ = _sync.EnterScope(); if (!IsSamplingLocked(nowNs) || _uiPendingNs == 0) return; _uiSamples++; _uiMaxNs = Math.Max(_uiMaxNs, nowNs - _uiPendingNs); _uiPendingNs = 0; }
    internal void StopSampling(long nowNs) { using var _ = _sync.EnterScope(); if (IsSamplingLocked(nowNs)) _samplingStoppedNs = nowNs; }
    internal RecordingStartupSnapshot Complete(long nowNs)
    {
        using var _ = _sync.EnterScope();
        // Setting _complete first freezes milestone marks before sampling is stopped and the final
        // snapshot is taken.
        _complete = true; StopSampling(nowNs);
        return Snapshot(nowNs);
    }
    internal RecordingStartupSnapshot Snapshot(long nowNs)
    {
        using var _ = _sync.EnterScope();
        // Applies a window expiry that no earlier call has observed, so the snapshot uses the
        // pinned stop time.
        IsSamplingLocked(nowNs);
        // A pending probe's age is measured to this end, e.g. a probe started at 5_000_000_000
        // with sampling stopped at 6_200_000_000 gives 1200 ms.
        var end = _samplingStoppedNs == 0 ? nowNs : _samplingStoppedNs;
        return new(_attemptId, _outputPath, _startedUtc, _requestNs,
            OffsetMs(_durationStartedNs), OffsetMs(_sinkReadyNs), OffsetMs(_firstAcceptedNs),
            _renderTicks, _waitTotalNs / 1e6, _waitMaxNs / 1e6, _tickMaxNs / 1e6,
            _uiSamples, _uiMaxNs / 1e6, _uiPendingNs == 0 ? 0 : Math.Max(0, end - _uiPendingNs) / 1e6,
            _samplingStoppedNs != 0);
    }
    /// <summary>
    /// E.g. request at 1_000_000_000 and sink ready at 1_250_000_000 gives 250 ms.
    /// </summary>
    private double? OffsetMs(long timestampNs) => timestampNs == 0 ? null : (timestampNs - _requestNs) / 1e6;
    internal static void WriteJson(Utf8JsonWriter writer, RecordingStartupSnapshot snapshot)
    {
        writer.WriteStartObject();
        writer.WriteString("attempt_id", snapshot.AttemptId);
        writer.WriteString("output_path", snapshot.OutputPath);
        writer.WriteString("started_utc", snapshot.StartedUtc);
        writer.WriteNumber("request_timestamp_ns", snapshot.RequestTimestampNs);
        WriteNullable(writer, "duration_started_ms", snapshot.DurationStartedMs);
        WriteNullable(writer, "sink_ready_ms", snapshot.SinkReadyMs);
        WriteNullable(writer, "first_accepted_ms", snapshot.FirstAcceptedMs);
        writer.WriteNumber("render_ticks", snapshot.RenderTicks);
        // Derived rather than stored: true only when at least one tick was sampled.
        writer.WriteBoolean("render_timing_available", snapshot.RenderTicks > 0);
        writer.WriteNumber("renderer_wait_total_ms", snapshot.RendererWaitTotalMs);
        writer.WriteNumber("renderer_wait_max_ms", snapshot.RendererWaitMaxMs);
        writer.WriteNumber("render_tick_max_ms", snapshot.RenderTickMaxMs);
        writer.WriteNumber("ui_samples", snapshot.UiSamples);
        writer.WriteNumber("ui_latency_max_ms", snapshot.UiLatencyMaxMs);
        writer.WriteNumber("ui_pending_age_ms", snapshot.UiPendingAgeMs);
        writer.WriteBoolean("sampling_stopped", snapshot.SamplingStopped);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Unmarked milestones are written as explicit JSON nulls rather than omitted.
    /// </summary>
    private static void WriteNullable(Utf8JsonWriter writer, string name, double? value)
    { if (value is { } number) writer.WriteNumber(name, number); else writer.WriteNull(name); }
}
