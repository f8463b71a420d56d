/*
 * Holds a three-layer scene of items along with audio routing, background color, volume flags,
 * presentation size and the active transition, and lets many threads read and edit it at once.
 * Edits go through an ID index guarded by _indexLock and then bump a structure version, which
 * invalidates the cached snapshot that GetSnapshot rebuilds from the visible layers. Every editor
 * first opens a frame-source mutation scope that moves an epoch, so a frame-source identity can
 * only be published if no edit overlapped it. Render readers bracket their work with
 * BeginRenderRead scopes. Resources retired during rendering, such as replaced transitions, are
 * disposed from EndRenderRead only after a two-phase generation check shows those readers are
 * gone.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Audio;

namespace CallaVia.Studio.Engine.SceneGraph;

public sealed class RecordingScene
{
    /// <summary>
    /// Weak registry of every constructed scene, so AggregateRetirementDiagnostics can enumerate
    /// live scenes without keeping them reachable; the stored value is unused.
    /// </summary>
    private static readonly ConditionalWeakTable<RecordingScene, object?> s_liveScenes = new();
    /// <summary>
    /// Shared empty snapshot tagged -1, a version the structure counter never reaches because it
    /// starts at 0 and only increments; installing it forces the next GetSnapshot to rebuild and
    /// releases the old item array.
    /// </summary>
    private static readonly SnapshotState ReleasedSnapshot = new(-1L, Array.Empty<SceneItem>());

    private readonly SceneLayer[] _layers;

    public RecordingScene() : this(beforeAddItemCommit: null)
    {
    }

    /// <summary>
    /// Registers the scene in the live-scene table and builds the three fixed layers, index 0
    /// Background, 1 Content and 2 Overlay, matching the properties below; the optional callback
    /// runs inside AddItem between prepare and commit.
    /// </summary>
    internal RecordingScene(Action<SceneItem>? beforeAddItemCommit)
    {
        s_liveScenes.AddOrUpdate(this, null);
        _beforeAddItemCommit = beforeAddItemCommit;
        _layers = [new(0, "Background"), new(1, "Content"), new(2, "Overlay")];
    }
    public SceneLayer GetLayer(int layerIndex)
    {
        // Only indices 0 through 2 are accepted; anything else throws instead of being clamped.
        if (layerIndex < 0 || layerIndex >= _layers.Length)
            throw new ArgumentOutOfRangeException(nameof(layerIndex), $"Layer index must be 0-{_layers.Length - 1}");
        return _layers[layerIndex];
    }

    public SceneLayer Background => _layers[0];
    public SceneLayer Content => _layers[1];
    public SceneLayer Overlay => _layers[2];


    private void AdvanceStructureVersion()
    {
        // The version is bumped first, so any snapshot built from here on is tagged newer; the
        // cached snapshot is then dropped only if it is still the one read here, so a snapshot
        // another thread already built for the new version survives.
        var version = Interlocked.Increment(ref _sceneStructureVersion);
        var current = _snapshotState;
        if (current.Version != version)
        {
            Interlocked.CompareExchange(ref _snapshotState, ReleasedSnapshot, current);
        }
    }

    private readonly Lock _audioRoutingLock = new();
    private AudioRoutingState _audioRoutingState = new();
    private readonly Lock _softwareRenderLock = new();

    /// <summary>用户提交的输出母线配置以及播放经理独占的租约状态。</summary>
    public AudioRoutingConfiguration AudioRouting
    {
        // Read without the routing lock; the volatile read of the state reference pairs with the
        // volatile write in BindAudioRouting.
        get => Volatile.Read(ref _audioRoutingState).Configuration;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            using var _ = _audioRoutingLock.EnterScope();
            // The configuration is written into the currently bound state object, so a later
            // rebind replaces it together with that object's leases.
            _audioRoutingState.Configuration = value;
        }
    }

    public void BindAudioRouting(AudioRoutingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        using var _ = _audioRoutingLock.EnterScope();
        // Rebinding the same object is a no-op even while it holds leases; a different object is
        // accepted only when the current one reports no lease.
        if (ReferenceEquals(_audioRoutingState, state))
            return;
        if (_audioRoutingState.HasLeases)
            throw new InvalidOperationException("Audio routing cannot be rebound while an output holds a bus lease.");
        Volatile.Write(ref _audioRoutingState, state);
    }

    public IDisposable AcquireAudioBus(string busId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(busId);
        using var _ = _audioRoutingLock.EnterScope();
        // Taken under the routing lock so it cannot interleave with BindAudioRouting, which checks
        // HasLeases before swapping the state.
        return _audioRoutingState.Acquire(busId);
    }

    public bool IsAudioBusInUse(string busId)
    {
        using var _ = _audioRoutingLock.EnterScope();
        return _audioRoutingState.IsInUse(busId);
    }

    /// <summary>
    /// Returns an already entered lock scope; the caller owns it and must dispose it to release the
    /// software render lock.
    /// </summary>
    internal Lock.Scope AcquireSoftwareRenderScope() => _softwareRenderLock.EnterScope();

    /// <summary>
    /// Scene background color as packed UInt32 (ARGB).
    /// When set, Clear() fills the background color instead of transparent black.
    /// </summary>
    private long _backgroundColorPacked = -1;

    public SceneBackgroundColor? BackgroundColor
    {
        get
        {
            // -1 means no color; a set color occupies only the low 32 bits and is therefore never
            // negative, with R in bits 24 to 31 and A in the low byte.
            var packed = Volatile.Read(ref _backgroundColorPacked);
            return packed < 0 ? null : new SceneBackgroundColor(
                (byte)(packed >> 24),
                (byte)(packed >> 16),
                (byte)(packed >> 8),
                (byte)packed);
        }
        set
        {
            using var scope = BeginFrameSourceMutation();
            // Example: R=255, G=0, B=0, A=255 packs to 0xFF0000FF, which is 4278190335 as a long,
            // while null packs to -1.
            var packed = value is { } color
                ? ((long)color.R << 24) | ((long)color.G << 16) | ((long)color.B << 8) | color.A
                : -1L;
            // The color version advances only when the packed value actually changes; assigning
            // the same color again leaves it alone, though the mutation scope still moves the
            // frame-source epoch.
            if (Interlocked.Exchange(ref _backgroundColorPacked, packed) != packed)
                Interlocked.Increment(ref _backgroundColorVersion);
        }
    }

    private long _backgroundColorVersion;

    /// <summary>
    /// A reader can compare this counter with a value it saw earlier to detect a color change
    /// without comparing colors.
    /// </summary>
    public long BackgroundColorVersion => Interlocked.Read(ref _backgroundColorVersion);

    /// <summary>Master output volume (0.0..1.0), applied to all audio mixing.</summary>
    private volatile float _masterVolume = 1f;
    /// <summary>
    /// Stored as given; this setter applies no range check.
    /// </summary>
    public float MasterVolume { get => _masterVolume; set => _masterVolume = value; }

    /// <summary>Whether the soft program limiter is enabled for audio playback/render paths.</summary>
    private volatile bool _programLimiterEnabled = true;
    public bool ProgramLimiterEnabled { get => _programLimiterEnabled; set => _programLimiterEnabled = value; }

    private volatile bool _monitorProgram;
    public bool MonitorProgram { get => _monitorProgram; set => _monitorProgram = value; }

    private long _programLoudnessResetRequests;
    public long ProgramLoudnessResetRequests => Interlocked.Read(ref _programLoudnessResetRequests);
    /// <summary>
    /// Each call adds one, so a reader that compares the count with the value it last handled sees
    /// several requests made between checks as one change.
    /// </summary>
    public void RequestProgramLoudnessReset() => Interlocked.Increment(ref _programLoudnessResetRequests);

    private LocalAudioEndpoints _localAudioEndpoints = LocalAudioEndpoints.Unknown;
    public LocalAudioEndpoints LocalAudioEndpoints
    {
        // Reads pair with the volatile write in the setter, which rejects null.
        get => Volatile.Read(ref _localAudioEndpoints);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Volatile.Write(ref _localAudioEndpoints, value);
        }
    }

    private ISceneTransition? _activeTransition;
    /// <summary>
    /// Count of render read scopes begun and not yet ended; FlushRetiredRenderResources refuses to
    /// run while it is non-zero.
    /// </summary>
    private int _activeRenderReaders;
    /// <summary>
    /// Monotonic counter that gives each render read its generation; retirements record its value
    /// at the moment they happen.
    /// </summary>
    private long _renderReadGeneration;
    /// <summary>
    /// Highest generation whose read has ended, raised by a compare-exchange loop so it never moves
    /// backward.
    /// </summary>
    private long _maxCompletedRenderReadGeneration;
    private readonly List<RetiredRenderResource> _retiredRenderResources = new();
    private readonly Lock _retiredRenderResourcesLock = new();
    private readonly ConcurrentBag<RenderReadRegistration> _availableRenderReadRegistrations = new();
    /// <summary>
    /// Copy-on-write array of every registration ever created; it only grows, and
    /// OldestActiveRenderReadGeneration iterates it without a lock.
    /// </summary>
    private RenderReadRegistration[] _renderReadRegistrations = Array.Empty<RenderReadRegistration>();
    private readonly Lock _renderReadRegistrationsLock = new();
    /// <summary>
    /// Mirrors _retiredRenderResources.Count so EndRenderRead can skip the lock when nothing is
    /// pending.
    /// </summary>
    private int _retiredRenderResourceCount;
    private int _maxRetiredRenderResourceCount;
    private long _reclaimedRenderResourceCount;

    // Cached published projection. Scene mutations advance _sceneStructureVersion, which
    // is written together with the rendered item order. Consumers may publish the
    // returned array before observing a later structural mutation; the next render
    // observes the changed version and rebuilds. Only one construction runs at a time:
    // waiters reuse its completed snapshots and re-enter the gate after an invalidation.
    private long _sceneStructureVersion;
    private PreparedSceneItem[] _preparedItems = Array.Empty<PreparedSceneItem>();
    private volatile SnapshotState _snapshotState = ReleasedSnapshot;
    private readonly Lock _snapshotBuildLock = new();

    private readonly Action<SceneItem>? _beforeAddItemCommit;

    // Item ID → layer index lookup (O(1) instead of O(N×M)); _indexLock guards all reads/writes.
    private readonly Dictionary<int, (SceneItem Item, int LayerIdx)> _itemIndex = new(64);
    private readonly Lock _indexLock = new();
    /// <summary>
    /// Counters of lookups that found no item; they are only ever incremented.
    /// </summary>
    private int _removeNotFoundCount;
    private int _updateNotFoundCount;

    /// <summary>
    /// Moves when each mutation scope begins and ends and on explicit invalidation; a publication
    /// is accepted only for the epoch it was computed at.
    /// </summary>
    private long _frameSourceEpoch;
    /// <summary>
    /// Number of mutation scopes currently open; nested scopes, such as Clear assigning
    /// BackgroundColor, each add one.
    /// </summary>
    private int _frameSourceWriters;
    private SceneFrameSourcePublication? _frameSourcePublication;
    private readonly Lock _frameSourceGate = new();
    private readonly Lock _presentationLock = new();
    private Size2D? _presentationSize;
    /// <summary>
    /// Presentation size recorded whenever the active transition changes, giving the size that
    /// transition started from.
    /// </summary>
    private Size2D? _transitionFromSize;

    /// <summary>
    /// Mutable struct stored by value in a list, so changes to its phase fields take effect only
    /// when the copy is written back to its slot.
    /// </summary>
    private struct RetiredRenderResource(
        IDisposable resource,
        long retiredGeneration,
        long retiredTimestamp)
    {
        public readonly IDisposable Resource = resource;
        public readonly long RetiredGeneration = retiredGeneration;
        public readonly long RetiredTimestamp = retiredTimestamp;
        /// <summary>
        /// Set once no reader from before the retirement is still active; SecondPhaseGeneration
        /// then holds the read counter at that moment.
        /// </summary>
        public bool InSecondPhase;
        public long SecondPhaseGeneration;
    }

    /// <summary>
    /// Immutable pairing of a structure version with the item array built for it; it is replaced as
    /// a whole, never mutated.
    /// </summary>
    private sealed class SnapshotState
    {
        public SnapshotState(long version, SceneItem[] items)
        {
            Version = version;
            Items = items;
        }

        public long Version { get; }
        public SceneItem[] Items { get; }
    }

    /// <summary>A successful begin that must be disposed exactly once; transferring it is allocation-free.</summary>
    public readonly struct RenderReadScope : IDisposable, IEquatable<RenderReadScope>
    {
        /// <summary>
        /// A default instance has a null owner and registration, so disposing it does nothing.
        /// </summary>
        private readonly RecordingScene? _owner;
        private readonly RenderReadRegistration? _registration;
        /// <summary>
        /// The odd state written at begin; it also acts as a token, so only the dispose carrying
        /// the matching value ends the read.
        /// </summary>
        private readonly long _activeState;

        internal RenderReadScope(
            RecordingScene? owner,
            RenderReadRegistration? registration,
            long activeState)
        {
            _owner = owner;
            _registration = registration;
            _activeState = activeState;
        }

        /// <summary>
        /// Copies of the struct share one registration and token; the first Dispose ends the read,
        /// and later ones fail the compare-exchange in EndRenderRead, so extra disposes do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_owner is null || _registration is null)
                return;
            _owner.EndRenderRead(_registration, _activeState);
        }

        public bool Equals(RenderReadScope other)
            => ReferenceEquals(_owner, other._owner) &&
               ReferenceEquals(_registration, other._registration) &&
               _activeState == other._activeState;

        public override bool Equals(object? obj) => obj is RenderReadScope other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_owner, _registration, _activeState);

        public static bool operator ==(RenderReadScope left, RenderReadScope right) => left.Equals(right);

        public static bool operator !=(RenderReadScope left, RenderReadScope right) => !left.Equals(right);
    }

    internal sealed class RenderReadRegistration
    {
        /// <summary>
        /// An odd value means a read is active and an even value means idle; in both cases the
        /// generation is State &gt;&gt; 1.
        /// </summary>
        public long State;
    }

    public RenderReadScope BeginRenderRead()
    {
        // Registrations are pooled; a new one is appended by replacing the shared array under its
        // lock, so lock-free scans see either the old copy or the new one.
        if (!_availableRenderReadRegistrations.TryTake(out var registration))
        {
            registration = new RenderReadRegistration();
            using var _ = _renderReadRegistrationsLock.EnterScope();
            _renderReadRegistrations = [.. _renderReadRegistrations, registration];
        }

        // Example: the counter moves from 4 to 5, giving (5 << 1) | 1 = 11, an odd state that
        // marks an active read of generation 5.
        var generation = (Interlocked.Increment(ref _renderReadGeneration) << 1) | 1L;
        Volatile.Write(ref registration.State, generation);
        Interlocked.Increment(ref _activeRenderReaders);
        return new RenderReadScope(this, registration, generation);
    }

    public PreparedSceneItem[] PreparedItems => Volatile.Read(ref _preparedItems);

    /// <summary>
    /// Swaps in the new array and returns the previous one to the caller.
    /// </summary>
    public PreparedSceneItem[] ExchangePreparedItems(PreparedSceneItem[] items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return Interlocked.Exchange(ref _preparedItems, items);
    }

    public void RetireRenderResource(IDisposable resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Atomic read of the current counter: reads begun before this call have generations at or
        // below this value, and reads begun later have higher ones.
        var retiredGeneration = Interlocked.Add(ref _renderReadGeneration, 0);
        using (_retiredRenderResourcesLock.EnterScope())
        {
            _retiredRenderResources.Add(new(
                resource,
                retiredGeneration,
                Stopwatch.GetTimestamp()));
            var count = _retiredRenderResources.Count;
            Volatile.Write(ref _retiredRenderResourceCount, count);
            // Keeps the peak pending count for diagnostics.
            _maxRetiredRenderResourceCount = Math.Max(_maxRetiredRenderResourceCount, count);
        }
    }

    private void EndRenderRead(RenderReadRegistration registration, long activeState)
    {
        // Turns the odd active state into the even idle one, for example 11 into 10; if the state
        // no longer equals the token, this scope was already ended and nothing else happens.
        if (Interlocked.CompareExchange(ref registration.State, activeState - 1L, activeState) != activeState)
            return;
        Interlocked.Decrement(ref _activeRenderReaders);
        var completedGeneration = activeState >> 1;
        var observedGeneration = Volatile.Read(ref _maxCompletedRenderReadGeneration);
        // Raises the completed maximum only upward; on contention it retries against the value
        // another thread wrote and stops once that value is at least this generation.
        while (completedGeneration > observedGeneration)
        {
            var previous = Interlocked.CompareExchange(
                ref _maxCompletedRenderReadGeneration,
                completedGeneration,
                observedGeneration);
            if (previous == observedGeneration)
                break;
            observedGeneration = previous;
        }
        // The registration returns to the pool before reclamation; its even state keeps it out of
        // the oldest-active scan.
        _availableRenderReadRegistrations.Add(registration);
        if (Volatile.Read(ref _retiredRenderResourceCount) == 0)
            return;

        List<IDisposable>? resources = null;
        using (_retiredRenderResourcesLock.EnterScope())
        {
            // long.MaxValue when no read is active, which passes every comparison below.
            var oldestActiveGeneration = OldestActiveRenderReadGeneration();
            var maxCompletedGeneration = Volatile.Read(
                ref _maxCompletedRenderReadGeneration);
            var secondPhaseGeneration =
                Interlocked.Add(ref _renderReadGeneration, 0);
            // Walks backward so RemoveAt does not shift entries that have not been visited yet.
            for (var i = _retiredRenderResources.Count - 1; i >= 0; i--)
            {
                var retired = _retiredRenderResources[i];
                if (!retired.InSecondPhase)
                {
                    // Phase one: the resource stays until every read that could have begun before
                    // its retirement has ended.
                    if (oldestActiveGeneration <= retired.RetiredGeneration)
                        continue;
                    retired.InSecondPhase = true;
                    retired.SecondPhaseGeneration = secondPhaseGeneration;
                    _retiredRenderResources[i] = retired;
                }

                // Phase two also needs all reads up to the second-phase mark to be gone and a
                // newer read to have completed. Example: a resource is retired at counter 5 while
                // read 5 runs; when read 5 ends with no others active, phase two starts with mark
                // 5, but the completed maximum is only 5, so disposal waits until read 6 begins
                // and ends.
                if (oldestActiveGeneration > retired.SecondPhaseGeneration &&
                    maxCompletedGeneration > retired.SecondPhaseGeneration)
                {
                    resources ??= new List<IDisposable>();
                    resources.Add(retired.Resource);
                    _retiredRenderResources.RemoveAt(i);
                }
            }
            Volatile.Write(ref _retiredRenderResourceCount, _retiredRenderResources.Count);
            if (resources is not null)
                _reclaimedRenderResourceCount += resources.Count;
        }

        if (resources is null)
            return;
        // Disposal runs after the lock is released, so a slow Dispose does not hold up other
        // threads that are retiring or reclaiming.
        foreach (var resource in resources)
        {
            try
            {
                resource.Dispose();
            }
            catch (Exception)
            {
                // Cleanup must not abort the remaining reclamation.
            }
        }
    }

    /// <summary>
    /// Scans registrations without locks and skips idle even states, returning the smallest active
    /// generation, or long.MaxValue if there is none.
    /// </summary>
    private long OldestActiveRenderReadGeneration()
    {
        var oldest = long.MaxValue;
        var registrations = Volatile.Read(ref _renderReadRegistrations);
        foreach (var registration in registrations)
        {
            var state = Volatile.Read(ref registration.State);
            if ((state & 1L) != 0)
                oldest = Math.Min(oldest, state >> 1);
        }
        return oldest;
    }

    public void FlushRetiredRenderResources()
    {
        // Checked once before taking the lock; with readers active the method throws instead of
        // waiting.
        var readers = Volatile.Read(ref _activeRenderReaders);
        if (readers != 0)
            throw new InvalidOperationException($"Cannot flush retired render resources while {readers} renderer(s) are active.");
        List<IDisposable>? resources = null;
        using (_retiredRenderResourcesLock.EnterScope())
        {
            if (_retiredRenderResources.Count > 0)
            {
                // Every pending resource is taken regardless of phase, because no reader is
                // running.
                resources = new List<IDisposable>(_retiredRenderResources.Count);
                foreach (var resource in _retiredRenderResources)
                    resources.Add(resource.Resource);
                _reclaimedRenderResourceCount += _retiredRenderResources.Count;
                _retiredRenderResources.Clear();
                Volatile.Write(ref _retiredRenderResourceCount, 0);
            }
        }

        if (resources is null)
            return;
        foreach (var resource in resources)
        {
            try
            {
                resource.Dispose();
            }
            catch (Exception)
            {
                // Intentionally tolerate failures so every tracked resource is released.
            }
        }
    }

    public ISceneTransition? ActiveTransition
    {
        get => Volatile.Read(ref _activeTransition);
        set
        {
            // The mutation scope is opened before the presentation lock, the same order that
            // SetPresentationSize and MoveItemToLayer use.
            using var __ = BeginFrameSourceMutation();
            using var _ = BeginPresentationUpdate();
            var old = Interlocked.Exchange(ref _activeTransition, value);
            // Only a real change records the current presentation size as the starting size;
            // reassigning the same transition keeps the earlier size.
            if (!ReferenceEquals(old, value))
                _transitionFromSize = _presentationSize;
            // The replaced transition is retired rather than disposed here, so it is released only
            // after render reads that might still use it have ended.
            if (old is not null && !ReferenceEquals(old, value))
                RetireRenderResource(old);
        }
    }

    public bool TryClearActiveTransition(ISceneTransition expected)
    {
        using var __ = BeginFrameSourceMutation();
        ArgumentNullException.ThrowIfNull(expected);
        using var _ = BeginPresentationUpdate();
        // Clears only if the expected instance is still active; otherwise it returns false with
        // nothing changed, and _transitionFromSize is never touched here.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _activeTransition, null, expected), expected))
            return false;
        RetireRenderResource(expected);
        return true;
    }

    internal bool HasPendingRenderRetirements =>
        Volatile.Read(ref _retiredRenderResourceCount) != 0;

    internal RenderRetirementDiagnostics RetirementDiagnostics
    {
        get
        {
            using var _ = _retiredRenderResourcesLock.EnterScope();
            // Zero stands for no pending resource; otherwise the smallest timestamp gives the age
            // of the oldest pending resource in milliseconds.
            var oldestTimestamp = 0L;
            foreach (var retired in _retiredRenderResources)
            {
                if (oldestTimestamp == 0 || retired.RetiredTimestamp < oldestTimestamp)
                    oldestTimestamp = retired.RetiredTimestamp;
            }
            return new RenderRetirementDiagnostics(
                _retiredRenderResources.Count,
                oldestTimestamp == 0
                    ? 0
                    : Stopwatch.GetElapsedTime(oldestTimestamp).TotalMilliseconds,
                Volatile.Read(ref _activeRenderReaders),
                _maxRetiredRenderResourceCount,
                _reclaimedRenderResourceCount);
        }
    }

    internal static RenderRetirementDiagnostics AggregateRetirementDiagnostics()
    {
        var pending = 0;
        var active = 0;
        var maxPending = 0;
        var oldestAge = 0d;
        long reclaimed = 0;
        // Pending, active and reclaimed counts are summed over live scenes, while peak pending and
        // oldest age take the largest per-scene value; each scene is read under its own lock, so
        // the totals are not one atomic view.
        foreach (var pair in s_liveScenes)
        {
            var scene = pair.Key;
            var diagnostics = scene.RetirementDiagnostics;
            pending += diagnostics.Pending;
            active += diagnostics.ActiveReaders;
            maxPending = Math.Max(maxPending, diagnostics.MaxPending);
            oldestAge = Math.Max(oldestAge, diagnostics.OldestAgeMilliseconds);
            reclaimed += diagnostics.Reclaimed;
        }
        return new(pending, oldestAge, active, maxPending, reclaimed);
    }

    public long SceneVersion =>
        Interlocked.Read(ref _sceneStructureVersion);

    public SceneItem[] GetSnapshot()
    {
        // Fast path without the build lock: a cached snapshot whose version matches is returned as
        // it is.
        var version = SceneVersion;
        var current = _snapshotState;
        if (version == current.Version)
            return current.Items;

        // Only one build runs at a time; a thread that waited checks again, because the build it
        // waited on may already match.
        using var _ = _snapshotBuildLock.EnterScope();
        current = _snapshotState;
        version = SceneVersion;
        if (version == current.Version)
            return current.Items;

        List<SceneItem> items;
        while (true)
        {
            // Capacity comes from the previous snapshot, or 16 when that was empty, to avoid
            // regrowing the list.
            items = new(current.Items.Length > 0 ? current.Items.Length : 16);
            foreach (var layer in _layers)
            {
                // Hidden layers contribute nothing; visible layers are appended in order
                // Background, Content, Overlay.
                if (layer.Visible)
                {
                    foreach (var item in layer.GetItems())
                        items.Add(item);
                }
            }

            // A mutation during the walk could leave the list mixing two states, so the walk
            // repeats until the version is the same before and after it.
            if (SceneVersion == version)
                break;
            version = SceneVersion;
            current = _snapshotState;
        }

        // Empty builds use the shared empty array instead of allocating.
        var result = items.Count == 0 ? [] : items.ToArray();
        var state = new SnapshotState(version, result);
        _snapshotState = state;
        // A mutation between the check and publication would leave an outdated snapshot cached;
        // resetting to the sentinel forces the next call to rebuild, while this call still returns
        // its items.
        if (SceneVersion != version)
            Interlocked.CompareExchange(ref _snapshotState, ReleasedSnapshot, state);
        return state.Items;
    }

    public void ReplaceLayer(int layerIndex, SceneItem[] items)
    {
        using var __ = BeginFrameSourceMutation();
        var layer = GetLayer(layerIndex);
        using (_indexLock.EnterScope())
        {
            // Old IDs leave the index before the new items are indexed, so an ID present in both
            // arrays stays indexed; indexer assignment overwrites an existing entry for the same
            // ID instead of rejecting it.
            foreach (var old in layer.GetItems())
                _itemIndex.Remove(old.Id);
            layer.ReplaceItems(items);
            foreach (var item in items)
                _itemIndex[item.Id] = (item, layerIndex);
        }
        AdvanceStructureVersion();
    }

    public void AddItem(int layerIndex, SceneItem item)
    {
        using var __ = BeginFrameSourceMutation();
        ArgumentNullException.ThrowIfNull(item);
        var layer = GetLayer(layerIndex);
        using (_indexLock.EnterScope())
        {
            // IDs must be unique across all layers, not only within the target layer.
            if (_itemIndex.ContainsKey(item.Id))
                throw new InvalidOperationException($"Scene item ID {item.Id} is already published.");
            // Preparing does not change the layer; the hook, the index insert and the commit
            // follow it, so a throwing hook leaves both the index and the layer unchanged.
            var snapshot = layer.PrepareAddItem(item);
            _beforeAddItemCommit?.Invoke(item);
            _itemIndex.Add(item.Id, (item, layerIndex));
            layer.CommitPreparedItems(snapshot);
        }
        AdvanceStructureVersion();
    }

    /// <summary>Replaces one item atomically.</summary>
    public bool ReplaceItem(int oldItemId, SceneItem replacement) =>
        ReplaceItemCore(oldItemId, replacement, preserveCanvasCaches: false);

    public bool ReplaceCanvasItem(int itemId, SceneItem replacement) =>
        ReplaceItemCore(itemId, replacement, preserveCanvasCaches: true);

    private bool ReplaceItemCore(
        int oldItemId,
        SceneItem replacement,
        bool preserveCanvasCaches)
    {
        using var __ = BeginFrameSourceMutation();
        ArgumentNullException.ThrowIfNull(replacement);
        using (_indexLock.EnterScope())
        {
            if (!_itemIndex.TryGetValue(oldItemId, out var location))
                return false;
            // A canvas replacement must keep its ID; a plain replacement may change it, but not to
            // an ID already in use.
            if (preserveCanvasCaches && replacement.Id != oldItemId)
                throw new ArgumentException("Canvas replacement must preserve the canvas item identity.", nameof(replacement));
            if (replacement.Id != oldItemId && _itemIndex.ContainsKey(replacement.Id))
                throw new InvalidOperationException($"Scene item ID {replacement.Id} is already published.");

            var layer = _layers[location.LayerIdx];
            // Prepared before the index changes, so a throwing prepare leaves both the index and
            // the layer untouched.
            var snapshot = layer.PrepareReplaceItem(oldItemId, replacement);
            _itemIndex.Remove(oldItemId);
            _itemIndex[replacement.Id] = (replacement, location.LayerIdx);
            layer.CommitPreparedItems(snapshot);
        }

        AdvanceStructureVersion();
        // Events fire after the lock is released: Detached for every replacement, Removed only for
        // non-canvas ones.
        InvokeItemEvent(ItemDetached, oldItemId, nameof(ItemDetached));
        if (!preserveCanvasCaches)
            InvokeItemEvent(ItemRemoved, oldItemId, nameof(ItemRemoved));
        return true;
    }

    public event Action<int>? ItemRemoved;
    public event Action<int>? ItemDetached;

    public bool RemoveItem(int itemId) => RemoveItem(itemId, raiseItemRemoved: true);

    /// <summary>Moves an existing strong scene reference between top-level layers.</summary>
    public bool MoveItemToLayer(int itemId, int targetLayerIndex)
    {
        using var __ = BeginFrameSourceMutation();
        var targetLayer = GetLayer(targetLayerIndex);
        using var _ = BeginPresentationUpdate();
        using (_indexLock.EnterScope())
        {
            if (!_itemIndex.TryGetValue(itemId, out var location))
                return false;
            // An item already in the target layer counts as success with no structure change,
            // though the mutation scope still moves the epoch.
            if (location.LayerIdx == targetLayerIndex)
                return true;
            var sourceLayer = _layers[location.LayerIdx];
            var sourceSnapshot = sourceLayer.PrepareRemoveItem(itemId);
            // Null means the source layer no longer holds the item even though the index does; the
            // move is refused with nothing changed.
            if (sourceSnapshot is null)
                return false;
            // Both layers are prepared before either commits, so a failure while preparing the
            // target leaves both layers as they were.
            var targetSnapshot = targetLayer.PrepareAddItem(location.Item);
            sourceLayer.CommitPreparedItems(sourceSnapshot);
            targetLayer.CommitPreparedItems(targetSnapshot);
            _itemIndex[itemId] = (location.Item, targetLayerIndex);
            AdvanceStructureVersion();
            return true;
        }
    }

    public bool RemoveItem(int itemId, bool raiseItemRemoved)
    {
        using var __ = BeginFrameSourceMutation();
        bool removed;
        using (_indexLock.EnterScope())
        {
            if (_itemIndex.TryGetValue(itemId, out var entry))
            {
                var removedItem = entry.Item;
                _ = removedItem.GetType();
                var layer = _layers[entry.LayerIdx];
                // The index entry is dropped even when the layer reports the item missing; the
                // version change and events follow only an actual removal.
                removed = layer.RemoveItem(itemId);
                _itemIndex.Remove(itemId);
                if (removed)
                    AdvanceStructureVersion();
            }
            else
                removed = false;
        }

        if (removed)
        {
            // Runs outside the index lock; Detached fires always, and Removed only when
            // raiseItemRemoved is true.
            InvokeItemEvent(ItemDetached, itemId, nameof(ItemDetached));
            if (raiseItemRemoved)
                InvokeItemEvent(ItemRemoved, itemId, nameof(ItemRemoved));
            return true;
        }
        _ = Interlocked.Increment(ref _removeNotFoundCount) % 100;

        return false;
    }

    private static void InvokeItemEvent(Action<int>? handlers, int itemId, string eventName)
    {
        if (handlers is null)
            return;
        // Each handler is called on its own, so one that throws cannot stop the ones after it.
        foreach (Action<int> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(itemId);
            }
            catch (Exception)
            {
                // Cleanup observers must not skip peers or leave half-removed
                // scene state.
            }
        }
    }

    public bool UpdateItem(int itemId, Action<SceneItem> mutator)
    {
        using var __ = BeginFrameSourceMutation();
        ArgumentNullException.ThrowIfNull(mutator);
        SceneItem item;
        using (_indexLock.EnterScope())
        {
            // An unknown ID only bumps a counter and returns false, and the mutator is not called.
            if (!_itemIndex.TryGetValue(itemId, out var entry)) { _ = Interlocked.Increment(ref _updateNotFoundCount) % 100; return false; }
            item = entry.Item;
        }
        var oldZ = item.ZIndex;
        // The mutator runs on the live item outside the index lock, so other threads can observe
        // its changes while it runs.
        try { mutator(item); }
        finally
        {
            // Only a Z change triggers a re-sort, and other edits do not advance the structure
            // version; because this is a finally block, a Z change made before the mutator throws
            // is still sorted before the exception continues.
            if (item.ZIndex != oldZ)
            {
                var committed = false;
                using (_indexLock.EnterScope())
                {
                    // The layer is re-sorted only if the same instance is still indexed under this
                    // ID; if it was removed or replaced meanwhile, neither the sort nor the
                    // version change happens.
                    committed = _itemIndex.TryGetValue(itemId, out var current) &&
                                ReferenceEquals(current.Item, item);
                    if (committed)
                        _layers[current.LayerIdx].ResortItems();
                }
                if (committed)
                    AdvanceStructureVersion();
            }
        }
        // True means the item was found, not that the mutator changed anything.
        return true;
    }

    public SceneItem? FindItem(int itemId)
    {
        using var _ = _indexLock.EnterScope();
        return _itemIndex.TryGetValue(itemId, out var entry) ? entry.Item : null;
    }

    /// <summary>
    /// Removes the supplied item IDs from all layers and reports the items whose
    /// lifecycle is now detached. Callers use this for batch teardown instead of
    /// scanning the complete scene for every item they remove.
    /// </summary>
    public SceneItem[] RemoveItems(IReadOnlySet<int> itemIds)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        // An empty set returns an empty array without opening a mutation scope.
        return itemIds.Count == 0
            ? Array.Empty<SceneItem>()
            : RemoveItemsCore(item => itemIds.Contains(item.Id));
    }

    public SceneItem[] RemoveItems(IReadOnlyDictionary<int, SceneItem> expectedItems)
    {
        ArgumentNullException.ThrowIfNull(expectedItems);
        return expectedItems.Count == 0
            ? Array.Empty<SceneItem>()
            : RemoveItemsCore(item =>
                expectedItems.TryGetValue(item.Id, out var expected) &&
                ReferenceEquals(expected, item));
    }

    private SceneItem[] RemoveItemsCore(Func<SceneItem, bool> belongsToOwner)
    {
        using var __ = BeginFrameSourceMutation();
        var removed = new List<SceneItem>();
        using (_indexLock.EnterScope())
        {
            foreach (var layer in _layers)
            {
                var items = layer.GetItems();
                // Layers with no match are left untouched; the others are rebuilt from the kept
                // items in their existing order.
                if (!items.Any(belongsToOwner))
                    continue;
                var retained = new List<SceneItem>(items.Length);
                foreach (var item in items)
                {
                    if (belongsToOwner(item))
                    {
                        removed.Add(item);
                        _itemIndex.Remove(item.Id);
                    }
                    else
                        retained.Add(item);
                }
                layer.ReplaceItems(retained.ToArray());
            }
            if (removed.Count > 0)
                AdvanceStructureVersion();
        }

        // After the index lock is released, each removed item raises Detached and then Removed.
        foreach (var item in removed)
        {
            InvokeItemEvent(ItemDetached, item.Id, nameof(ItemDetached));
            InvokeItemEvent(ItemRemoved, item.Id, nameof(ItemRemoved));
        }

        return removed.ToArray();
    }

    public void Clear()
    {
        using var __ = BeginFrameSourceMutation();
        using (_indexLock.EnterScope())
        {
            foreach (var layer in _layers) layer.ReplaceItems(Array.Empty<SceneItem>());
            _itemIndex.Clear();
        }
        // These property setters open nested mutation scopes; clearing the transition retires the
        // old one rather than disposing it.
        BackgroundColor = null;
        ActiveTransition = null;
        AdvanceStructureVersion();
    }


    public event Action? FrameSourceInvalidated;
    public Guid? TransitionFromSlideId { get; set; }

    public long FrameSourceEpoch => Interlocked.Read(ref _frameSourceEpoch);

    public SceneFrameSourcePublication? FrameSourcePublication =>
        Volatile.Read(ref _frameSourcePublication);

    /// <summary>
    /// A ref struct, so it cannot be stored on the heap or outlive the calling frame; disposing it
    /// is what ends the mutation.
    /// </summary>
    public readonly ref struct FrameSourceMutationScope
    {
        private readonly RecordingScene _owner;
        public FrameSourceMutationScope(RecordingScene owner) => _owner = owner;
        public void Dispose() => _owner.EndFrameSourceMutation();
    }

    public FrameSourceMutationScope BeginFrameSourceMutation()
    {
        using (_frameSourceGate.EnterScope())
        {
            // While any writer is open, TryPublishFrameSourceIdentity refuses; clearing the
            // publication stops readers from using an identity computed before this edit.
            _frameSourceWriters++;
            _frameSourceEpoch++;
            Volatile.Write(ref _frameSourcePublication, null);
        }
        return new(this);
    }

    public void InvalidateFrameSourceIdentity()
    {
        using (_frameSourceGate.EnterScope())
        {
            _frameSourceEpoch++;
            Volatile.Write(ref _frameSourcePublication, null);
        }
        // Raised after the gate is released.
        FrameSourceInvalidated?.Invoke();
    }

    public bool TryPublishFrameSourceIdentity(long expectedEpoch, SceneFrameSourceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        using (_frameSourceGate.EnterScope())
        {
            // Example: a reader captures epoch 10 and builds an identity; if a mutation begins
            // (11) and ends (12) in the meantime, publishing with 10 is refused.
            if (_frameSourceWriters != 0 || _frameSourceEpoch != expectedEpoch)
                return false;
            Volatile.Write(
                ref _frameSourcePublication,
                new SceneFrameSourcePublication(expectedEpoch, identity));
            return true;
        }
    }

    private void EndFrameSourceMutation()
    {
        using (_frameSourceGate.EnterScope())
        {
            // The epoch moves again here, so an epoch read while the edit was open never matches
            // afterward.
            _frameSourceWriters--;
            _frameSourceEpoch++;
        }
        FrameSourceInvalidated?.Invoke();
    }

    public Lock.Scope BeginPresentationUpdate() => _presentationLock.EnterScope();

    public void SetPresentationSize(Size2D size)
    {
        using var __ = BeginFrameSourceMutation();
        // Validation happens after the mutation scope opens, so an invalid size still moves the
        // epoch and raises FrameSourceInvalidated as the exception leaves.
        ValidatePresentationSize(size);
        using var _ = BeginPresentationUpdate();
        _presentationSize = size;
    }

    public static void ValidatePresentationSize(Size2D size)
    {
        // Each dimension is checked as a float, together with its reciprocal and int.MaxValue
        // divided by it, and all must be finite and positive. Example: a width of 1e-39 is
        // positive and finite, but its reciprocal exceeds the float range and becomes infinity, so
        // it is rejected; zero, negative values and NaN fail earlier.
        var width = (float)size.Width;
        var height = (float)size.Height;
        var reciprocalWidth = 1f / width;
        var reciprocalHeight = 1f / height;
        var widthRatio = int.MaxValue / width;
        var heightRatio = int.MaxValue / height;
        if (!float.IsFinite(width) || width <= 0 ||
            !float.IsFinite(height) || height <= 0 ||
            !float.IsFinite(reciprocalWidth) || reciprocalWidth <= 0 ||
            !float.IsFinite(reciprocalHeight) || reciprocalHeight <= 0 ||
            !float.IsFinite(widthRatio) || widthRatio <= 0 ||
            !float.IsFinite(heightRatio) || heightRatio <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(size),
                size,
                "Scene dimensions must support finite, positive Skia scales for positive Int32 output dimensions.");
        }
    }

    internal ScenePresentationSnapshot CapturePresentation()
    {
        // Captured under the presentation lock so both sizes and the transition are consistent
        // with each other; the background color and layer contents are read through their own
        // getters inside the same lock.
        using var _ = BeginPresentationUpdate();
        return new ScenePresentationSnapshot(
            _presentationSize,
            _transitionFromSize,
            BackgroundColor,
            ActiveTransition,
            CaptureLayer(Background),
            CaptureLayer(Content),
            CaptureLayer(Overlay));
    }

    private static SceneLayerPresentation CaptureLayer(SceneLayer layer) =>
        new(layer.Visible ? layer.GetItems() : Array.Empty<SceneItem>(), layer.Opacity);
}
