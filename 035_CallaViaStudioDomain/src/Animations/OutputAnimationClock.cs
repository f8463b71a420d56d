using System.Diagnostics.CodeAnalysis;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// A single time source for one output stream that simultaneously drives two
/// independent animation axes &mdash; the <b>scene axis</b> (entry / exit /
/// environment, a <see cref="SceneAnimationClock"/>) and the <b>interaction
/// axis</b> (component show/hide + trigger, the store's shared monotonic
/// timeline).
///
/// Each live output owns one of these clocks, so its interaction timeline
/// cannot be shared with another output and its guest scene clock cannot leak
/// either.
///
/// Both axes are derived from the one <see cref="FrameTimeSource"/>, so a single
/// <see cref="AdvanceFrame"/> moves both in exact lockstep &mdash; deterministic
/// export advancement and reset are unchanged.
/// </summary>
public sealed class OutputAnimationClock
{
    private readonly FrameTimeSource _frameTimeSource;
    private readonly SceneAnimationClock _sceneClock;
    private SceneAnimationStore? _animationStore;
    private long _pendingEntryClockOriginTicks;
    private PlaybackBinding? _playbackBinding;
    private readonly Lock _commandGate = new();
    /// <summary>
    /// Stored as int so Interlocked.Exchange can swap the phase atomically; starts in Exit until a
    /// phase is selected.
    /// </summary>
    private int _animationPhaseRaw = (int)AnimationPhase.Exit;

    public OutputAnimationClock(int frameRate)
    {
        _frameTimeSource = new FrameTimeSource(frameRate);
        _sceneClock = new SceneAnimationClock(_frameTimeSource);
    }

    // -- Scene axis: which store's entry/exit clip the owner drives. ---------

    public SceneAnimationStore? AnimationStore
    {
        get
        {
            // While a playback binding exists its store wins over the locally assigned one, so
            // setting this property has no visible effect until the binding is cleared.
            var binding = Volatile.Read(ref _playbackBinding);
            return binding is null ? Volatile.Read(ref _animationStore) : binding.Store;
        }
        set => Volatile.Write(ref _animationStore, value);
    }

    /// <summary>The applied shared transport's state; <see langword="null"/>
    /// before a session is established. It is observational: the clock still
    /// owns the sample time of the active render invocation.</summary>
    public AnimationPlaybackState? PlaybackState =>
        Volatile.Read(ref _playbackBinding)?.State;

    public void ApplyPlaybackState(AnimationPlaybackState state) =>
        ApplyPlaybackState(AnimationStore, state);

    public void ApplyPlaybackState(
        SceneAnimationStore? store,
        AnimationPlaybackState state,
        bool initializeAtFirstFrame = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Position < TimeSpan.Zero || state.InteractionPosition < TimeSpan.Zero ||
            state.Limit < TimeSpan.Zero || state.ReleasedClickOrdinal < 0)
            throw new ArgumentOutOfRangeException(nameof(state));
        // An older generation never replaces a newer one, and an equal
        // generation for the same store is only re-applied when initializing
        // at the first frame.
        lock (_commandGate)
        {
            var current = Volatile.Read(ref _playbackBinding);
            // An older generation is always rejected; a different store with the same generation
            // is accepted, so a store switch can rebind at the same generation.
            if (current is not null &&
                (state.Generation < current.State.Generation ||
                 (!initializeAtFirstFrame && ReferenceEquals(current.Store, store) &&
                  state.Generation == current.State.Generation)))
                return;
            // The schedule is rebuilt from the store for this exact state; a null store yields a
            // null schedule, so the interaction axis is dropped from the frame context.
            var binding = new PlaybackBinding(store, store?.Schedule.WithPlaybackState(state), state,
                _frameTimeSource.CurrentTime.Ticks);
            Volatile.Write(ref _playbackBinding, binding);
            Volatile.Write(ref _animationStore, store);
            // Applying a shared state discards any delayed entry origin, since the transport now
            // dictates scene time.
            Interlocked.Exchange(ref _pendingEntryClockOriginTicks, 0);
        }
    }

    private (TimeSpan Clock, TimeSpan Interaction) ReadPlaybackTime(PlaybackBinding binding)
    {
        var state = binding.State;
        // Both times come from a single frame-counter read, so they always
        // belong to the same instant of the same transport generation.
        return state.Sample(_frameTimeSource.CurrentTime.Ticks - binding.OuterTicks);
    }

    // -- Scene axis --------------------------------------------------------

    /// <summary>Render-mode-local compatibility axis. An attached playback
    /// snapshot takes precedence.</summary>
    public AnimationPhase AnimationPhase
    {
        // Hold is reported as Entry on both paths, so callers only ever see Entry or Exit from a
        // Hold state.
        get => PlaybackState?.Phase is { } phase
            ? phase is AnimationPhase.Hold ? AnimationPhase.Entry : phase
            : (AnimationPhase)Volatile.Read(ref _animationPhaseRaw);
        set
        {
            using (_commandGate.EnterScope()) SetAnimationPhase(value);
        }
    }

    private void SetAnimationPhase(AnimationPhase value)
    {
        // A locally selected phase supersedes a shared-transport binding.
        Volatile.Write(ref _playbackBinding, null);
        var normalised = value is AnimationPhase.Hold ? AnimationPhase.Entry : value;
        var previous = (AnimationPhase)Interlocked.Exchange(
            ref _animationPhaseRaw, (int)normalised);
        // Re-selecting the current phase keeps the running scene clock, and the pending origin is
        // not consumed.
        if (previous == normalised) return;

        // A pending origin from a prepared transition anchors the entry clip
        // while it still lies in the future; otherwise the scene starts now.
        var pendingOrigin = Interlocked.Exchange(ref _pendingEntryClockOriginTicks, 0L);
        // An origin already reached or passed is ignored; for example, a 2 s delay prepared at 10
        // s gives origin 12 s, honoured only while the frame time is below 12 s.
        if (normalised == AnimationPhase.Entry && pendingOrigin > 0 &&
            _frameTimeSource.CurrentTime.Ticks < pendingOrigin)
        {
            _sceneClock.SetSceneStartTicks(pendingOrigin);
            return;
        }
        _sceneClock.ResetSceneStart();
    }

    /// <summary>Records that the next entry phase should start its scene clock
    /// after <paramref name="delay"/>; a non-positive delay clears it.</summary>
    public void PrepareForSceneTransition(TimeSpan delay)
    {
        using (_commandGate.EnterScope()) PrepareForSceneTransitionCore(delay);
    }

    private void PrepareForSceneTransitionCore(TimeSpan delay)
    {
        if (delay <= TimeSpan.Zero)
        {
            Interlocked.Exchange(ref _pendingEntryClockOriginTicks, 0L);
            return;
        }

        // The origin is absolute in frame-source ticks, so a later ResetForNewSession invalidates
        // it and therefore clears it.
        var clockOriginTicks = _frameTimeSource.CurrentTime.Ticks + delay.Ticks;
        Interlocked.Exchange(ref _pendingEntryClockOriginTicks, clockOriginTicks);
    }

    public void ResetSceneAnimationClock()
    {
        using (_commandGate.EnterScope())
        {
            Volatile.Write(ref _playbackBinding, null);
            _sceneClock.ResetSceneStart();
        }
    }

    /// <summary>Reanchors one phase clock in this owner's time base without
    /// changing the frame timeline used by the interaction axis.</summary>
    public void RestartPhase(AnimationPhase phase)
    {
        using (_commandGate.EnterScope()) RestartPhaseCore(phase);
    }

    private void RestartPhaseCore(AnimationPhase phase)
    {
        Volatile.Write(ref _playbackBinding, null);
        var normalised = phase is AnimationPhase.Hold ? AnimationPhase.Entry : phase;
        // Unlike SetAnimationPhase, the scene clock is reset even when the phase is unchanged.
        Interlocked.Exchange(ref _animationPhaseRaw, (int)normalised);
        Interlocked.Exchange(ref _pendingEntryClockOriginTicks, 0L);
        _sceneClock.ResetSceneStart();
    }

    // -- Shared ------------------------------------------------------------

    /// <summary>Rewinds the frame timeline to <see cref="TimeSpan.Zero"/> so a new
    /// playback session begins cleanly; an attached playback state keeps its
    /// current position.</summary>
    public void ResetForNewSession()
    {
        using (_commandGate.EnterScope()) ResetForNewSessionCore();
    }

    private void ResetForNewSessionCore()
    {
        var binding = Volatile.Read(ref _playbackBinding);
        // Playback times are sampled before the frame source is rewound; after Reset the elapsed
        // difference would be meaningless.
        var (clockTime, interactionTime) = binding is null
            ? (TimeSpan.Zero, TimeSpan.Zero)
            : ReadPlaybackTime(binding);
        _frameTimeSource.Reset();
        _sceneClock.ResetSceneStart();
        Interlocked.Exchange(ref _pendingEntryClockOriginTicks, 0L);
        if (binding is not null)
        {
            // The sampled times become the new base position, and OuterTicks 0 matches the rewound
            // frame source, so playback continues from where it was.
            var replayState = binding.State with
            {
                Position = clockTime,
                InteractionPosition = interactionTime
            };
            Volatile.Write(ref _playbackBinding, binding with
            {
                State = replayState,
                Schedule = binding.Schedule?.WithPlaybackState(replayState),
                OuterTicks = 0
            });
        }
    }

    /// <summary>The compositor context for the current frame, exposing <b>both</b>
    /// axes at once: the scene axis (time + phase, used by the per-item clip
    /// resolvers) and the interaction axis (the schedule + its time, used to
    /// resolve component show/hide). Both are sampled from one frame-counter read.
    /// </summary>
    public SceneItemRenderContext BuildFrameContext()
    {
        var binding = Volatile.Read(ref _playbackBinding);
        if (binding is not null)
        {
            var (time, interactionTime) = ReadPlaybackTime(binding);
            return new SceneItemRenderContext(
                time,
                binding.Store,
                binding.State.Phase,
                SceneRenderAudience.ProgramOutput,
                binding.Schedule,
                interactionTime);
        }

        // Without an output binding, a state applied directly to the scene clock may still supply
        // the phase; otherwise the locally selected phase is used.
        var attachedState = _sceneClock.ReadPlayback();
        return new SceneItemRenderContext(
            attachedState.ClockTime,
            AnimationStore,
            attachedState.State?.Phase ?? (AnimationPhase)Volatile.Read(ref _animationPhaseRaw),
            SceneRenderAudience.ProgramOutput,
            null);
    }

    /// <summary>Advances the frame counter by one, moving both axes.</summary>
    public long AdvanceFrame() => _frameTimeSource.AdvanceFrame();

    /// <summary>Advances the frame counter by <paramref name="count"/> frames
    /// atomically &mdash; the batch-advance path, moving both axes at once.</summary>
    public long AdvanceFrames(long count) => _frameTimeSource.AdvanceFrames(count);

    /// <summary>The current scene-axis time &mdash; what the scene's guest
    /// animations read. Names kept so existing call sites are untouched.</summary>
    public TimeSpan CurrentTime
    {
        get
        {
            var binding = Volatile.Read(ref _playbackBinding);
            // A bound transport decides scene time; the scene clock's own start anchor is used
            // only when no binding is attached.
            return binding is null ? _sceneClock.CurrentTime : ReadPlaybackTime(binding).Clock;
        }
    }

    public long FrameIndex => _frameTimeSource.FrameIndex;

    [System.Diagnostics.Conditional("DEBUG_VERBOSE")]
    private static void TracePlaybackRead() { }

    /// <summary>Owner-local compatibility cell. The only state is one object
    /// reference: all generation, phase, timing, schedule, and sample artifacts
    /// belong to it and therefore cannot be mixed into another generation.</summary>
    private sealed record PlaybackBinding(SceneAnimationStore? Store,
        AnimationSchedule? Schedule,
        AnimationPlaybackState State,
        long OuterTicks);
}
