/*
 * Wraps an inner audio source and runs each block it returns through an ordered list of filters,
 * then publishes the block's peak and magnitude levels and feeds an optional sidechain tap. The
 * filter list is copied into an array snapshot at construction and again on every
 * collection-change event, and the read path picks that snapshot up with a volatile read and
 * reconciles it against the order it last processed. A switch to a new order waits while any
 * filter dropped from the old order still has a positive applied wet value. Filters entering the
 * processed order are held and those leaving it are released. Discontinuities reported by the
 * inner source, by packet flags or by generation changes reset the filters, and a new reader epoch
 * or disposal releases every held filter.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Decorating IAudioProvider that applies a chain of IAudioFilter to the output of an inner
/// provider. Filter list is captured once on construction; live mutation of the ObservableCollection
/// is supported via snapshot replacement. Safe to dispose — releases the held filters.
/// </summary>
public sealed partial class FilterChainAudioProvider : IAudioBufferedProviderTimestamped, IAudioReadDiscontinuitySource, IAudioReaderEpochSource, IAudioProviderLatency, IAudioProviderContinuationState, IAudioNonFiniteReport, IDisposable
{
    private readonly IAudioProvider _inner;
    /// <summary>
    /// Optional capabilities of the inner provider, cast once here so reads need no repeated type
    /// tests; each is null when the inner provider lacks that interface.
    /// </summary>
    private readonly IAudioProviderTimestamped? _innerTimestamped;
    private readonly IAudioBufferedProviderTimestamped? _innerBufferedTimestamped;
    private readonly IAudioReadDiscontinuitySource? _innerReadDiscontinuitySource;
    private readonly IList<IAudioFilter> _filters;
    private readonly INotifyCollectionChanged? _notifier;
    private readonly AudioSidechainTap? _sidechain;
    /// <summary>
    /// Writer handle from the sidechain's BeginWriter, or 0 without a sidechain; every use goes
    /// through the null-conditional on _sidechain, so the 0 is never passed on.
    /// </summary>
    private readonly int _sidechainWriter;
    private readonly bool _ownsInner;

    /// <summary>Seconds with no read before the published output level reads as silence.</summary>
    public const double OutputLevelStaleSeconds = 0.25;

    /// <summary>
    /// Written by PublishOutput on the reading thread and read by OutputLevel from any thread;
    /// volatile makes each field visible on its own, not as one consistent set.
    /// </summary>
    private volatile float _levelPeakLeft, _levelPeakRight;
    private volatile float _levelMagnitudeLeft, _levelMagnitudeRight;
    private volatile float _levelMixedPeak, _levelMixedMagnitude;
    /// <summary>
    /// Stopwatch tick of the last publish; 0 means nothing has been published yet, which
    /// OutputLevel reports as the default level.
    /// </summary>
    private long _levelTimestamp;
    /// <summary>
    /// Replaced whole by OnCollectionChanged and read with Volatile.Read on the audio path; this
    /// code never writes into an array after it is stored here.
    /// </summary>
    private IAudioFilter[] _snapshot;

    public FilterChainAudioProvider(IAudioProvider inner, IList<IAudioFilter> filters)
        : this(inner, filters, null)
    {
    }

    /// <summary>
    /// ownsRaw decides whether Dispose also disposes the inner provider.
    /// </summary>
    public FilterChainAudioProvider(IAudioProvider inner, IList<IAudioFilter> filters, AudioSidechainTap? sidechain,
        bool ownsRaw = true)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _filters = filters ?? throw new ArgumentNullException(nameof(filters));
        _sidechain = sidechain;
        _ownsInner = ownsRaw;
        _sidechainWriter = sidechain?.BeginWriter() ?? 0;
        _innerTimestamped = inner as IAudioProviderTimestamped;
        _innerBufferedTimestamped = inner as IAudioBufferedProviderTimestamped;
        _innerReadDiscontinuitySource = inner as IAudioReadDiscontinuitySource;
        // The snapshot is built before subscribing, so an edit that lands between these two steps
        // shows up only at the next change event.
        _snapshot = BuildSnapshot(filters);

        _notifier = filters as INotifyCollectionChanged;
        if (_notifier != null)
            _notifier.CollectionChanged += OnCollectionChanged;
    }

    public bool IsActive => _inner.IsActive;

    /// <summary>
    /// Backpressure propagates through filters: the chain suspends once disposed, or when its
    /// inner provider advertises continuation suspension (a bounded source queue).
    /// </summary>
    public bool IsContinuationSuspended => _disposed ||
        (_inner as IAudioProviderContinuationState)?.IsContinuationSuspended == true;

    public SourcePeakLevel OutputLevel
    {
        get
        {
            long timestamp = Volatile.Read(ref _levelTimestamp);
            // Gives the default level when nothing was published, after disposal, or when the last
            // publish is older than OutputLevelStaleSeconds, for example 0.3 s. Otherwise the tick
            // is turned into nanoseconds by scaling with 1e9 / Stopwatch.Frequency: at 10,000,000
            // ticks per second, one tick is 100 ns.
            if (timestamp == 0 || _disposed ||
                Stopwatch.GetElapsedTime(timestamp).TotalSeconds > OutputLevelStaleSeconds)
                return default;

            // Fields read independently, not as one atomic snapshot. Each value is benign:
            // a block's peak and magnitude pair are approximately equal, and the
            // stale-timestamp check above bounds how old any of them can be.
            return new SourcePeakLevel(_levelPeakLeft, _levelPeakRight,
                _levelMagnitudeLeft, _levelMagnitudeRight,
                (long)(timestamp * (1_000_000_000.0 / Stopwatch.Frequency))) with
            {
                MixedPeak = _levelMixedPeak,
                MixedMagnitude = _levelMixedMagnitude
            };
        }
    }

    private void PublishOutput(Span<float> output, int channels)
    {
        // The sidechain receives the post-filter audio, the same span that the levels below are
        // computed from.
        _sidechain?.Write(_sidechainWriter, output, channels);

        SourcePeakLevel levels = SourcePeakLevel.Compute(output, channels, 0);
        _levelPeakLeft = levels.PeakL;
        _levelPeakRight = levels.PeakR;
        _levelMagnitudeLeft = levels.MagnitudeL;
        _levelMagnitudeRight = levels.MagnitudeR;
        _levelMixedPeak = levels.MixedPeak;
        _levelMixedMagnitude = levels.MixedMagnitude;
        // Timestamp last: a reader that sees a fresh timestamp always sees this read's levels.
        Volatile.Write(ref _levelTimestamp, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Starts a fresh reader: it forwards to the inner provider and forgets the last generation, so
    /// the first packet is not compared with a stale one. It drops any pending discontinuity and
    /// arms a filter reset for the next read. It also releases held filters, so the next
    /// PrepareOrder starts over from the current snapshot.
    /// </summary>
    public void BeginReaderEpoch()
    {
        (_inner as IAudioReaderEpochSource)?.BeginReaderEpoch();
        _hasGeneration = false;
        Interlocked.Exchange(ref _pendingReadDiscontinuity, 0);
        Interlocked.Exchange(ref _resetOnFirstRead, 1);
        ReleaseProcessedOrder();
    }

    /// <summary>
    /// Total algorithmic latency of the filters in the processed order; before the first
    /// processed block, of the current filter snapshot.
    /// </summary>
    public int LatencyFrames => _disposed ? 0 :
        _processedInitialized
            ? _latencyFrames
            : SumLatency(Volatile.Read(ref _snapshot));

    /// <summary>
    /// The order that filters last ran in; it may lag behind _snapshot while a leaving filter still
    /// has a positive wet value.
    /// </summary>
    private IAudioFilter[] _processedOrder = [];
    /// <summary>
    /// Filters for which Hold was called and Release not yet; reference equality keeps one entry
    /// per instance even if a filter overrides Equals.
    /// </summary>
    private readonly HashSet<IAudioFilter> _held = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Set to 1 or 0 by IsRendered at initialization and to 0 for filters switched in later;
    /// PrepareOrder reads it to decide whether a switch must wait.
    /// </summary>
    private readonly Dictionary<IAudioFilter, float> _appliedWet = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<IAudioFilter> _leaving = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<IAudioFilter, int> _warmupFrames = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Filters whose warmup countdown has already been charged once.
    /// </summary>
    private readonly HashSet<IAudioFilter> _warmupCounted = new(ReferenceEqualityComparer.Instance);
    private float[] _dry = [];
    /// <summary>
    /// LCS table of (rows + 1) × (columns + 1) cells, presized for chains of up to 16 filters on
    /// each side and grown on demand.
    /// </summary>
    private int[] _lcsScratch = new int[17 * 17];
    private bool[] _keptScratch = new bool[PreallocatedChainLength];
    private readonly HashSet<IAudioFilter> _currentScratch = new(ReferenceEqualityComparer.Instance);
    private readonly List<IAudioFilter> _releasedScratch = new(PreallocatedChainLength);
    private volatile bool _disposed;
    private long _lastGeneration;
    private bool _hasGeneration;
    /// <summary>
    /// Both flags are ints swapped with Interlocked.Exchange, so each set is consumed by exactly
    /// one taker.
    /// </summary>
    private int _pendingReadDiscontinuity;
    private int _resetOnFirstRead;
    private int _latencyFrames;
    private long _nonFiniteSamplesReplaced;
    private long _filterRecoveries;
    public long NonFiniteSamplesReplaced => _nonFiniteSamplesReplaced;

    public long FilterRecoveries => _filterRecoveries;
    private bool _processedInitialized;
    private const int PreallocatedChainLength = 16;
    public AudioBufferPositionStatus BufferPositionStatus =>
        _innerBufferedTimestamped?.BufferPositionStatus ?? AudioBufferPositionStatus.Unavailable;

    public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
    {
        int read = _inner.ReadSamples(buffer, sampleRate, channels);
        // Computed into a local before the condition, so the inner flag is always consumed and
        // recorded even when a pending reset would short-circuit the ||.
        bool innerDiscontinuity = ObserveInnerReadDiscontinuity();
        if (TakePendingReset() || innerDiscontinuity)
            ResetFilters();
        // A zero read leaves the buffer alone and publishes nothing, so OutputLevel goes stale
        // after 0.25 s.
        if (read > 0 && !_disposed)
        {
            var current = Volatile.Read(ref _snapshot);

            var order = PrepareOrder(current);

            ApplyFilters(buffer, read, sampleRate, channels, order);
            PublishOutput(buffer[..read], channels);
        }

        return read;
    }

    /// <summary>
    /// First reports a discontinuity already seen during a read. Otherwise it polls the inner
    /// source directly and resets the filters itself, because no read has done so.
    /// </summary>
    public bool TryConsumeReadDiscontinuity()
    {
        if (Interlocked.Exchange(ref _pendingReadDiscontinuity, 0) != 0)
            return true;

        if (_innerReadDiscontinuitySource?.TryConsumeReadDiscontinuity() != true)
            return false;
        ResetFilters();
        return true;
    }

    public AudioReadResult ReadSamples(Span<float> buffer, Span<AudioPacketTiming> packets, int sampleRate,
        int channels)
    {
        // An empty buffer or packet span returns a zero result without reading the inner provider.
        if (buffer.IsEmpty || packets.IsEmpty)
            return default;
        AudioReadResult result;
        bool innerDiscontinuity;
        if (_innerTimestamped != null)
        {
            result = _innerTimestamped.ReadSamples(buffer, packets, sampleRate, channels);
        }
        else
        {
            int read = _inner.ReadSamples(buffer, sampleRate, channels);
            if (read > 0)
            {
                // The fallback describes the whole read as one packet with timing marked
                // unavailable; for example, 960 interleaved stereo samples give 480 frames.
                int frames = channels > 0 ? read / channels : 0;
                packets[0] = new AudioPacketTiming(0, 0, 0, frames, 0, frames, sampleRate,
                    AudioTimingStatus.Unavailable, AudioTimestampAuthority.Unavailable, null, 0, 0, 0,
                    AudioPacketFlags.None, 0, 0, AudioTimingFallbackReason.ProviderDoesNotExposePacketTiming, null,
                    default, 0);
            }
            result = new AudioReadResult(read, read > 0 ? 1 : 0, default);
        }
        // Here the inner discontinuity is not reset directly. ApplyTimestampedFilters resets for
        // it only when no packet already marks a discontinuity, so the filters are not reset
        // twice.
        innerDiscontinuity = ObserveInnerReadDiscontinuity();
        if (TakePendingReset())
            ResetFilters();
        ApplyTimestampedFilters(buffer, packets[..result.PacketCount], result.InterleavedSampleCount, sampleRate,
            channels, innerDiscontinuity);
        if (result.InterleavedSampleCount > 0 && !_disposed)
            PublishOutput(buffer[..result.InterleavedSampleCount], channels);
        return result;
    }

    private bool TakePendingReset() => Interlocked.Exchange(ref _resetOnFirstRead, 0) != 0;

    private static int SumLatency(IAudioFilter[] order)
    {
        int latency = 0;
        foreach (var f in order)
            latency += f.LatencyFrames;
        return latency;
    }

    /// <summary>
    /// Consumes the inner source's flag and raises it again on this chain, so a downstream
    /// TryConsumeReadDiscontinuity still sees it.
    /// </summary>
    private bool ObserveInnerReadDiscontinuity()
    {
        if (_innerReadDiscontinuitySource?.TryConsumeReadDiscontinuity() != true)
            return false;
        Interlocked.Exchange(ref _pendingReadDiscontinuity, 1);
        return true;
    }

    private void ApplyTimestampedFilters(Span<float> buffer, ReadOnlySpan<AudioPacketTiming> packets, int read,
        int sampleRate, int channels, bool innerDiscontinuity)
    {
        var order = _disposed ? [] : PrepareOrder(Volatile.Read(ref _snapshot));
        bool generationDiscontinuity = false;
        // A dry first pass on local copies, leaving _lastGeneration untouched, that only learns
        // whether any packet will trigger its own reset.
        bool seenGeneration = _hasGeneration;
        long previousGeneration = _lastGeneration;
        foreach (AudioPacketTiming packet in packets)
        {
            if ((packet.PacketFrameOffset == 0 && packet.Flags.HasFlag(AudioPacketFlags.DataDiscontinuity)) ||
                (seenGeneration && packet.Generation != previousGeneration))
            {
                generationDiscontinuity = true;
                break;
            }

            previousGeneration = packet.Generation;
            seenGeneration = true;
        }
        if (innerDiscontinuity && !generationDiscontinuity)
            ResetFilters(order);
        if (read <= 0)
            return;

        int processed = 0;
        foreach (AudioPacketTiming timing in packets)
        {
            // Example: the last generation is 5, and a stereo read holds packet A (gen 5) and
            // packet B (gen 6, FirstFrameOffset 480). At B, firstSample is 960, so samples 0–959
            // are filtered, the filters reset, and 960 onward is filtered after the loop.
            bool discontinuity = (timing.PacketFrameOffset == 0 &&
                                  timing.Flags.HasFlag(AudioPacketFlags.DataDiscontinuity)) ||
                                 (_hasGeneration && timing.Generation != _lastGeneration);
            // checked turns an overflowing sample offset into an OverflowException instead of a
            // wrapped slice start.
            int firstSample = checked(timing.FirstFrameOffset * channels);
            if (discontinuity)
            {
                if (firstSample > processed)
                    ApplyFilters(buffer.Slice(processed, firstSample - processed), firstSample - processed,
                        sampleRate, channels, order);
                ResetFilters(order);
                processed = firstSample;
            }

            _lastGeneration = timing.Generation;
            _hasGeneration = true;
        }

        if (processed < read)
            ApplyFilters(buffer.Slice(processed, read - processed), read - processed, sampleRate, channels, order);
    }

    /// <summary>
    /// Resets only the filters that TryEnterFilter grants a lease, and disposes the lease right
    /// after Reset. With no argument it uses the current snapshot.
    /// </summary>
    private void ResetFilters(IAudioFilter[]? snapshot = null)
    {
        if (_disposed)
            return;
        snapshot ??= Volatile.Read(ref _snapshot);
        foreach (var f in snapshot)
        {
            if (TryEnterFilter(f, out var lease))
            {
                using (lease)
                {
                    f.Reset();
                }
            }
        }
    }

    private IAudioFilter[] PrepareOrder(IAudioFilter[] current)
    {
        // On the first call, allocates the 4096-sample dry buffer, holds every filter, seeds its
        // wet value from IsRendered, and adopts the snapshot as the processed order.
        if (!_processedInitialized)
        {
            _processedInitialized = true;
            if (_dry.Length < 4096)
                _dry = new float[4096];
            foreach (var f in current)
            {
                if (_held.Add(f))
                    AudioFilterLifetime.Hold(f);
                _appliedWet[f] = IsRendered(f) ? 1f : 0f;
            }
            _processedOrder = current;
            _leaving.Clear();
            _latencyFrames = SumLatency(current);
            return current;
        }

        // Reference or element-wise equality keeps the processed array, so a rebuilt snapshot
        // holding the same filters causes no switch.
        if (ReferenceEquals(current, _processedOrder) || SameOrder(current, _processedOrder))
        {
            _leaving.Clear();
            _latencyFrames = SumLatency(_processedOrder);
            return _processedOrder;
        }

        CollectLeavingFilters(current);
        foreach (var f in _leaving)
        {
            // Any leaving filter with wet above 0 keeps the old order for this block. The switch
            // is retried on each later call. Latency is recomputed every call, so a change in a
            // filter's LatencyFrames shows up on the next block.
            if (_appliedWet.GetValueOrDefault(f) > 0f)
            {
                _latencyFrames = SumLatency(_processedOrder);
                return _processedOrder;
            }
        }

        SwitchOrder(current);
        _latencyFrames = SumLatency(current);
        return current;
    }

    private static bool IsRendered(IAudioFilter filter) => filter.Enabled || filter.LatencyFrames > 0;

    private static bool SameOrder(IAudioFilter[] left, IAudioFilter[] right)
    {
        if (left.Length != right.Length)
            return false;
        for (int i = 0; i < left.Length; i++)
        {
            if (!ReferenceEquals(left[i], right[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each table cell holds the LCS length of old[row..] and new[column..], filled from the
    /// bottom-right, where the cleared last row and column give 0. Filters of the old order outside
    /// the LCS are leaving. For old [A,B,C] and new [A,C,D], B leaves.
    /// </summary>
    private void CollectLeavingFilters(IAudioFilter[] current)
    {
        _leaving.Clear();
        int rows = _processedOrder.Length;
        int columns = current.Length;
        int columnsPlusOne = columns + 1;
        int lcsLength = (rows + 1) * columnsPlusOne;
        if (_lcsScratch.Length < lcsLength)
            _lcsScratch = new int[lcsLength];
        if (_keptScratch.Length < rows)
            _keptScratch = new bool[rows];

        var lcs = _lcsScratch.AsSpan(0, lcsLength);
        var kept = _keptScratch.AsSpan(0, rows);
        lcs.Clear();
        kept.Clear();

        for (int row = rows - 1; row >= 0; row--)
        {
            for (int column = columns - 1; column >= 0; column--)
            {
                lcs[row * columnsPlusOne + column] = ReferenceEquals(_processedOrder[row], current[column])
                    ? lcs[(row + 1) * columnsPlusOne + column + 1] + 1
                    : Math.Max(lcs[(row + 1) * columnsPlusOne + column],
                        lcs[row * columnsPlusOne + column + 1]);
            }
        }

        int oldIndex = 0;
        int newIndex = 0;
        // On ties the walk steps the old side first. So for old [A,B] and new [B,A], A is counted
        // as leaving even though it is still present.
        while (oldIndex < rows && newIndex < columns)
        {
            if (ReferenceEquals(_processedOrder[oldIndex], current[newIndex]))
            {
                kept[oldIndex] = true;
                oldIndex++;
                newIndex++;
            }
            else if (lcs[(oldIndex + 1) * columnsPlusOne + newIndex] >=
                     lcs[oldIndex * columnsPlusOne + newIndex + 1])
            {
                oldIndex++;
            }
            else
            {
                newIndex++;
            }
        }

        for (int index = 0; index < rows; index++)
        {
            if (!kept[index])
                _leaving.Add(_processedOrder[index]);
        }
    }

    /// <summary>
    /// Every filter of the new order is held before any is released. Filters in _held but absent
    /// from the new order are gathered first and released afterwards, because _held cannot change
    /// while it is being enumerated.
    /// </summary>
    private void SwitchOrder(IAudioFilter[] current)
    {
        _currentScratch.Clear();
        foreach (var f in current)
            _currentScratch.Add(f);

        // Hold the whole new chain before any old filter may be released: a newly
        // inserted filter can delay the leaving one's audio after the order switch.
        foreach (var f in current)
        {
            if (_held.Add(f))
            {
                AudioFilterLifetime.Hold(f);
                _appliedWet[f] = 0f;
            }
        }

        _releasedScratch.Clear();
        foreach (var f in _held)
        {
            if (!_currentScratch.Contains(f))
                _releasedScratch.Add(f);
        }

        // Their wet and warmup entries go too, so a filter added back later starts from wet 0 and
        // a fresh countdown.
        foreach (var f in _releasedScratch)
        {
            _held.Remove(f);
            _appliedWet.Remove(f);
            _warmupFrames.Remove(f);
            AudioFilterLifetime.Release(f);
        }

        _releasedScratch.Clear();
        _currentScratch.Clear();
        _processedOrder = current;
        _leaving.Clear();
    }

    /// <summary>
    /// Marks the order uninitialized, so the next PrepareOrder holds filters again from the current
    /// snapshot.
    /// </summary>
    private void ReleaseProcessedOrder()
    {
        foreach (var filter in _held)
            AudioFilterLifetime.Release(filter);
        _held.Clear();
        _appliedWet.Clear();
        _leaving.Clear();
        _warmupFrames.Clear();
        _processedOrder = [];
        _processedInitialized = false;
    }

    /// <summary>
    /// Filters in _held enter through TryEnterHeld, and all others through TryEnter.
    /// </summary>
    private bool TryEnterFilter(IAudioFilter filter, out AudioFilterLifetime.Lease lease)
    {
        if (!_held.Contains(filter))
            return AudioFilterLifetime.TryEnter(filter, out lease);

        return AudioFilterLifetime.TryEnterHeld(filter, out lease);
    }

    /// <summary>
    /// When any sample is replaced, it counts the samples, resets the filter, and logs the first
    /// three recoveries and then every hundredth (100, 200, ...).
    /// </summary>
    private void RecoverIfDiverged(IAudioFilter filter, Span<float> output)
    {
        int replaced = AudioSampleGuard.ReplaceNonFinite(output);
        if (replaced == 0)
            return;

        _nonFiniteSamplesReplaced += replaced;
        long recovery = ++_filterRecoveries;
        filter.Reset();
        if (recovery <= 3 || recovery % 100 == 0)
        {
            Trace.TraceWarning(
                $"[FilterChainAudioProvider] Filter '{filter.Kind}' produced {replaced} non-finite samples; " +
                $"replaced with silence and reset (recovery #{recovery}).");
        }
    }

    /// <summary>
    /// With latency 256 and 480-frame blocks, the first call stores −224 and reports warming. The
    /// next call finds −224, pins it to 0 and reports warm. Only the first call per filter
    /// subtracts frames.
    /// </summary>
    private bool IsWarmingUp(IAudioFilter filter, int frames)
    {
        int latency = filter.LatencyFrames;
        if (latency <= 0)
            return false;

        if (!_warmupFrames.TryGetValue(filter, out int remaining))
            remaining = latency;
        if (remaining <= 0)
        {
            _warmupFrames[filter] = 0;
            return false;
        }

        if (_warmupCounted.Add(filter))
            _warmupFrames[filter] = remaining - frames;
        return true;
    }

    /// <summary>
    /// Each frame's output is dry + (wet − dry) × mix, with mix rising linearly and reaching endWet
    /// exactly on the last frame. From 0 to 1 over 4 frames, mix is 0.25, 0.5, 0.75, 1. dry must be
    /// at least as long as wet.
    /// </summary>
    internal static void CrossfadeDryWet(
        Span<float> wet,
        ReadOnlySpan<float> dry,
        float startWet,
        float endWet,
        int channels)
    {
        int frames = wet.Length / channels;
        if (frames == 0)
            return;
        float step = (endWet - startWet) / frames;

        for (int frame = 0; frame < frames; frame++)
        {
            float mix = frame == frames - 1
                ? endWet // defeats cumulative float error at the transition end
                : startWet + step * (frame + 1);
            int baseIndex = frame * channels;
            for (int channel = 0; channel < channels; channel++)
            {
                int index = baseIndex + channel;
                wet[index] = dry[index] + (wet[index] - dry[index]) * mix;
            }
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Every event kind rebuilds the whole snapshot.
        var replacement = BuildSnapshot(_filters);
        // Track before the swap: a reader that observes `replacement` also observes its
        // tracking, so no freshly built filter reaches Process untracked.
        foreach (var filter in replacement)
            AudioFilterLifetime.Track(filter);
        // Exchange hands back the array that this swap displaced. Filters in it that are not in
        // the replacement, compared by reference, are retired.
        var retired = Interlocked.Exchange(ref _snapshot, replacement);
        foreach (var filter in retired)
        {
            bool stillActive = false;
            foreach (var current in replacement)
            {
                if (ReferenceEquals(filter, current))
                {
                    stillActive = true;
                    break;
                }
            }
            if (!stillActive)
                AudioFilterLifetime.Retire(filter);
        }
    }

    private static IAudioFilter[] BuildSnapshot(IList<IAudioFilter> src)
    {
        // An empty source gives an empty array rather than a zero-length allocation.
        if (src.Count == 0)
            return [];
        var arr = new IAudioFilter[src.Count];
        for (int i = 0; i < src.Count; i++)
            arr[i] = src[i];
        return arr;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // _disposed is set first, so reads that run after it skip filtering and publishing. A
        // second call returns at once.
        _disposed = true;
        if (_notifier != null)
            _notifier.CollectionChanged -= OnCollectionChanged;
        ReleaseProcessedOrder();
        // The inner provider is disposed only when this chain owns it and it implements
        // IDisposable.
        if (_ownsInner && _inner is IDisposable d)
            d.Dispose();
    }
}
