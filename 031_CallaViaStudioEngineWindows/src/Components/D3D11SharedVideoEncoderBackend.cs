/*
 * Supports a D3D11 shared-GPU video encoder with a per-frame submission result, a lock-free
 * latency histogram, a generation ledger and a backend factory. FixedLatencyMetrics takes
 * Stopwatch tick durations through Record from any thread and turns them into average, percentile
 * and maximum figures through Snapshot. SharedCodecGenerationLedger expects Begin, then an
 * optional CompletePacket for that generation, then CompleteOutcome or AbortActive before the next
 * Begin. Accepted generations still waiting for packets sit in a 64-slot ring until later
 * CompletePacket calls release them. Both completion calls report the newest generation that may
 * be published, or -1.
 */
using System.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Carries the exact accounting produced by one D3D11 shared-GPU
/// presentation, so state, ownership, and queue evidence cannot mix values
/// from adjacent racing frames.
/// </summary>
internal readonly record struct SharedGpuFrameSubmissionResult
{
    public SharedGpuFrameSubmissionResult(
        GpuFrameSubmissionResult admission,
        long latestQueuedGeneration,
        bool currentFrameQueued)
    {
        Admission = admission;
        LatestQueuedGeneration = latestQueuedGeneration;
        CurrentFrameQueued = currentFrameQueued;
    }

    public GpuFrameSubmissionResult Admission { get; init; }
    public long LatestQueuedGeneration { get; init; }
    public bool CurrentFrameQueued { get; init; }
}

/// <summary>
/// Captures constant-space latency order statistics without retaining
/// unbounded per-frame samples. The range accepted by the pinned
/// uncontended contract saturates in the terminal overflow bin.
/// </summary>
internal readonly record struct FixedLatencyMetricsSnapshot
{
    /// <summary>
    /// Every property is zero in the default value that Snapshot returns when nothing has been
    /// recorded.
    /// </summary>
    public long Samples { get; init; }
    public double AverageMilliseconds { get; init; }
    public double P50Milliseconds { get; init; }
    public double P95Milliseconds { get; init; }
    public double P99Milliseconds { get; init; }
    public double MaxMilliseconds { get; init; }
}

internal sealed class FixedLatencyMetrics
{
    private const int DefaultBucketWidthMicroseconds = 250;
    /// <summary>
    /// With these defaults, buckets 0 to 2047 each cover 250 µs and together span 0 to 512 ms, and
    /// bucket 2048 collects every sample at or above 512 ms.
    /// </summary>
    private const int DefaultBucketCount = 2_049;
    private readonly int _bucketWidthMicroseconds;
    private readonly int _bucketCount;
    private readonly long[] _buckets;
    private long _samples;
    private long _totalTicks;
    private long _maxTicks;

    internal FixedLatencyMetrics()
        : this(DefaultBucketWidthMicroseconds, DefaultBucketCount) { }

    /// <summary>
    /// Both values must be positive; samples at or above width × (count − 1) microseconds land in
    /// the last bucket.
    /// </summary>
    internal FixedLatencyMetrics(int bucketWidthMicroseconds, int bucketCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bucketWidthMicroseconds);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bucketCount);
        _bucketWidthMicroseconds = bucketWidthMicroseconds;
        _bucketCount = bucketCount;
        _buckets = new long[bucketCount];
    }

    internal void Record(long elapsedTicks)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(elapsedTicks);
        // Converts ticks to whole microseconds by truncation, and checked makes an overflowing
        // product throw. For example, at a 10 MHz frequency 12,345 ticks become 1,234 µs, which
        // falls in bucket 4 at 250 µs width.
        long micro = checked(elapsedTicks * 1_000_000L) / Stopwatch.Frequency;
        int bucket = (int)Math.Min(_bucketCount - 1L, micro / _bucketWidthMicroseconds);
        // Each counter is updated atomically on its own, so concurrent calls lose no counts.
        Interlocked.Increment(ref _buckets[bucket]);
        Interlocked.Add(ref _totalTicks, elapsedTicks);
        Interlocked.Increment(ref _samples);
        // Raises the maximum without a lock by retrying against the value another thread
        // installed. The loop stops once the exchange succeeds or this sample is no longer larger.
        long observedMax = Volatile.Read(ref _maxTicks);
        while (elapsedTicks > observedMax)
        {
            long exchanged = Interlocked.CompareExchange(ref _maxTicks, elapsedTicks, observedMax);
            if (exchanged == observedMax)
                break;
            observedMax = exchanged;
        }
    }

    internal FixedLatencyMetricsSnapshot Snapshot()
    {
        long samples = Volatile.Read(ref _samples);
        // Returning early for zero samples keeps the average from dividing by zero.
        if (samples == 0)
            return default;
        long total = Volatile.Read(ref _totalTicks);
        long max = Volatile.Read(ref _maxTicks);
        // Average and maximum come from exact tick totals. The percentiles are bucket upper edges,
        // so they are rounded up to the bucket width.
        return new FixedLatencyMetricsSnapshot
        {
            Samples = samples,
            AverageMilliseconds = total * 1000.0 / Stopwatch.Frequency / samples,
            P50Milliseconds = PercentileMilliseconds(samples, 50),
            P95Milliseconds = PercentileMilliseconds(samples, 95),
            P99Milliseconds = PercentileMilliseconds(samples, 99),
            MaxMilliseconds = max * 1000.0 / Stopwatch.Frequency,
        };
    }

    private double PercentileMilliseconds(long samples, int percentile)
    {
        // The rank is ceil(samples × percentile / 100). For 10 samples, P50 needs the 5th sample
        // ((500 + 99) / 100) and P95 the 10th ((950 + 99) / 100).
        long target = checked(samples * percentile + 99L) / 100L;
        long observed = 0;
        // Running bucket totals are checked against the rank, and the first bucket that reaches it
        // reports its upper edge: bucket 3 at 250 µs gives 1.0 ms. A rank that falls in the
        // overflow bucket reads 512.25 ms with the defaults, whatever the real latency.
        for (int i = 0; i < _buckets.Length; i++)
        {
            observed += Volatile.Read(ref _buckets[i]);
            if (observed >= target)
                return (i + 1) * _bucketWidthMicroseconds / 1000.0;
        }
        // Reached only when the bucket counts read here add up to less than the rank; it reports
        // the last bucket's upper edge.
        return _bucketCount * _bucketWidthMicroseconds / 1000.0;
    }
}

/// <summary>
/// Orders shared codec generations across NVENC's bounded input/output
/// pipeline. A packet yields its generation when it is the newest publishable
/// matching value, including ordered RC-lookahead outputs. Evicting one delayed
/// generation may advance publication only when every older accepted or
/// rejected generation has already completed.
/// </summary>
internal sealed class SharedCodecGenerationLedger
{
    /// <summary>
    /// Bounds how many accepted generations can wait for packets; CompleteOutcome throws instead of
    /// queueing a sixty-fifth.
    /// </summary>
    private const int Capacity = 64;
    private int _head;
    private int _count;
    private bool _activePacketDelivered;
    private readonly long[] _pendingGenerations = new long[Capacity];
    /// <summary>
    /// For each queued slot, holds the generation that was finalized just before it, which is the
    /// newest value publishable while that slot is the oldest outstanding one.
    /// </summary>
    private readonly long[] _previousFinalizedGenerations = new long[Capacity];
    private readonly bool[] _pendingPacketsDelivered = new bool[Capacity];
    private long _lastFinalizedGeneration = -1;
    private long _lastPublishedGeneration = -1;
    private long _activeGeneration = -1;

    internal SharedCodecGenerationLedger() { }

    /// <summary>
    /// Allows only one active generation at a time, and each must be above every finalized one. An
    /// aborted number was never finalized, so it may begin again.
    /// </summary>
    internal void Begin(long sourceGeneration)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceGeneration);
        if (_activeGeneration >= 0)
        {
            throw new InvalidOperationException(
                $"Codec generation {_activeGeneration} is still active while {sourceGeneration} begins.");
        }
        if (sourceGeneration <= _lastFinalizedGeneration)
        {
            throw new InvalidOperationException(
                $"Codec generations must increase strictly: finalized={_lastFinalizedGeneration}, next={sourceGeneration}.");
        }
        _activeGeneration = sourceGeneration;
        _activePacketDelivered = false;
    }

    internal void ValidatePacket(long sourceGeneration)
    {
        if (sourceGeneration == _activeGeneration)
            return;
        // Checks the active generation first, then scans the queued ones.
        if (FindPendingIndex(sourceGeneration) >= 0)
            return;
        throw new InvalidOperationException(
            $"NVENC packet generation {sourceGeneration} does not match the " +
            $"active generation {_activeGeneration} or any of {_count} delayed inputs.");
    }

    internal long CompletePacket(long sourceGeneration)
    {
        ValidatePacket(sourceGeneration);
        // A packet for the active generation only marks it delivered, so CompleteOutcome later
        // finalizes the generation without queueing it.
        if (sourceGeneration == _activeGeneration)
        {
            if (_activePacketDelivered)
                throw new InvalidOperationException(
                    $"NVENC published more than one packet for generation {sourceGeneration}.");
            _activePacketDelivered = true;
            return -1;
        }

        int index = FindPendingIndex(sourceGeneration);
        if (_pendingPacketsDelivered[index])
            throw new InvalidOperationException(
                $"NVENC published more than one packet for delayed generation {sourceGeneration}.");
        _pendingPacketsDelivered[index] = true;
        // Only a delivered head frees slots. A younger entry delivered out of order stays queued
        // until every older one has its packet.
        AdvanceCompletedPrefix();
        return PublishableGeneration();
    }

    internal long CompleteOutcome(long sourceGeneration, bool codecAccepted)
    {
        if (_activeGeneration != sourceGeneration)
            throw new InvalidOperationException(
                $"Codec outcome generation {sourceGeneration} does not match " +
                $"active generation {_activeGeneration}.");

        // Captured before finalizing so a queued entry remembers what was publishable just before
        // it.
        long previousFinalized = _lastFinalizedGeneration;
        _lastFinalizedGeneration = sourceGeneration;
        if (codecAccepted && !_activePacketDelivered)
        {
            if (_count == Capacity)
                throw new InvalidOperationException(
                    $"NVENC delayed more than its pinned {Capacity} registered-frame bound without publishing a packet.");
            int index = ((_head + _count) % Capacity);
            _pendingGenerations[index] = sourceGeneration;
            _previousFinalizedGenerations[index] = previousFinalized;
            _pendingPacketsDelivered[index] = false;
            _count++;
        }
        else if (!codecAccepted && _activePacketDelivered)
        {
            throw new InvalidOperationException(
                $"NVENC published a packet for rejected generation {sourceGeneration}.");
        }
        _activeGeneration = -1;
        _activePacketDelivered = false;
        return PublishableGeneration();
    }

    /// <summary>
    /// A mismatched generation is ignored. The finalized and published marks are left untouched.
    /// </summary>
    internal void AbortActive(long sourceGeneration)
    {
        if (_activeGeneration == sourceGeneration)
        {
            _activeGeneration = -1;
            _activePacketDelivered = false;
        }
    }

    internal void EnsureDrained()
    {
        // Fails if a generation is still active or any accepted one still lacks its packet.
        if (_activeGeneration >= 0 || _count != 0)
            throw new InvalidOperationException(
                $"NVENC flush left generation ownership pending: active={_activeGeneration}, delayed={_count}.");
    }

    private long PublishableGeneration()
    {
        // Worked trace: 5 is accepted without a packet and queued with previous −1, and 6 then
        // finalizes with its packet. The candidate stays −1 until CompletePacket(5) empties the
        // ring, after which the candidate is 6.
        long candidate = _count == 0 ? _lastFinalizedGeneration : _previousFinalizedGenerations[_head];
        // Publication only moves forward. An unchanged or older candidate yields −1, so no
        // generation is reported twice.
        if (candidate <= _lastPublishedGeneration)
            return -1;
        _lastPublishedGeneration = candidate;
        return candidate;
    }

    private int FindPendingIndex(long sourceGeneration)
    {
        for (int i = 0; i < _count; i++)
        {
            int index = (_head + i) % Capacity;
            if (_pendingGenerations[index] == sourceGeneration)
                return index;
        }
        return -1;
    }

    private void AdvanceCompletedPrefix()
    {
        while (_count > 0 && _pendingPacketsDelivered[_head])
        {
            // Cleared slots hold no stale generation when the ring wraps around to them.
            _pendingGenerations[_head] = 0;
            _previousFinalizedGenerations[_head] = 0;
            _pendingPacketsDelivered[_head] = false;
            _head = (_head + 1) % Capacity;
            _count--;
        }
    }
}

/// <summary>
/// Binds every backend it creates to the single compositor device given here, and builds a new
/// backend for each descriptor.
/// </summary>
internal sealed class D3D11SharedVideoEncoderBackendFactory
    : ISharedVideoEncoderBackendFactory
{
    private readonly D3D11CompositorDevice _device;

    public D3D11SharedVideoEncoderBackendFactory(D3D11CompositorDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public ISharedVideoEncoderBackend Create(ResolvedVideoEncoderDescriptor descriptor)
        => new D3D11SharedVideoEncoderBackend(_device, descriptor);
}
