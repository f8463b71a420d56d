/*
 * Mixes the audio of every scene item into program, monitor and per-track bus buffers, one 10 ms
 * window per call to MixAllTracks. Each tick first elects one reading item per provider and
 * resolves each item's gain envelope and bus sends into a control state. It then pulls timestamped
 * sources into per-item placement buffers, grows a capped program delay when a source's window is
 * late, and fades out retiring sources. Finally it gains each source window and accumulates it
 * into its buses before the bus mixer processes and publishes the window. Envelopes, placement
 * buffers and retiring entries persist between ticks, and BeginReaderEpoch or Dispose drops them.
 * Counters are written with Interlocked or Volatile so other threads can read the metric
 * properties while ticks run.
 */
using System.Numerics.Tensors;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Output;

public sealed class AudioMixer : IDisposable
{
    // Upper bound for dynamic program buffering, taken from OBS (960 ms).
    // Buffering grows only while a timestamped source's window is late; past
    // this limit stale source frames are dropped instead.
    internal const long MaxDynamicProgramBufferingNs = 960_000_000;

    /// <summary>
    /// Supplies the per-tick item snapshot, master and layer volumes, routing, monitoring and
    /// endpoint settings; MasterVolume reads and writes it directly.
    /// </summary>
    private readonly RecordingScene _scene;
    private readonly int _sampleRate;
    private readonly int _channels;
    /// <summary>
    /// Interleaved samples in one 10 ms window, sampleRate × channels × 0.01: 960 at 48 kHz stereo,
    /// which is 480 frames per tick. The scratch buffers below use this size.
    /// </summary>
    private readonly int _samplesPerFrame;
    private readonly int _trackCount;
    private readonly AudioBusMixer _buses;
    /// <summary>
    /// Each track's window is the bus mixer's own buffer for slot 2 + track index, so
    /// GetTrackBuffer exposes bus output without copying.
    /// </summary>
    private readonly float[][] _trackBuffers;
    private readonly float[] _programBuffer;
    private readonly float[] _monitorBuffer;
    private readonly float[] _tempBuffer;
    /// <summary>
    /// Holds a copy of the guarded source window taken before the fader gain, so pre-fader sends
    /// get the same samples with their own pre gain of 0 or 1.
    /// </summary>
    private readonly float[] _preFaderBuffer;
    /// <summary>
    /// Scratch for timestamped reads; one read never asks for more than one window of samples, even
    /// when the placement buffer has more room.
    /// </summary>
    private readonly float[] _sourceReadBuffer;
    /// <summary>
    /// Per-packet timing filled by a timestamped read, sized to one window's frame count and never
    /// below one entry.
    /// </summary>
    private readonly AudioPacketTiming[] _packetTimings;
    /// <summary>
    /// Fixed array of 32 entries that CaptureBusDiagnostics hands to the bus mixer to fill.
    /// </summary>
    private readonly AudioBusMetrics[] _busDiagnostics =
        new AudioBusMetrics[32];
    /// <summary>
    /// Timing state of timestamped sources keyed by scene item ID; an entry is replaced when the
    /// item's provider instance changes and released when no item stamped it during a tick.
    /// </summary>
    private readonly Dictionary<int, AudioTimelinePlacementBuffer>
        _placementBuffers = new(16);
    /// <summary>
    /// This and the seen/stale collections below are scratch lists reused every tick, so IDs are
    /// collected first and removed afterwards, never while a dictionary is being enumerated.
    /// </summary>
    private readonly List<int> _stalePlacementBufferIds = new(16);
    /// <summary>
    /// Last epoch source that got BeginReaderEpoch for each item; a new item or a different
    /// provider instance triggers one more call.
    /// </summary>
    private readonly Dictionary<int, IAudioReaderEpochSource>
        _readerEpochSources = new(16);
    private readonly HashSet<int> _readerEpochSeenIds = [];
    private readonly List<int> _staleReaderEpochIds = [];
    // Per-item control decisions for one mix tick.
    private readonly record struct AudioRenderControlState(
        IAudioProvider? Audio,
        bool ShouldRoute,
        bool Render,
        float StartGain,
        float TargetGain,
        bool AwaitingOnset,
        float PreStartGain,
        float PreTargetGain,
        AudioBusSends Sends,
        long SyncOffsetNs,
        long ProviderLatencyNs,
        bool StartsSyncOffsetFade,
        string? LoopbackEndpointId,
        ulong SuppressedBuses);
    /// <summary>
    /// One entry per snapshot item, indexed like the snapshot; _controlStateCount says how many
    /// entries are valid from the last tick. The parallel arrays below grow together with it and
    /// never shrink.
    /// </summary>
    private AudioRenderControlState[] _controlStates =
        Array.Empty<AudioRenderControlState>();
    private int _controlStateCount;
    private SceneItem[] _diagnosticItems = Array.Empty<SceneItem>();
    private AudioSourceDiagnostics[] _diagnosticSources =
        Array.Empty<AudioSourceDiagnostics>();
    /// <summary>
    /// Parallel to the snapshot: whether the item is routed, whether it is the elected reader of
    /// its provider, and its provider while the election runs.
    /// </summary>
    private bool[] _routedItems = Array.Empty<bool>();
    private bool[] _providerReaders = Array.Empty<bool>();
    private IAudioProvider?[] _providerCandidates = Array.Empty<IAudioProvider?>();
    /// <summary>
    /// Reference equality keeps two distinct provider objects apart whatever their Equals does; the
    /// index is cleared again before each election ends.
    /// </summary>
    private readonly Dictionary<IAudioProvider, ProviderReader> _providerReaderIndex =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Election bookkeeping per provider: Index is the item chosen to read it, References how many
    /// items point at it.
    /// </summary>
    private struct ProviderReader
    {
        public int Index;
        public int References;
    }

    // A retiring source's provider left its scene item (replaced or removed). It is
    // mixed for one more window, fading from its last gain to silence, so the switch
    // does not cut the audio off.
    private struct RetiringSource
    {
        public IAudioProvider? Provider;
        public SceneItem? Item;
        // Retiring timestamped sources keep draining on the program clock; a window
        // pulled while output was held back is kept in the capture buffer instead.
        public AudioTimelinePlacementBuffer? Placement;
        public float StartGain;
        public float PreStartGain;
        public AudioBusSends Sends;
        /// <summary>
        /// Captured means the last window was pulled while output was held back and sits in the
        /// matching _retiringCapture slot, CapturedSamples long; Done marks the entry for removal
        /// at the end of RenderRetiringSources.
        /// </summary>
        public bool Captured;
        public int CapturedSamples;
        public bool Done;
    }

    /// <summary>
    /// _retiring and _retiringCapture are parallel: entry i keeps its capture buffer at index i,
    /// and both arrays double together when full.
    /// </summary>
    private RetiringSource[] _retiring = new RetiringSource[8];
    private int _retiringCount;
    private float[][] _retiringCapture = Array.Empty<float[]>();

    /// <summary>
    /// Per-item gain state carried between ticks; the seen set and stale list find items that left
    /// the snapshot so their envelopes can retire.
    /// </summary>
    private readonly Dictionary<int, SourceEnvelope> _envelopes = new(16);
    private readonly HashSet<int> _envelopeSeenIds = [];
    private readonly List<int> _staleEnvelopeIds = [];
    // Envelopes created on the first tick of a reader epoch start at their target
    // gain; envelopes created later wait for the source's first non-silent sample.
    private bool _epochFirstTick = true;

    /// <summary>
    /// Gain and route memory for one item across ticks: AppliedGain and AppliedPreGain are the
    /// gains the last window ended at, which is where the next window's ramp starts.
    /// </summary>
    private struct SourceEnvelope
    {
        public bool DiagnosticIsActive;
        public float AppliedGain;
        public float AppliedPreGain;
        public bool AwaitingOnset;
        public bool SyncOffsetFadePending;
        public bool RouteKnown;
        public AudioBusSends Sends;
        // The provider and item this envelope belongs to; a provider change
        // retires the old signal and fades the new one in from its onset.
        public IAudioProvider? Provider;
        public SceneItem? Item;
        /// <summary>
        /// These two drive the loopback hold: LastPcmTick is the _mixCount of the last tick in
        /// which this item produced samples.
        /// </summary>
        public bool HasDeliveredPcm;
        public long LastPcmTick;
        /// <summary>
        /// The non-finite report object last seen and its cumulative counters at that time, so each
        /// window reports only the increase.
        /// </summary>
        public IAudioNonFiniteReport? ReportedChain;
        public long ReportedChainNonFinite;
        public long ReportedChainRecoveries;
    }

    /// <summary>
    /// False after a tick whose output was held back by program buffering, and after any call once
    /// disposed; GetBusBuffer returns an empty span then.
    /// </summary>
    public bool LastMixHasOutput { get; private set; } = true;

    // A loopback source counts as delivering PCM for this many ticks after its
    // last delivered window (500 ms at 10 ms ticks).
    internal const int LoopbackPcmHoldTicks = 50;

    /// <summary>
    /// Added to every timestamp MixAllTracks returns; nothing in this class writes it.
    /// </summary>
    public long PtsOffsetNs;
    /// <summary>
    /// Increases once per completed tick; mixCount + 1 names the current tick's placement
    /// iteration, and LastPcmTick values are measured against it.
    /// </summary>
    private long _mixCount;
    /// <summary>
    /// End timestamp of the last window that was actually emitted, used to detect an emitted window
    /// that does not continue it, which resets the output limiters.
    /// </summary>
    private long _lastEmittedWindowEndNs;
    private bool _hasEmittedWindow;
    private long _placementDroppedStaleFrames;
    private long _placementDiscardedBufferedFrames;
    private long _placementSequentialFallbackReads;
    private long _placementDiscontinuityResets;
    private long _placementBackpressuredTicks;
    private long _placementPendingFrames;
    /// <summary>
    /// _programBufferingTicks is the total delay in windows added so far in this epoch;
    /// _programBufferingWaitTicks counts the windows still to be withheld to build up that delay.
    /// </summary>
    private long _programBufferingTicks;
    private long _programBufferingWaitTicks;
    private long _programBufferingSuppressedOutputTicks;
    private long _programBufferingLimitReachedCount;
    private long _sourceReadDiscontinuityCount;
    private long _sourceTimingRestarts;
    /// <summary>
    /// Counter snapshot taken at the start of each non-disposed tick, before this window changes
    /// any counter.
    /// </summary>
    internal AudioHealthCounters HealthBeforeCurrentWindow { get; private set; }
    private float _lastProgramPreClampPeak;
    private long _programClippedSamples;
    private readonly ProgramLimiter? _programLimiter;
    private long _programLimiterOverloadFrames;
    private long _programLimiterLimitedFrames;
    private double _lastProgramLimiterGain = 1.0;
    private long _nonFiniteSamplesReplaced;
    private int _nonFiniteReports;
    /// <summary>
    /// Volatile so a Dispose on another thread is seen by the next tick's check.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Distance between the earliest and latest first-packet timestamps read from different sources
    /// in the last tick; zero unless at least two sources had a usable timestamp.
    /// </summary>
    public long LastTsSpreadNs { get; private set; }
    internal SceneItem? LastTsSpreadEarliestSource { get; private set; }
    internal SceneItem? LastTsSpreadLatestSource { get; private set; }
    // Per-tick min/max of placement timestamps, folded into LastTsSpreadNs at mix
    // end (spread only spans multi-source ticks).
    private SceneItem? _tickEarliestSource;
    private SceneItem? _tickLatestSource;
    public float LastProgramPreClampPeak
        => Volatile.Read(ref _lastProgramPreClampPeak);
    public long ProgramClippedSamples
        => Interlocked.Read(ref _programClippedSamples);
    public bool HasOutputLimiter => _programLimiter != null;
    public long OutputLatencyNs => _programLimiter?.LatencyNs ?? 0;
    public long ProgramLimiterOverloadFrames
        => Interlocked.Read(ref _programLimiterOverloadFrames);
    public long ProgramLimiterLimitedFrames
        => Interlocked.Read(ref _programLimiterLimitedFrames);
    public double LastProgramLimiterGain
        => Volatile.Read(ref _lastProgramLimiterGain);

    // Whether the monitor carried the program in the last tick; known only after
    // the tick has resolved loopback ownership.
    public bool LastMonitorCarriesProgram { get; private set; }
    public bool ProgramMonitoringBlocked { get; private set; }

    // NaN/Inf samples are replaced with silence before they reach the gain and
    // bus chains: NaN survives a full-scale clamp and saturates the peak meter.
    public long NonFiniteSamplesReplaced => Interlocked.Read(ref _nonFiniteSamplesReplaced);
    internal int NonFiniteReportCount => _nonFiniteReports;

    /// <summary>
    /// The buffering figure is converted from ticks to frames: 3 ticks at 480 frames per tick
    /// report 1440.
    /// </summary>
    public AudioTimelinePlacementMetrics PlacementMetrics => new(
        Volatile.Read(ref _placementDroppedStaleFrames),
        Volatile.Read(ref _placementDiscardedBufferedFrames),
        Volatile.Read(ref _placementSequentialFallbackReads),
        Volatile.Read(ref _placementDiscontinuityResets),
        Volatile.Read(ref _placementBackpressuredTicks),
        Volatile.Read(ref _placementPendingFrames),
        checked(Volatile.Read(ref _programBufferingTicks) *
            (_samplesPerFrame / _channels)),
        Volatile.Read(ref _programBufferingSuppressedOutputTicks),
        Volatile.Read(ref _programBufferingLimitReachedCount));

    public long SourceReadDiscontinuityCount
        => Interlocked.Read(ref _sourceReadDiscontinuityCount);

    /// <summary>
    /// Program window bounds of the last tick, with the output limiter's latency subtracted.
    /// </summary>
    internal long LastProgramWindowStartTimestampNs { get; private set; }
    internal long LastProgramWindowEndTimestampNs { get; private set; }

    public float MasterVolume
    {
        get => _scene.MasterVolume;
        set => _scene.MasterVolume = value;
    }

    /// <summary>
    /// Public construction always builds a normal mix, never a source submix.
    /// </summary>
    public AudioMixer(RecordingScene scene, int sampleRate = 48000, int channels = 2,
        int trackCount = 1, bool outputLimiter = false)
        : this(scene, sampleRate, channels, trackCount, outputLimiter, false)
    {
    }

    internal AudioMixer(RecordingScene scene, int sampleRate, int channels,
        int trackCount, bool outputLimiter, bool sourceSubmix)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _sampleRate = sampleRate;
        _channels = channels;
        // At least one and at most six tracks: a request for 10 gets 6, a request for 0 gets 1.
        _trackCount = Math.Clamp(trackCount, 1, 6);

        // The cast truncates, so a rate not divisible by 100 loses the fraction: 22050 Hz mono
        // gives 220.5, stored as 220.
        _samplesPerFrame = (int)(sampleRate * channels * 0.01);
        // A source submix and the output limiter exclude each other; the check runs before the bus
        // mixer is built.
        if (sourceSubmix && outputLimiter)
            throw new ArgumentException(
                "A source submix cannot apply output protection.",
                nameof(outputLimiter));
        _buses = new AudioBusMixer(_samplesPerFrame, channels, sampleRate,
            _trackCount, outputLimiter, sourceSubmix);
        _trackBuffers = new float[_trackCount][];
        // Bus 0 is the program, bus 1 the monitor, track buses follow.
        for (var i = 0; i < _trackCount; i++)
            _trackBuffers[i] = _buses.Buffer(2 + i);
        _programBuffer = _buses.Buffer(0);
        _monitorBuffer = _buses.Buffer(1);
        _tempBuffer = new float[_samplesPerFrame];
        _preFaderBuffer = new float[_samplesPerFrame];
        _sourceReadBuffer = new float[_samplesPerFrame];
        // One capture buffer per retiring slot is allocated up front, so retiring sources allocate
        // nothing until more than eight retire at once.
        _retiringCapture = NewCaptureBuffers(_retiring.Length, _samplesPerFrame);
        _packetTimings = new AudioPacketTiming[Math.Max(1,
            _samplesPerFrame / _channels)];
        // Null unless the bus mixer created a limiter; OutputLatencyNs and the limiter metrics
        // depend on it.
        _programLimiter = _buses.ProgramLimiter;
    }

    /// <summary>
    /// Converts a provider's latency in frames to nanoseconds through a 128-bit intermediate: 480
    /// frames at 48 kHz give 10,000,000 ns. Zero or negative frames, or a provider without the
    /// latency interface, give 0.
    /// </summary>
    private long GetProviderLatencyNs(IAudioProvider? audio)
    {
        if (audio is not IAudioProviderLatency latency) return 0;
        var frames = latency.LatencyFrames;
        return frames <= 0
            ? 0
            : checked((long)((System.Int128)frames * 1_000_000_000
                / _sampleRate));
    }

    // Restart on a connection epoch: placement clocks and envelopes belong to
    // one connection generation, so all per-source state is dropped and the
    // next mix starts over.
    public void BeginReaderEpoch()
    {
        // Each released buffer's pending frames are counted as discarded before it is disposed.
        foreach (var placement in _placementBuffers.Values)
            ReleasePlacementBuffer(placement);
        _placementBuffers.Clear();
        _stalePlacementBufferIds.Clear();
        _readerEpochSources.Clear();
        _providerReaderIndex.Clear();
        Array.Clear(_providerCandidates);
        _readerEpochSeenIds.Clear();
        _staleReaderEpochIds.Clear();
        Array.Clear(_controlStates, 0, _controlStateCount);
        _controlStateCount = 0;
        _envelopes.Clear();
        // Makes the next tick's new envelopes start at their target gain instead of waiting for an
        // onset.
        _epochFirstTick = true;
        // Forgetting the last emitted window stops the new epoch's first window from being
        // compared with the old timeline; the limiters are reset explicitly below.
        _hasEmittedWindow = false;
        ReleaseAllRetiringSources();
        Interlocked.Exchange(ref _placementPendingFrames, 0);
        // The dynamic buffering delay starts from zero in every epoch.
        _programBufferingTicks = 0;
        _programBufferingWaitTicks = 0;
        ResetOutputLimiters();
        _buses.BeginReaderEpoch();
    }

    /// <summary>
    /// Public overload without allocation tracing.
    /// </summary>
    public long MixAllTracks(long firstSampleOutputTsNs)
    {
        return MixAllTracks(firstSampleOutputTsNs,
            default, out _);
    }

    /// <summary>
    /// Produces one window per call; the argument is the canonical timestamp of the window's first
    /// sample and must be positive. The result is the start of the window actually emitted:
    /// canonical time minus the dynamic buffering, plus PtsOffsetNs, minus the limiter latency. At
    /// 48 kHz with 480-frame windows, 2 buffering ticks, no offset and no limiter, 1,000,000,000 in
    /// gives 980,000,000 out. When a checkpoint span is given, allocated bytes are recorded at each
    /// stage.
    /// </summary>
    internal long MixAllTracks(long firstSampleOutputTsNs,
        Span<AudioMixAllocationCheckpoint> allocationCheckpoints,
        out int checkpointsWritten)
    {
        checkpointsWritten = 0;
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.Entry);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            firstSampleOutputTsNs);
        // A disposed mixer emits nothing but still returns the canonical time plus the offset.
        if (_disposed)
        {
            LastMixHasOutput = false;
            WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
                AudioMixAllocationStage.Exit);
            return checked(firstSampleOutputTsNs + PtsOffsetNs);
        }
        HealthBeforeCurrentWindow = AudioHealthCounters.Capture(this);
        // Every bus a remembered route or a retiring source may still feed is collected as a bit
        // mask and handed to BeginTick together with the scene routing.
        var sends = 0UL;
        foreach (var envelope in _envelopes.Values)
            if (envelope.RouteKnown) sends |= envelope.Sends.Mask;
        for (var retired = 0; retired < _retiringCount; retired++)
            sends |= _retiring[retired].Sends.Mask;
        _buses.BeginTick(_scene.AudioRouting, sends);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.Routing);

        // One snapshot serves the whole tick and is kept for CaptureSourceDiagnostics, whose rows
        // index into it.
        var items = _scene.GetSnapshot();
        _diagnosticItems = items;
        var masterVolume = _scene.MasterVolume;
        // The parallel per-item arrays are reallocated together only when the scene grows past
        // their length.
        if (_controlStates.Length < items.Length)
        {
            _controlStates = new AudioRenderControlState[items.Length];
            _routedItems = new bool[items.Length];
            _providerReaders = new bool[items.Length];
            _providerCandidates = new IAudioProvider[items.Length];
            _diagnosticSources = new AudioSourceDiagnostics[items.Length];
        }
        // Routing follows mute and, where the item asks for it, visibility.
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            _routedItems[i] = IsRouted(item);
        }
        // Election must come before envelope resolution: a non-reader item gets a null provider
        // below, which retires the signal it had before.
        AssignProviderReaders(items);

        // Resolve each item's gain envelope and bus sends for this tick;
        // envelopes of items that left the scene retire and fade out.
        _envelopeSeenIds.Clear();
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // Each candidate slot is cleared once consumed, so no provider reference lingers in
            // the array.
            var provider = _providerReaders[i] ? _providerCandidates[i] : null;
            _providerCandidates[i] = null;
            var routed = _routedItems[i];
            // The target multiplies item, layer and master volume, so 0.5 × 0.8 × 1.0 gives 0.4,
            // and an unrouted item targets 0. The pre-fader path ignores volumes and targets 1 or
            // 0.
            var target = routed
                ? item.Volume * _scene.GetLayer(item.LayerIndex).Volume *
                  masterVolume
                : 0f;
            var preTarget = routed ? 1f : 0f;
            // The ref points into the dictionary, so nothing in this loop may add or remove
            // _envelopes entries while it is held.
            ref var envelope = ref CollectionsMarshal.GetValueRefOrAddDefault(
                _envelopes, item.Id, out var wasTracked);
            if (!wasTracked)
            {
                envelope.Provider = provider;
                if (_epochFirstTick)
                {
                    // Items present when the epoch starts play at once.
                    envelope.AppliedGain = target;
                    envelope.AppliedPreGain = preTarget;
                }
                else
                {
                    // Items added later wait for their first PCM and fade up.
                    envelope.AppliedGain = 0f;
                    envelope.AwaitingOnset = true;
                }
            }
            else if (!ReferenceEquals(envelope.Provider, provider))
            {
                // The provider instance changed: the old signal is queued to fade out from its
                // current gain, and the envelope restarts silent, waiting for the new provider's
                // onset.
                QueueRetiring(item.Id, envelope);
                envelope.Provider = provider;
                envelope.DiagnosticIsActive = false;
                envelope.AppliedGain = 0f;
                envelope.AppliedPreGain = 0f;
                envelope.AwaitingOnset = true;
                envelope.SyncOffsetFadePending = false;
                envelope.RouteKnown = false;
            }
            envelope.Item = item;
            var syncOffsetNs = item.AudioSyncOffsetNs;
            var providerLatencyNs = GetProviderLatencyNs(provider);
            var startsSyncOffsetFade = false;
            // A sync offset or latency change moves the source's timeline: an
            // audible source first fades out at the old offset, then starts over
            // from silence, so the jump is never heard at full level.
            if (_placementBuffers.TryGetValue(item.Id, out var placementBuffer) &&
                placementBuffer.HasSyncOffset &&
                (placementBuffer.SyncOffsetNs != syncOffsetNs ||
                 placementBuffer.WouldMoveTimeline(providerLatencyNs)))
            {
                // An audible source that is not already fading keeps its old offset and latency
                // for this tick and ramps to silence. The pending flag sends the next tick into
                // the else branch, which silences the envelope and waits for an onset under the
                // new timeline. A silent or still-waiting source switches at once.
                if (!envelope.SyncOffsetFadePending &&
                    !envelope.AwaitingOnset &&
                    (envelope.AppliedGain != 0f ||
                     envelope.AppliedPreGain != 0f))
                {
                    envelope.SyncOffsetFadePending = true;
                    startsSyncOffsetFade = true;
                    syncOffsetNs = placementBuffer.SyncOffsetNs;
                    providerLatencyNs = placementBuffer.ProviderLatencyNs;
                    target = 0f;
                    preTarget = 0f;
                }
                else
                {
                    envelope.SyncOffsetFadePending = false;
                    envelope.AwaitingOnset = true;
                    envelope.AppliedGain = 0f;
                    envelope.AppliedPreGain = 0f;
                }
            }
            else
            {
                envelope.SyncOffsetFadePending = false;
            }
            // The ramp runs from the gain the previous window ended at to the new target; a
            // waiting envelope keeps its gain until a non-zero sample arrives.
            var startGain = envelope.AppliedGain;
            var preStartGain = envelope.AppliedPreGain;
            if (!envelope.AwaitingOnset)
            {
                envelope.AppliedGain = target;
                envelope.AppliedPreGain = preTarget;
            }
            // A source fading out still renders this tick after losing its route, because its
            // start gain is non-zero.
            var isRouted = routed || startGain != 0f || preStartGain != 0f;
            if (!isRouted) envelope.RouteKnown = false;
            _envelopeSeenIds.Add(item.Id);
            // Sends are compiled every tick from the item's routing; SuppressedBuses starts empty
            // and is filled later by ResolveLoopbackDuplication.
            _controlStates[i] = new AudioRenderControlState(provider, routed,
                isRouted, startGain, target, envelope.AwaitingOnset, preStartGain,
                preTarget, _buses.Compile(item.AudioRouting, item.AudioSourceId),
                syncOffsetNs, providerLatencyNs, startsSyncOffsetFade,
                item.LoopbackCaptureEndpointId, 0UL);
        }
        // Slots beyond the current item count are cleared so they drop their provider references.
        if (items.Length < _controlStateCount)
        {
            Array.Clear(_controlStates, items.Length,
                _controlStateCount - items.Length);
        }
        _controlStateCount = items.Length;
        _epochFirstTick = false;
        // Envelopes of items missing from this snapshot are removed and queued to fade out; IDs
        // are collected first because the dictionary cannot change while it is enumerated.
        _staleEnvelopeIds.Clear();
        foreach (var id in _envelopes.Keys)
            if (!_envelopeSeenIds.Contains(id)) _staleEnvelopeIds.Add(id);
        foreach (var id in _staleEnvelopeIds)
            if (_envelopes.Remove(id, out var stale)) QueueRetiring(id, stale);

        _readerEpochSeenIds.Clear();
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // Only elected readers carry a provider here, so an epoch source shared by several
            // items is started once.
            if (_controlStates[i].Audio is not IAudioReaderEpochSource epochSource)
                continue;
            _readerEpochSeenIds.Add(item.Id);
            // Dictionary assignment updates only for a new item or a provider swap; stable scenes stay hash-only.
            if (!_readerEpochSources.TryGetValue(item.Id, out var previous) ||
                !ReferenceEquals(previous, epochSource))
            {
                epochSource.BeginReaderEpoch();
                _readerEpochSources[item.Id] = epochSource;
            }
        }
        // Items whose provider is no longer an epoch source are forgotten, so a later return
        // triggers BeginReaderEpoch again.
        _staleReaderEpochIds.Clear();
        foreach (var id in _readerEpochSources.Keys)
            if (!_readerEpochSeenIds.Contains(id)) _staleReaderEpochIds.Add(id);
        foreach (var id in _staleReaderEpochIds) _readerEpochSources.Remove(id);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.Control);

        _tickEarliestSource = null;
        _tickLatestSource = null;
        var audibleSourceCount = 0;
        var earliestTimestampNs = long.MaxValue;
        var latestTimestampNs = long.MinValue;
        var timestampSourceCount = 0;
        // Unique per tick, since _mixCount only grows; placement buffers stamp it to skip a second
        // read in the same tick and to reveal buffers that no item used.
        var placementIteration = checked(_mixCount + 1);
        var framesPerProgramTick = _samplesPerFrame / _channels;
        // The pull phases use the window start with the delay accumulated so far; any growth
        // decided later in this tick moves the emitted window further back.
        var bufferedProgramWindowStartNs = GetBufferedProgramTimestampNs(
            firstSampleOutputTsNs,
            _programBufferingTicks,
            framesPerProgramTick);
        // Retiring timestamped sources are read before current items, so their clocks keep
        // advancing although no item owns them.
        PullRetiringSources(placementIteration, bufferedProgramWindowStartNs,
            allocationCheckpoints, ref checkpointsWritten);

        // Read every timestamped source once before buffering is decided; sources
        // that are not rendered are drained so their clock keeps advancing.
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var control = _controlStates[i];
            if (control.Audio is not IAudioProviderTimestamped timestamped) continue;
            var placement = GetPlacementBuffer(item.Id, timestamped,
                framesPerProgramTick);
            ApplySourceSyncOffset(placement, control.SyncOffsetNs,
                control.ProviderLatencyNs);
            placement.SeenIteration = placementIteration;
            // An unrendered source is drained, an empty buffer is filled, and a buffer with free
            // room is topped up only while the current window is incomplete. A buffer already
            // holding a complete window is left for the render pass, which reads routed sources
            // again.
            if (!control.Render)
                DrainSuppressedTimestampedSource(item, placement, placementIteration,
                    bufferedProgramWindowStartNs, allocationCheckpoints,
                    ref checkpointsWritten);
            else if (placement.PendingFrameCount == 0 ||
                (placement.FreeFrameCount > 0 &&
                 placement.NeedsWindowCompletion(bufferedProgramWindowStartNs,
                     framesPerProgramTick)))
                ReadTimestampedSource(item, placement, placementIteration,
                    bufferedProgramWindowStartNs, ref earliestTimestampNs,
                    ref latestTimestampNs, ref timestampSourceCount,
                    allocationCheckpoints, ref checkpointsWritten);
        }

        // Duplication of a playback endpoint already carried by an enabled loopback suppresses only those sends.
        ResolveLoopbackDuplication(items, _scene.LocalAudioEndpoints);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.Pull);

        // Extra buffering needed by the sources seen in this iteration.
        var compensationFrames = 0L;
        // Despite its name, compensationFrames counts program ticks: the largest extra delay that
        // any buffer seen this tick asks for.
        foreach (var placement in _placementBuffers.Values)
        {
            // A stale keyed buffer cannot represent the current graph and must not raise the clock.
            if (placement.SeenIteration != placementIteration) continue;
            var required = placement.GetRequiredBufferingTicks(
                bufferedProgramWindowStartNs,
                framesPerProgramTick);
            if (required > compensationFrames)
                compensationFrames = required;
        }
        // A routed source still waiting for the rest of its window holds the
        // output back by at least one tick.
        for (var i = 0; i < items.Length; i++)
        {
            // Only a routed, rendered source with a buffer stamped this tick can hold the output
            // back here, and only by one tick.
            if (!_controlStates[i].ShouldRoute ||
                !_controlStates[i].Render ||
                !_placementBuffers.TryGetValue(items[i].Id, out var placement) ||
                placement.SeenIteration != placementIteration ||
                !placement.WaitForWindowCompletion(
                    bufferedProgramWindowStartNs, framesPerProgramTick,
                    firstSampleOutputTsNs)) continue;
            compensationFrames = Math.Max(compensationFrames, 1);
        }
        // Growth is capped, and every granted tick also becomes a wait tick during which no window
        // is emitted.
        AddDynamicProgramBuffering(compensationFrames, framesPerProgramTick);
        var bufferedWindowStartNs = GetBufferedProgramTimestampNs(
            firstSampleOutputTsNs,
            _programBufferingTicks,
            framesPerProgramTick);
        // The window end is the start plus one window: 480 frames at 48 kHz add 10,000,000 ns.
        var bufferedWindowEndNs = checked(bufferedWindowStartNs +
            (long)((System.Int128)framesPerProgramTick * 1_000_000_000
            / _sampleRate));
        LastProgramWindowStartTimestampNs = bufferedWindowStartNs
            - OutputLatencyNs;
        LastProgramWindowEndTimestampNs = bufferedWindowEndNs
            - OutputLatencyNs;
        // At the cap no more delay can be granted, so sources that still lag lose their buffered
        // frames and restart their timing.
        if (_programBufferingTicks >=
            MaxProgramBufferingTicks(framesPerProgramTick))
            RestartLaggingSources(items, placementIteration,
                bufferedWindowStartNs);
        // Any pending wait tick withholds this window; envelopes are rolled back so the rebuilt
        // window repeats the same fades.
        var outputReady = _programBufferingWaitTicks == 0;
        if (!outputReady) KeepEnvelopesForSuppressedTick(items);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.ProgramBuffering);

        // Retiring sources fade out first, on top of this window.
        RenderRetiringSources(bufferedWindowStartNs, outputReady,
            allocationCheckpoints, ref checkpointsWritten);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.RetiringSources);

        // Render each source's window and accumulate it into its buses.
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var control = _controlStates[i];
            var provider = control.Audio;
            if (provider == null) continue;
            var render = control.Render;
            // A timestamped source that is not rendered was already drained above.
            if (!render && provider is IAudioProviderTimestamped) continue;
            WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
                AudioMixAllocationStage.BeforeSourceRender, item.Id);
            int readCount;
            if (provider is IAudioProviderTimestamped timestampedProvider)
            {
                var placement = GetPlacementBuffer(item.Id, timestampedProvider,
                    framesPerProgramTick);
                ApplySourceSyncOffset(placement, control.SyncOffsetNs,
                    control.ProviderLatencyNs);
                placement.SeenIteration = placementIteration;
                // The window is cleared first, so frames the placement cannot fill stay silent.
                var guardedWindow = _tempBuffer.AsSpan();
                guardedWindow.Clear();
                // EmitWindow writes the frames that fall inside this program window; the stale
                // frames it drops are added to the counters.
                var placementEmission = placement.EmitWindow(_tempBuffer,
                    bufferedWindowStartNs);
                AccumulatePlacementEmission(placementEmission);
                var usableFrames = placementEmission.EmittedFrames;
                // A routed source keeps reading; an unrouted one is drained so its
                // clock keeps pace without piling up latency.
                if (control.ShouldRoute)
                {
                    ReadTimestampedSource(item, placement, placementIteration,
                        bufferedWindowStartNs, ref earliestTimestampNs,
                        ref latestTimestampNs, ref timestampSourceCount,
                        allocationCheckpoints, ref checkpointsWritten);
                    // A post-underrun reacquisition can become usable after the
                    // pre-read pass; consume it now so the window already paid
                    // for by global buffering carries this source's audio.
                    if (placement.GetRequiredBufferingTicks(
                            bufferedWindowStartNs, framesPerProgramTick) == 0)
                    {
                        var emergencyEmission = placement.EmitWindow(_tempBuffer,
                            bufferedWindowStartNs);
                        AccumulatePlacementEmission(emergencyEmission);
                        usableFrames += emergencyEmission.EmittedFrames;
                    }
                }
                else
                    DrainSuppressedTimestampedSource(item, placement,
                        placementIteration, bufferedWindowStartNs,
                        allocationCheckpoints, ref checkpointsWritten);
                // Any emitted frame counts as a full window, since the gaps are already zero.
                readCount = usableFrames > 0 ? _samplesPerFrame : 0;
            }
            else
            {
                // Sequential sources are only read when the window is emitted.
                if (!outputReady) continue;
                readCount = ReadSequentialSource(item, provider,
                    allocationCheckpoints, ref checkpointsWritten);
            }
            WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
                AudioMixAllocationStage.SourceWindow, item.Id);
            // Nothing to mix from this source this tick.
            if (readCount <= 0)
            {
                // Ticks without output must not touch the route of the envelope.
                if (outputReady)
                {
                    ref var envelope = ref CollectionsMarshal.GetValueRefOrNullRef(
                        _envelopes, item.Id);
                    if (!Unsafe.IsNullRef(ref envelope))
                    {
                        // An empty window clears the route, so the next
                        // window starts from its own sends.
                        envelope.Sends = default;
                        envelope.RouteKnown = false;
                    }
                }
                continue;
            }
            // Loopback duplication prevention relies on the playback source actually arriving, not just the provider being attached.
            if (item.LoopbackCaptureEndpointId != null)
            {
                ref var loopbackEnvelope = ref CollectionsMarshal.GetValueRefOrNullRef(
                    _envelopes, item.Id);
                if (!Unsafe.IsNullRef(ref loopbackEnvelope))
                {
                    // Set even for unrendered sources and while output is held back, so a muted
                    // loopback still counts as delivering PCM.
                    loopbackEnvelope.HasDeliveredPcm = true;
                    loopbackEnvelope.LastPcmTick = _mixCount;
                }
            }

            // An unrendered sequential source was read only to keep it consuming and to mark
            // loopback delivery; its samples go no further.
            if (!render) continue;

            audibleSourceCount++;
            if (!outputReady) continue;
            // The provider's count can exceed the window; only one window is guarded and mixed.
            var guardedSamples = Math.Min(readCount, _samplesPerFrame);
            var window = _tempBuffer.AsSpan(0, guardedSamples);
            // Every snapshot item received an envelope in the control pass, so this lookup finds
            // one for a rendered item.
            ref var bookkeeping = ref CollectionsMarshal.GetValueRefOrNullRef(
                _envelopes, item.Id);
            var nonFiniteOrigin = GuardSourceWindow(item, provider, window,
                ref bookkeeping);
            WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
                AudioMixAllocationStage.SourceGuard, item.Id);
            var preFaderWindow = _preFaderBuffer.AsSpan(0, guardedSamples);
            window.CopyTo(preFaderWindow);
            if (control.AwaitingOnset)
            {
                // Both onset searches run, because the non-short-circuit & evaluates each, so each
                // path gets its own ramp; the window is skipped only when neither found a non-zero
                // sample, and the envelope keeps waiting.
                if (!TryApplyOnsetGain(window, control.TargetGain, _channels,
                        _samplesPerFrame / _channels,
                        out var armedEndGain) &
                    !TryApplyOnsetGain(preFaderWindow,
                        control.PreTargetGain, _channels,
                        _samplesPerFrame / _channels,
                        out var armedPreEndGain))
                    continue;
                // The envelope resumes from the gain reached at the window end, so the next tick's
                // ramp finishes the fade to the target.
                bookkeeping.AppliedGain = armedEndGain;
                bookkeeping.AppliedPreGain = armedPreEndGain;
                bookkeeping.AwaitingOnset = false;
            }
            else
            {
                // A track mute arrives as a zero-target envelope and rides the
                // same per-window ramp as every other volume change.
                ApplySourceGain(window, control.StartGain, control.TargetGain,
                    _channels);
                ApplySourceGain(preFaderWindow, control.PreStartGain,
                    control.PreTargetGain, _channels);
            }
            WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
                AudioMixAllocationStage.SourceGain, item.Id);

            var routeStart = control.Sends;
            // Buses claimed by an audible loopback capture get zero pre and post sends for this
            // source.
            for (var bus = 0; bus < 64; bus++)
            {
                if ((control.SuppressedBuses & (1UL << bus)) == 0) continue;
                routeStart.Pre[bus] = 0f;
                routeStart.Post[bus] = 0f;
            }
            // When the envelope's route is known and the previous window was audible on a path,
            // that path's previous sends are kept in routeEnd; otherwise both routes are this
            // tick's. This tick's route is stored for the next one.
            var routeEnd = routeStart;
            if (bookkeeping.RouteKnown)
            {
                if (control.StartGain != 0f) routeEnd.Post = bookkeeping.Sends.Post;
                if (control.PreStartGain != 0f) routeEnd.Pre = bookkeeping.Sends.Pre;
            }
            bookkeeping.RouteKnown = true;
            bookkeeping.Sends = routeStart;
            _buses.ReportSourceNonFinite(routeStart, nonFiniteOrigin);
            _buses.Accumulate(preFaderWindow, window, routeEnd, routeStart);
            WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
                AudioMixAllocationStage.SourceBuses, item.Id);
        }

        // Buffers not stamped this tick belong to items that left or are no longer timestamped;
        // they are released and their pending frames counted as discarded.
        RemoveStalePlacementBuffers(placementIteration);
        RefreshPlacementPendingFrames();
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.PlacementRender);
        // A spread is reported only when two or more sources contributed a timestamp.
        LastTsSpreadNs = timestampSourceCount >= 2
            ? latestTimestampNs - earliestTimestampNs : 0;
        LastTsSpreadEarliestSource = timestampSourceCount >= 2
            ? _tickEarliestSource : null;
        LastTsSpreadLatestSource = timestampSourceCount >= 2
            ? _tickLatestSource : null;
        _tickEarliestSource = null;
        _tickLatestSource = null;
        // The output limiters are reset when an emitted window does not continue
        // where the previously emitted window ended.
        var resetNanCount = 0;
        // An emitted window that does not start where the last emitted one ended resets the
        // limiters; withheld windows are not emitted and never count.
        if (outputReady && _hasEmittedWindow &&
            bufferedWindowStartNs != _lastEmittedWindowEndNs)
            ResetOutputLimiters();
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.BeforeBuses);
        // The monitor decision must come before Process, which receives whether the monitor
        // carries the program.
        RouteProgramToMonitor(items.Length);
        _buses.Process(outputReady, _scene.ProgramLimiterEnabled, ref resetNanCount,
            LastMonitorCarriesProgram);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.AfterBuses);
        // Results are published with Volatile or Interlocked writes for readers on other threads.
        Volatile.Write(ref _lastProgramPreClampPeak,
            _buses.ProgramPeak);
        Interlocked.Exchange(ref _programClippedSamples,
            _buses.ProgramClipped);
        if (_programLimiter != null)
        {
            Interlocked.Exchange(ref _programLimiterOverloadFrames,
                _programLimiter.OverloadFrames);
            Interlocked.Exchange(ref _programLimiterLimitedFrames,
                _programLimiter.LimitedFrames);
            Volatile.Write(ref _lastProgramLimiterGain,
                _programLimiter.LastWindowMinimumGain);
        }
        _buses.CompleteTick(outputReady, LastMonitorCarriesProgram);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.CompleteTick);
        // NaN samples found by the output clamp during Process are counted and logged after the
        // tick completes.
        if (resetNanCount > 0) ReportOutputNaN(resetNanCount);

        LastMixHasOutput = outputReady;
        if (outputReady)
        {
            _lastEmittedWindowEndNs = bufferedWindowEndNs;
            _hasEmittedWindow = true;
        }
        // One withheld window is consumed per tick; output resumes when the count reaches zero.
        if (_programBufferingWaitTicks > 0)
        {
            _programBufferingWaitTicks--;
            Interlocked.Increment(ref _programBufferingSuppressedOutputTicks);
        }
        _mixCount++;

        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.Exit);
        return checked(bufferedWindowStartNs + PtsOffsetNs
            - OutputLatencyNs);
    }

    /// <summary>
    /// Records stage, source ID and the allocated byte count of the current thread; without a span
    /// it does nothing. Once the span is full, the last entry's stage becomes BufferFull and later
    /// stages are lost, which shows that the trace was cut.
    /// </summary>
    private static void WriteAllocationCheckpoint(
        Span<AudioMixAllocationCheckpoint> checkpoints, ref int written,
        AudioMixAllocationStage stage, int sourceId = 0)
    {
        if (checkpoints.IsEmpty) return;
        if (written == checkpoints.Length)
        {
            checkpoints[^1] = checkpoints[^1] with
                { Stage = AudioMixAllocationStage.BufferFull };
            return;
        }
        checkpoints[written++] = new AudioMixAllocationCheckpoint(stage,
            sourceId, GC.GetAllocatedBytesForCurrentThread());
    }

    // The monitor cannot carry the program while an output-loopback source
    // captures the monitoring endpoint itself; the monitored sources play instead.
    private void RouteProgramToMonitor(int itemCount)
    {
        var wanted = _scene.MonitorProgram;
        var blocked = wanted &&
            MonitoringEndpointCapturedByLoopback(itemCount, _scene.LocalAudioEndpoints);
        // Logs only when the blocked state changes, not on every tick.
        if (blocked != ProgramMonitoringBlocked)
            DiagnosticsLogger.Log("AudioMixer", blocked
                ? "Program monitoring refused: an output-loopback source "
                    + "captures the monitoring endpoint; the monitored "
                    + "sources play instead."
                : "Program monitoring no longer blocked by an output loopback.");
        ProgramMonitoringBlocked = blocked;
        LastMonitorCarriesProgram = wanted && !blocked;
    }

    /// <summary>
    /// True when a routed loopback item with a provider and at least one audible non-monitor bus
    /// captures the endpoint used for monitoring.
    /// </summary>
    private bool MonitoringEndpointCapturedByLoopback(int itemCount,
        LocalAudioEndpoints endpoints)
    {
        for (var s = 0; s < itemCount; s++)
        {
            var control = _controlStates[s];
            if (control.LoopbackEndpointId == null ||
                control.Audio == null || !control.ShouldRoute ||
                AudibleOutputBuses(control) == 0) continue;
            if (LocalAudioEndpoints.SameEndpoint(endpoints.MonitoringEndpointId,
                    endpoints.ResolveLoopbackEndpoint(
                        control.LoopbackEndpointId))) return true;
        }
        return false;
    }

    private void ResetOutputLimiters() => _buses.ResetLimiters();

    /// <summary>
    /// NaN becomes zero and is counted; infinities and other out-of-range values clamp to ±1, so
    /// +Inf becomes 1.
    /// </summary>
    internal static float ClampOutputSample(float sample, ref int nanCount)
    {
        if (float.IsNaN(sample))
        {
            nanCount++;
            return 0f;
        }
        return Math.Clamp(sample, -1f, 1f);
    }

    /// <summary>
    /// An out-of-range index or a disposed mixer yields an empty span instead of throwing.
    /// </summary>
    public System.ReadOnlySpan<float> GetTrackBuffer(int trackIndex)
    {
        if (_disposed || trackIndex < 0 || trackIndex >= _trackCount)
            return ReadOnlySpan<float>.Empty;
        return _trackBuffers[trackIndex].AsSpan();
    }

    public ReadOnlySpan<float> GetProgramBuffer()
        => _disposed ? ReadOnlySpan<float>.Empty : _programBuffer.AsSpan();

    public ReadOnlySpan<float> LastMonitorFrame => _monitorBuffer.AsSpan();

    // Fills a reused row buffer with one diagnostics row per source that has a provider.
    internal ReadOnlySpan<AudioSourceDiagnostics> CaptureSourceDiagnostics()
    {
        var count = 0;
        for (var i = 0; i < _controlStateCount; i++)
        {
            var control = _controlStates[i];
            if (control.Audio == null) continue;
            var item = _diagnosticItems[i];
            AudioTimelinePlacementBuffer? placement = null;
            // The keyed placement buffer is used only when it belongs to the provider this item
            // read last tick; otherwise activity comes from the envelope, which sequential reads
            // update.
            if (_placementBuffers.TryGetValue(item.Id, out var candidate) &&
                candidate.Provider == control.Audio) placement = candidate;
            ref var envelope = ref CollectionsMarshal.GetValueRefOrNullRef(
                _envelopes, item.Id);
            var active = control.Render && (placement?.DiagnosticIsActive ??
                (!Unsafe.IsNullRef(ref envelope) && envelope.DiagnosticIsActive));
            var diagnosticPacket = placement?.LastDiagnosticPacket;
            // Without a packet, the fallback reason depends on whether the provider implements the
            // timestamped interface. The returned span views a reused array that the next capture
            // overwrites.
            _diagnosticSources[count++] = new AudioSourceDiagnostics(item.Id,
                item.AudioSourceId, item.Name,
                active, diagnosticPacket,
                placement?.LastDiagnosticPacketObservedAtNs,
                placement?.LastDiagnosticBufferPosition ?? default,
                placement?.PendingFrameCount ?? 0,
                placement?.DiagnosticCorrectionPpm, diagnosticPacket?.FallbackReason ??
                    (control.Audio is IAudioProviderTimestamped
                        ? AudioTimingFallbackReason.NonTimestampedMaster
                        : AudioTimingFallbackReason.MissingSampleTimestamp))
            {
                PlacementMode = placement?.DiagnosticPlacementMode ??
                    AudioDiagnosticPlacementMode.Unavailable
            };
        }
        return _diagnosticSources.AsSpan(0, count);
    }

    // Bus selection is a read model: unavailable backend IDs fail explicitly,
    // while an available bus before its first mix window has no window to return.
    public ReadOnlySpan<float> GetBusBuffer(string busId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(busId);
        var slot = _buses.FindSlot(busId);
        if (slot < 0)
            throw new InvalidOperationException(
                $"Audio bus '{busId}' is not available in the active mix.");
        // Before the first emitted window, or while output is held back, there is no window to
        // return.
        return LastMixHasOutput ? _buses.Buffer(slot) : ReadOnlySpan<float>.Empty;
    }

    public IReadOnlyList<AudioBusMetrics> GetBusMetrics()
        => _buses.ReadMetrics();
    public long UnresolvedSendCount => _buses.UnresolvedSendCount;

    // Copies the bus metrics into a reused array.
    internal ReadOnlySpan<AudioBusMetrics> CaptureBusDiagnostics()
        => _busDiagnostics.AsSpan(0,
            _buses.CaptureMetrics(_busDiagnostics));

    /// <summary>
    /// Combines window bounds, placement counters and output protection figures; a non-finite
    /// pre-clamp peak is reported as null.
    /// </summary>
    internal AudioProgramDiagnostics CaptureProgramDiagnostics(
        bool hasOutput) => new(hasOutput, LastProgramWindowStartTimestampNs,
        LastProgramWindowEndTimestampNs, PlacementMetrics,
        ProgramClippedSamples, NonFiniteSamplesReplaced,
        SourceReadDiscontinuityCount, SourceTimingRestarts,
        ProgramLimiterOverloadFrames, LastProgramLimiterGain)
    {
        PreClampPeak = float.IsFinite(LastProgramPreClampPeak)
            ? LastProgramPreClampPeak : null
    };

    public int TrackCount => _trackCount;
    public int Channels => _channels;
    public int SampleRate => _sampleRate;
    public int SamplesPerFrame => _samplesPerFrame;

    public long SourceTimingRestarts
        => Interlocked.Read(ref _sourceTimingRestarts);
    /// <summary>
    /// Number of providers read by more than one scene item in the last election.
    /// </summary>
    public int LastSharedProviderCount { get; private set; }
    // A provider is read by exactly one scene item per tick; sharing one
    // native reader across items would advance it once per item and
    // split its clock. The first item in scene order reads it, unless that
    // item is not routed and a later one is.
    private void AssignProviderReaders(SceneItem[] items)
    {
        // The first pass counts references and picks the reader: the first item, replaced by a
        // later routed item while the current pick is unrouted. With A (muted) and B (routed) on
        // provider P, A is picked first, then B takes over, and P has two references.
        _providerReaderIndex.Clear();
        for (var i = 0; i < items.Length; i++)
        {
            var audio = items[i].Audio;
            _providerCandidates[i] = audio;
            if (audio == null) continue;
            ref var reader = ref CollectionsMarshal.GetValueRefOrAddDefault(
                _providerReaderIndex, audio, out var exists);
            if (!exists ||
                (!_routedItems[reader.Index] && _routedItems[i]))
                reader.Index = i;
            reader.References++;
        }
        var shared = 0;
        // The second pass marks the elected readers and counts each shared provider once, at its
        // reader.
        for (var i = 0; i < items.Length; i++)
        {
            var provider = _providerCandidates[i];
            if (provider == null)
            {
                _providerReaders[i] = false;
                continue;
            }
            var group = _providerReaderIndex[provider];
            _providerReaders[i] = group.Index == i;
            if (group.Index != i) continue;
            if (group.References > 1) shared++;
            // The elected reader takes over the provider's envelope, placement
            // buffer and epoch state from the item that read it before.
            if (!_epochFirstTick) HandOverProvider(items[i], provider);
        }
        _providerReaderIndex.Clear();
        // A rising shared count warns and names the items involved; a falling one only logs the
        // new count.
        if (shared != LastSharedProviderCount)
        {
            if (shared > LastSharedProviderCount)
                DiagnosticsLogger.Warn("AudioMixer",
                    $"Audio provider shared by several scene items ({shared}): " +
                    $"{DescribeSharedProviders(items)}. " +
                    "Each provider is read by one item only; the others add nothing to the mix.");
            else
                DiagnosticsLogger.Log("AudioMixer",
                    $"Audio providers shared by several scene items: {shared} (was {LastSharedProviderCount}).");
        }
        LastSharedProviderCount = shared;
    }

    // Which items own the shared providers — the operator either deletes the
    // stale copy or disables its audio, but only if it knows which one it is.
    private string DescribeSharedProviders(SceneItem[] items)
    {
        // For each elected reader, lists every other item holding the same provider with its mute,
        // visibility and layer, the settings that decide which item reads.
        var builder = new StringBuilder();
        for (var i = 0; i < items.Length; i++)
        {
            if (!_providerReaders[i]) continue;
            var reader = items[i];
            string? others = null;
            for (var j = 0; j < items.Length; j++)
            {
                if (j == i || !ReferenceEquals(items[j].Audio, reader.Audio)) continue;
                var other = items[j];
                others = (others == null ? null : others + ", ")
                    + $"{other.Id} '{other.Name}' (muted={other.Muted}, visible={other.Visible}, layer={other.LayerIndex})";
            }
            if (others == null) continue;
            if (builder.Length > 0) builder.Append("; ");
            builder.Append($"item {reader.Id} '{reader.Name}' (muted={reader.Muted}, "
                + $"visible={reader.Visible}, layer={reader.LayerIndex}) reads for {others}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Sources with at least one suppressed bus, and loopback items skipped because they deliver no
    /// PCM, in the last tick.
    /// </summary>
    public int LastLoopbackSuppressedSourceCount { get; private set; }
    public int LastLoopbackWithheldCount { get; private set; }

    // Loopback duplication prevention: a source heard on the monitoring endpoint whose loopback is
    // itself mixed and delivering PCM is excluded from the buses that loopback already feeds,
    // with no mute or master attenuation, so the audio is not mixed twice.
    private void ResolveLoopbackDuplication(SceneItem[] items,
        LocalAudioEndpoints endpoints)
    {
        var count = items.Length;
        var suppressed = 0;
        var withheld = 0;
        var monitoringEndpointId = endpoints.MonitoringEndpointId;
        // Each routed loopback item with an audible feed is checked; one that resolves to no
        // endpoint is ignored, and one not delivering PCM is counted as withheld and suppresses
        // nothing.
        for (var loopbackIndex = 0; loopbackIndex < count; loopbackIndex++)
        {
            var loopback = _controlStates[loopbackIndex];
            if (loopback.LoopbackEndpointId == null ||
                loopback.Audio == null || !loopback.ShouldRoute) continue;
            var loopbackAudible = AudibleOutputBuses(loopback);
            if (loopbackAudible == 0) continue;
            var captured = endpoints.ResolveLoopbackEndpoint(
                loopback.LoopbackEndpointId);
            if (string.IsNullOrEmpty(captured)) continue;
            if (!IsLoopbackDeliveringPcm(items[loopbackIndex].Id, loopback.Audio))
            {
                withheld++;
                continue;
            }
            for (var sourceIndex = 0; sourceIndex < count; sourceIndex++)
            {
                if (sourceIndex == loopbackIndex) continue;
                var source = _controlStates[sourceIndex];
                if (source.Audio == null) continue;
                // Only a source audible on the monitor bus (bus 1), while the
                // monitor is audible and the loopback captures the monitoring
                // endpoint, is heard twice.
                if (!_buses.MonitorAudible ||
                    (!(source.Sends.Pre[1] * source.PreTargetGain > 0f) &&
                     !(source.Sends.Post[1] * source.TargetGain > 0f)) ||
                    !LocalAudioEndpoints.SameEndpoint(monitoringEndpointId,
                        captured)) continue;
                // Only the buses the loopback also feeds are suppressed; the
                // monitor bus itself is left alone.
                var covered = source.Sends.Mask & loopbackAudible & ~(1UL << 1);
                // A source sending to the program (bus 0), the monitor (bus 1) and track bus 2,
                // against a loopback feeding only bus 0, gets a covered mask of bit 0 alone.
                if (covered == 0) continue;
                // A source covered by several loopbacks is counted once, and their masks are
                // combined.
                if (source.SuppressedBuses == 0) suppressed++;
                _controlStates[sourceIndex] = source with
                {
                    SuppressedBuses = source.SuppressedBuses | covered
                };
            }
        }
        // Changes in either count are logged, not every tick.
        if (suppressed != LastLoopbackSuppressedSourceCount)
            DiagnosticsLogger.Log("AudioMixer",
                $"Loopback duplication prevention: {suppressed} source(s) excluded from mixes "
                + $"already captured through output loopback.");
        if (withheld != LastLoopbackWithheldCount)
            DiagnosticsLogger.Log("AudioMixer",
                $"Loopback duplication prevention withheld: {withheld} loopback source(s) configured for "
                + $"a playback endpoint deliver no PCM within {LoopbackPcmHoldTicks} ticks; direct copies stay in the mix.");
        LastLoopbackSuppressedSourceCount = suppressed;
        LastLoopbackWithheldCount = withheld;
    }

    // Buses, other than the monitor bus, this source feeds with a positive
    // pre- or post-fader gain.
    private static ulong AudibleOutputBuses(in AudioRenderControlState control)
    {
        // With pre gain 1 and a pre send of 0.5 on bus 2 but post gain 0 on bus 0, the mask holds
        // bit 2 only; the negated comparison also skips NaN products.
        var mask = 0UL;
        for (var bus = 0; bus < 64; bus++)
        {
            if (bus == 1) continue; // monitor bus: not an endpoint feed
            if (!(control.Sends.Pre[bus] * control.PreTargetGain > 0f) &&
                !(control.Sends.Post[bus] * control.TargetGain > 0f))
                continue;
            mask |= 1UL << bus;
        }
        return mask;
    }

    /// <summary>
    /// An inactive loopback never counts. For a timestamped one, pending placement frames count, or
    /// PCM within the hold: with LastPcmTick 200, _mixCount up to 250 still counts and 251 does
    /// not.
    /// </summary>
    private bool IsLoopbackDeliveringPcm(int itemId, IAudioProvider loopback)
    {
        if (!loopback.IsActive) return false;
        // Providers without timestamps have no delivery bookkeeping here; their
        // activity alone counts.
        if (loopback is not IAudioProviderTimestamped) return true;
        if (_placementBuffers.TryGetValue(itemId, out var placement) &&
            placement.PendingFrameCount > 0) return true;
        ref var envelope = ref CollectionsMarshal.GetValueRefOrNullRef(_envelopes, itemId);
        return !Unsafe.IsNullRef(ref envelope) && envelope.HasDeliveredPcm &&
               _mixCount - envelope.LastPcmTick <= LoopbackPcmHoldTicks;
    }

    // Volume fade: the gain ramps linearly per frame from the start value to the target across the window.
    internal static void ApplySourceGain(Span<float> samples, float startGain, float endGain, int channels)
    {
        if (startGain == endGain)
        {
            // Constant gain; unity gain leaves the samples untouched.
            if (startGain == 1f) return;
            // A constant gain other than unity, including zero, scales every sample.
            for (var i = 0; i < samples.Length; i++) samples[i] *= startGain;
            return;
        }
        // Four stereo frames ramping from 0 to 1 get gains 0.25, 0.5, 0.75 and 1; each frame takes
        // the gain at its own end, so the first frame already moves away from the start gain.
        var frames = samples.Length / channels;
        if (frames == 0) return;
        var step = (endGain - startGain) / frames; // ramp slope per frame; last frame pins exactly to endGain
        for (var frame = 0; frame < frames; frame++)
        {
            var gain = frame == frames - 1 ? endGain : startGain + step * (frame + 1);
            var baseIndex = frame * channels;
            for (var c = 0; c < channels; c++) samples[baseIndex + c] *= gain;
        }
    }

    // Moves a provider's state from the item that read it before to its newly
    // elected reader; the reader's own previous provider retires.
    private void HandOverProvider(SceneItem reader, IAudioProvider provider)
    {
        // Nothing moves when the reader already owns this provider or when no other envelope holds
        // it.
        ref var readerEnvelope = ref CollectionsMarshal.GetValueRefOrNullRef(
            _envelopes, reader.Id);
        if (!Unsafe.IsNullRef(ref readerEnvelope) &&
            ReferenceEquals(readerEnvelope.Provider, provider)) return;
        var previousId = 0;
        var found = false;
        foreach (var entry in _envelopes)
        {
            if (entry.Key == reader.Id ||
                !ReferenceEquals(entry.Value.Provider, provider)) continue;
            previousId = entry.Key;
            found = true;
            break;
        }
        if (!found) return;

        // The reader's own previous signal, if audible, fades out before the reader takes over the
        // transferred state.
        if (!Unsafe.IsNullRef(ref readerEnvelope) &&
            readerEnvelope.Provider != null)
            QueueRetiring(reader.Id, readerEnvelope);

        ref var previous = ref CollectionsMarshal.GetValueRefOrNullRef(
            _envelopes, previousId);
        // The whole envelope moves to the reader, gain and route included, and the previous holder
        // is reset to a silent, waiting state with no provider. The reset goes through the ref
        // before the reader's entry is written, because adding a key can resize the dictionary and
        // invalidate the ref.
        var transferred = previous;
        transferred.Item = reader;
        previous.Provider = null;
        previous.AppliedGain = 0f;
        previous.AppliedPreGain = 0f;
        previous.AwaitingOnset = true;
        previous.SyncOffsetFadePending = false;
        previous.RouteKnown = false;
        previous.HasDeliveredPcm = false;
        previous.ReportedChain = null;
        _envelopes[reader.Id] = transferred;
        if (_placementBuffers.Remove(previousId, out var timingBuffer))
        {
            // A placement buffer of the same provider moves to the new reader;
            // otherwise its frames are released.
            if (ReferenceEquals(timingBuffer.Provider, provider))
                _placementBuffers[reader.Id] = timingBuffer;
            else
                ReleasePlacementBuffer(timingBuffer);
        }
        // The epoch record moves too, so the reader does not restart the provider's epoch.
        if (_readerEpochSources.Remove(previousId, out var previousEpoch))
            _readerEpochSources[reader.Id] = previousEpoch;
    }

    /// <summary>
    /// Only an envelope with a provider, an item, a known route and non-zero gain on some bus
    /// retires; a silent or still-waiting one is dropped without a fade. The placement buffer goes
    /// with it only if it belongs to the same provider.
    /// </summary>
    private void QueueRetiring(int itemId, in SourceEnvelope envelope)
    {
        if (envelope.Provider == null || envelope.Item == null ||
            envelope.AwaitingOnset || !envelope.RouteKnown ||
            !HasAudibleEnvelope(envelope)) return;
        // This endpoint's timing buffer leaves the keyed table and keeps
        // draining on the program clock, so a reader slot reused by a new
        // endpoint cannot erase or mix the retiring endpoint's frames.
        AudioTimelinePlacementBuffer? placement = null;
        if (_placementBuffers.TryGetValue(itemId, out var keyed) &&
            ReferenceEquals(keyed.Provider, envelope.Provider))
        {
            _placementBuffers.Remove(itemId);
            placement = keyed;
        }
        if (_retiringCount == _retiring.Length)
        {
            // Both arrays double in size; capture buffers are allocated for every new slot, then
            // the existing ones are copied over the first half, so parked windows survive.
            System.Array.Resize(ref _retiring, _retiring.Length * 2);
            var grown = NewCaptureBuffers(_retiring.Length, _samplesPerFrame);
            System.Array.Copy(_retiringCapture, grown, _retiringCapture.Length);
            _retiringCapture = grown;
        }
        _retiring[_retiringCount++] = new RetiringSource
        {
            Provider = envelope.Provider,
            Item = envelope.Item,
            Placement = placement,
            StartGain = envelope.AppliedGain,
            PreStartGain = envelope.AppliedPreGain,
            Sends = envelope.Sends
        };
    }

    // Whether the source reaches any bus at a non-zero gain right now.
    private static bool HasAudibleEnvelope(in SourceEnvelope envelope)
    {
        // Checks all 64 bus slots; a zero gain on a path silences that path on every bus.
        for (var bus = 0; bus < 64; bus++)
            if (envelope.AppliedGain * envelope.Sends.Post[bus] != 0f ||
                envelope.AppliedPreGain * envelope.Sends.Pre[bus] != 0f)
                return true;
        return false;
    }

    /// <summary>
    /// Reads each retiring placement once per tick, before current items, with throwaway timestamp
    /// tallies so retiring sources never affect LastTsSpreadNs. Captured entries, entries without a
    /// placement buffer, and entries whose provider an item reads again are skipped.
    /// </summary>
    private void PullRetiringSources(long placementIteration,
        long windowStartNs, Span<AudioMixAllocationCheckpoint> allocationCheckpoints,
        ref int checkpointsWritten)
    {
        for (var entry = 0; entry < _retiringCount; entry++)
        {
            ref var retired = ref _retiring[entry];
            if (retired.Captured) continue;
            var placement = retired.Placement;
            // A slot reacquired by its own endpoint is fed by its active reader now.
            if (placement == null || retired.Provider == null ||
                IsReadByCurrentItem(retired.Provider)) continue;
            var earliestNs = long.MaxValue;
            var latestNs = long.MinValue;
            var sources = 0;
            ReadTimestampedSource(retired.Item!, placement, placementIteration,
                windowStartNs, ref earliestNs, ref latestNs, ref sources,
                allocationCheckpoints, ref checkpointsWritten);
        }
    }

    /// <summary>
    /// Linear scan of this tick's control states; only elected readers hold a provider there.
    /// </summary>
    private bool IsReadByCurrentItem(IAudioProvider provider)
    {
        for (var i = 0; i < _controlStateCount; i++)
            if (ReferenceEquals(_controlStates[i].Audio, provider)) return true;
        return false;
    }

    /// <summary>
    /// Each entry mixes one final window that fades from its stored gains to zero, then is marked
    /// done. While output is held back, the pulled window is parked in the entry's capture buffer
    /// and mixed on the first emitting tick. Entries whose provider an item reads again, or with
    /// nothing to emit, finish silently.
    /// </summary>
    private void RenderRetiringSources(long programWindowStartNs, bool outputReady,
        Span<AudioMixAllocationCheckpoint> allocationCheckpoints,
        ref int checkpointsWritten)
    {
        for (var entry = 0; entry < _retiringCount; entry++)
        {
            ref var retired = ref _retiring[entry];
            Span<float> raw;
            if (retired.Captured)
            {
                if (!outputReady) continue;
                raw = _retiringCapture[entry].AsSpan(0, retired.CapturedSamples);
            }
            else
            {
                if (retired.Provider == null || IsReadByCurrentItem(retired.Provider))
                {
                    retired.Done = true;
                    continue;
                }
                var destination = outputReady ? _tempBuffer : _retiringCapture[entry];
                destination.AsSpan().Clear();
                var retiredFrames = 0;
                if (retired.Placement is { } placement)
                {
                    // While output is held back after an earlier emission, the placement emits at
                    // the end of the last emitted window, where output will continue; otherwise it
                    // emits at this tick's window start.
                    var retiredWindow = !outputReady && _hasEmittedWindow
                        ? _lastEmittedWindowEndNs
                        : programWindowStartNs;
                    var emission = placement.EmitWindow(
                        destination, retiredWindow);
                    AccumulatePlacementEmission(emission);
                    retiredFrames = emission.EmittedFrames > 0
                        ? _samplesPerFrame : 0;
                }
                else if (retired.Provider is not IAudioProviderTimestamped &&
                    retired.Provider.IsActive)
                {
                    WriteAllocationCheckpoint(allocationCheckpoints,
                        ref checkpointsWritten,
                        AudioMixAllocationStage.BeforeProviderRead, retired.Item!.Id);
                    // A retiring sequential source is read once more directly; a timestamped one
                    // without a placement buffer has nothing left to emit.
                    retiredFrames = retired.Provider.ReadSamples(
                        destination, _sampleRate, _channels);
                    WriteAllocationCheckpoint(allocationCheckpoints,
                        ref checkpointsWritten,
                        AudioMixAllocationStage.AfterProviderRead,
                        retired.Item!.Id);
                }
                if (retiredFrames <= 0)
                {
                    retired.Done = true;
                    continue;
                }
                if (!outputReady)
                {
                    // Hold the pulled window in this entry's capture buffer and
                    // mix it out once output resumes.
                    retired.Captured = true;
                    retired.CapturedSamples = Math.Min(retiredFrames,
                        _samplesPerFrame);
                    // The placement buffer is released as soon as its window is parked.
                    if (retired.Placement is { } capturedPlacement)
                        ReleasePlacementBuffer(capturedPlacement);
                    retired.Placement = null;
                    retired.Provider = null; // the capture now holds the last window; nothing more is read.
                    continue;
                }
                raw = _tempBuffer.AsSpan(0, Math.Min(retiredFrames, _samplesPerFrame));
            }
            // Retiring windows pass through the same non-finite guard as live sources before any
            // gain.
            var nonFiniteOrigin = AudioSampleGuard.ReplaceNonFinite(raw);
            if (nonFiniteOrigin > 0)
            {
                ReportSourceNonFinite(retired.Item!.Id, nonFiniteOrigin, 0, 0,
                    fadingOut: true);
                _buses.ReportSourceNonFinite(retired.Sends, nonFiniteOrigin);
            }
            var preRaw = _preFaderBuffer.AsSpan(0, raw.Length);
            raw.CopyTo(preRaw);
            // Both paths fade to zero across this one window: a start gain of 0.4 over 480 frames
            // ends at exactly 0 on the last frame.
            ApplySourceGain(raw, retired.StartGain, 0f, _channels);
            ApplySourceGain(preRaw, retired.PreStartGain, 0f, _channels);
            // Both route arguments get the same sends, because a retiring source's route no longer
            // changes.
            _buses.Accumulate(preRaw, raw, retired.Sends, retired.Sends);
            retired.Done = true;
        }
        ReleaseRetiringSources();
    }

    /// <summary>
    /// Compacts the array in place and keeps the order: entries [done, live, done, live] end as
    /// [live, live]. Each live entry's capture buffer is swapped along to its new index so its
    /// parked window stays with it.
    /// </summary>
    private void ReleaseRetiringSources()
    {
        if (_retiringCount == 0) return;
        var kept = 0;
        for (var i = 0; i < _retiringCount; i++)
        {
            if (!_retiring[i].Done)
            {
                if (kept != i)
                {
                    _retiring[kept] = _retiring[i];
                    var released = _retiringCapture[i];
                    _retiringCapture[i] = _retiringCapture[kept];
                    _retiringCapture[kept] = released;
                }
                kept++;
                continue;
            }
            // Finished entries release their placement buffer here.
            if (_retiring[i].Placement is { } timing) ReleasePlacementBuffer(timing);
        }
        var released_total = _retiringCount - kept;
        _retiringCount = kept;
        // The vacated tail is defaulted so released entries drop their provider, item and
        // placement references.
        for (var i = kept; i < _retiringCount + released_total; i++)
            _retiring[i] = default;
    }

    /// <summary>
    /// Marks every entry done, which releases their placement buffers and discards parked windows
    /// unmixed.
    /// </summary>
    private void ReleaseAllRetiringSources()
    {
        for (var i = 0; i < _retiringCount; i++) _retiring[i].Done = true;
        ReleaseRetiringSources();
    }
    private static float[][] NewCaptureBuffers(int count, int samples)
    {
        var buffers = new float[count][];
        for (var i = 0; i < count; i++) buffers[i] = new float[samples];
        return buffers;
    }


    // A program tick with no output discards the window and rebuilds the next one, so a source that ended its fade this tick must still end it next tick (gain rewound to its window-start value); items hidden this tick keep their gain untouched.
    private void KeepEnvelopesForSuppressedTick(SceneItem[] items)
    {
        for (var i = 0; i < items.Length; i++)
        {
            ref var envelope = ref CollectionsMarshal.GetValueRefOrNullRef(
                _envelopes, items[i].Id);
            if (Unsafe.IsNullRef(ref envelope)) continue;
            var control = _controlStates[i];
            // A waiting envelope was not advanced this tick, so only the others are rolled back.
            if (!envelope.AwaitingOnset)
            {
                envelope.AppliedGain = control.StartGain;
                envelope.AppliedPreGain = control.PreStartGain;
            }
            // A fade-out begun this tick starts over next tick, since its window was never
            // emitted.
            if (control.StartsSyncOffsetFade) envelope.SyncOffsetFadePending = false;
        }
    }

    // Replaces non-finite samples in the window and reports them together with
    // the source filter chain's own replacements and recoveries since the last window.
    private long GuardSourceWindow(SceneItem item,
        IAudioProvider? audio, Span<float> window,
        ref SourceEnvelope envelope)
    {
        var replacedInMix = AudioSampleGuard.ReplaceNonFinite(window);
        long replacedByChain = 0, filterRecoveries = 0;
        if (audio is IAudioNonFiniteReport report)
        {
            var chainReplaced = report.NonFiniteSamplesReplaced;
            var chainRecoveries = report.FilterRecoveries;
            // A different chain object restarts the baseline at zero, so its first window reports
            // its full cumulative counts; after that, counters of 10 and then 14 report 4 for the
            // second window.
            if (!ReferenceEquals(envelope.ReportedChain, report))
            {
                envelope.ReportedChain = report;
                envelope.ReportedChainNonFinite = 0;
                envelope.ReportedChainRecoveries = 0;
            }
            replacedByChain = chainReplaced - envelope.ReportedChainNonFinite;
            filterRecoveries = chainRecoveries - envelope.ReportedChainRecoveries;
            envelope.ReportedChainNonFinite = chainReplaced;
            envelope.ReportedChainRecoveries = chainRecoveries;
        }
        if (replacedInMix > 0 || replacedByChain > 0 || filterRecoveries > 0)
            ReportSourceNonFinite(item.Id, replacedInMix, replacedByChain,
                filterRecoveries, fadingOut: false);
        // A negative chain delta adds nothing to the returned count.
        return replacedInMix + Math.Max(0, replacedByChain);
    }

    /// <summary>
    /// Only samples replaced in the mix are added to the public counter; chain counts and
    /// recoveries appear only in the log.
    /// </summary>
    private void ReportSourceNonFinite(int itemId, int replacedInMix,
        long replacedByChain, long filterRecoveries, bool fadingOut)
    {
        Interlocked.Add(ref _nonFiniteSamplesReplaced, replacedInMix);
        if (!TakeNonFiniteLogTurn(out var report)) return;
        const string tag = "AudioMixer";
        DiagnosticsLogger.Warn(tag,
            $"Source {itemId}{(fadingOut ? " (fading out)" : "")}: {replacedInMix} non-finite samples (NaN/Inf) "
            + $"replaced with silence in the mix, {replacedByChain} by its filter chain, {filterRecoveries} diverged filter(s) reset (report #{report}).");
    }

    /// <summary>
    /// NaNs from the output clamp add to the same counter and share the log throttle with source
    /// reports.
    /// </summary>
    private void ReportOutputNaN(int count)
    {
        Interlocked.Add(ref _nonFiniteSamplesReplaced, count);
        if (!TakeNonFiniteLogTurn(out var report)) return;
        DiagnosticsLogger.Warn("AudioMixer",
            $"Output clamp replaced {count} NaN samples with silence after the source guard (report #{report}).");
    }

    // First three in full, then every 100th so a persistent fault does not flood the log.
    private bool TakeNonFiniteLogTurn(out int report)
        => (report = ++_nonFiniteReports) <= 3 ||
           report % 100 == 0;

    /// <summary>
    /// A muted item is never routed; visibility matters only when the item asks for it.
    /// </summary>
    private static bool IsRouted(SceneItem item) =>
        !item.Muted &&
        (!item.AudioFollowsVisibility || item.Visible);

    // Onset fade for a source waiting for its first audio. Returns false while no
    // non-zero sample has arrived, so callers keep waiting through the silent gap.
    internal static bool TryApplyOnsetGain(Span<float> samples, float targetGain,
        int channels, int rampFrames, out float endGain)
    {
        var frames = samples.Length / channels;
        var onset = -1;
        for (var i = 0; i < frames * channels; i++)
        {
            if (samples[i] == 0f) continue;
            // The onset is the frame holding the first non-zero sample; the frames before it are
            // all zero and stay untouched.
            onset = i / channels;
            break;
        }
        if (onset < 0)
        {
            endGain = 0f;
            return false;
        }
        // Ramp from the onset frame to the target over rampFrames frames.
        for (var frame = onset; frame < frames; frame++)
        {
            // With 480 frames, onset at frame 100, rampFrames 480 and target 1, frame 100 gets
            // 1/480 and the window ends at 380/480 ≈ 0.79, which becomes the next window's start
            // gain.
            var gain = targetGain * Math.Min(1f,
                (float)(frame - onset + 1) / rampFrames);
            var baseIndex = frame * channels;
            for (var c = 0; c < channels; c++) samples[baseIndex + c] *= gain;
        }
        // The gain reached at the end of the window.
        endGain = targetGain * Math.Min(1f,
            (float)(frames - onset) / rampFrames);
        return true;
    }

    // Routed-flag edge inside the window: a source starting or ceasing to feed the
    // bus ramps linearly across the window instead of switching abruptly.
    internal static void AccumulateRoute(Span<float> bus, ReadOnlySpan<float> window,
        bool wasRouted, bool isRouted, int channels)
    {
        // Unrouted at both ends adds nothing, and routed at both ends adds at unity. Otherwise the
        // gain ramps between 0 and 1 by frame end: routed to unrouted over four frames gives 0.75,
        // 0.5, 0.25 and 0.
        if (!wasRouted && !isRouted) return;
        if (wasRouted && isRouted)
        {
            for (var i = 0; i < window.Length; i++) bus[i] += window[i];
            return;
        }
        var frames = window.Length / channels;
        if (frames == 0) return;
        var startGain = wasRouted ? 1f : 0f;
        var endGain = isRouted ? 1f : 0f;
        var step = (endGain - startGain) / frames;
        for (var frame = 0; frame < frames; frame++)
        {
            var gain = frame == frames - 1 ? endGain : startGain + step * (frame + 1);
            var baseIndex = frame * channels;
            for (var c = 0; c < channels; c++) bus[baseIndex + c] += window[baseIndex + c] * gain;
        }
    }

    // Keep this source's placement clock and endpoint counters coherent while its mix is inactive: read it, then discard what was read.
    private void DrainSuppressedTimestampedSource(SceneItem item,
        AudioTimelinePlacementBuffer placement, long placementIteration,
        long sequentialWindowStartNs,
        Span<AudioMixAllocationCheckpoint> allocationCheckpoints,
        ref int checkpointsWritten)
    {
        // Discarding before the read gives the read room, and discarding after it keeps anything
        // read out of a mix; the local tallies keep this read out of the timestamp spread.
        DiscardPlacementFrames(placement);
        var earliestTimestampNs = long.MaxValue;
        var latestTimestampNs = long.MinValue;
        var timestampSourceCount = 0; // The coherence drain discards PCM and feeds no mix-window tally
        ReadTimestampedSource(item, placement, placementIteration,
            sequentialWindowStartNs, ref earliestTimestampNs,
            ref latestTimestampNs, ref timestampSourceCount,
            allocationCheckpoints, ref checkpointsWritten);
        DiscardPlacementFrames(placement);
    }

    /// <summary>
    /// Records the provider's activity on the envelope for diagnostics, then reads one window into
    /// _tempBuffer; an inactive provider is not read and yields 0.
    /// </summary>
    private int ReadSequentialSource(SceneItem item,
        IAudioProvider provider,
        Span<AudioMixAllocationCheckpoint> allocationCheckpoints,
        ref int checkpointsWritten)
    {
        var isActive = provider.IsActive;
        ref var envelope = ref CollectionsMarshal.GetValueRefOrNullRef(
            _envelopes, item.Id);
        if (!Unsafe.IsNullRef(ref envelope))
            envelope.DiagnosticIsActive = isActive;
        if (!isActive) return 0;
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.BeforeProviderRead, item.Id);
        var readCount = provider.ReadSamples(_tempBuffer, _sampleRate, _channels);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.AfterProviderRead, item.Id);
        return readCount;
    }

    /// <summary>
    /// Reads at most once per tick per placement buffer. A discontinuity recovered before or after
    /// the read ends it without accepting samples, and an inactive or full buffer only notifies the
    /// tick, a full one counting as backpressure. The first packet with a usable timestamp then
    /// feeds the spread tallies.
    /// </summary>
    private void ReadTimestampedSource(SceneItem item,
        AudioTimelinePlacementBuffer placement, long placementIteration,
        long sequentialWindowStartNs,
        ref long earliestTimestampNs, ref long latestTimestampNs,
        ref int timestampSourceCount,
        Span<AudioMixAllocationCheckpoint> allocationCheckpoints,
        ref int checkpointsWritten)
    {
        if (placement.ReadIteration == placementIteration) return;
        placement.ReadIteration = placementIteration;
        if (TryRecoverSourceReadDiscontinuity(item, placement)) return;
        var isActive = placement.IsActive;
        placement.DiagnosticIsActive = isActive;
        if (!isActive)
        {
            placement.NotifyProgramTickWithoutSourceRead();
            return;
        }
        var freeFrames = placement.FreeFrameCount;
        if (freeFrames == 0)
        {
            placement.NotifyProgramTickWithoutSourceRead();
            Interlocked.Increment(ref _placementBackpressuredTicks);
            return;
        }
        // Read as much as the placement buffer can take, up to one program
        // window, so packets that arrived between ticks are not lost.
        var maxSamples = Math.Min(checked(freeFrames * _channels),
            _sourceReadBuffer.Length);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.BeforeProviderRead, item.Id);
        // The request is limited by free room and by the scratch buffer: 200 free stereo frames
        // allow 400 samples, and never more than 960 at 48 kHz stereo.
        var readResult = placement.ReadSamples(
            _sourceReadBuffer.AsSpan(0, maxSamples), _packetTimings);
        WriteAllocationCheckpoint(allocationCheckpoints, ref checkpointsWritten,
            AudioMixAllocationStage.AfterProviderRead, item.Id);
        if (TryRecoverSourceReadDiscontinuity(item, placement)) return;
        var acceptance = placement.AcceptRead(
            _sourceReadBuffer.AsSpan(0, maxSamples),
            _packetTimings, readResult, sequentialWindowStartNs);
        AccumulatePlacementAcceptance(acceptance);
        placement.ObserveDiagnosticRead(readResult, _packetTimings, acceptance);

        long? firstTimestampNs = null;
        for (var i = 0; i < readResult.PacketCount; i++)
        {
            var packet = _packetTimings[i];
            if (!packet.FirstSampleTimestampNs.HasValue ||
                packet.Status == AudioTimingStatus.Missing) continue;
            // The first packet with a usable timestamp orders this source.
            firstTimestampNs = packet.FirstSampleTimestampNs.Value; break;
        }
        if (firstTimestampNs is not { } sourceTimestampNs) return;
        timestampSourceCount++;
        if (sourceTimestampNs < earliestTimestampNs)
        {
            earliestTimestampNs = sourceTimestampNs;
            _tickEarliestSource = item;
        }
        if (sourceTimestampNs > latestTimestampNs)
        {
            latestTimestampNs = sourceTimestampNs;
            _tickLatestSource = item;
        }
    }

    /// <summary>
    /// Asks the placement buffer whether it had to recover; when it did, the discarded frames and
    /// the discontinuity are counted, and the first three and every 100th are logged.
    /// </summary>
    private bool TryRecoverSourceReadDiscontinuity(SceneItem item,
        AudioTimelinePlacementBuffer placement)
    {
        if (!placement.TryRecoverFromSourceReadDiscontinuity(out var discarded))
            return false;
        if (discarded > 0)
            Interlocked.Add(ref _placementDiscardedBufferedFrames, discarded);
        var count = Interlocked.Increment(ref _sourceReadDiscontinuityCount);
        if (count <= 3 || count % 100 == 0)
        {
            const string tag = "AudioMixer";
            DiagnosticsLogger.Warn(tag,
                $"Recovered source-local audio discontinuity #{count}: " +
                $"item={item.Id}, source={item.AudioSourceId ?? "<none>"}, " +
                $"discardedPlacementFrames={discarded}.");
        }
        return true;
    }

    // The program window actually emitted: the canonical output timestamp minus
    // the dynamic buffering added so far (bufferingTicks full windows).
    private long GetBufferedProgramTimestampNs(long canonicalTimestampNs,
        long bufferingTicks, int framesPerWindow)
    {
        // 128-bit arithmetic avoids overflow, and a result at or below zero or above long.MaxValue
        // throws. Three ticks of 480 frames at 48 kHz subtract 30,000,000 ns.
        var offsetNs = (System.Int128)bufferingTicks *
            framesPerWindow * 1_000_000_000 / _sampleRate;
        var bufferedNs = (System.Int128)canonicalTimestampNs - offsetNs;
        if (bufferedNs <= 0 || bufferedNs > long.MaxValue)
            throw new OverflowException(
                "Buffered audio program timestamp exceeds the positive Int64 nanosecond range.");
        return (long)bufferedNs;
    }

    // Dynamic buffering only grows within a reader epoch, up to the OBS-derived
    // limit; each added tick also holds back one output window.
    private void AddDynamicProgramBuffering(long requiredAdditionalTicks,
        int framesPerWindow)
    {
        // With a cap of 96 ticks, 94 in use and 5 needed, 2 are granted and the limit hit is
        // counted, with a warning on the first hit and every 100th.
        if (requiredAdditionalTicks <= 0) return;
        var maxTicks = MaxProgramBufferingTicks(framesPerWindow);
        var availableTicks = Math.Max(0, maxTicks - _programBufferingTicks);
        var grantedTicks = Math.Min(requiredAdditionalTicks, availableTicks);
        if (grantedTicks > 0)
        {
            _programBufferingTicks = checked(_programBufferingTicks + grantedTicks);
            _programBufferingWaitTicks = checked(_programBufferingWaitTicks + grantedTicks);
        }
        if (grantedTicks == requiredAdditionalTicks) return;
        var limitHits = Interlocked.Increment(
            ref _programBufferingLimitReachedCount);
        if (limitHits == 1 || limitHits % 100 == 0)
            DiagnosticsLogger.Warn("AudioMixer",
                $"Dynamic program buffering reached the OBS-derived {MaxDynamicProgramBufferingNs / 1_000_000}ms limit; stale source frames will be dropped (count={limitHits}).");
    }

    /// <summary>
    /// Cap in whole windows, truncated: 960 ms at 48 kHz with 480-frame windows gives 96.
    /// </summary>
    private long MaxProgramBufferingTicks(int framesPerWindow)
        => checked((long)((System.Int128)MaxDynamicProgramBufferingNs * _sampleRate /
            ((System.Int128)framesPerWindow * 1_000_000_000)));

    // Restart a source's timing once it lags behind the program window even at
    // maximum buffering; its buffered frames are dropped.
    private void RestartLaggingSources(SceneItem[] items,
        long placementIteration, long programWindowStartNs)
    {
        // Only items seen this tick whose buffer reports being behind the window restart; the
        // provider's reader epoch restarts too when it supports one.
        for (var i = 0; i < items.Length; i++)
        {
            if (_controlStates[i].Audio is not IAudioProviderTimestamped provider ||
                !_placementBuffers.TryGetValue(items[i].Id, out var placement) ||
                placement.SeenIteration != placementIteration ||
                !placement.IsBehind(programWindowStartNs, out var lagNs)) continue;
            var droppedFrames = placement.RestartTiming();
            Interlocked.Add(ref _placementDroppedStaleFrames, droppedFrames);
            (provider as IAudioReaderEpochSource)?.BeginReaderEpoch();
            var restarts = Interlocked.Increment(ref _sourceTimingRestarts);
            if (restarts <= 3 || restarts % 100 == 0)
            {
                var item = items[i];
                const string tag = "AudioMixer";
                DiagnosticsLogger.Warn(tag,
                    $"Source {item.Id} '{item.AudioSourceId ?? item.Name}' audio is lagging (over by {lagNs / 1_000_000.0:F1} ms) at max audio buffering. Restarting source audio (restart #{restarts}).");
            }
        }
    }

    // Recomputed once per tick from the live placement buffers.
    private void RefreshPlacementPendingFrames()
    {
        // Sums the pending frames of the keyed buffers left after stale ones were removed;
        // retiring buffers are not counted.
        long total = 0;
        foreach (var placement in _placementBuffers.Values)
            total = checked(total + placement.PendingFrameCount);
        Interlocked.Exchange(ref _placementPendingFrames, total);
    }

    /// <summary>
    /// Offset and latency are applied every tick; when either change resets the buffer, one
    /// discontinuity reset is counted and any frames thrown away are added.
    /// </summary>
    private void ApplySourceSyncOffset(AudioTimelinePlacementBuffer placement,
        long syncOffsetNs, long providerLatencyNs)
    {
        var syncReset = placement.SetSyncOffsetNs(syncOffsetNs,
            out var syncDiscarded);
        var latencyReset = placement.SetProviderLatencyNs(providerLatencyNs,
            out var latencyDiscarded);
        if (!syncReset && !latencyReset) return;
        var discarded = syncDiscarded + latencyDiscarded;
        Interlocked.Increment(ref _placementDiscontinuityResets);
        if (discarded != 0)
            Interlocked.Add(ref _placementDiscardedBufferedFrames, discarded);
    }

    /// <summary>
    /// Empties a placement buffer and counts what it held as discarded.
    /// </summary>
    private void DiscardPlacementFrames(
        AudioTimelinePlacementBuffer placement)
    {
        var discarded = placement.Reset();
        if (discarded != 0)
            Interlocked.Add(ref _placementDiscardedBufferedFrames, discarded);
    }

    // Players can dispose/attach or be wrapped by other providers while keeping
    // the scene item ID, so native state is keyed to provider identity.
    private AudioTimelinePlacementBuffer GetPlacementBuffer(
        int itemId, IAudioProviderTimestamped provider, int framesPerProgramTick)
    {
        // A buffer under the same ID that belongs to another provider is released, its pending
        // frames counted, before a new one is created.
        if (_placementBuffers.TryGetValue(itemId, out var existing) &&
            ReferenceEquals(existing.Provider, provider)) return existing;
        if (existing != null) ReleasePlacementBuffer(existing);
        var timing = new AudioTimelinePlacementBuffer(provider,
            _sampleRate, _channels, framesPerProgramTick);
        _placementBuffers[itemId] = timing;
        return timing;
    }

    /// <summary>
    /// IDs are collected first and removed afterwards, because the dictionary cannot change while
    /// it is enumerated.
    /// </summary>
    private void RemoveStalePlacementBuffers(long placementIteration)
    {
        _stalePlacementBufferIds.Clear();
        foreach (var entry in _placementBuffers)
            if (entry.Value.SeenIteration != placementIteration)
                _stalePlacementBufferIds.Add(entry.Key);
        for (var i = 0; i < _stalePlacementBufferIds.Count; i++)
        {
            var itemId = _stalePlacementBufferIds[i];
            if (_placementBuffers.Remove(itemId, out var placementBuffer))
                ReleasePlacementBuffer(placementBuffer);
        }
    }

    /// <summary>
    /// Only the stale frames dropped by an emission are counted.
    /// </summary>
    private void AccumulatePlacementEmission(
        in AudioTimelinePlacementEmission emission)
    {
        if (emission.DroppedStaleFrames != 0)
            Interlocked.Add(ref _placementDroppedStaleFrames,
                emission.DroppedStaleFrames);
    }

    private void AccumulatePlacementAcceptance(
        in AudioTimelinePlacementAcceptance acceptance)
    {
        if (acceptance.DiscardedBufferedFrames != 0)
            Interlocked.Add(
                ref _placementDiscardedBufferedFrames,
                acceptance.DiscardedBufferedFrames);
        if (acceptance.SequentialFallbackReads != 0)
            Interlocked.Add(ref _placementSequentialFallbackReads,
                acceptance.SequentialFallbackReads);
        if (acceptance.DiscontinuityResets != 0)
            Interlocked.Add(ref _placementDiscontinuityResets,
                acceptance.DiscontinuityResets);
    }

    /// <summary>
    /// Pending frames are counted as discarded before the buffer is disposed.
    /// </summary>
    private void ReleasePlacementBuffer(
        AudioTimelinePlacementBuffer placement)
    {
        if (placement.PendingFrameCount != 0)
            Interlocked.Add(
                ref _placementDiscardedBufferedFrames,
                placement.PendingFrameCount);
        placement.Dispose();
    }

    /// <summary>
    /// Sets the flag first so later ticks return early, then releases retiring entries and
    /// placement buffers and clears per-item state; MixAllTracks exits before touching that state
    /// again.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Array.Clear(_controlStates, 0, _controlStateCount);
        _controlStateCount = 0;
        _envelopes.Clear();
        ReleaseAllRetiringSources();
        foreach (var placement in _placementBuffers.Values)
            ReleasePlacementBuffer(placement);
        _placementBuffers.Clear();
        _stalePlacementBufferIds.Clear();
        _readerEpochSources.Clear();
        _providerReaderIndex.Clear();
        _readerEpochSeenIds.Clear();
        _staleReaderEpochIds.Clear();
        Interlocked.Exchange(ref _placementPendingFrames, 0);
        Array.Clear(_providerCandidates);
    }
}
