/*
 * Sums per-source audio into 64 fixed bus slots each tick, then applies gain, limits, clamps and
 * meters the buses for readers on other threads. Slot 0 is the programme and slot 1 the monitor.
 * Slots 2 to 7 follow track indexes, and slots 8 and up hold other buses by id; the 64 slots match
 * the bits of the ulong touched and retained masks. A tick calls BeginTick, which remaps slots for
 * a changed routing configuration and clears the buffers. It then calls Compile and Accumulate per
 * source, then Process, then CompleteTick, which meters and publishes metrics behind a sequence
 * counter that is odd while writing.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Audio;
using System.Diagnostics;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Mixes fixed-step audio into reserved pre-allocated programme and track buses.</summary>
internal sealed class AudioBusMixer
{
    /// <summary>
    /// Must not exceed 64, since slot membership is tracked as bits of a ulong.
    /// </summary>
    internal const int Capacity = 64;
    internal const int ProgramSlot = 0;
    internal const int MonitorSlot = 1;
    /// <summary>
    /// Indexed by slot; each Bus and its buffer are allocated once in the constructor and reused on
    /// every tick.
    /// </summary>
    private readonly Bus[] _buses;
    private CallaVia.Studio.Domain.Audio.AudioRoutingConfiguration _configuration;
    private readonly int _channels;
    private readonly int _trackCount;
    private readonly bool _sourceSubmix;
    /// <summary>
    /// Bits of slots that received audio in the current tick; _previousTouched keeps the prior
    /// tick's bits so a bus stays processed and metered for one tick after its input stops.
    /// </summary>
    private ulong _touched;
    private ulong _previousTouched;
    /// <summary>
    /// Per-slot snapshots written by PublishMetrics and read by ReadMetrics and CaptureMetrics;
    /// null marks a slot with no active bus.
    /// </summary>
    private readonly AudioBusMetrics?[] _published = new AudioBusMetrics?[Capacity];
    /// <summary>
    /// _unresolvedSends counts sends in this tick whose bus id matched no active slot.
    /// </summary>
    private long _publicationSequence, _unresolvedSends, _publishedUnresolvedSends;
    /// <summary>
    /// Non-finite samples counted per slot within the current tick, cleared by BeginTick.
    /// </summary>
    private readonly long[] _windowNonFinite = new long[Capacity];

    internal AudioBusMixer(int samples, int channels, int sampleRate, int trackCount, bool limiter, bool sourceSubmix = false)
    {
        _channels = channels;
        _sourceSubmix = sourceSubmix;
        _trackCount = trackCount;
        _buses = new Bus[Capacity];
        for (var slot = 0; slot < Capacity; slot++)
            _buses[slot] = new Bus(samples, channels, sampleRate, limiter && slot != MonitorSlot);
        // _configuration is still null here, so the retirement capacity check in
        // ApplyConfiguration is skipped for this first mapping.
        ApplyConfiguration(CallaVia.Studio.Domain.Audio.AudioRoutingConfiguration.CreateDefault(), 0);
    }

    internal float[] Buffer(int slot) => _buses[slot].Buffer;
    internal ProgramLimiter? ProgramLimiter => _buses[ProgramSlot].Limiter;

    internal void BeginTick(CallaVia.Studio.Domain.Audio.AudioRoutingConfiguration configuration, ulong retainedSlots)
    {
        ApplyConfiguration(configuration, retainedSlots);
        // Shift the touched history before clearing it, so Process and CompleteTick can see which
        // slots had audio last tick.
        _previousTouched = _touched;
        _touched = 0;
        _unresolvedSends = 0;
        Array.Clear(_windowNonFinite);
        // Accumulate sums into these buffers, so every slot must start the tick at zero.
        for (var slot = 0; slot < Capacity; slot++) Array.Clear(_buses[slot].Buffer);
    }

    private void ApplyConfiguration(CallaVia.Studio.Domain.Audio.AudioRoutingConfiguration configuration, ulong retainedSlots)
    {
        // Only a different configuration instance remaps slots; passing the same object every tick
        // does no work, and changes made to that same instance are not reapplied.
        if (ReferenceEquals(_configuration, configuration)) return;
        var additions = 0;
        // Count bus ids that no slot holds, active or not; each of them will need a free slot from
        // 8 upward.
        for (var index = 0; index < configuration.Buses.Count; index++)
            if (FindSlot(configuration.Buses[index].Id, false) < 0) additions++;
        var reusable = 0;
        // Reusable slots are those from 8 up that the caller does not retain and whose bus is
        // empty or absent from the new configuration.
        for (var slot = 8; slot < Capacity; slot++)
        {
            if ((retainedSlots & (1UL << slot)) != 0) continue;
            var bus = _buses[slot].Definition;
            if (bus is null || !ContainsBus(configuration, bus.Id)) reusable++;
        }
        // Example: two new ids with only one reusable slot throws, because slots named in
        // retainedSlots cannot be recycled yet.
        if (_configuration is not null && additions > reusable)
            throw new InvalidOperationException("Audio bus retirement exceeded one emitted graph generation.");
        // Deactivate everything first; buses missing from the new configuration stay inactive but
        // keep their definition and state, so a returning id can find its old slot.
        for (var slot = 0; slot < Capacity; slot++) _buses[slot].Active = false;
        for (var index = 0; index < configuration.Buses.Count; index++)
        {
            var definition = configuration.Buses[index];
            var slot = definition.Role switch
            {
                AudioBusRole.Program => ProgramSlot,
                AudioBusRole.Monitor => MonitorSlot,
                AudioBusRole.Track => 2 + definition.TrackIndex!.Value,
                _ => FindSlot(definition.Id, false)
            };
            // A found slot is reset only when it is 8 or higher, was retired and then went through
            // an emitted tick, and is not retained; otherwise a returning bus continues with its
            // meter, gain and epoch.
            var reuse = slot >= 8 && _buses[slot].RetiredEmitted && (retainedSlots & (1UL << slot)) == 0;
            // Unknown ids take the first unretained, inactive slot from 8 whose old bus is not in
            // the new configuration, and always get a fresh state.
            if (slot < 0)
                for (var candidate = 8; candidate < Capacity; candidate++)
                {
                    var free = _buses[candidate];
                    if ((retainedSlots & (1UL << candidate)) == 0 && !free.Active
                        && (free.Definition is null || !ContainsBus(configuration, free.Definition.Id)))
                    { slot = candidate; reuse = true; break; }
                }
            if (slot < 0) throw new InvalidOperationException("Validated audio routing exceeded reserved bus capacity.");
            if (reuse) ResetBus(_buses[slot], definition);
            _buses[slot].Definition = definition; _buses[slot].Active = true; _buses[slot].RetiredEmitted = false;
        }
        _configuration = configuration;
    }

    private static void ResetBus(Bus bus, CallaVia.Studio.Domain.Audio.AudioBusDefinition definition)
    {
        bus.Limiter?.Reset();
        // The limiter's overload counter is not zeroed, so its current value becomes the baseline
        // that PublishMetrics subtracts.
        bus.LimiterOverloadBaseline = bus.Limiter?.OverloadFrames ?? 0;
        // Gain is set to the target level, so the first emitted Process passes equal old and new
        // gains to ApplySourceGain. Bumping Epoch lets readers tell the new bus from the slot's
        // previous occupant.
        bus.Gain = definition.Muted ? 0f : definition.Volume; bus.Peak = 0f; bus.Clipped = bus.NonFinite = 0;
        bus.Epoch++; bus.Meter.Reset(); bus.MeterStep = 0; bus.MeterStarted = false;
        bus.Loudness = LoudnessReading.None;
    }

    private static bool ContainsBus(CallaVia.Studio.Domain.Audio.AudioRoutingConfiguration configuration, string id)
    {
        for (var index = 0; index < configuration.Buses.Count; index++) if (configuration.Buses[index].Id == id) return true;
        return false;
    }

    /// <summary>
    /// Returns the first slot whose definition id matches, or -1; with activeOnly false it also
    /// finds retired buses, which keep their definition.
    /// </summary>
    internal int FindSlot(string busId, bool activeOnly = true)
    {
        for (var slot = 0; slot < Capacity; slot++)
            if ((!activeOnly || _buses[slot].Active) && _buses[slot].Definition?.Id == busId) return slot;
        return -1;
    }

    /// <summary>
    /// Turns a source's routing into per-slot pre- and post-fader gains. A later send to the same
    /// slot overwrites an earlier one, and a zero gain means no send.
    /// </summary>
    internal AudioBusSends Compile(AudioSourceRouting routing, string? sourceId = null)
    {
        var sends = new AudioBusSends();
        for (var index = 0; index < routing.Sends.Count; index++)
        {
            var send = routing.Sends[index];
            var slot = FindSlot(send.BusId);
            // Sends to ids with no active bus are counted for UnresolvedSendCount and dropped.
            if (slot < 0) { _unresolvedSends++; continue; }
            // Process never handles track slots past the configured track count, so sends to them
            // are dropped.
            if (slot >= 2 && slot < 8 && slot - 2 >= _trackCount) continue;
            var targetBus = _buses[slot].Definition!;
            // A null sourceId is compared as the empty string against the exclusion list.
            if (targetBus.Role == AudioBusRole.Auxiliary && ContainsSourceId(targetBus.ExcludedSourceIds, sourceId ?? string.Empty))
                continue;
            // Off drops only the monitor send; Isolated keeps only the monitor send.
            if ((slot == MonitorSlot && routing.MonitoringMode == AudioMonitoring.Off)
                || (slot != MonitorSlot && routing.MonitoringMode == AudioMonitoring.Isolated)) continue;
            if (send.Tap == Studio.Domain.Audio.AudioSendTap.PreFader) sends.Pre[slot] = send.Gain; else sends.Post[slot] = send.Gain;
        }
        // Example: Program sends of post 0.5 and pre 0.8 give each default-mix auxiliary a post
        // 0.5 send only. This runs after the explicit sends, so it replaces an explicit send to
        // that auxiliary on the chosen tap.
        for (var slot = 8; slot < Capacity; slot++)
        {
            var bus = _buses[slot].Definition;
            if (bus is null || bus.Role != AudioBusRole.Auxiliary || bus.AuxMixPolicy != CallaVia.Studio.Domain.Audio.AudioAuxMixPolicy.DefaultMixAlso) continue;
            if (ContainsSourceId(bus.ExcludedSourceIds, sourceId ?? string.Empty)) continue;
            var mixGain = sends.Post[ProgramSlot] != 0f ? sends.Post[ProgramSlot]
                : sends.Pre[ProgramSlot];
            if (mixGain == 0f) continue;
            // Default-Mix auxiliaries mirror the source's Program tap and gain.
            if (sends.Post[ProgramSlot] != 0f) sends.Post[slot] = mixGain;
            else sends.Pre[slot] = mixGain;
        }
        return sends;
    }

    private static bool ContainsSourceId(IReadOnlyList<string> sourceIds, string sourceId)
    {
        for (var index = 0; index < sourceIds.Count; index++)
            if (string.Equals(sourceIds[index], sourceId, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Adds one source block to each slot with a nonzero old or new gain. Samples are interleaved
    /// with _channels per frame, the frame count comes from post, and pre is indexed over the same
    /// range.
    /// </summary>
    internal void Accumulate(ReadOnlySpan<float> pre, ReadOnlySpan<float> post, in AudioBusSends previous, in AudioBusSends target)
    {
        var frames = post.Length / _channels;
        for (var slot = 0; slot < Capacity; slot++)
        {
            float oldPre = previous.Pre[slot], newPre = target.Pre[slot];
            float oldPost = previous.Post[slot], newPost = target.Post[slot];
            if (oldPre == 0 && newPre == 0 && oldPost == 0 && newPost == 0) continue;
            // Marking the slot touched keeps the bus processed and metered in this tick and the
            // next.
            _touched |= 1UL << slot;
            var destination = _buses[slot].Buffer.AsSpan();
            // Unity gain held on one tap with the other tap silent becomes a plain add.
            if (oldPre == 0 && newPre == 0 && oldPost == 1 && newPost == 1)
                for (var index = 0; index < post.Length; index++) destination[index] += post[index];
            else if (oldPost == 0 && newPost == 0 && oldPre == 1 && newPre == 1)
                for (var index = 0; index < pre.Length; index++) destination[index] += pre[index];
            else for (var frame = 0; frame < frames; frame++)
                {
                    // Gains ramp linearly and reach the target exactly on the last frame; for 4
                    // frames ramping 0 to 1 the gains are 0.25, 0.5, 0.75 and 1.
                    var preGain = frame == frames - 1 ? newPre : oldPre + (newPre - oldPre) / frames * (frame + 1);
                    var postGain = frame == frames - 1 ? newPost : oldPost + (newPost - oldPost) / frames * (frame + 1);
                    for (var channel = 0; channel < _channels; channel++)
                    {
                        var index = frame * _channels + channel;
                        var contribution = postGain == 1 ? post[index] : post[index] * postGain;
                        if (preGain != 0) contribution += pre[index] * preGain;
                        destination[index] += contribution;
                    }
                }
        }
    }

    /// <summary>
    /// True only when a monitor definition exists, is not muted and has a positive volume.
    /// </summary>
    internal bool MonitorAudible
    {
        get
        {
            var definition = _buses[MonitorSlot].Definition;
            return definition is not null && !definition.Muted && definition.Volume > 0f;
        }
    }

    /// <summary>
    /// Runs after all Accumulate calls of a tick; nonFinite adds up every sample replaced or zeroed
    /// across all buses, for the caller.
    /// </summary>
    internal void Process(bool emitted, bool legacyLimiterEnabled, ref int nonFinite,
        bool monitorCarriesProgram = false)
    {
        for (var slot = 0; slot < Capacity; slot++)
        {
            var bus = _buses[slot];
            var definition = bus.Definition; if (definition is null) continue;
            // A retired bus that has been through an emitted tick becomes eligible for a reset
            // when its slot is reused in ApplyConfiguration.
            if (emitted && !bus.Active) bus.RetiredEmitted = true;
            if (slot >= 2 + _trackCount && slot < 8) continue;
            // Inactive buses from 8 upward are still processed for one tick after their last
            // input, then skipped.
            if (slot >= 8 && !bus.Active && ((_touched | _previousTouched) & (1UL << slot)) == 0) continue;
            // The programme is slot 0 and finishes earlier in this loop, so the copy already has
            // its gain, limiting and clamping applied.
            if (slot == MonitorSlot && emitted && monitorCarriesProgram)
            {
                // The monitor bus carries the finished programme, so it is
                // never less limited than the programme itself.
                _buses[ProgramSlot].Buffer.AsSpan().CopyTo(bus.Buffer);
                _windowNonFinite[MonitorSlot] = _windowNonFinite[ProgramSlot];
            }

            // Fold this tick's counts from ReportSourceNonFinite, or the programme's counts for a
            // carrying monitor, into the running total.
            bus.NonFinite += _windowNonFinite[slot];
            if (emitted)
            {
                var currentGain = definition.Muted ? 0f : definition.Volume;
                // ApplySourceGain gets the previous and current bus gain; the current gain then
                // becomes the starting point for the next emitted tick.
                AudioMixer.ApplySourceGain(bus.Buffer, bus.Gain, currentGain, _channels);
                bus.Gain = currentGain;
                if (bus.Limiter is { } limiter)
                {
                    // Non-finite samples are replaced before limiting, so the limiter does not
                    // receive them.
                    var replaced = AudioSampleGuard.ReplaceNonFinite(bus.Buffer);
                    nonFinite += replaced; bus.NonFinite += replaced; _windowNonFinite[slot] += replaced;
                    // Auxiliary limiters follow only their definition; other limiters also need
                    // the legacy flag.
                    limiter.Enabled = definition.LimiterEnabled && (definition.Role == AudioBusRole.Auxiliary || legacyLimiterEnabled);
                    limiter.Process(bus.Buffer);
                }
            }
            // NaN samples (and, in source submixes, any non-finite sample)
            // become an exact zero; only non-submix buses are clamped.
            var peak = 0f; long clipped = 0;
            for (var index = 0; index < bus.Buffer.Length; index++)
            {
                var sample = bus.Buffer[index];
                // Outside source submixes an infinity is kept, so it sets the peak to infinity,
                // counts as clipped and is clamped to ±1.
                if (float.IsNaN(sample) || (_sourceSubmix && !float.IsFinite(sample)))
                    { sample = 0f; nonFinite++; bus.NonFinite++; _windowNonFinite[slot]++; }
                peak = Math.Max(peak, Math.Abs(sample));
                // Clipping counts samples outside [-1, 1] before clamping, so a sample of 1.5
                // counts once and is stored as 1.
                if (!_sourceSubmix && (sample < -1f || sample > 1f)) clipped++;
                bus.Buffer[index] = _sourceSubmix ? sample : Math.Clamp(sample, -1f, 1f);
            }
            // Peak holds only this tick's value, while Clipped and NonFinite keep growing until
            // ResetBus.
            Volatile.Write(ref bus.Peak, peak);
            Interlocked.Add(ref bus.Clipped, clipped);
        }
    }

    /// <summary>
    /// Ends a tick: active buses of an emitted tick feed their loudness meters unless this mixer is
    /// a source submix, then metrics are published.
    /// </summary>
    internal void CompleteTick(bool emitted, bool monitorCarriesProgram)
    {
        if (monitorCarriesProgram) _touched |= 1UL << MonitorSlot;
        for (var slot = 0; slot < Capacity; slot++)
        {
            var bus = _buses[slot];
            if (!bus.Active || _sourceSubmix || !emitted) continue;
            // Metering starts the first time a bus has audio in this or the last tick, then
            // continues every emitted tick, silent or not.
            if (!bus.MeterStarted && ((_touched | _previousTouched) & (1UL << slot)) == 0) continue;
            bus.MeterStarted = true;
            bus.Meter.AddFrames(bus.Buffer);
            // Loudness is read again only when the meter completes a new step.
            if (bus.Meter.CompletedSteps != bus.MeterStep) { bus.MeterStep = bus.Meter.CompletedSteps; bus.Loudness = bus.Meter.Read(); }
        }
        PublishMetrics();
    }

    /// <summary>
    /// Adds a source's non-finite count to each slot whose bit is set in sends.Mask; Process later
    /// folds these counts into the bus totals.
    /// </summary>
    internal void ReportSourceNonFinite(in AudioBusSends sends, long count)
    {
        if (count == 0) return;
        var eligible = sends.Mask;
        for (var slot = 0; slot < Capacity; slot++)
            if ((eligible & (1UL << slot)) != 0) _windowNonFinite[slot] += count;
    }
    internal long UnresolvedSendCount => Volatile.Read(in _publishedUnresolvedSends);

    /// <summary>
    /// Copies the non-null published metrics in slot order and returns how many; destination needs
    /// room for up to Capacity entries.
    /// </summary>
    internal int CaptureMetrics(Span<AudioBusMetrics> destination)
    {
        var count = 0;
        for (var slot = 0; slot < Capacity; slot++)
            if (_published[slot] is { } metric) destination[count++] = metric;
        return count;
    }

    /// <summary>
    /// The two increments make the sequence odd during the writes, so ReadMetrics retries any copy
    /// that overlapped them.
    /// </summary>
    private void PublishMetrics()
    {
        Interlocked.Increment(ref _publicationSequence);
        for (var slot = 0; slot < Capacity; slot++)
        {
            var bus = _buses[slot];
            // A non-finite peak is published as float.MaxValue with PeakOverflow set; overload
            // frames count from the baseline taken at the last reset.
            _published[slot] = bus.Active && bus.Definition is { } definition
                ? new AudioBusMetrics(definition.Id, bus.Epoch,
                    float.IsFinite(bus.Peak) ? bus.Peak : float.MaxValue, bus.Clipped, bus.NonFinite,
                    (bus.Limiter?.OverloadFrames ?? 0) - bus.LimiterOverloadBaseline,
                    bus.Limiter?.LastWindowMinimumGain ?? 1d, bus.Limiter?.LatencyNs ?? 0L, bus.Loudness)
                { PeakOverflow = !float.IsFinite(bus.Peak) } : null;
        }
        Volatile.Write(ref _publishedUnresolvedSends, _unresolvedSends);
        Interlocked.Increment(ref _publicationSequence);
    }
    internal float ProgramPeak => Volatile.Read(in _buses[ProgramSlot].Peak);
    internal long ProgramClipped => Interlocked.Read(in _buses[ProgramSlot].Clipped);
    internal IReadOnlyList<AudioBusMetrics> ReadMetrics()
    {
        AudioBusMetrics?[] snapshot = new AudioBusMetrics?[Capacity];
        // Retry until a copy starts and ends on the same even sequence value, meaning no
        // publication ran during it.
        while (true)
        {
            var before = Volatile.Read(ref _publicationSequence);
            if ((before & 1) != 0) { Thread.Yield(); continue; }
            Array.Copy(_published, snapshot, Capacity);
            // The barrier keeps the copy's reads before the second sequence read.
            Thread.MemoryBarrier();
            if (before == Volatile.Read(ref _publicationSequence)) break;
        }
        var metrics = new List<AudioBusMetrics>();
        foreach (var metric in snapshot) if (metric is { } value) metrics.Add(value);
        return metrics.AsReadOnly();
    }
    internal void ResetLimiters() { foreach (var bus in _buses) bus.Limiter?.Reset(); }
    /// <summary>
    /// Starts a fresh reading period: every bus gets a new epoch and cleared loudness, and the
    /// touched history is emptied so metering restarts only after new audio.
    /// </summary>
    internal void BeginReaderEpoch()
    {
        foreach (var bus in _buses) { bus.Epoch++; bus.Meter.Reset(); bus.MeterStep = 0; bus.MeterStarted = false; bus.Loudness = LoudnessReading.None; }
        _previousTouched = _touched = 0;
    }

    /// <summary>
    /// Holds the state of one slot; the buffer, limiter and meter are created once and kept across
    /// reassignments, while ResetBus clears the rest.
    /// </summary>
    private sealed class Bus(int samples, int channels, int sampleRate, bool limiter)
    {
        internal readonly float[] Buffer = new float[samples];
        internal readonly ProgramLimiter? Limiter = limiter ? new ProgramLimiter(sampleRate, channels) : null;
        internal CallaVia.Studio.Domain.Audio.AudioBusDefinition? Definition;
        internal bool Active;
        internal bool RetiredEmitted;
        internal float Peak;
        internal long Clipped;
        internal long NonFinite;
        /// <summary>
        /// OverloadFrames value at the last ResetBus, subtracted when publishing.
        /// </summary>
        internal long LimiterOverloadBaseline;
        internal readonly LoudnessMeter Meter = new(sampleRate, channels);
        internal long MeterStep;
        internal bool MeterStarted;
        /// <summary>
        /// Last gain applied by an emitted Process, used as the start of the next gain change.
        /// </summary>
        internal float Gain = 1f;
        /// <summary>
        /// Incremented by ResetBus and BeginReaderEpoch, so metrics from different bus lifetimes
        /// can be told apart.
        /// </summary>
        internal long Epoch = 1L;
        internal LoudnessReading Loudness = LoudnessReading.None;
    }
}
