/*
 * Keeps the media sources of scene elements in step with the presentation's click position, for
 * elements that the animation schedule marks with sequence "media.play" entries. Apply reconciles
 * the tracked targets against the scene, then moves the remembered ordinal forward (play) or
 * backward (pause or stop) and pushes each target's desired command to its source. Element
 * property changes and transport-state events re-run ApplySource on the UI thread, so a swapped
 * source or one that becomes ready late still receives the current command. Pause, Resume and
 * HasPaused act on the entries at one ordinal, while Dispose and scene switches detach every
 * target and stop its source.
 */
using Avalonia.Threading;

using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.Services;

internal sealed class SequenceMediaActionDispatcher : IDisposable
{
    private readonly INotificationService _notifications;
    /// <summary>
    /// Keyed by element id with ordinal comparison, and holds only elements that have a sequence
    /// "media.play" entry in the current scene.
    /// </summary>
    private readonly Dictionary<string, Target> _targets = new(StringComparer.Ordinal);
    private Scene? _scene;
    /// <summary>
    /// Last click ordinal applied, reset to zero on reset, idle or detach.
    /// </summary>
    private int _ordinal;
    /// <summary>
    /// False after attaching to a scene until the first reset pass has run.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Volatile because it is read in event handlers before they check for the UI thread.
    /// </summary>
    private volatile bool _disposed;

    internal SequenceMediaActionDispatcher(INotificationService notifications)
    {
        _notifications = notifications;
    }

    internal void Apply(Scene? scene, AnimationPlaybackState state, bool restart = false)
    {
        if (_disposed)
            return;
        // A different scene, including null, clears the targets, ordinal and initialized flag and
        // stops the old sources, so the scene below is treated as fresh.
        if (!ReferenceEquals(_scene, scene))
        {
            Detach();
            _scene = scene;
        }
        if (scene is null)
            return;

        // Kept in schedule order, because the forward and backward walks below rely on that order.
        EntrySchedule[] actions = scene.AnimationStore.Schedule.Entry.Where(action => action.Entry.IsSequence && action.Entry.PresetId == "media.play").ToArray();
        HashSet<string> ids = actions.Select(action => action.Entry.ElementId).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, SceneElement> members = scene.Elements.Where(element => ids.Contains(element.Id)).ToDictionary(element => element.Id, StringComparer.Ordinal);

        // Drops targets whose element no longer has an entry or left the scene; ToArray avoids
        // changing the dictionary while enumerating its keys.
        foreach (string id in _targets.Keys.Where(id => !members.ContainsKey(id)).ToArray())
        {
            _targets.Remove(id, out Target? removed);
            DetachTarget(removed!);
        }
        foreach (SceneElement element in members.Values)
        {
            if (_targets.TryGetValue(element.Id, out Target? target))
            {
                // Same id but a new element instance: the handler moves to it, the applied source
                // is forgotten and the old instance's source is stopped, while Desired is kept.
                if (!ReferenceEquals(target.Element, element))
                {
                    SceneElement previous = target.Element;
                    previous.PropertyChanged -= OnTargetChanged;
                    Unobserve(target);
                    target.AppliedSource = null;
                    target.Element = element;
                    element.PropertyChanged += OnTargetChanged;
                    StopDetachedSource(previous);
                }
                continue;
            }
            // A new target starts playing only when playback is not idle and either it autoplays
            // or, after initialization, one of its entries is already released; for example, with
            // _ordinal 3, an entry at click 2 gives Play.
            bool activeEntry = _initialized && actions.Any(action => action.Entry.ElementId == element.Id && action.ClickOrdinal <= _ordinal);
            Target added = new() { Element = element, Desired = state.Phase != AnimationPhase.Idle && (activeEntry || IsAutoplay(element)) ? TransportCommand.Play : TransportCommand.Stop };
            _targets.Add(element.Id, added); element.PropertyChanged += OnTargetChanged;
        }
        // Reset pass: every source is force-stopped, then autoplay elements are force-played, so
        // each one restarts from a stopped state.
        if (!_initialized || restart)
        {
            foreach (Target target in _targets.Values.ToArray())
            {
                SceneElement element = target.Element;
                SetDesired(element, target, TransportCommand.Stop, force: true);
                if (state.Phase != AnimationPhase.Idle && IsAutoplay(element))
                    SetDesired(element, target, TransportCommand.Play, force: true);
            }
            _ordinal = 0;
            _initialized = true;
        }
        // Idle stops without force, so Stop reaches only sources whose desire changed or that have
        // not been commanded yet.
        if (state.Phase == AnimationPhase.Idle)
        {
            foreach (Target target in _targets.Values.ToArray())
                SetDesired(target.Element, target, TransportCommand.Stop, force: false);
            _ordinal = 0;
            return;
        }
        // In sequence phases a null released ordinal falls back to _ordinal, meaning no movement.
        int ordinal = state.Phase is AnimationPhase.SequenceScheduled or AnimationPhase.SequenceActive
            ? state.SequenceReleasedClickOrdinal ?? _ordinal
            : state.ReleasedClickOrdinal;
        // Plays entries with ClickOrdinal in (_ordinal, ordinal]; moving from 1 to 3 plays the
        // entries at 2 and 3.
        if (ordinal > _ordinal)
        {
            foreach (EntrySchedule action in actions)
            {
                if (action.ClickOrdinal > _ordinal && action.ClickOrdinal <= ordinal)
                    ApplyForward(action.Entry.ElementId);
            }
        }
        else if (ordinal < _ordinal)
        {
            // Walks in reverse over (ordinal, _ordinal], so moving from 3 to 1 undoes click 3
            // before click 2.
            for (int index = actions.Length - 1; index >= 0; index--)
            {
                if (actions[index].ClickOrdinal > ordinal && actions[index].ClickOrdinal <= _ordinal)
                    ApplyBackward(actions[index].Entry.ElementId);
            }
        }
        _ordinal = ordinal;
        // Non-forced pass that commands sources that were swapped or became ready since they were
        // last commanded.
        foreach (Target target in _targets.Values.ToArray())
            ApplySource(target.Element, target, force: false);

        void ApplyForward(string elementId)
        {
            if (!_targets.TryGetValue(elementId, out Target? target))
                return;
            SceneElement element = target.Element;
            SetDesired(element, target, TransportCommand.Play, force: true);
        }
        void ApplyBackward(string elementId)
        {
            if (!_targets.TryGetValue(elementId, out Target? target))
                return;
            SceneElement element = target.Element;
            // Asks the source whether it is playing when it can, otherwise trusts Desired; playing
            // media is paused, anything else is stopped.
            bool wasPlaying = element.MediaSource is IMediaControllable controllable ? controllable.IsPlaying : target.Desired == TransportCommand.Play;
            SetDesired(element, target, wasPlaying ? TransportCommand.Pause : TransportCommand.Stop, force: true);
        }
    }

    private static bool IsAutoplay(SceneElement element)
        => element.Properties is MediaProperties { Autoplay: true } or ImageProperties { Autoplay: true };

    /// <summary>
    /// Pauses every target of a "media.play" entry at this ordinal that currently wants Play, and
    /// returns whether any did; entries are not filtered by IsSequence here.
    /// </summary>
    internal bool PauseCurrentAction(Scene? scene, int ordinal)
    {
        if (_disposed || scene is null || !ReferenceEquals(scene, _scene))
            return false;
        bool changed = false;
        foreach (EntrySchedule action in scene.AnimationStore.Schedule.Entry)
        {
            if (action.ClickOrdinal != ordinal || action.Entry.PresetId != "media.play")
                continue;
            if (!_targets.TryGetValue(action.Entry.ElementId, out Target? target) || target.Desired != TransportCommand.Play)
                continue;
            SetDesired(target.Element, target, TransportCommand.Pause, force: true);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Has no disposed check, but Dispose empties _targets, so the count test returns false
    /// afterwards.
    /// </summary>
    internal bool HasPausedAction(Scene? scene, int ordinal)
    {
        if (_targets.Count == 0 || scene is null || !ReferenceEquals(scene, _scene))
            return false;
        foreach (EntrySchedule action in scene.AnimationStore.Schedule.Entry)
        {
            if (action.ClickOrdinal != ordinal || action.Entry.PresetId != "media.play")
                continue;
            if (_targets.TryGetValue(action.Entry.ElementId, out Target? target) && target.Desired == TransportCommand.Pause)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Mirror of PauseCurrentAction: only targets desired as Pause at this ordinal go back to Play.
    /// </summary>
    internal bool ResumeCurrentAction(Scene? scene, int ordinal)
    {
        if (_disposed || scene is null || !ReferenceEquals(scene, _scene))
            return false;
        bool changed = false;
        foreach (EntrySchedule action in scene.AnimationStore.Schedule.Entry)
        {
            if (action.ClickOrdinal != ordinal || action.Entry.PresetId != "media.play")
                continue;
            if (!_targets.TryGetValue(action.Entry.ElementId, out Target? target) || target.Desired != TransportCommand.Pause)
                continue;
            SetDesired(target.Element, target, TransportCommand.Play, force: true);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Reacts only to a MediaSource change or an all-properties notification (null or empty name).
    /// </summary>
    private void OnTargetChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (_disposed || sender is not SceneElement element ||
            args.PropertyName is not (null or "" or nameof(SceneElement.MediaSource)))
            return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted callback re-checks the target, because it may have been replaced or
            // removed before the callback runs.
            Dispatcher.UIThread.Post(delegate
            {
                if (!_disposed && _targets.TryGetValue(element.Id, out Target? current) && ReferenceEquals(current.Element, element))
                    ApplySource(element, current, force: false);
            });
            return;
        }
        if (_disposed || !_targets.TryGetValue(element.Id, out Target? target) || !ReferenceEquals(target.Element, element))
            return;
        ApplySource(element, target, force: false);
    }

    /// <summary>
    /// Forces the apply whenever the desire changes, so a source that was already commanded still
    /// receives the new command.
    /// </summary>
    private void SetDesired(SceneElement element, Target target, TransportCommand desired, bool force = false)
    {
        bool changed = target.Desired != desired;
        target.Desired = desired;
        ApplySource(element, target, force || changed);
    }

    private void ApplySource(SceneElement element, Target target, bool force)
    {
        // Ignores targets that are stale or whose element has left the scene.
        if (!IsCurrentTarget(element, target))
            return;
        IMediaControllable? source = element.MediaSource as IMediaControllable;
        try
        {
            Observe(element, target, source);
            if (source is null)
            {
                target.AppliedSource = null;
                return;
            }
            // A source that is not ready is left uncommanded, with AppliedSource cleared, so a
            // later transport event or pass sends the command once it is ready.
            if (source is IMediaPlaybackSnapshotProvider snapshots && !snapshots.PlaybackSnapshot.IsReady)
            {
                target.AppliedSource = null;
                return;
            }
            // Without force, a source that already received a command is not commanded again.
            if (!force && ReferenceEquals(source, target.AppliedSource))
                return;
            target.AppliedSource = source;
            switch (target.Desired)
            {
                case TransportCommand.Play: source.Play(); break;
                case TransportCommand.Pause: source.Pause(); break;
                case TransportCommand.Stop: source.Stop(); break;
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(SequenceMediaActionDispatcher), $"Media action failed for {element.Id}: {exception}");
            // Failures are logged and shown to the user rather than propagated, so one bad source
            // does not break the loop calling it.
            _notifications?.ShowError("JPRES", exception.Message);
        }
    }

    /// <summary>
    /// Resubscribes only when the element's source object changes, and clears AppliedSource so the
    /// new source is commanded.
    /// </summary>
    private void Observe(SceneElement element, Target target, IMediaControllable? source)
    {
        if (ReferenceEquals(target.ObservedSource, source))
            return;
        Unobserve(target);
        target.ObservedSource = source;
        target.AppliedSource = null;
        // Only sources that are both a transport and a snapshot provider are watched, since
        // readiness comes from the snapshot.
        if (source is not IMediaTransport transport || source is not IMediaPlaybackSnapshotProvider)
            return;
        target.Transport = transport;
        target.TransportChanged = delegate
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                ApplyCurrent();
                return;
            }
            Dispatcher.UIThread.Post(ApplyCurrent);
        };
        transport.TransportStateChanged += target.TransportChanged;

        // Re-checks the registration, element and source identity, because a transport event can
        // arrive after any of them changed.
        void ApplyCurrent()
        {
            if (_disposed ||
                !_targets.TryGetValue(element.Id, out Target? current) ||
                !ReferenceEquals(current, target) ||
                !ReferenceEquals(target.Element, element) ||
                !ReferenceEquals(element.MediaSource, source))
                return;
            ApplySource(element, target, force: false);
        }
    }

    private bool IsCurrentTarget(SceneElement element, Target target)
    {
        if (_scene is null ||
            !_targets.TryGetValue(element.Id, out Target? current) ||
            !ReferenceEquals(current, target) ||
            !ReferenceEquals(target.Element, element))
            return false;
        // Reference scan of the scene, so an element removed from the scene is never commanded
        // even when it is still tracked.
        foreach (SceneElement candidate in _scene.Elements)
        {
            if (ReferenceEquals(candidate, element))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the fields before unsubscribing, which makes repeated calls harmless.
    /// </summary>
    private static void Unobserve(Target target)
    {
        IMediaTransport? transport = target.Transport;
        Action? changed = target.TransportChanged;
        target.Transport = null;
        target.TransportChanged = null;
        target.ObservedSource = null;
        if (transport is not null && changed is not null)
            transport.TransportStateChanged -= changed;
    }

    private void Detach()
    {
        // Copies and clears the targets first, so callbacks raised while sources stop find no
        // target and return.
        Target[] detached = _targets.Values.ToArray();
        _targets.Clear();
        _scene = null;
        _ordinal = 0;
        _initialized = false;
        foreach (Target target in detached)
            DetachTarget(target);
    }

    private void DetachTarget(Target target)
    {
        target.Element.PropertyChanged -= OnTargetChanged;
        Unobserve(target);
        target.AppliedSource = null;
        StopDetachedSource(target.Element);
    }

    private void StopDetachedSource(SceneElement element)
    {
        // Sources whose snapshot is not ready are not stopped.
        if (element.MediaSource is not IMediaControllable source ||
            source is IMediaPlaybackSnapshotProvider { PlaybackSnapshot.IsReady: false })
            return;
        try { source.Stop(); }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(SequenceMediaActionDispatcher), $"Stopping detached media failed for {element.Id}: {exception}");
            _notifications?.ShowError("JPRES", exception.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before detaching, so in-flight handlers and posted callbacks bail out.
        _disposed = true;
        Detach();
    }

    private sealed class Target
    {
        public required SceneElement Element { get; set; }
        public TransportCommand Desired { get; set; }
        /// <summary>
        /// The source that last received a command, as opposed to ObservedSource, the one whose
        /// transport events are subscribed.
        /// </summary>
        public IMediaControllable? AppliedSource { get; set; }
        public IMediaControllable? ObservedSource { get; set; }
        public IMediaTransport? Transport { get; set; }
        /// <summary>
        /// Stored so Unobserve can remove the exact delegate that was added.
        /// </summary>
        public Action? TransportChanged { get; set; }
    }

    private enum TransportCommand { Stop, Play, Pause }
}
