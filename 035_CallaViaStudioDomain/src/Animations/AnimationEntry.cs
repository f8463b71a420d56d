using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Single animation instance bound to an element.
/// </summary>
public sealed class AnimationEntry : INotifyPropertyChanged
{
    /// <summary>Maximum duration/delay the UI sliders allow (1 hour).</summary>
    public static readonly TimeSpan MaxTiming = TimeSpan.FromHours(1);

    private AnimationTrigger _trigger;
    private int? _triggerRefOrder;
    private string _presetId;
    private TimeSpan _duration;
    private TimeSpan _delay;
    private EasingType? _easingOverride;
    private string? folderId;
    private string? folderName;
    // Immutable dictionary snapshot — reads are allocation-free and
    // writers swap it with CompareExchange.
    private ImmutableDictionary<string, object> _keyFrameTimelines =
        ImmutableDictionary<string, object>.Empty.WithComparers(StringComparer.Ordinal);
    /// <summary>Local interaction metadata for generic property sequences.</summary>
    private AnimationInteractionOptions? interaction;
    /// <summary>Local timing and explicit repetition for generic property sequences.</summary>
    private AnimationTimingOptions timing = AnimationTimingOptions.Default;
    /// <summary>Stable timeline anchor for generic property sequences.</summary>
    private string? referenceEntryId;

    /// <summary>Stable identifier of the animation entry.</summary>
    public string Id { get; }

    /// <summary>
    /// Project-local animation folder that groups playback. A null value is
    /// the ungrouped folder. This metadata never affects property values.
    /// </summary>
    public string? FolderId
    {
        // The comparison is ordinal, so ids that differ only in case count as a change and notify.
        get => folderId;
        set
        {
            if (StringComparer.Ordinal.Equals(folderId, value))
            {
                return;
            }
            folderId = value;
            Notify();
        }
    }

    /// <summary>Snapshot folder name used when an old folder id is missing.</summary>
    public string? FolderName
    {
        get => folderName;
        set
        {
            if (StringComparer.Ordinal.Equals(folderName, value))
            {
                return;
            }
            folderName = value;
            Notify();
        }
    }

    /// <summary>
    /// Zero-based position in the owning composition's visible timeline.
    /// This is assigned by the composition service and is not part of a
    /// project file, so old projects remain valid. The owning composition
    /// normalizes the complete visible set to 0..n-1.
    /// </summary>
    public int Order { get; private set; }

    /// <summary>Identifier of the element this animation applies to.</summary>
    public string ElementId { get; }

    /// <summary>Preset kind (used to validate <see cref="Trigger"/> and to default the UI tab).</summary>
    public AnimationPresetKind Kind { get; }

    /// <summary>Lifecycle or explicitly bounded property sequence.</summary>
    public AnimationPlaybackMode PlaybackMode { get; }

    /// <summary>Interaction metadata, or null for an ordinary sequence entry.</summary>
    public AnimationInteractionOptions? Interaction
    {
        get => interaction;
        set
        {
            // A null value is always accepted, so interaction can be cleared in any playback mode.
            if (value is not null && PlaybackMode != AnimationPlaybackMode.PropertySequence)
            {
                throw new InvalidOperationException("Interactive sequences require PropertySequence playback.");
            }
            if (!Equals(interaction, value))
            {
                interaction = value;
                Notify();
            }
        }
    }

    /// <summary>Timing and repetition metadata for property sequences.</summary>
    public AnimationTimingOptions Timing
    {
        get => timing;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Non-sequence entries may only hold the default timing. Assigning Default is allowed
            // in every mode.
            if (PlaybackMode != AnimationPlaybackMode.PropertySequence &&
                value != AnimationTimingOptions.Default)
            {
                throw new InvalidOperationException("Extended animation timing requires PropertySequence playback.");
            }
            if (!Equals(timing, value))
            {
                timing = value;
                Notify();
            }
        }
    }

    /// <summary>True only for timeline-backed property sequences.</summary>
    public bool IsSequence => PlaybackMode is AnimationPlaybackMode.PropertySequence;

    /// <summary>True for generic timeline-backed property animations.</summary>
    public bool IsPropertyAnimation => PlaybackMode is AnimationPlaybackMode.PropertySequence
        or AnimationPlaybackMode.PropertyLifecycle;

    /// <summary>Effective bucket for existing entry-animation callers.</summary>
    public AnimationPresetKind EffectiveKind => IsSequence ? AnimationPresetKind.Entry : Kind;

    /// <summary>Stable property sequence sharing another channel's absolute clock.</summary>
    public string? ReferenceEntryId
    {
        get => referenceEntryId;
        set
        {
            if (value is not null && PlaybackMode != AnimationPlaybackMode.PropertySequence)
            {
                throw new InvalidOperationException("Stable animation references require PropertySequence playback.");
            }
            if (!StringComparer.Ordinal.Equals(referenceEntryId, value))
            {
                referenceEntryId = value;
                Notify();
            }
        }
    }

    /// <summary>How this entry begins relative to the parent.</summary>
    public AnimationTrigger Trigger
    {
        get => _trigger;
        set
        {
            if (_trigger != value)
            {
                _trigger = value;
                Notify();
            }
        }
    }

    /// <summary>
    /// Ordinal (0-based) of the timeline entry this one must follow when
    /// <see cref="Trigger"/> is <see cref="AnimationTrigger.AfterPrevious"/>.
    /// Stored explicitly (referencing Order rather than positional adjacency)
    /// so the link survives unrelated timeline edits; null for non-chained
    /// triggers.
    /// </summary>
    public int? TriggerRefOrder
    {
        get => _triggerRefOrder;
        set
        {
            // Only PropertySequence rejects a value here. Other modes may hold an ordinal whatever
            // the trigger is.
            if (value.HasValue && PlaybackMode == AnimationPlaybackMode.PropertySequence)
            {
                throw new InvalidOperationException("PropertySequence uses stable animation references.");
            }
            if (_triggerRefOrder == value)
            {
                return;
            }
            _triggerRefOrder = value;
            Notify();
        }
    }

    /// <summary>Identifier of the referenced animation preset (predefined or user).</summary>
    public string PresetId
    {
        get => _presetId;
        set
        {
            if (string.Equals(_presetId, value, StringComparison.Ordinal))
            {
                return;
            }
            // The null check comes after the equality test, so a null value is never equal to the
            // non-null current id and always throws.
            _presetId = value ?? throw new ArgumentNullException(nameof(value));
            Notify();
        }
    }

    /// <summary>Animation duration. Zero for Loop.</summary>
    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            // IsPropertyAnimation covers every property playback mode, sequences included.
            // Timeline-backed entries may have zero length, while lifecycle entries have a 50 ms floor.
            var minimum = IsPropertyAnimation
                ? TimeSpan.Zero
                : TimeSpan.FromMilliseconds(50);
            if (value < minimum)
            {
                value = minimum;
            }

            if (value > MaxTiming)
            {
                value = MaxTiming;
            }

            if (_duration == value)
            {
                return;
            }
            _duration = value;
            Notify();
        }
    }

    /// <summary>Delay before the animation's effect begins (non-negative).</summary>
    public TimeSpan Delay
    {
        get => _delay;
        set
        {
            if (value < TimeSpan.Zero)
            {
                value = TimeSpan.Zero;
            }

            if (value > MaxTiming)
            {
                value = MaxTiming;
            }

            if (_delay == value)
            {
                return;
            }
            _delay = value;
            Notify();
        }
    }

    /// <summary>
    /// Per-entry easing override; null falls back to the preset's default easing
    /// (or linear for built-ins when not applicable).
    /// </summary>
    public EasingType? EasingOverride
    {
        get => _easingOverride;
        set
        {
            if (_easingOverride == value)
            {
                return;
            }
            _easingOverride = value;
            Notify();
        }
    }

    /// <summary>
    /// Creates a new animation entry.
    /// </summary>
    /// <param name="elementId">Target element identifier.</param>
    /// <param name="presetId">Preset identifier.</param>
    /// <param name="kind">Preset kind.</param>
    /// <param name="duration">Effect duration; zero for Loop.</param>
    /// <param name="delay">Non-negative start delay.</param>
    /// <param name="trigger">Effect start: together with parent, after previous, parent start, or parent end.</param>
    /// <param name="triggerRefOrder">
    /// Ordinal (0-based) of the entry this one follows; required (non-null)
    /// when <paramref name="trigger"/> is <see cref="AnimationTrigger.AfterPrevious"/>,
    /// must be null otherwise. Restored from a project file; written by the
    /// composition's gap and template actions.
    /// </param>
    /// <param name="id">Optional explicit identifier; a new one is generated when null.</param>
    /// <param name="easingOverride">Optional per-entry easing override.</param>
    /// <param name="playbackMode">Lifecycle or property-sequence playback.</param>
    public AnimationEntry(
        string elementId,
        string presetId,
        AnimationPresetKind kind,
        TimeSpan duration,
        TimeSpan delay = default,
        AnimationTrigger trigger = AnimationTrigger.WithStart,
        int? triggerRefOrder = default,
        string? id = null,
        EasingType? easingOverride = default,
        AnimationPlaybackMode playbackMode = AnimationPlaybackMode.Lifecycle)
    {
        // Validated first because IsSequence, the Duration floor and every playback-mode guard
        // depend on this value.
        if (!Enum.IsDefined(playbackMode))
        {
            throw new ArgumentOutOfRangeException(nameof(playbackMode));
        }
        // A PropertySequence chains through ReferenceEntryId, so an order-based link is refused
        // here just as the TriggerRefOrder setter refuses it.
        if (playbackMode == AnimationPlaybackMode.PropertySequence && triggerRefOrder.HasValue)
        {
            throw new ArgumentException(
                "PropertySequence uses stable animation references.",
                nameof(triggerRefOrder));
        }
        ElementId = elementId ?? throw new ArgumentNullException(nameof(elementId));
        _presetId = presetId ?? throw new ArgumentNullException(nameof(presetId));
        Kind = kind;
        PlaybackMode = playbackMode;
        // Out-of-range timing is clamped to 0..MaxTiming rather than rejected, so values restored
        // from a project file never throw here. The 50 ms floor the Duration setter applies to
        // lifecycle entries is not enforced at construction.
        _duration = duration < TimeSpan.Zero ? TimeSpan.Zero : (duration > MaxTiming ? MaxTiming : duration);
        _delay = delay < TimeSpan.Zero ? TimeSpan.Zero : (delay > MaxTiming ? MaxTiming : delay);
        _trigger = trigger;
        _triggerRefOrder = triggerRefOrder;
        _easingOverride = easingOverride;
        Id = id ?? Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Immutable copy for compositor playback while authoring
    /// keeps mutating timelines.
    /// </summary>
    internal AnimationEntry CaptureForPlayback()
    {
        // The initializer sets properties on the new instance, so the Interaction, Timing and
        // ReferenceEntryId guards pass only because PlaybackMode is copied through the constructor
        // first. Order is set through its private setter.
        var snapshot = new AnimationEntry(
            ElementId,
            PresetId,
            Kind,
            Duration,
            Delay,
            Trigger,
            TriggerRefOrder,
            Id,
            EasingOverride,
            PlaybackMode)
        {
            ReferenceEntryId = ReferenceEntryId,
            Timing = Timing,
            Interaction = Interaction,
            AnchorBounds = AnchorBounds,
            Order = Order,
            FolderId = FolderId,
            FolderName = FolderName
        };
        // The builder starts with the live timeline objects, and each one is then replaced by its
        // own playback capture. The snapshot therefore shares no mutable timeline with the
        // authoring entry.
        var builder = _keyFrameTimelines.ToBuilder();
        foreach (var timeline in _keyFrameTimelines)
        {
            // Every stored value must implement IAnimationTimelineSnapshotSource, or this cast
            // throws.
            builder[timeline.Key] = ((IAnimationTimelineSnapshotSource)timeline.Value).CaptureForPlayback();
        }
        snapshot._keyFrameTimelines = builder.ToImmutable();
        return snapshot;
    }

    /// <summary>
    /// Captured element bounds required by budgeted effects whose geometry must
    /// remain attached to the layer they animate.
    /// </summary>
    public Rect2D? AnchorBounds
    {
        get => anchorBounds;
        set
        {
            if (!Nullable.Equals(anchorBounds, value))
            {
                anchorBounds = value;
                Notify();
            }
        }
    }
    private Rect2D? anchorBounds;

    /// <summary>
    /// Returns the typed timeline for <paramref name="propertyPath"/>,
    /// or null when no timeline exists for it. Use this for read-only
    /// access; for lifecycle writes prefer <see cref="GetOrCreateTimeline{T}"/>
    /// so the write lands in a known place.
    /// </summary>
    public AnimationTimeline<T>? GetTimeline<T>(string propertyPath)
    {
        return _keyFrameTimelines.TryGetValue(propertyPath, out var obj)
            ? obj as AnimationTimeline<T>
            : null;
    }

    /// <summary>
    /// Returns the existing timeline for <paramref name="propertyPath"/>,
    /// or creates an empty one if none exists. Throws when a timeline of a
    /// different <typeparamref name="T"/> is already registered under the
    /// path — that signals a descriptor type bug, not a recoverable
    /// runtime condition. Safe under concurrent first writers: losers see
    /// the winner.
    /// </summary>
    public AnimationTimeline<T> GetOrCreateTimeline<T>(string propertyPath)
    {
        if (propertyPath is null)
        {
            throw new ArgumentNullException(nameof(propertyPath));
        }

        // This is a lock-free fast path for the common case where the timeline already exists. The
        // loop below repeats the lookup because another writer may add it in between.
        if (_keyFrameTimelines.TryGetValue(propertyPath, out var existing))
        {
            return existing as AnimationTimeline<T>
                ?? throw new InvalidOperationException(
                    $"Property '{propertyPath}' already has timeline of different type: {existing.GetType().Name}");
        }

        // Created once outside the loop, so a retry after a lost race reuses the same instance
        // instead of allocating again.
        var fresh = new AnimationTimeline<T>();
        while (true)
        {
            var snapshot = _keyFrameTimelines;
            if (snapshot.TryGetValue(propertyPath, out var current))
            {
                // When another writer registered the path first, this thread returns the winner's
                // timeline and its own fresh instance is discarded, so every caller sees one
                // timeline per path.
                return current as AnimationTimeline<T>
                    ?? throw new InvalidOperationException(
                        $"Property '{propertyPath}' already has timeline of different type: {current.GetType().Name}");
            }

            var next = snapshot.Add(propertyPath, fresh);
            // The swap succeeds only if no other writer replaced the dictionary since it was read.
            // Otherwise the loop re-reads and builds again, so concurrent updates are never lost.
            if (ReferenceEquals(
                Interlocked.CompareExchange(ref _keyFrameTimelines, next, snapshot),
                snapshot))
            {
                return fresh;
            }
        }
    }

    /// <summary>
    /// Sets the timeline for <paramref name="propertyPath"/>, replacing
    /// any existing one. Tests use this to pre-populate timelines.
    /// </summary>
    public void SetTimeline<T>(string propertyPath, AnimationTimeline<T> timeline)
    {
        if (timeline is null)
        {
            throw new ArgumentNullException(nameof(timeline));
        }

        while (true)
        {
            var snapshot = _keyFrameTimelines;
            // SetItem replaces an existing entry of any type without checking T, unlike
            // GetOrCreateTimeline.
            var next = snapshot.SetItem(propertyPath, timeline);
            if (ReferenceEquals(
                Interlocked.CompareExchange(ref _keyFrameTimelines, next, snapshot),
                snapshot))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Removes the timeline for <paramref name="propertyPath"/> if present.
    /// Returns true when a timeline existed.
    /// </summary>
    public bool RemoveTimeline(string propertyPath)
    {
        while (true)
        {
            var snapshot = _keyFrameTimelines;
            // Returns without swapping when the path is absent, so a missing key never notifies
            // anyone or allocates.
            if (!snapshot.ContainsKey(propertyPath))
            {
                return false;
            }

            var next = snapshot.Remove(propertyPath);
            if (ReferenceEquals(
                Interlocked.CompareExchange(ref _keyFrameTimelines, next, snapshot),
                snapshot))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Iterates the property timelines as object so that
    /// load/serialize paths can type-erase, plus the
    /// animation entry renderer can sample by path. Consumers downcast
    /// back to <see cref="AnimationTimeline{T}"/> via `is`.
    /// </summary>
    public IEnumerable<KeyValuePair<string, object>> KeyFrames => _keyFrameTimelines;

    /// <summary>Normalized visible-timeline setter used by composition actions.</summary>
    internal void SetOrder(int newOrder)
    {
        if (Order == newOrder)
        {
            return;
        }
        Order = newOrder;
        Notify();
    }

    /// <summary>
    /// Re-divides every timeline's logical lifecycle time across the new total
    /// duration. The previous duration identifies the live absolute range; the
    /// normalized 0..1 span is therefore preserved when a running entry's
    /// duration changes.
    /// </summary>
    internal void RetimeKeyFrames(
        TimeSpan previousDuration,
        AnimationEntry? easingTemplate,
        bool updateEasing = false)
    {
        if (previousDuration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(previousDuration));
        }

        // Skips all work only when neither the duration nor the easing is being changed.
        var durationChanged = previousDuration != Duration;
        if (!durationChanged && easingTemplate is null && !updateEasing)
        {
            return;
        }

        while (true)
        {
            var snapshot = _keyFrameTimelines;
            // The old range is the larger of previousDuration and the furthest keyframe, so keys
            // placed past the old duration still keep their relative positions. For example, with
            // previousDuration 2 s and a key at 3 s, the old range is 3 s.
            var previousMax = snapshot.Values
                .OfType<IAnimationTimeline>()
                .Aggregate(previousDuration, (max, timeline) =>
                    timeline.LastKeyTime > max ? timeline.LastKeyTime : max);
            // When only the easing changes, the length stays at previousMax, so key times keep
            // their positions while the easing is rewritten.
            var logicalLength = durationChanged ? Duration : previousMax;
            var builder = snapshot.ToBuilder();

            // Apply the easing to every timeline, including ones whose
            // LastKeyTime is 0 (a static value at start).
            foreach (var (path, value) in snapshot)
            {
                // The easing passed in is resolved in this order: the entry's EasingOverride, then
                // the template timeline's last easing for the same path, then linear. It is null
                // when no easing update is requested.
                builder[path] = ((IAnimationTimelineTimingEditor)value)
                    .Retimed(
                        previousMax,
                        logicalLength,
                        easingTemplate is not null || updateEasing
                            ? EasingOverride is { } easing
                                ? BuiltInEasing.For(easing)
                                : (easingTemplate?._keyFrameTimelines.GetValueOrDefault(path) as IAnimationTimelineTimingEditor)
                                    ?.LastEasing
                                    ?? BuiltInEasing.Linear
                            : null);
            }

            // The whole retimed set is swapped in one step. If another writer changed the
            // dictionary meanwhile, the loop recomputes from the new snapshot so its change is not
            // overwritten.
            if (ReferenceEquals(
                Interlocked.CompareExchange(
                    ref _keyFrameTimelines,
                    builder.ToImmutable(),
                    snapshot),
                snapshot))
            {
                break;
            }
        }
    }

    /// <summary>True when at least one property timeline is non-empty.</summary>
    public bool HasAnyKeyFrames
    {
        get
        {
            // Reads the field once, so the check runs against a single consistent snapshot.
            var snapshot = _keyFrameTimelines;
            if (snapshot.IsEmpty)
            {
                return false;
            }

            foreach (var value in snapshot.Values)
            {
                if (value is IAnimationTimeline tl && !tl.IsEmpty)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Maximum lastKeyTime across the property timelines, or
    /// <see cref="TimeSpan.Zero"/> when there are no keyframes. Used by
    /// lifecycle playback to size the relative playhead against
    /// <see cref="Duration"/>.
    /// </summary>
    public TimeSpan LastKeyTime
    {
        get
        {
            var max = TimeSpan.Zero;
            foreach (var value in _keyFrameTimelines.Values)
            {
                if (value is IAnimationTimeline tl)
                {
                    var t = tl.LastKeyTime;
                    if (t > max)
                    {
                        max = t;
                    }
                }
            }

            return max;
        }
    }

    /// <summary>Raised when any property changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? propertyName = null)
    {
        // Exceptions from handlers are collected by the dispatch and rethrown after the call. The
        // field has already been changed by then.
        var dispatch = default(ContentNotificationDispatch);
        dispatch.Invoke(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        dispatch.ThrowIfFailed();
    }
}
