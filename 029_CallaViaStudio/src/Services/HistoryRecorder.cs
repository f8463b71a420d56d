/*
 * Records edits to scene elements and the project's pinned elements as undoable snapshot commands.
 * It listens to PropertyChanged on each tracked element and on its properties container, and keeps
 * a shadow snapshot of each element's last known state. On the first change, that shadow moves
 * into a pending change as the before state. A 500 ms one-shot timer, restarted by every later
 * change, posts the commit to the UI thread, where an after snapshot is compared with the before
 * and, if they differ, a MultiElementSnapshotCommand is added to the manager. Pending changes are
 * flushed when a manager command starts, and shadows are refreshed when it completes or fails.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

public sealed class HistoryRecorder : IHistoryRecorder
{
    /// <summary>
    /// OnPropertyChanged drops any event whose name is in this set, while an event with a null name
    /// (all properties changed) still starts a pending change.
    /// </summary>
    private static readonly FrozenSet<string> IgnoredPropertyNames = new HashSet<string>
    {
        // Points are handled by PointsPropertyChangedInfo.
        // Bounds is derived from points (computed) and stored for hit testing only.
        // Start/End handled by CommitTranslationEffect.
        // ContentVersion is tracked but should not trigger undo (it's internal state).
        // Properties is a structural identity change (Model3DProperties → Native), not undoable.
        "Points", "Bounds", "StartX", "StartY", "EndX", "EndY", "ContentVersion", "Properties"
    }.ToFrozenSet();

    /// <summary>
    /// A change is committed only after this long passes with no further change to the same
    /// element, so changes at 0, 300 and 700 ms yield one command at about 1200 ms.
    /// </summary>
    private const int DebounceMs = 500;

    /// <summary>
    /// Receives the recorded commands, and its start, finish and failure events drive flushing and
    /// shadow refresh.
    /// </summary>
    private readonly IUndoRedoManager _manager;
    private Project? _project;
    private Scene? _scene;

    /// <summary>
    /// Nesting depth of Suppress scopes; changes are ignored while it is above zero. It is changed
    /// with Interlocked and read with Volatile.Read.
    /// </summary>
    private int _suppressCount;
    /// <summary>
    /// True only while OnCommandStarting flushes, so CommitPending routes its command through
    /// ICommandBoundaryHistorySink when the manager implements it.
    /// </summary>
    private bool _isFlushingCommandBoundary;
    private bool _disposed;

    // Pending debounce entries: element → mutable pending change.
    // A change gesture can span multiple elements, such as a snap that also moves magnetized children.
    private readonly Dictionary<SceneElement, PendingChange> _pending = [];
    /// <summary>
    /// Guards _pending, _shadows and _propsToElement; snapshot capture and disposal are done
    /// outside it wherever the code allows.
    /// </summary>
    private readonly Lock _pendingLock = new();

    // Shadow copies for spotting untracked mutations after other commands/checkpoints.
    private readonly Dictionary<SceneElement, IElementSnapshot> _shadows = [];

    // Maps per‑property containers (e.g. CircleProperties) to their parent element,
    // so PropertyChanged on a container is recognised and translated.
    // Protected by _pendingLock.
    private readonly Dictionary<IElementProperties, SceneElement> _propsToElement = [];

    public HistoryRecorder(IUndoRedoManager manager)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));

        // Subscriptions last until Dispose; success and failure both go to OnCommandCompleted.
        _manager.CommandStarting += OnCommandStarting;
        _manager.CommandExecuted += OnCommandCompleted;
        _manager.CommandFailed += OnCommandCompleted;
    }

    /// <summary>
    /// Passing the current instance does nothing. Otherwise pending changes are flushed first so
    /// they commit against the current context, then the pinned-element subscriptions move to the
    /// new project.
    /// </summary>
    public void AttachProject(Project? project)
    {
        if (ReferenceEquals(_project, project))
        {
            return;
        }

        Flush();

        if (_project is not null)
        {
            _project.PinnedElementsChanged -= OnPinnedElementsChanged;

            foreach (var pinnedElement in _project.PinnedElements)
            {
                // An element that is also in the current scene stays subscribed, because the scene
                // still tracks it.
                if (_scene?.Elements.Contains(pinnedElement) != true)
                {
                    UnsubscribeElement(pinnedElement);
                }
            }
        }

        _project = project;

        if (_project is null)
        {
            return;
        }

        _project.PinnedElementsChanged += OnPinnedElementsChanged;

        foreach (var pinnedElement in _project.PinnedElements)
        {
            SubscribeElement(pinnedElement);
        }
    }

    /// <summary>
    /// There is no same-instance check, so attaching the current scene again resubscribes every
    /// element and recaptures its shadow from the current state.
    /// </summary>
    public void AttachScene(Scene? scene)
    {
        Flush();

        if (_scene is not null)
        {
            _scene.ElementsChanged -= OnSceneElementsChanged;

            foreach (var el in _scene.Elements)
            {
                // Pinned elements stay tracked through the project and keep their subscriptions.
                if (_project?.PinnedElements.Contains(el) != true)
                {
                    UnsubscribeElement(el);
                }
            }
        }

        _scene = scene;

        if (_scene is not null)
        {
            _scene.ElementsChanged += OnSceneElementsChanged;

            foreach (var el in _scene.Elements)
            {
                SubscribeElement(el);
            }
        }
    }

    /// <summary>
    /// Each returned scope decrements the count once on Dispose, so nested scopes stack and
    /// recording resumes only after all of them are disposed.
    /// </summary>
    public IDisposable Suppress()
    {
        Interlocked.Increment(ref _suppressCount);

        return new SuppressionScope(this);
    }

    /// <summary>
    /// Adopts the elements' current state as the baseline and drops their pending changes without
    /// recording them.
    /// </summary>
    public void RefreshShadows(IEnumerable<SceneElement> elements)
    {
        RefreshShadowsCore(elements, discardPending: true);
    }

    /// <summary>
    /// Capture runs outside the lock, so the tracked-or-pending test is repeated under the lock
    /// afterwards, and the fresh snapshot is discarded if the element lost both in between.
    /// Replaced shadows and discarded befores are disposed after the lock is released. With
    /// discardPending false, an element whose shadow has moved into a pending change is skipped, so
    /// that change stays intact.
    /// </summary>
    private void RefreshShadowsCore(IEnumerable<SceneElement> elements, bool discardPending)
    {
        if (elements is null) return;

        foreach (var el in elements)
        {
            if (el is null)
            {
                continue;
            }

            // Only elements that already have a shadow, or a pending change to discard, are
            // refreshed. Untracked elements are skipped, so no shadow is created for them.
            lock (_pendingLock)
            {
                if (!_shadows.ContainsKey(el) && !(discardPending && _pending.ContainsKey(el)))
                {
                    continue;
                }
            }

            var freshShadow = ElementSnapshot.Capture(el);
            IElementSnapshot? replacedShadow = null;
            PendingChange? discardedPending = null;

            lock (_pendingLock)
            {
                if (!_shadows.TryGetValue(el, out replacedShadow) &&
                    !(discardPending && _pending.ContainsKey(el)))
                {
                    freshShadow.Dispose();
                    continue;
                }

                _shadows[el] = freshShadow;

                if (discardPending && _pending.Remove(el, out discardedPending))
                {
                    discardedPending.StopTimer();
                }
            }

            discardedPending?.Before?.Dispose();
            discardedPending?.DisposeRelatedBefore();
            replacedShadow?.Dispose();
        }
    }

    /// <summary>
    /// Enqueueing the source first creates or extends its pending change and restarts its timer.
    /// Each related element gets a before snapshot taken now, not at the start of the gesture. The
    /// snapshot is added only if the change still exists and does not already include that element.
    /// Index i of RelatedElements matches index i of RelatedBefore.
    /// </summary>
    public void IncludeElementsInPendingChange(
        SceneElement source,
        IEnumerable<SceneElement> relatedElements)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(relatedElements);

        EnqueuePendingChange(source);

        foreach (var related in relatedElements)
        {
            if (related is null || ReferenceEquals(related, source))
            {
                continue;
            }

            lock (_pendingLock)
            {
                if (!_pending.TryGetValue(source, out var pending) ||
                    pending.RelatedElements.Contains(related))
                {
                    continue;
                }
            }

            // This is captured outside the lock, so the checks are repeated below: the pending
            // change may have been committed or removed in between.
            var related_before = ElementSnapshot.Capture(related);

            lock (_pendingLock)
            {
                if (!_pending.TryGetValue(source, out var pending) ||
                    pending.RelatedElements.Contains(related))
                {
                    related_before.Dispose();
                    continue;
                }

                pending.RelatedElements.Add(related);
                pending.RelatedBefore.Add(related_before);
            }
        }
    }

    /// <summary>
    /// Takes every pending change out under the lock and commits each one at once, ignoring its
    /// remaining debounce time. Its timer is stopped, and a callback already queued then fails the
    /// identity check in OnDebounceElapsed.
    /// </summary>
    public void Flush()
    {
        List<KeyValuePair<SceneElement, PendingChange>> snapshots;

        lock (_pendingLock)
        {
            snapshots = new List<KeyValuePair<SceneElement, PendingChange>>(_pending);
            _pending.Clear();
        }

        foreach (var kvp in snapshots)
        {
            kvp.Value.StopTimer();
            CommitPending(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Repeated calls do nothing. It unhooks from the manager so no more command events arrive,
    /// commits pending changes, detaches the scene and project (which unsubscribes their elements),
    /// then disposes the remaining shadows.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _manager.CommandStarting -= OnCommandStarting;
        _manager.CommandExecuted -= OnCommandCompleted;
        _manager.CommandFailed -= OnCommandCompleted;

        Flush();
        AttachScene(null);
        AttachProject(null);

        lock (_pendingLock)
        {
            foreach (var shadow in _shadows.Values)
            {
                shadow.Dispose();
            }

            _shadows.Clear();
            _propsToElement.Clear();
        }
    }

    /// <summary>
    /// Commits pending edits before a command runs. The finally block clears the boundary flag even
    /// if a commit throws.
    /// </summary>
    private void OnCommandStarting(object? sender, CommandExecutedEventArgs e)
    {
        _isFlushingCommandBoundary = true;
        try
        {
            Flush();
        }
        finally
        {
            _isFlushingCommandBoundary = false;
        }
    }

    /// <summary>
    /// Runs after both success and failure. A command implementing IAffectsSceneElements limits the
    /// refresh to its elements; otherwise every tracked element is refreshed. Pending changes are
    /// kept, and errors are logged instead of thrown.
    /// </summary>
    private void OnCommandCompleted(object? sender, CommandExecutedEventArgs e)
    {
        if (_scene is null && _project is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<SceneElement> affected = e.Command is IAffectsSceneElements typed
                ? typed.AffectedElements
                : GetTrackedElements();

            RefreshShadowsCore(affected, discardPending: false);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("HistoryRecorder.CommandCompletedRefresh", ex);
        }
    }

    private void OnSceneElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                foreach (var element in e.AffectedElements)
                {
                    SubscribeElement(element);
                }
                break;

            case SceneElementChangeType.Removed:
            case SceneElementChangeType.Cleared:
                foreach (var element in e.AffectedElements)
                {
                    // A removed element that is still pinned keeps its subscription.
                    if (!IsTrackedElement(element))
                    {
                        UnsubscribeElement(element);
                    }
                }
                break;

            // Drops shadowed elements that are no longer in the scene or pins, then resubscribes
            // every scene element, which recaptures each shadow.
            case SceneElementChangeType.Reordered:
                if (_scene is not null)
                {
                    var tracked = new HashSet<SceneElement>(GetTrackedElements());
                    List<SceneElement> stale;
                    lock (_pendingLock)
                    {
                        stale = _shadows.Keys
                            .Where(element => !tracked.Contains(element))
                            .ToList();
                    }
                    foreach (var element in stale)
                    {
                        UnsubscribeElement(element);
                    }

                    foreach (var element in _scene.Elements)
                    {
                        SubscribeElement(element);
                    }
                }
                break;

            case SceneElementChangeType.Reset:
            case SceneElementChangeType.PropertyChanged:
            case SceneElementChangeType.Launched:
                break;
        }
    }

    /// <summary>
    /// Mirrors OnSceneElementsChanged for the project's pinned list, except that Reordered
    /// resubscribes every tracked element, from the scene and the pins alike.
    /// </summary>
    private void OnPinnedElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                foreach (var element in e.AffectedElements)
                {
                    SubscribeElement(element);
                }
                break;

            case SceneElementChangeType.Removed:
            case SceneElementChangeType.Cleared:
                foreach (var element in e.AffectedElements)
                {
                    if (!IsTrackedElement(element))
                    {
                        UnsubscribeElement(element);
                    }
                }
                break;

            case SceneElementChangeType.Reordered:
                HashSet<SceneElement> tracked = new(GetTrackedElements());
                List<SceneElement> stale;
                lock (_pendingLock)
                {
                    stale = _shadows.Keys.Where(element => !tracked.Contains(element)).ToList();
                }
                foreach (var element in stale)
                {
                    UnsubscribeElement(element);
                }
                foreach (var element in tracked)
                {
                    SubscribeElement(element);
                }
                break;

            case SceneElementChangeType.Reset:
            case SceneElementChangeType.PropertyChanged:
            case SceneElementChangeType.Launched:
                break;
        }
    }

    private bool IsTrackedElement(SceneElement element)
    {
        return _scene?.Elements.Contains(element) == true ||
               _project?.PinnedElements.Contains(element) == true;
    }

    /// <summary>
    /// With no pins it returns the scene's own list. Otherwise it builds a new list of scene
    /// elements followed by pins not already present, e.g. scene [A,B] and pins [B,C] give [A,B,C].
    /// </summary>
    private IReadOnlyList<SceneElement> GetTrackedElements()
    {
        if (_project is null || _project.PinnedElements.Count == 0)
        {
            return _scene?.Elements ?? [];
        }

        var elements = new List<SceneElement>((_scene?.Elements.Count ?? 0) + _project.PinnedElements.Count);

        if (_scene is not null)
        {
            elements.AddRange(_scene.Elements);
        }

        foreach (var pinnedElement in _project.PinnedElements)
        {
            if (!elements.Contains(pinnedElement))
            {
                elements.Add(pinnedElement);
            }
        }

        return elements;
    }

    /// <summary>
    /// Elements without Properties are not tracked. Removing each handler before adding it keeps
    /// one handler per source on repeated calls. Each call recaptures the shadow from the current
    /// state, disposes the old shadow, and maps the container back to the element.
    /// </summary>
    private void SubscribeElement(SceneElement el)
    {
        if (el?.Properties is null)
        {
            return;
        }

        // Track both the specific properties container and the element itself
        // for backward compatibility (tests / legacy commands set el.PropertyChanged).
        el.Properties.PropertyChanged -= OnPropertyChanged;
        el.Properties.PropertyChanged += OnPropertyChanged;

        el.PropertyChanged -= OnPropertyChanged;
        el.PropertyChanged += OnPropertyChanged;

        var snapshot = ElementSnapshot.Capture(el);
        IElementSnapshot? previous = null;

        lock (_pendingLock)
        {
            _shadows.TryGetValue(el, out previous);
            _shadows[el] = snapshot;
            _propsToElement[el.Properties] = el;
        }

        previous?.Dispose();
    }

    /// <summary>
    /// Drops any pending change without committing it and disposes its snapshots and the shadow.
    /// </summary>
    private void UnsubscribeElement(SceneElement el)
    {
        if (el.Properties is not null)
        {
            el.Properties.PropertyChanged -= OnPropertyChanged;
        }

        el.PropertyChanged -= OnPropertyChanged;

        lock (_pendingLock)
        {
            if (_pending.TryGetValue(el, out var pending))
            {
                pending.StopTimer();
                pending.Before?.Dispose();
                pending.DisposeRelatedBefore();
                _pending.Remove(el);
            }

            if (_shadows.TryGetValue(el, out var shadow))
            {
                shadow.Dispose();
                _shadows.Remove(el);
            }

            if (el.Properties is not null)
            {
                _propsToElement.Remove(el.Properties);
            }
        }
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes raised while the manager executes a command are left to the shadow refresh in
        // OnCommandCompleted.
        if (Volatile.Read(in _suppressCount) > 0 || _manager.IsExecuting)
        {
            return;
        }

        // Only record changes on the UI thread.  Changes arriving from
        // background/MIDI threads (e.g. volume automation, transport state)
        // are transient and should not pollute undo history.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return;
        }

        if (sender is NativeModel3DProperties
            && NativeModel3DProperties.IsTransientNotification(e))
        {
            return;
        }

        var propertyName = e.PropertyName;
        if (propertyName is not null && IgnoredPropertyNames.Contains(propertyName))
        {
            return;
        }

        SceneElement? element = null;

        // Case 1: event on the element itself
        if (sender is SceneElement el)
        {
            element = el;
        }
        // Case 2: event on a per‑property container (e.g. StarProperties)
        else if (sender is IElementProperties props)
        {
            // Events from a container with no mapped element are dropped below.
            lock (_pendingLock)
            {
                _propsToElement.TryGetValue(props, out element);
            }
        }

        if (element is null)
        {
            return;
        }

        EnqueuePendingChange(element);
    }

    /// <summary>
    /// The first change of a burst moves the element's shadow into the pending change as Before,
    /// handing over ownership; an element without a shadow gets a fresh capture. Every call bumps
    /// Generation and replaces the timer, and the closure captures this call's pending, generation
    /// and timer, so only the latest timer can commit.
    /// </summary>
    private void EnqueuePendingChange(SceneElement element)
    {
        PendingChange pending;
        long generation;
        System.Timers.Timer timer;

        lock (_pendingLock)
        {
            if (!_pending.TryGetValue(element, out pending!))
            {
                IElementSnapshot before;
                if (_shadows.TryGetValue(element, out var shadow))
                {
                    before = shadow;
                    _shadows.Remove(element);
                }
                else
                {
                    before = ElementSnapshot.Capture(element);
                }

                pending = new PendingChange { Before = before };
                _pending[element] = pending;
            }

            pending.Generation++;
            pending.StopTimer();

            generation = pending.Generation;
            timer = new System.Timers.Timer(DebounceMs) { AutoReset = false };
            pending.Timer = timer;
            timer.Elapsed += (_, _) => OnDebounceElapsed(element, pending, generation, timer);
            timer.Start();
        }
    }

    /// <summary>
    /// Runs on a timer thread and posts to the UI thread. The commit goes ahead only if the entry
    /// is still the same object with the same generation and timer. After a later change, flush,
    /// refresh or unsubscribe, the callback only disposes the timer. If posting throws
    /// ObjectDisposedException, the timer is still disposed.
    /// </summary>
    private void OnDebounceElapsed(
        SceneElement element,
        PendingChange expected,
        long generation,
        System.Timers.Timer timer)
    {
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed)
                {
                    return;
                }

                PendingChange pending;
                lock (_pendingLock)
                {
                    if (!_pending.TryGetValue(element, out pending!) ||
                        !ReferenceEquals(pending, expected) ||
                        pending.Generation != generation ||
                        !ReferenceEquals(pending.Timer, timer))
                    {
                        timer.Dispose();
                        return;
                    }

                    // The entry is removed under the lock before CommitPending runs, as every
                    // caller of CommitPending does.
                    _pending.Remove(element);
                    pending.Timer = null;
                }

                timer.Dispose();
                CommitPending(element, pending);
            });
        }
        catch (ObjectDisposedException)
        {
            timer.Dispose();
        }
    }

    private void CommitPending(SceneElement element, PendingChange pending)
    {
        if (pending.Before is null)
        {
            return;
        }

        // Index 0 holds the primary element; related elements follow at the same indexes in the
        // element and snapshot arrays.
        var elements = new SceneElement[1 + pending.RelatedElements.Count];
        var before_snapshots = new IElementSnapshot[elements.Length];
        var after_snapshots = new IElementSnapshot[elements.Length];

        elements[0] = element;
        before_snapshots[0] = pending.Before;

        for (var i = 0; i < pending.RelatedElements.Count; i++)
        {
            elements[i + 1] = pending.RelatedElements[i];
            before_snapshots[i + 1] = pending.RelatedBefore[i];
        }

        var captured_count = 0;
        // If any capture throws, the partial after snapshots and every before snapshot are
        // disposed and the exception is rethrown, so the change is dropped.
        try
        {
            for (; captured_count < elements.Length; captured_count++)
            {
                after_snapshots[captured_count] = ElementSnapshot.Capture(elements[captured_count]);
            }
        }
        catch
        {
            for (var i = 0; i < captured_count; i++)
            {
                after_snapshots[i].Dispose();
            }

            pending.Before.Dispose();
            pending.DisposeRelatedBefore();
            throw;
        }

        pending.Timer?.Dispose();

        var changed = false;
        // A single differing element is enough to record the whole group.
        for (var i = 0; i < before_snapshots.Length; i++)
        {
            if (!before_snapshots[i].StateEquals(after_snapshots[i]))
            {
                changed = true;
                break;
            }
        }

        // Nothing changed, so the before snapshot becomes the shadow again, replacing any shadow
        // set in the meantime.
        if (!changed)
        {
            foreach (var snapshot in after_snapshots)
            {
                snapshot.Dispose();
            }

            pending.DisposeRelatedBefore();
            lock (_pendingLock)
            {
                if (_shadows.TryGetValue(element, out var old_shadow))
                {
                    old_shadow.Dispose();
                }
                _shadows[element] = pending.Before;
            }
            return;
        }

        var command = new MultiElementSnapshotCommand(
            _scene,
            elements,
            before_snapshots,
            after_snapshots,
            SceneElementChangeType.PropertyChanged,
            description: $"Изменить свойства ({element.Type})");
        // The clone keeps the shadow separate from the snapshots handed to the command, which is
        // disposed if the manager rejects it. Only the primary element's shadow is replaced here.
        var replacement_shadow = after_snapshots[0].Clone();

        // The boundary sink is used only during a flush triggered by OnCommandStarting.
        var added = _isFlushingCommandBoundary &&
                    _manager is ICommandBoundaryHistorySink boundarySink
            ? boundarySink.AddExecutedCommandAtBoundary(command)
            : _manager.AddExecutedCommand(command);

        if (!added)
        {
            command.Dispose();
        }

        lock (_pendingLock)
        {
            if (_shadows.TryGetValue(element, out var old_shadow))
            {
                old_shadow.Dispose();
            }

            _shadows[element] = replacement_shadow;
        }
    }

    /// <summary>
    /// Per-element pending state: Before is the owned baseline, Generation counts changes in the
    /// current burst, and RelatedElements and RelatedBefore are parallel lists.
    /// </summary>
    private sealed class PendingChange
    {
        public IElementSnapshot? Before;
        public System.Timers.Timer? Timer;
        public long Generation;
        public List<SceneElement> RelatedElements { get; } = [];
        public List<IElementSnapshot> RelatedBefore { get; } = [];

        public void StopTimer()
        {
            Timer?.Stop();
            Timer?.Dispose();
            Timer = null;
        }

        public void DisposeRelatedBefore()
        {
            foreach (var snapshot in RelatedBefore)
            {
                snapshot.Dispose();
            }
            RelatedBefore.Clear();
            RelatedElements.Clear();
        }
    }

    /// <summary>
    /// Disposing one scope twice decrements the count only once.
    /// </summary>
    private sealed class SuppressionScope : IDisposable
    {
        private readonly HistoryRecorder _recorder;
        private bool _disposed;

        public SuppressionScope(HistoryRecorder recorder)
        {
            _recorder = recorder;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Interlocked.Decrement(ref _recorder._suppressCount);
        }
    }
}
