namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// A time source that tracks the <b>scene axis</b> (entry / exit / scene
/// animations): it reports time <b>relative to when the current scene animation
/// started</b>, so each scene change anchors a fresh run of that scene's guest
/// animations from <see cref="TimeSpan.Zero"/>.
///
/// It composes a wrapped inner time source (such as an output's
/// <see cref="FrameTimeSource"/>), forwarding elapsed time from
/// <see cref="ResetSceneStart"/>'s anchor point.
///
/// This clock is frame-index driven: its <see cref="CurrentTime"/> is derived
/// from the compositor frame counter, so the output stream drives the scene's
/// guest animations per frame deterministically rather than relying on wall
/// clock ticks from a background animation timer.
/// </summary>
public sealed class SceneAnimationClock : ITimeSource
{
    private volatile ITimeSource _innerSource;
    private long _sceneStartTicks;
    private PlaybackAnchor? _playbackAnchor;

    /// <summary>The currently applied output-frame playback position, if any.</summary>
    public AnimationPlaybackState? PlaybackState =>
        Volatile.Read(ref _playbackAnchor)?.State;

    /// <summary>
    /// Adopts a renderer-independent playback state. An older or equal generation
    /// cannot overwrite its newer replacement, including the stale-initializer
    /// race during a live scene switch.
    /// </summary>
    public void ApplyPlaybackState(AnimationPlaybackState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Position < TimeSpan.Zero || state.InteractionPosition < TimeSpan.Zero ||
            state.Limit < TimeSpan.Zero || state.ReleasedClickOrdinal < 0)
            throw new ArgumentOutOfRangeException(nameof(state));
        PlaybackAnchor candidate;
        PlaybackAnchor? observed;
        do
        {
            // Compare-and-swap loop: if another thread installs an anchor between the read and the
            // swap, the loop retries and re-checks the generation against it.
            observed = Volatile.Read(ref _playbackAnchor);
            // An equal or older generation never replaces the applied one.
            if (observed is not null && state.Generation <= observed.State.Generation)
                return;

            var source = _innerSource;
            // The anchor captures the source at apply time, so a later SetInnerSource does not
            // shift an already applied playback.
            candidate = new PlaybackAnchor(state, source, source.CurrentTime.Ticks);
        }
        while (Interlocked.CompareExchange(
            ref _playbackAnchor, candidate, observed) != observed);
    }

    /// <summary>
    /// Reads the applied state and its immutable sampling origin as one value,
    /// so the clock and interaction times always come from a single sample.
    /// </summary>
    public (TimeSpan ClockTime,
        TimeSpan InteractionTime,
        AnimationPlaybackState? State) ReadPlayback()
    {
        var binding = Volatile.Read(ref _playbackAnchor);
        // The tick read uses the anchor's own source, keeping origin and sample in one time base.
        var outerTicks = (binding?.Source ?? _innerSource).CurrentTime.Ticks;
        if (binding is not null)
        {
            var state = binding.State;
            var sampled = state.Sample(outerTicks - binding.OuterTicks);
            return (sampled.Clock, sampled.Interaction, state);
        }

        // Clamped at zero so a start anchor in the future, set by SetSceneStartTicks, reads as
        // time zero instead of negative time.
        return (TimeSpan.FromTicks(Math.Max(0L, outerTicks - Volatile.Read(ref _sceneStartTicks))),
            TimeSpan.Zero,
            null);
    }

    [System.Diagnostics.Conditional("DEBUG_VERBOSE")]
    private static void TracePlaybackRead() { }

    /// <summary>Create a scene animation clock that wraps the given time source;
    /// pass a custom source for isolated testing.</summary>
    public SceneAnimationClock(ITimeSource innerSource)
    {
        // The start anchor is tick zero of the inner source, not its current time at construction.
        _innerSource = innerSource ?? throw new ArgumentNullException(nameof(innerSource));
        _sceneStartTicks = 0;
    }

    /// <summary>Gets the inner time source used as the reference for scene timing.</summary>
    public ITimeSource InnerSource => _innerSource;

    /// <summary>Sets the inner time source used as the reference for scene timing.
    /// Useful for testing scene animation initialization behavior.</summary>
    public void SetInnerSource(ITimeSource source)
    {
        _innerSource = source ?? throw new ArgumentNullException(nameof(source));
        // Switching sources re-anchors the start to the new source, since ticks of the old source
        // are not comparable.
        ResetSceneStart();
    }

    /// <summary>Gets the current time relative to scene animation start. v2.1.8:
    /// callers building a per-frame render context should capture the inner
    /// source's CurrentTime once and derive both CurrentTime and SceneStartedAt
    /// from that single value — reading this property and SceneStartedAt
    /// separately samples the inner clock at slightly different instants,
    /// causing Entry/Exit animations to drift.</summary>
    public TimeSpan CurrentTime => ReadPlayback().ClockTime;

    /// <summary>Resets the scene animation start point to now. Called when a new
    /// scene begins so entry/exit animations trigger fresh.</summary>
    public void ResetSceneStart()
    {
        // Clearing the anchor first means a concurrent reader sees either the old anchor or the
        // fresh start, never an applied state paired with a new start.
        Volatile.Write(ref _playbackAnchor, null);
        Interlocked.Exchange(ref _sceneStartTicks, _innerSource.CurrentTime.Ticks);
    }

    /// <summary>Sets the scene animation start point to the given ticks of the
    /// inner source, used when the incoming scene's clock origin must match its
    /// display time.</summary>
    public void SetSceneStartTicks(long ticks)
    {
        Volatile.Write(ref _playbackAnchor, null);
        Interlocked.Exchange(ref _sceneStartTicks, ticks);
    }

    /// <summary>Gets when the current scene animation started, as a TimeSpan
    /// offset from the inner source's time origin.</summary>
    public TimeSpan SceneStartedAt =>
        TimeSpan.FromTicks(Volatile.Read(ref _sceneStartTicks));

    private sealed record PlaybackAnchor(AnimationPlaybackState State,
        ITimeSource Source,
        long OuterTicks);
}
