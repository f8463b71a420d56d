/*
 * Holds encoded streaming packets for a fixed delay before passing them on. TryPush stores a
 * packet pointer with a due time of arrival plus the delay. PromoteDue hands each packet whose due
 * time has passed to an admission callback, in push order. Drain or Dispose releases whatever
 * remains through the release delegate. The ring is five parallel arrays sized once from the delay
 * and the frame rate; a push is rejected rather than blocked when the ring is full, the byte
 * budget would be exceeded or the buffer is disposed. Static helpers validate the delay and the
 * memory budget before a buffer is built.
 */
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// A fixed-capacity delay ring for encoded streaming packets. It owns the packet
/// pointers until they are either handed to the admission callback or released by
/// its drain. It copies no payload bytes.
/// </summary>
internal sealed class StreamingDelayBuffer : IDisposable
{
    /// <summary>
    /// Upper bound for the delay; ValidateDelaySeconds accepts 0 through this value, although the
    /// constructor also rejects 0.
    /// </summary>
    internal const int MaxDelaySeconds = 1800;
    /// <summary>
    /// Audio packet rate assumed when sizing the ring; ComputeCapacity adds it to the frame rate.
    /// </summary>
    private const int MaxAudioPacketsPerSecond = 100;
    private const double CapacityHeadroom = 1.5;
    private const int MinimumCapacity = 256;
    /// <summary>
    /// 16384 MiB is 2^34 bytes, beyond int range, so BudgetBytes multiplies in long.
    /// </summary>
    internal const int MaxMemoryBudgetMb = 16384;
    // 25 % headroom over the encoder's advertised rate. The hard enforced limit
    // is the explicit memory budget, not this estimate.
    private const double EstimateHeadroom = 1.25;
    /// <summary>
    /// Parallel arrays indexed by ring slot: a packet's pointer, class, decode timestamp in
    /// microseconds, due time in nanoseconds and payload size share one index.
    /// </summary>
    private readonly IntPtr[] _packets;
    private readonly StreamingAdmissionPolicy.PacketClass[] _classes;
    private readonly long[] _dtsUsec;
    private readonly long[] _dueNs;
    private readonly int[] _bytes;
    /// <summary>
    /// Guards all ring state; when both locks are held, _promotionLock is taken first, because
    /// PromoteDue and Drain call TryPop inside it.
    /// </summary>
    private readonly Lock _ringLock = new();
    private readonly Lock _promotionLock = new();
    private readonly Action<IntPtr> _releasePacket;
    /// <summary>
    /// _head is the slot of the oldest packet and _count the number stored, so the next free slot
    /// is (_head + _count) modulo capacity.
    /// </summary>
    private int _head;
    private int _count;
    /// <summary>
    /// High-water marks for count and bytes; they only grow and are reported in snapshots and
    /// metrics.
    /// </summary>
    private int _highWatermark;
    private long _pendingBytes;
    private long _peakBytes;
    /// <summary>
    /// Due time of the newest pushed packet; new due times are never set below it, so due times
    /// never decrease from head to tail.
    /// </summary>
    private long _lastDueNs = long.MinValue;
    /// <summary>
    /// 0 while open, 1 once Dispose has run; TryPush reads it to return Closed.
    /// </summary>
    private int _disposeState;
    private OutputRuntimeMetricsSession? _runtimeMetrics;

    /// <summary>
    /// A zero delay passes ValidateDelaySeconds but fails the ThrowIfZero after it, so a buffer
    /// always delays at least one second; the arrays are allocated once at the computed capacity
    /// and never grow.
    /// </summary>
    internal StreamingDelayBuffer(
        int delaySeconds, double frameRate, long byteBudget, Action<IntPtr> releasePacket)
    {
        ValidateDelaySeconds(delaySeconds);
        ArgumentOutOfRangeException.ThrowIfZero(delaySeconds);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(byteBudget);
        ArgumentNullException.ThrowIfNull(releasePacket);
        int capacity = ComputeCapacity(delaySeconds, frameRate);
        _packets = new IntPtr[capacity];
        _classes = new StreamingAdmissionPolicy.PacketClass[capacity];
        _dtsUsec = new long[capacity];
        _dueNs = new long[capacity];
        _bytes = new int[capacity];
        _releasePacket = releasePacket;
        // The long literal keeps the product in long: 1800 s is 1.8e12 ns.
        DelayNs = delaySeconds * 1_000_000_000L;
        ByteBudget = byteBudget;
    }

    internal long DelayNs { get; }

    internal long ByteBudget { get; }

    internal void AttachRuntimeMetrics(OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The first attached session wins; attaching the same session again is accepted, while a
        // different one throws.
        var existing = Interlocked.CompareExchange(ref _runtimeMetrics, session, null);
        if (existing is not null && !ReferenceEquals(existing, session))
        {
            throw new InvalidOperationException(
                "Stream delay buffer already owns a runtime metrics session.");
        }

        // Publishes the current ring occupancy under the ring lock; this is not a
        // measurement of operating-system RSS.
        lock (_ringLock)
        {
            PublishRuntimeMetricsUnderLock();
        }
    }

    internal int Capacity => _packets.Length;

    internal bool IsEmpty
    {
        get
        {
            lock (_ringLock) return _count == 0;
        }
    }

    internal StreamingDelayBufferSnapshot Snapshot
    {
        get
        {
            // An empty ring reports long.MaxValue as the next due time and long.MinValue as the
            // last.
            lock (_ringLock)
                return new StreamingDelayBufferSnapshot(
                    _count, _highWatermark, _count == 0 ? long.MaxValue : _dueNs[_head],
                    _count == 0 ? long.MinValue : _lastDueNs,
                    _pendingBytes, _peakBytes);
        }
    }

    internal int WaitTimeoutMs(long nowNs, int quantumMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantumMs);
        long dueHeadNs;
        lock (_ringLock)
        {
            if (_count == 0) return quantumMs;
            dueHeadNs = _dueNs[_head];
        }

        // Rounds up to whole milliseconds: a head due 2.5 ms from now gives (2_500_000 + 999_999)
        // / 1_000_000 = 3. An overdue head gives zero or less, and the clamp raises it to 1.
        long remainingMs = (dueHeadNs - nowNs + 999_999L) / 1_000_000L;
        return (int)Math.Clamp(
            remainingMs, 1, quantumMs);
    }

    internal TimeSpan RemainingUntilLastDue(long nowNs)
    {
        lock (_ringLock)
        {
            if (_count == 0) return TimeSpan.Zero;
            long remainingNs = _lastDueNs - nowNs;
            // A TimeSpan tick is 100 ns, so dividing by 100 converts nanoseconds to ticks.
            return remainingNs <= 0 ? TimeSpan.Zero : TimeSpan.FromTicks(remainingNs / 100);
        }
    }

    internal static void ValidateDelaySeconds(int delaySeconds)
    {
        if (delaySeconds is < 0 or > MaxDelaySeconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(delaySeconds), delaySeconds,
                $"Stream delay must be between 0 and {MaxDelaySeconds} seconds.");
        }
    }

    /// <summary>
    /// Converts the operator's MiB budget to bytes after checking its bounds.
    /// </summary>
    internal static long BudgetBytes(int budgetMb)
    {
        if (budgetMb is < 1 or > MaxMemoryBudgetMb)
        {
            throw new ArgumentOutOfRangeException(
                nameof(budgetMb), budgetMb,
                $"Stream delay memory budget must be between 1 and {MaxMemoryBudgetMb} MiB.");
        }

        // Example: 512 MiB gives 536,870,912 bytes.
        return budgetMb * 1024L * 1024L;
    }

    /// <summary>
    /// Upper estimate, in bytes, of the encoded media buffered for the whole delay
    /// at the given rate plus headroom. Returns null when the session has no
    /// meaningful bitrate, in which case the fixed packet-rate capacity and byte
    /// budget remain the only bounds.
    /// </summary>
    internal static long? EstimateBytes(int delaySeconds, long? encodedKbps)
    {
        // A null rate returns null before any argument is checked.
        if (encodedKbps is not { } kbps) return null;
        ArgumentOutOfRangeException.ThrowIfNegative(kbps);
        ArgumentOutOfRangeException.ThrowIfNegative(delaySeconds);
        // bits/ms = kbit/s exactly; the over-estimate is deliberate.
        double bytes = kbps * 1000.0 / 8.0 * delaySeconds * EstimateHeadroom;
        return (long)Math.Ceiling(bytes);
    }

    /// <summary>
    /// Rejects a delayed session that would keep more encoded media in RAM than the
    /// operator explicitly allowed.
    /// </summary>
    internal static void ValidateConfiguration(
        int delaySeconds, int budgetMb, long? encodedKbps)
    {
        ValidateDelaySeconds(delaySeconds);
        // A zero delay holds nothing, so the budget is not even range-checked.
        if (delaySeconds == 0) return;
        long budget = BudgetBytes(budgetMb);
        // When no bitrate can be estimated, no comparison is made here.
        if (EstimateBytes(delaySeconds, encodedKbps) is { } need && need > budget)
        {
            throw new ArgumentOutOfRangeException(
                nameof(delaySeconds), delaySeconds,
                $"Stream delay of {delaySeconds} s at ~{encodedKbps} kbit/s needs about " +
                $"{need / (1024 * 1024)} MiB of encoded media in memory, above the " +
                $"{budgetMb} MiB budget. Shorten the delay, lower the bitrate or raise " +
                $"{nameof(StreamingSettings.StreamDelayMemoryBudgetMb)} explicitly.");
        }
    }

    internal static void ValidateConfiguration(StreamingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ValidateConfiguration(
            settings.StreamDelaySec,
            settings.StreamDelayMemoryBudgetMb,
            EstimateEncodedKbps(settings));
    }

    /// <summary>
    /// The encoder's advertised rate for budget validation and diagnostics only.
    /// CBR is fixed at the stream bitrate; VBR is bounded above by the maximum
    /// bitrate when set. Other rate-control modes have no meaningful estimate.
    /// </summary>
    internal static long? EstimateEncodedKbps(StreamingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        long? video = settings.RateControl switch
        {
            StreamingRateControl.CBR => settings.StreamingBitrate,
            StreamingRateControl.VBR => settings.MaximumBitrateKbps ?? settings.StreamingBitrate,
            _ => null,
        };
        if (video is not { } advertised) return null;
        // The audio bitrate is added only when audio is enabled.
        return advertised + (settings.EnableAudio ? settings.AudioBitrate : 0);
    }

    internal InvalidOperationException CreatePushFailure(StreamingDelayPushResult result)
    {
        var snapshot = Snapshot;
        // Accepted, or any other value that is not a rejection, reaches the discard arm and throws
        // ArgumentOutOfRangeException.
        return result switch
        {
            StreamingDelayPushResult.PacketCapacityExceeded => new InvalidOperationException(
                $"Stream delay buffer reached its fixed capacity ({Capacity} packets) — the " +
                "packet rate exceeds the configured delay; the delayed stream cannot stay continuous."),
            StreamingDelayPushResult.ByteBudgetExceeded => new InvalidOperationException(
                $"Stream delay buffer holds {snapshot.PendingBytes / (1024 * 1024)} MiB of " +
                $"encoded media and the next packet exceeds its {ByteBudget / (1024 * 1024)} MiB " +
                "budget — the stream bitrate is above the delay estimate; the delayed stream " +
                "cannot stay continuous."),
            StreamingDelayPushResult.Closed => new InvalidOperationException(
                "Stream delay buffer was already released by the output stop; the late packet was not sent."),
            _ => throw new ArgumentOutOfRangeException(
                nameof(result), result, "Only a rejected push is a failure."),
        };
    }

    /// <summary>
    /// Packet capacity from the declared frame rate plus the maximum audio packet
    /// rate, with a fixed headroom.
    /// </summary>
    internal static int ComputeCapacity(int delaySeconds, double frameRate)
    {
        if (!double.IsFinite(frameRate) || frameRate <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(frameRate), frameRate, "Frame rate must be positive.");
        }

        // Example: 10 s at 30 fps gives ceil(10 × 130 × 1.5) = 1950 slots; 1 s at 25 fps gives
        // 188, which is raised to 256. The checked conversion throws OverflowException if the
        // result exceeds int range.
        double wanted = Math.Ceiling(
            delaySeconds * (frameRate + MaxAudioPacketsPerSecond) * CapacityHeadroom);
        return checked((int)Math.Max(MinimumCapacity, wanted));
    }

    internal StreamingDelayPushResult TryPush(
        in StreamingPacketQueueItem item, int payloadBytes, long arrivalNs, out bool wasEmpty)
    {
        if (item.Packet == IntPtr.Zero)
        {
            throw new ArgumentException("Streaming packet pointer cannot be zero.", nameof(item));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(payloadBytes);
        lock (_ringLock)
        {
            // wasEmpty is set before any check, so callers learn the prior occupancy even for a
            // rejected push.
            wasEmpty = _count == 0;
            // Checks run in this order: closed, then full, then over budget. A rejected pointer is
            // not stored, so the buffer takes no ownership of it.
            if (Volatile.Read(in _disposeState) != 0)
            {
                return StreamingDelayPushResult.Closed;
            }

            if (_count == _packets.Length)
            {
                return StreamingDelayPushResult.PacketCapacityExceeded;
            }

            // A single packet larger than the whole budget is always rejected; a zero-byte payload
            // always passes.
            if (_pendingBytes + payloadBytes > ByteBudget)
            {
                return StreamingDelayPushResult.ByteBudgetExceeded;
            }

            // The maximum with the previous due time keeps due times non-decreasing even if
            // arrivalNs goes backwards. With a 1 s delay, arrival 100 after a packet due at
            // 1_000_000_200 is also due at 1_000_000_200. The checked addition throws on overflow.
            long due = Math.Max(checked(arrivalNs + DelayNs), _lastDueNs);
            int slot = (_head + _count) % _packets.Length;
            _packets[slot] = item.Packet;
            _classes[slot] = item.Class;
            _dtsUsec[slot] = item.DtsUsec;
            _dueNs[slot] = due;
            _bytes[slot] = payloadBytes;
            _lastDueNs = due;
            _count++;
            _pendingBytes += payloadBytes;
            if (_count > _highWatermark) _highWatermark = _count;
            if (_pendingBytes > _peakBytes) _peakBytes = _pendingBytes;
            // Metrics are published while the lock is still held, so the count and bytes reported
            // together match.
            PublishRuntimeMetricsUnderLock();
            return StreamingDelayPushResult.Accepted;
        }
    }

    /// <summary>
    /// Hands each due packet, oldest first, to admit and returns the count; ownership of each
    /// pointer passes to the callback. The ring lock is released between pops, so pushes can
    /// proceed while admit runs.
    /// </summary>
    internal int PromoteDue(long nowNs, StreamingDelayedPacketAdmission admit)
    {
        ArgumentNullException.ThrowIfNull(admit);
        lock (_promotionLock)
        {
            int promoted = 0;
            while (TryPop(nowNs, dueOnly: true, out var item))
            {
                promoted++;
                admit(in item);
            }

            return promoted;
        }
    }

    internal StreamingPacketQueueDrainResult Drain()
    {
        lock (_promotionLock)
        {
            int video = 0;
            int audio = 0;
            List<Exception>? failures = null;
            // With dueOnly false, every packet is popped whatever its due time, so nowNs is
            // ignored.
            while (TryPop(nowNs: 0, dueOnly: false, out var item))
            {
                if (item.IsVideo) video++;
                else audio++;
                // A release is attempted for every packet even after earlier failures; the
                // collected exceptions are thrown together once the ring is empty.
                try
                {
                    _releasePacket(item.Packet);
                }
                catch (Exception exception)
                {
                    (failures ??= []).Add(exception);
                }
            }

            if (failures is not null)
            {
                throw new AggregateException(
                    "Delayed streaming packets could not all be released.", failures);
            }

            return new StreamingPacketQueueDrainResult(video + audio, video, audio);
        }
    }

    public void Dispose()
    {
        // Exchange lets only the first call drain; once the flag is set, TryPush returns Closed.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
        Drain();
    }

    private void PublishRuntimeMetricsUnderLock()
    {
        // Callers hold _ringLock, so the values published form one consistent state.
        var metrics = Volatile.Read(in _runtimeMetrics);
        if (metrics is null) return;
        var delay = new OutputStreamDelayMetrics(
            _count, _highWatermark, _pendingBytes, _peakBytes, ByteBudget);
        metrics.SetStreamDelay(in delay);
    }

    private bool TryPop(long nowNs, bool dueOnly, out StreamingPacketQueueItem item)
    {
        lock (_ringLock)
        {
            // Due times never decrease along the ring, so stopping at the first head that is not
            // yet due leaves no due packet behind.
            if (_count == 0 || (dueOnly && _dueNs[_head] > nowNs))
            {
                item = default;
                return false;
            }

            int slot = _head;
            item = new StreamingPacketQueueItem(
                _packets[slot], _classes[slot], _dtsUsec[slot]);
            // The pointer and size are cleared so the ring keeps no reference to a packet it has
            // handed off.
            _packets[slot] = IntPtr.Zero;
            _pendingBytes -= _bytes[slot];
            _bytes[slot] = 0;
            _head = (_head + 1) % _packets.Length;
            _count--;
            // An emptied ring restarts at slot 0.
            if (_count == 0) _head = 0;
            PublishRuntimeMetricsUnderLock();
            return true;
        }
    }
}
