using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Represents a CallaVia Studio project containing one or more slides.
/// </summary>
public class Project : INotifyPropertyChanged
{
    /// <summary>
    /// This field is only read or written through Interlocked, so the background saver can read it
    /// from another thread.
    /// </summary>
    private long _contentVersion;

    /// <summary>Depth of nested content-mutation scopes. Versions are
    /// bumped once when the outermost scope closes instead of per
    /// granular mutation, so high-frequency interactions don't spin
    /// the version counter.</summary>
    private int _contentMutationDepth;
    /// <summary>
    /// 1 while any bump inside the current mutation scope tree has been deferred. It is cleared
    /// when the outermost scope closes.
    /// </summary>
    private int _contentMutationChanged;
    /// <summary>
    /// 1 once any scope in the current tree was disposed without Commit. It is cleared when the
    /// outermost scope closes.
    /// </summary>
    private int _contentMutationRollbackRequested;

    /// <summary>The graph whose mutations (edge add/remove, node add/
    /// remove) are subscribed to feed <see cref="ContentVersion"/> —
    /// retargeted whenever <c>OutputGraph</c> changes.</summary>
    private OutputGraph? _versionSubscribedGraph;

    /// <summary>
    /// Set by observers of a slide publication or title change when content outside that
    /// operation's own edit changed.
    /// </summary>
    private bool _slidePublicationHasExternalChanges;
    /// <summary>
    /// The teleprompter text that the running publication assigns.
    /// OnProjectPropertyChangedForVersion uses it to tell the publication's own notification apart
    /// from an outside edit.
    /// </summary>
    private string? _slidePublicationTeleprompterText;

    /// <summary>
    /// Handle for one level of BeginContentMutation. Commit must come before Dispose. Dispose runs
    /// EndContentMutation exactly once.
    /// </summary>
    private sealed class ContentMutationScope : IProjectContentMutation, IDisposable
    {
        private Project _owner;
        private int _isCommitted;
        private int _isDisposed;

        public ContentMutationScope(Project owner)
        {
            _owner = owner;
        }

        public void Commit()
        {
            // Commit after Dispose throws: the scope's outcome has already been reported to the
            // owner.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
            Interlocked.Exchange(ref _isCommitted, 1);
        }

        public void Dispose()
        {
            // A repeated Dispose returns early, so the project's depth counter drops once per
            // scope.
            if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
                return;
            _owner.EndContentMutation(Volatile.Read(ref _isCommitted) != 0);
        }
    }

    /// <summary>
    /// One project's part of a slide batch. The batch calls it in this order: constructor, Begin,
    /// Publish, Validate, Commit. On failure it calls Restore and then PublishRollback. It always
    /// finishes with EndContent, Release and PublishCompletion, each one once.
    /// </summary>
    private sealed class SlideReplacementPublication
    {
        private readonly ProjectSlideReplacement _request;
        private readonly Project _owner;
        private readonly IDisposable _mutationBlock;
        private readonly Scene[] _replacement;
        private readonly Scene[] _previous;
        private readonly int _activeIndex;
        private readonly int _previousIndex;
        private readonly Scene? _previousScene;
        private readonly bool _slidesChanged;
        private readonly bool _routingChanged;
        private readonly string _previousTeleprompterText;
        private readonly bool _teleprompterChanged;
        private IProjectContentMutation? _mutation;
        private PriorSlideContentObservation? _priorContentObservation;
        private AudioRoutingState.ConfigurationChange? _routingChange;
        private bool _nestedMutation;
        private int _previousChanged;
        private int _previousRollback;
        private bool _published;
        private bool _committed;
        private long _generation;

        public SlideReplacementPublication(ProjectSlideReplacement request)
        {
            _request = request;
            _owner = request.Project;
            // The collection block is taken before anything is read, so the slide list cannot
            // change between the snapshot below and the publish. Every path that leaves the
            // constructor by a throw releases it in the catch. Otherwise Release releases it.
            _mutationBlock = _owner._slides.BlockMutations();
            try
            {
                ArgumentNullException.ThrowIfNull(request.Scenes, nameof(request));
                _replacement = new Scene[request.Scenes.Count];
                var ids = new HashSet<Guid>();
                var activeIndex = -1;
                for (var index = 0; index < _replacement.Length; index++)
                {
                    var scene = request.Scenes[index];
                    ArgumentNullException.ThrowIfNull(scene);
                    if (!ids.Add(scene.Metadata.Id))
                        throw new ArgumentException(
                            "Replacement slide IDs must be unique.", nameof(request));
                    _replacement[index] = scene;
                    if (scene.Metadata.Id == request.ActiveSceneId)
                        activeIndex = index;
                }
                // An empty replacement with a null active id selects index 0. CurrentScene then
                // reads as null, because 0 is not below a count of 0.
                if (_replacement.Length == 0 && request.ActiveSceneId is null)
                    activeIndex = 0;
                if (activeIndex < 0)
                    throw new ArgumentException(
                        "The active slide ID must belong to the replacement, or be " +
                        "null for an empty set.", nameof(request));
                _activeIndex = activeIndex;
                _previous = _owner._slides.ToArray();
                _previousIndex = _owner._currentSceneIndex;
                _previousScene = _owner.CurrentScene;
                // Slides count as unchanged only if the same scenes appear in the same order. An
                // index-only move still sets HasChanges, through the comparison below.
                _slidesChanged = !_previous.AsSpan().SequenceEqual(_replacement);
                _routingChanged = request.AudioRouting is not null &&
                    !ReferenceEquals(_owner.AudioRouting, request.AudioRouting);
                _previousTeleprompterText = _owner.TeleprompterText;
                _teleprompterChanged = request.TeleprompterText is not null &&
                    request.TeleprompterText != _previousTeleprompterText;
                HasChanges = _slidesChanged || _routingChanged || _teleprompterChanged ||
                    _activeIndex != _previousIndex;
            }
            catch
            {
                _mutationBlock.Dispose();
                throw;
            }
        }

        public bool HasChanges { get; }

        public void Begin()
        {
            // The enclosing scope's depth and flags are captured before this publication opens its
            // own scope, so EndContent can restore them.
            _nestedMutation = Volatile.Read(ref _owner._contentMutationDepth) > 0;
            _previousChanged = Volatile.Read(ref _owner._contentMutationChanged);
            _previousRollback = Volatile.Read(ref _owner._contentMutationRollbackRequested);
            _mutation = _owner.BeginContentMutation();
            // This is reset before observation starts. Only edits made during this publication set
            // it.
            _owner._slidePublicationHasExternalChanges = false;
            _owner._slidePublicationTeleprompterText = _request.TeleprompterText;
            _priorContentObservation = new PriorSlideContentObservation(
                _owner, _previous);
            if (HasChanges)
            {
                // A generation is assigned only to publications that carry changes. A value of 0
                // tells Release and PublishCompletion to do nothing.
                _generation = ++_owner.SlidePublicationGeneration;
                _owner.IsPublishingSlides = true;
            }
            if (_routingChanged)
                _routingChange = _owner.AudioRoutingState.BeginConfigurationChange(
                    _request.AudioRouting!);
        }

        public void Publish()
        {
            if (!HasChanges)
                return;
            _published = true;
            // The silent replace raises no collection events. Subscriptions are therefore resynced
            // by hand, and the version is bumped through the scope flag instead of
            // OnSlidesCollectionChangedForVersion.
            _owner._slides.ReplaceItemsSilently(_replacement);
            _owner._currentSceneIndex = _activeIndex;
            if (_teleprompterChanged)
                _owner._teleprompterText = _request.TeleprompterText!;
            _owner.ResyncSceneSubscriptions();
            _owner.ResyncElementSubscriptions();
            // A change of the active index alone is navigation, not content, so it does not mark
            // the scope as changed.
            if (_slidesChanged || _routingChanged || _teleprompterChanged)
                Interlocked.Exchange(ref _owner._contentMutationChanged, 1);

            // Publish only now that the complete slide set, active selection,
            // and undoable routing are visible, so observers never see an
            // intermediate state.
            if (_slidesChanged)
                _owner._slides.PublishReset();
            // Navigation is also raised when the index stays the same but a different scene
            // instance now sits at it.
            _owner.PublishSlideSelection(_previousIndex,
                !ReferenceEquals(_previousScene, _owner.CurrentScene));
            if (_routingChanged)
                _owner.OnPropertyChanged(nameof(AudioRouting));
            if (_teleprompterChanged)
                _owner.OnPropertyChanged(nameof(TeleprompterText));
        }

        public void Validate()
        {
            _request.ValidateBeforeCommit?.Invoke(
                _owner._slidePublicationHasExternalChanges);
        }

        public void Commit()
        {
            _routingChange?.Commit();
            _mutation!.Commit();
            _committed = true;
        }

        public void Restore(List<Exception> errors)
        {
            // A null mutation means Begin never ran, for example when a later publication's
            // constructor threw. There is nothing to undo.
            if (_mutation is null)
                return;
            try { _routingChange?.Restore(); }
            catch (Exception exception) { errors.Add(exception); }
            // Routing is restored even when the slides were never published, because Begin already
            // started the routing change.
            if (!_published)
                return;
            try
            {
                _owner._slides.ReplaceItemsSilently(_previous);
                _owner._currentSceneIndex = _previousIndex;
                if (_teleprompterChanged)
                {
                    // The previous text is put back only if the value is still the one this
                    // publication wrote. A value an observer assigned in the meantime is kept.
                    if (_owner._teleprompterText == _request.TeleprompterText)
                        _owner._teleprompterText = _previousTeleprompterText;
                    // The expected text is updated to whatever value is now current. The rollback
                    // notification for TeleprompterText is then filtered by
                    // OnProjectPropertyChangedForVersion and not counted again.
                    _owner._slidePublicationTeleprompterText = _owner._teleprompterText;
                }
                _owner.ResyncSceneSubscriptions();
                _owner.ResyncElementSubscriptions();
            }
            catch (Exception exception) { errors.Add(exception); }
        }

        public void PublishRollback(List<Exception> errors)
        {
            if (!_published)
                return;
            // Republish the restored state; observer failures are collected
            // rather than interrupting the remaining notifications.
            if (_slidesChanged)
                _owner._slides.PublishRollbackReset(errors);
            // Here the navigation runs from the published active index back to the restored index,
            // so _activeIndex becomes the event's PreviousIndex.
            _owner.PublishRollbackSelection(_activeIndex, errors);
            if (_routingChange is not null)
                _owner.PublishRollbackProperty(nameof(AudioRouting), errors);
            if (_teleprompterChanged)
                _owner.PublishRollbackProperty(nameof(TeleprompterText), errors);
        }

        public void EndContent()
        {
            _owner._slidePublicationTeleprompterText = null;
            _priorContentObservation?.Dispose();
            _priorContentObservation = null;
            if (_mutation is null)
                return;
            try
            {
                // Observers may have edited the prior slides during a publication that then
                // failed. Committing the scope keeps those edits counted, so autosave still
                // flushes them.
                if (!_committed && _owner._slidePublicationHasExternalChanges)
                    _mutation.Commit();
                _mutation.Dispose();
            }
            catch (Exception exception) when (
                _committed || _owner._slidePublicationHasExternalChanges)
            {
                // The publication itself is complete and observable. A version
                // notification failure must not be reported as a failed commit.
                Trace.TraceError(
                    "[Project] Committed slide replacement " +
                    "ContentVersionChanged notification failed: {0}",
                    exception);
            }
            finally
            {
                // Disposing an uncommitted nested scope has just set the rollback flag of the
                // enclosing scope. Putting back the flags captured in Begin keeps a failed
                // publication from cancelling the outer scope's own version step. The exception is
                // when observers changed content meanwhile: that change stays marked.
                if (!_committed && _nestedMutation)
                {
                    Interlocked.Exchange(ref _owner._contentMutationChanged,
                        _owner._slidePublicationHasExternalChanges
                            ? 1 : _previousChanged);
                    Interlocked.Exchange(
                        ref _owner._contentMutationRollbackRequested,
                        _previousRollback);
                }
            }
        }

        public void Release()
        {
            // The collection block is released in finally, so a failing routing dispose cannot
            // leave the project permanently blocked.
            try { _routingChange?.Dispose(); }
            finally
            {
                if (_generation != 0)
                    _owner.IsPublishingSlides = false;
                _mutationBlock.Dispose();
            }
        }

        public void PublishCompletion()
        {
            if (_generation != 0)
                _owner.PublishSlidesPublicationCompleted(
                    new SlidePublicationCompletedEvent(_generation, _committed));
        }
    }

    /// <summary>
    /// Watches the slides being replaced while a publication is in flight. Any edit to them counts
    /// as an external change that has to stay counted even if the publication rolls back.
    /// </summary>
    private sealed class PriorSlideContentObservation : IDisposable
    {
        private readonly Project _owner;
        private readonly Scene[] _scenes;
        private readonly SceneMetadata[] _metadata;
        private readonly SceneElement[] _elements;

        public PriorSlideContentObservation(Project owner, Scene[] scenes)
        {
            _owner = owner;
            _scenes = scenes;
            // Scenes may share metadata or element instances. Distinct makes sure each one is
            // subscribed once and unsubscribed once.
            _metadata = scenes.Select(scene => scene.Metadata).Distinct().ToArray();
            _elements = scenes.SelectMany(scene => scene.Elements).Distinct().ToArray();
            foreach (var scene in _scenes)
            {
                scene.PropertyChanged += OnPropertyChanged;
                scene.ElementsChanged += OnElementsChanged;
                scene.AnimationStore.ScheduleInvalidated += OnChanged;
            }
            foreach (var metadata in _metadata)
                metadata.PropertyChanged += OnPropertyChanged;
            foreach (var element in _elements)
                element.ElementChanged += OnElementChanged;
        }

        private void OnPropertyChanged(object? sender,
            PropertyChangedEventArgs? args) => OnChanged();

        private void OnElementsChanged(object? sender,
            SceneElementChangedEventArgs args) => OnChanged();

        private void OnElementChanged(SceneElement element, string property) =>
            OnChanged();

        private void OnChanged()
        {
            _owner._slidePublicationHasExternalChanges = true;
            Interlocked.Exchange(ref _owner._contentMutationChanged, 1);
        }

        public void Dispose()
        {
            foreach (var scene in _scenes)
            {
                scene.PropertyChanged -= OnPropertyChanged;
                scene.ElementsChanged -= OnElementsChanged;
                scene.AnimationStore.ScheduleInvalidated -= OnChanged;
            }
            foreach (var metadata in _metadata)
                metadata.PropertyChanged -= OnPropertyChanged;
            foreach (var element in _elements)
                element.ElementChanged -= OnElementChanged;
        }
    }

    /// <summary>
    /// Structural version of the presentation content. Increments every time
    /// anything serialised into the .vlsp bundle could have changed — slide or
    /// pinned-element collections, per-slide data, element property trees,
    /// and the output graph (nodes / edges / parameters). A background
    /// saver records the value that was flushed and can skip a redundant
    /// write if the project went idle in the meantime.
    ///
    /// Reading <see cref="ContentVersion"/> also performs a lightweight
    /// metadata signature check. That covers edits that update slide
    /// metadata without touching a notifying property, so autosave still
    /// notices them.
    /// </summary>
    public long ContentVersion
    {
        get
        {
            // Inside a mutation scope the counter only advances when the
            // scope closes (EndContentMutation), so the snapshot being
            // serialised right now is stable enough for the caller.
            if (Volatile.Read(ref _contentMutationDepth) > 0)
                return Interlocked.Read(ref _contentVersion);

            // Outside a scope, reading the version can itself advance it and raise
            // ContentVersionChanged on the calling thread.
            if (MetadataChangedSinceLastCheck())
            {
                Interlocked.Increment(ref _contentVersion);
                ContentVersionChanged?.Invoke(this, EventArgs.Empty);
            }

            return Interlocked.Read(ref _contentVersion);
        }
    }

    /// <summary>
    /// Raised whenever <see cref="ContentVersion"/> advances. Lets a
    /// background saver wake up and flush the change.
    /// </summary>
    public event EventHandler? ContentVersionChanged;

    /// <summary>
    /// Increment <see cref="ContentVersion"/> manually for changes that
    /// don't pass through INotifyPropertyChanged — e.g. mutating an
    /// animation's EasingParameters IDictionary or EasingControlPoints
    /// list in place. Safe to call from any thread that's happy to share
    /// a volatile counter with the background saver: the write fence inside
    /// Interlocked.Increment makes the mutation visible.
    /// </summary>
    public void BumpContentVersion()
    {
        // A blocked collection means a slide publication or title change is in flight. Any bump
        // arriving now comes from outside that operation and is flagged, so the operation commits
        // its scope even when it fails.
        if (_slides.IsMutationBlocked)
            _slidePublicationHasExternalChanges = true;

        // Inside a mutation scope the bump is deferred: an interaction
        // that commits N incremental changes produces exactly one
        // version step (and one save enqueue) instead of N.
        if (Volatile.Read(ref _contentMutationDepth) > 0)
        {
            Interlocked.Exchange(ref _contentMutationChanged, 1);
            return;
        }

        Interlocked.Increment(ref _contentVersion);
        ContentVersionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens a structural-mutation scope: every <see cref="ContentVersion"/>
    /// bump inside the scope is coalesced into a single version step when
    /// the outermost scope closes. Reads of ContentVersion inside the scope
    /// return the pre-scope value (the snapshot being captured is
    /// self-consistent). Nested scopes are counted — only the outermost
    /// one publishes. A scope disposed without commit does not advance
    /// the version.
    /// </summary>
    public IProjectContentMutation BeginContentMutation()
    {
        // Depth rises before the scope exists. Every returned scope must be disposed, or the
        // version stays frozen at its pre-scope value.
        Interlocked.Increment(ref _contentMutationDepth);
        return new ContentMutationScope(this);
    }

    private void EndContentMutation(bool committed)
    {
        // Any scope disposed without Commit, at any depth, marks the whole outermost scope as
        // rolled back. No version step is published for it, even if other nested scopes committed.
        if (!committed)
            Interlocked.Exchange(ref _contentMutationRollbackRequested, 1);

        var depth = Interlocked.Decrement(ref _contentMutationDepth);
        // Underflow is reset to 0 before throwing, so the counter stays usable afterwards.
        if (depth < 0)
        {
            Interlocked.Exchange(ref _contentMutationDepth, 0);
            throw new InvalidOperationException(
                "Project content mutation scope was disposed more than once.");
        }

        if (depth != 0)
            return;

        // Both flags are cleared together at the outermost close, whatever the outcome, so the
        // next scope starts clean.
        var changed = Interlocked.Exchange(ref _contentMutationChanged, 0) != 0;
        var rollbackRequested = Interlocked.Exchange(
            ref _contentMutationRollbackRequested, 0) != 0;

        // The structural scope is the single owner of the snapshot baseline.
        // Publish the fingerprint of the settled graph before a faulting
        // handler can observe this method; its exception then cannot leave a
        // stale baseline to force another version bump for the same content.
        // A failed fingerprint computation fails closed: the next reader bumps.
        try
        {
            // The fingerprint baseline is refreshed on every outermost close, including rollbacks.
            // The next ContentVersion read therefore does not count metadata edits that this scope
            // already covered, or deliberately dropped, a second time.
            Volatile.Write(
                ref _metadataFingerprint,
                ComputeMetadataFingerprint());
        }
        catch
        {
            // -1 never equals a computed fingerprint, so the next ContentVersion read always
            // reports a change.
            Volatile.Write(ref _metadataFingerprint, -1);
        }

        // A scope that was not committed (or a nested one that was rolled
        // back) does not advance the saver's revision.
        if (!changed || rollbackRequested)
            return;

        Interlocked.Increment(ref _contentVersion);
        ContentVersionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Version hook for the project's own property notifications. Navigation-only properties and
    /// changes already counted by a publication are skipped.
    /// </summary>
    private void OnProjectPropertyChangedForVersion(object? sender, PropertyChangedEventArgs e)
    {
        // Audio-routing notifications raised during a blocked slide
        // publication are already counted by that publication.
        if (string.Equals(e.PropertyName, nameof(AudioRouting), StringComparison.Ordinal)
            && _slides.IsMutationBlocked)
            return;

        // A teleprompter change caused by slide publication is not independent
        // project content; it has already been counted by the publication
        // path. Ignore only that exact internal assignment.
        if (e.PropertyName == nameof(TeleprompterText)
            && _slides.IsMutationBlocked
            && _slidePublicationTeleprompterText is { } publicationTeleprompterText
            && _teleprompterText == publicationTeleprompterText)
        {
            return;
        }

        // Retarget the graph-structure subscription whenever the
        // OutputGraph *reference* changes.
        if (string.Equals(e.PropertyName, nameof(OutputGraph), StringComparison.Ordinal))
            SubscribeGraph(_outputGraph);

        // Slide navigation/selection notifications are not content changes.
        if (e.PropertyName is nameof(CurrentSceneIndex) or nameof(CurrentScene)
            or nameof(CurrentSlideDisplay)
            or nameof(HasNextSlide) or nameof(HasPreviousSlide))
            return;

        BumpContentVersion();
    }

    /// <summary>
    /// Slide *instances* joining or leaving the presentation change serialised
    /// content. Scene and element subscriptions are recomputed because scene
    /// instances can come and go with the collection. While a slide
    /// publication holds the collection, that publication counts the change
    /// itself.
    /// </summary>
    private void OnSlidesCollectionChangedForVersion(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Subscriptions are resynced even while a publication blocks the collection, so newly
        // hosted scenes and elements are hooked right away.
        ResyncSceneSubscriptions();
        ResyncElementSubscriptions();
        // Bundled publication bumps explicitly; starting or finishing it must
        // not, by itself, make a clean project appear modified.
        if (!_slides.IsMutationBlocked)
            BumpContentVersion();
    }

    private void OnPinnedCollectionChangedForVersion(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ResyncElementSubscriptions();
        BumpContentVersion();
    }

    /// <summary>
    /// Element-level structural edits (add/remove/reorder/layer) raised through
    /// Scene.ElementsChanged. Subscribes added elements so their
    /// ElementChanged hooks pick up subsequent edits without an explicit
    /// BumpContentVersion from the mutation site.
    /// </summary>
    private void OnSceneElementsChangedForVersion(object? sender,
        SceneElementChangedEventArgs e)
    {
        // Additions only need the new elements hooked. Removals, moves and the other change kinds
        // need a full resync to drop stale hooks.
        if (e.ChangeType == SceneElementChangeType.Added)
        {
            foreach (var element in e.AffectedElements)
                SubscribeElement(element);
            BumpContentVersion();
        }
        else
        {
            ResyncElementSubscriptions();
            BumpContentVersion();
        }
    }

    /// <summary>
    /// Any observable scene property edit counts as a content change, so
    /// SetProperty sites don't have to call BumpContentVersion themselves.
    /// </summary>
    private void OnScenePropertyChangedForVersion(object? sender, PropertyChangedEventArgs? e)
    {
        BumpContentVersion();
    }

    /// <summary>
    /// Element property edits raised through SceneElement.ElementChanged.
    /// </summary>
    private void OnElementChangedForVersion(SceneElement element, string property)
    {
        // A published media source is the current session's, not saved content.
        if (property == nameof(SceneElement.MediaSource))
            return;
        BumpContentVersion();
    }

    /// <summary>
    /// Slide animation-schedule changes raised through the scene's animation
    /// store, so animation edits that don't touch any observable slide
    /// property are still counted.
    /// </summary>
    private void OnSceneAnimationsInvalidatedForVersion() => BumpContentVersion();

    /// <summary>
    /// Output-graph structure edits bump the domain version directly.
    /// </summary>
    private void OnGraphChangedForVersion() => BumpContentVersion();

    /// <summary>
    /// Per-node parameter edits inside the graph, forwarded by the
    /// OutputGraph so they reach the ContentVersion chokepoint.
    /// </summary>
    private void OnGraphNodeChangedForVersion(OutputNode node) => BumpContentVersion();

    /// <summary>
    /// Retargets the graph-structure subscription (replaced snapshot /
    /// deserialised instance). Idempotent.
    /// </summary>
    private void SubscribeGraph(OutputGraph? graph)
    {
        // Repeated calls for the same graph change nothing, so the OutputGraph notification can
        // retarget every time without stacking handlers.
        if (ReferenceEquals(_versionSubscribedGraph, graph))
            return;

        if (_versionSubscribedGraph is not null)
        {
            _versionSubscribedGraph.GraphChanged -= OnGraphChangedForVersion;
            _versionSubscribedGraph.NodeChanged -= OnGraphNodeChangedForVersion;
        }

        _versionSubscribedGraph = graph;
        if (graph is not null)
        {
            graph.GraphChanged += OnGraphChangedForVersion;
            graph.NodeChanged += OnGraphNodeChangedForVersion;
        }
    }

    /// <summary>
    /// Reference equality keeps each element instance tracked on its own, even if the element type
    /// overrides Equals.
    /// </summary>
    private readonly HashSet<SceneElement> _versionSubscribedElements = new(ReferenceEqualityComparer.Instance);

    // Reused scratch collections for ResyncElementSubscriptions.
    private readonly List<SceneElement> _versionResyncScratch = new();
    private readonly HashSet<SceneElement> _versionAliveScratch = new(ReferenceEqualityComparer.Instance);

    private void SubscribeElement(SceneElement element)
    {
        if (element is null) return;
        if (_versionSubscribedElements.Add(element))
            element.ElementChanged += OnElementChangedForVersion;
    }

    private readonly HashSet<Scene> _versionSubscribedScenes = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Every scene hook is dropped and rebuilt from the current slides. A scene that appears twice
    /// in the list is subscribed only once.
    /// </summary>
    private void ResyncSceneSubscriptions()
    {
        foreach (var scene in _versionSubscribedScenes)
        {
            scene.ElementsChanged -= OnSceneElementsChangedForVersion;
            scene.PropertyChanged -= OnScenePropertyChangedForVersion;
            scene.AnimationStore.ScheduleInvalidated -= OnSceneAnimationsInvalidatedForVersion;
        }
        _versionSubscribedScenes.Clear();
        foreach (var scene in _slides)
        {
            if (_versionSubscribedScenes.Add(scene))
            {
                scene.ElementsChanged += OnSceneElementsChangedForVersion;
                scene.PropertyChanged += OnScenePropertyChangedForVersion;
                scene.AnimationStore.ScheduleInvalidated += OnSceneAnimationsInvalidatedForVersion;
            }
        }
    }

    private void ResyncElementSubscriptions()
    {
        // Drop element-changed hooks for anything no longer hosted.
        _versionAliveScratch.Clear();
        foreach (var scene in _slides)
            foreach (var element in scene.Elements)
                _versionAliveScratch.Add(element);
        foreach (var element in _pinnedElements)
            _versionAliveScratch.Add(element);

        _versionResyncScratch.Clear();
        foreach (var element in _versionSubscribedElements)
            if (!_versionAliveScratch.Contains(element))
                _versionResyncScratch.Add(element);
        // Stale hooks are gathered first and removed in a second pass, because the subscribed set
        // cannot change while it is being enumerated.
        foreach (var element in _versionResyncScratch)
        {
            element.ElementChanged -= OnElementChangedForVersion;
            _versionSubscribedElements.Remove(element);
        }

        // Always (re)subscribe the currently-alive set. SubscribeElement
        // is idempotent (the field is a HashSet), so elements added via
        // a path that bypasses OnElementsChanged (e.g. direct collection
        // mutation in serializers / templates) are still hooked as soon
        // as the next ReplaceSlides / collection-changed fires.
        foreach (var element in _versionAliveScratch)
            SubscribeElement(element);
    }

    /// <summary>
    /// Last observed metadata fingerprint; -1 forces the next check to
    /// report a change.
    /// </summary>
    private long _metadataFingerprint;

    /// <summary>
    /// Compares against the stored baseline and replaces it. Calling this twice in a row reports a
    /// given change only once.
    /// </summary>
    private bool MetadataChangedSinceLastCheck()
    {
        long current;
        try
        {
            current = ComputeMetadataFingerprint();
        }
        catch (Exception)
        {
            // A partially-loaded project can throw mid-enumeration; treat
            // that as "changed" so the saver still flushes the snapshot it
            // has, even if we couldn't compute a stable fingerprint.
            Volatile.Write(ref _metadataFingerprint, -1);
            return true;
        }

        var previous = Volatile.Read(ref _metadataFingerprint);
        if (current == previous)
            return false;

        Volatile.Write(ref _metadataFingerprint, current);
        return true;
    }

    /// <summary>
    /// When titleOverrideMetadata is given, its title is replaced by titleOverride, or by the empty
    /// string if that is null. This lets a caller fingerprint the slides as if that one title were
    /// unchanged.
    /// </summary>
    private long ComputeMetadataFingerprint(
        SceneMetadata? titleOverrideMetadata = null,
        string? titleOverride = null)
    {
        // Cheap 64-bit FNV-1a over the slide metadata. Collisions across
        // distinct content are theoretically possible but an autosave
        // probe doesn't need cryptographic strength.
        static long Mix(long hash, int value) => (hash ^ value) * unchecked(1099511628211L);

        var hash = unchecked((long)14695981039346656037UL);
        // The slide count is mixed in first. Adding or removing a slide that has null metadata
        // therefore still changes the hash.
        hash = Mix(hash, _slides.Count);
        for (var i = 0; i < _slides.Count; i++)
        {
            var metadata = _slides[i].Metadata;
            if (metadata is null)
            {
                hash = Mix(hash, 0);
                continue;
            }

            hash = Mix(hash, metadata.Id.GetHashCode());
            hash = Mix(hash, StringComparer.Ordinal.GetHashCode(
                ReferenceEquals(metadata, titleOverrideMetadata)
                    ? titleOverride ?? string.Empty
                    : metadata.Title ?? string.Empty));
            hash = Mix(hash, StringComparer.Ordinal.GetHashCode(metadata.TeleprompterText ?? string.Empty));
            hash = Mix(hash, metadata.BackgroundColor?.GetHashCode() ?? 0);
            hash = Mix(hash, metadata.Transition?.GetHashCode() ?? 0);
            hash = Mix(hash, metadata.Speaker?.GetHashCode() ?? 0);
            hash = Mix(hash, metadata.Size.GetHashCode());
            hash = Mix(hash, metadata.BackgroundResource?.GetHashCode() ?? 0);
        }

        // -1 is reserved for the "unknown" baseline, so a real fingerprint
        // never equals it.
        return hash == -1
            ? 0
            : hash;
    }

    /// <summary>
    /// Sets one slide title as a single validated content change. Returns
    /// false when the title is already equal.
    /// </summary>
    public bool SetSceneTitle(Scene scene, string title,
        Action<bool>? validateBeforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(title);

        // Block structural slide mutations while the title is published
        // and validated.
        using var mutationBlock = _slides.BlockMutations();
        // Membership is checked while the block is held, so the scene cannot be removed between
        // the check and the publish.
        if (!_slides.Contains(scene))
        {
            throw new ArgumentException(
                "The scene must belong to this project.", nameof(scene));
        }

        var metadata = scene.Metadata;
        var previous = metadata.Title;
        if (string.Equals(previous, title, StringComparison.Ordinal))
            return false;

        // This baseline is computed as if the title were still the old one. Recomputing it later
        // with the same override ignores this method's own title edit and exposes only other
        // metadata changes.
        var previousMetadata = ComputeMetadataFingerprint(metadata, previous);
        // Remember the enclosing scope's state so a failed change can
        // restore it.
        var nestedMutation = Volatile.Read(ref _contentMutationDepth) > 0;
        var previousChanged = Volatile.Read(ref _contentMutationChanged);
        var previousRollback = Volatile.Read(ref _contentMutationRollbackRequested);
        var mutation = BeginContentMutation();
        _slidePublicationHasExternalChanges = false;
        var committed = false;

        // An external change is recorded when any of these holds: the scene's metadata instance
        // was replaced, the title differs from the value expected at this point, or any other
        // fingerprinted metadata field moved.
        void CaptureExternalChanges(string expectedTitle)
        {
            if (!ReferenceEquals(scene.Metadata, metadata) ||
                !string.Equals(metadata.Title, expectedTitle,
                    StringComparison.Ordinal) ||
                ComputeMetadataFingerprint(metadata, previous) != previousMetadata)
            {
                _slidePublicationHasExternalChanges = true;
            }
        }

        try
        {
            // Only the metadata-owned Title is changed here.
            metadata.Title = title;

            CaptureExternalChanges(title);
            validateBeforeCommit?.Invoke(_slidePublicationHasExternalChanges);
            // The validator or its observers may have rewritten the title. Committing is allowed
            // only while the metadata and title are still exactly what this call set.
            if (!ReferenceEquals(scene.Metadata, metadata) ||
                !string.Equals(metadata.Title, title, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The slide title changed during publication.");
            }

            // Mark the scope as changed so closing it advances the version once.
            Interlocked.Exchange(ref _contentMutationChanged, 1);
            mutation.Commit();
            committed = true;
        }
        catch (Exception publishException)
        {
            var errors = new List<Exception> { publishException };
            // External changes are sampled twice: against the new title before the restore, and
            // against the old title after it. Edits made by restore observers are therefore caught
            // too.
            CaptureExternalChanges(title);
            metadata.RestoreTitleAfterFailedPublication(title, previous, errors);
            CaptureExternalChanges(previous);
            // If observers changed content during the failed attempt, commit
            // the scope so that content is still counted.
            if (_slidePublicationHasExternalChanges)
            {
                Interlocked.Exchange(ref _contentMutationChanged, 1);
                mutation.Commit();
            }
            // If rollback observers also threw, all the errors are surfaced together, with the
            // original publish failure first.
            if (errors.Count > 1)
            {
                throw new AggregateException(
                    "Slide title publication failed; rollback notifications also " +
                    "failed.", errors);
            }
            throw;
        }
        finally
        {
            try
            {
                mutation.Dispose();
            }
            catch (Exception exception) when (committed ||
                _slidePublicationHasExternalChanges)
            {
                // The change itself is complete; a failing version
                // notification is logged rather than reported as a failed
                // publication.
                Trace.TraceError(
                    "[Project] Committed title change ContentVersionChanged " +
                    "notification failed: {0}", exception);
            }
            finally
            {
                // This mirrors SlideReplacementPublication.EndContent. It restores the enclosing
                // scope's flags so a failed title change does not cancel the outer scope's version
                // step.
                if (!committed && nestedMutation)
                {
                    Interlocked.Exchange(
                        ref _contentMutationChanged,
                        _slidePublicationHasExternalChanges ? 1 : previousChanged);
                    Interlocked.Exchange(
                        ref _contentMutationRollbackRequested, previousRollback);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// True while a slide publication that carries changes is in progress.
    /// </summary>
    public bool IsPublishingSlides { get; private set; }

    /// <summary>
    /// Increments for every slide publication that carries changes.
    /// </summary>
    public long SlidePublicationGeneration { get; private set; }

    /// <summary>
    /// Raised once after a slide publication with changes finishes, whether
    /// committed or rolled back.
    /// </summary>
    public event EventHandler<SlidePublicationCompletedEvent>? SlidesPublicationCompleted;

    /// <summary>
    /// Atomically replaces the presentation's slide collection and active
    /// slide (and optionally its audio routing), validating before commit
    /// and rolling back on failure.
    /// </summary>
    /// <returns>
    /// True when the slide set, active selection, routing or teleprompter text
    /// changed. False means a completely unchanged replacement.
    /// </returns>
    public bool ReplaceSlides(
        IReadOnlyList<Scene> scenes,
        Guid? activeSceneId,
        AudioRoutingConfiguration? audioRouting = null,
        Action<bool>? validateBeforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        // A single replacement runs as a one-item batch, so it gets the same validation, commit
        // and rollback rules.
        return ReplaceSlidesBatch(new[]
        {
            new ProjectSlideReplacement(this, scenes, activeSceneId,
                audioRouting, validateBeforeCommit, null),
        });
    }

    /// <summary>
    /// Publishes multiple projects as one operation: every replacement
    /// publishes, then every one validates, then <paramref name="beforeCommit"/>
    /// runs, then every one commits. Any failure restores every project and
    /// republishes the restored state. Unchanged projects produce neither
    /// mutations nor notifications.
    /// </summary>
    public static bool ReplaceSlidesBatch(
        IReadOnlyList<ProjectSlideReplacement> replacements,
        Action? beforeCommit = null)
    {
        ArgumentNullException.ThrowIfNull(replacements);
        // Each project may appear only once. Two publications over the same project would each
        // hold a block and restore the other's snapshot.
        var projects = new HashSet<Project>(ReferenceEqualityComparer.Instance);
        foreach (var replacement in replacements)
        {
            ArgumentNullException.ThrowIfNull(replacement);
            ArgumentNullException.ThrowIfNull(replacement.Project);
            if (!projects.Add(replacement.Project))
                throw new ArgumentException(
                    "A project can occur only once in a slide batch.", nameof(replacements));
        }

        var publications = new List<SlideReplacementPublication>(replacements.Count);
        Exception? forwardException = null;
        try
        {
            // If a constructor throws partway through, the publications already built are released
            // in finally. The failing one released its own block before throwing.
            foreach (var replacement in replacements)
                publications.Add(new SlideReplacementPublication(replacement!));
            // A batch with no changes returns false without opening scopes or raising
            // notifications. The finally block still releases the collection blocks.
            if (!publications.Any(publication => publication.HasChanges))
                return false;

            foreach (var publication in publications)
                publication.Begin();
            foreach (var publication in publications)
                publication.Publish();
            foreach (var publication in publications)
                publication.Validate();
            beforeCommit?.Invoke();
            foreach (var publication in publications)
                publication.Commit();
            return true;
        }
        catch (Exception exception)
        {
            var errors = new List<Exception> { exception };
            foreach (var publication in publications)
                publication.Restore(errors);
            foreach (var publication in publications)
                publication.PublishRollback(errors);
            if (errors.Count > 1)
            {
                forwardException = new AggregateException(
                    "Slide batch publication failed; rollback notifications also failed.",
                    errors);
                throw forwardException;
            }
            // forwardException lets the finally block place the original failure ahead of any
            // cleanup errors.
            forwardException = exception;
            throw;
        }
        finally
        {
            List<Exception>? cleanupErrors = null;
            // Content scopes close and raise their version events while the collections are still
            // blocked. Blocks are released only after every scope has closed.
            foreach (var publication in publications)
            {
                try { publication.EndContent(); }
                catch (Exception exception)
                {
                    (cleanupErrors ??= new()).Add(exception);
                }
            }
            foreach (var publication in publications)
            {
                try { publication.Release(); }
                catch (Exception exception)
                {
                    (cleanupErrors ??= new()).Add(exception);
                }
            }
            // Completion handlers run only after every block is released, so they may mutate the
            // slides again.
            foreach (var publication in publications)
                publication.PublishCompletion();
            if (cleanupErrors is not null)
            {
                // Runtime cleanup faults are reported after publication and
                // rollback notifications have been delivered rather than
                // escaping while an owned content scope is still faulting.
                if (forwardException is not null)
                    cleanupErrors.Insert(0, forwardException);
                throw new AggregateException(
                    "Slide batch publication cleanup failed.", cleanupErrors);
            }
        }
    }

    private void PublishSlidesPublicationCompleted(
        SlidePublicationCompletedEvent outcome)
    {
        // Each completion handler runs on its own. One failing handler is logged and does not stop
        // the others.
        foreach (var handler in SlidesPublicationCompleted?.GetInvocationList()
            ?? Array.Empty<Delegate>())
        {
            try { ((EventHandler<SlidePublicationCompletedEvent>)handler)(this, outcome); }
            catch (Exception exception)
            {
                Trace.TraceError(
                    "[Project] Slide publication completion observer failed: {0}",
                    exception);
            }
        }
    }

    private void PublishSlideSelection(int previousIndex, bool instanceChanged)
    {
        OnPropertyChanged(nameof(CurrentSceneIndex));
        OnPropertyChanged(nameof(CurrentScene));
        OnPropertyChanged(nameof(CurrentSlideDisplay));
        OnPropertyChanged(nameof(HasNextSlide));
        OnPropertyChanged(nameof(HasPreviousSlide));
        if (instanceChanged || previousIndex != _currentSceneIndex)
            SceneNavigated?.Invoke(this,
                CreateSlideNavigation(previousIndex));
    }

    /// <summary>
    /// Direction is Next when both indices are equal. Only a lower current index counts as
    /// Previous.
    /// </summary>
    private SceneNavigationEvent CreateSlideNavigation(int previousIndex) =>
        new()
        {
            PreviousIndex = previousIndex,
            CurrentIndex = _currentSceneIndex,
            Direction = _currentSceneIndex < previousIndex
                ? NavigationDirection.Previous : NavigationDirection.Next,
            Kind = NavigationKind.Silent,
        };

    /// <summary>
    /// During rollback, each property and navigation handler is invoked on its own and its failure
    /// is collected. Every observer still sees the restored state.
    /// </summary>
    private void PublishRollbackSelection(int previousIndex, List<Exception> errors)
    {
        foreach (var property in new[]
        {
            nameof(CurrentSceneIndex), nameof(CurrentScene),
            nameof(CurrentSlideDisplay),
            nameof(HasNextSlide), nameof(HasPreviousSlide),
        })
        {
            PublishRollbackProperty(property, errors);
        }
        foreach (var handler in SceneNavigated?.GetInvocationList()
            ?? Array.Empty<Delegate>())
        {
            try
            {
                ((EventHandler<SceneNavigationEvent>)handler)(
                    this, CreateSlideNavigation(previousIndex));
            }
            catch (Exception exception) { errors.Add(exception); }
        }
    }

    private void PublishRollbackProperty(string property,
        List<Exception> errors)
    {
        foreach (var handler in PropertyChanged?.GetInvocationList()
            ?? Array.Empty<Delegate>())
        {
            try
            {
                ((PropertyChangedEventHandler)handler)(
                    this, new PropertyChangedEventArgs(property));
            }
            catch (Exception exception) { errors.Add(exception); }
        }
    }

    /// <summary>
    /// Resolves the authored transition for one destination navigation,
    /// falling back to the project default when the destination stores no
    /// explicit scene-owned transition.
    /// </summary>
    public SceneTransitionSettings ResolveTransition(
        int fromIndex, int toIndex, NavigationKind kind)
    {
        // The transition is owned by the destination slide; a timeline
        // without any per-slide edit resolves to the project default.
        return SceneTransitionSettings.Resolve(
            Scenes,
            new SceneTransitionSettings(
                TransitionType, TransitionDurationMs,
                TransitionEasing, TransitionDirection),
            fromIndex, toIndex, kind);
    }

    /// <summary>
    /// Published when <see cref="CurrentSceneIndex"/> changes (navigation,
    /// preview scrubbing, or inspector selection).
    /// </summary>
    public event EventHandler<SceneNavigationEvent>? SceneNavigated;

    /// <summary>
    /// Published immediately before <see cref="Navigate"/> changes the
    /// committed slide index.
    /// </summary>
    public event EventHandler<SceneNavigationEvent>? SceneNavigating;

    /// <summary>
    /// Root directory for project-owned media resources (captured element
    /// sources). Assigning it re-targets every already-hosted element.
    /// </summary>
    public string ResourceBasePath
    {
        // Null is stored as the empty string. Elements are retargeted only when the value actually
        // changes.
        get => _resourceBasePath;
        set
        {
            if (!SetProperty(ref _resourceBasePath, value ?? string.Empty))
                return;

            ApplyResourceBasePathToElements();
        }
    }

    private void ApplyResourceBasePathToElements()
    {
        foreach (var scene in _slides)
        {
            foreach (var element in scene.Elements)
                ApplyResourceBasePath(element, _resourceBasePath);
        }
        foreach (var element in _pinnedElements)
            ApplyResourceBasePath(element, _resourceBasePath);
    }

    /// <summary>
    /// Property bags owned directly by an element keep their own copy of the
    /// project resource root.
    /// </summary>
    public static void ApplyResourceBasePath(SceneElement element, string resourceBasePath)
    {
        // Only the listed property types carry a resource root. For any other type this call does
        // nothing.
        if (element.Properties is ImageProperties image)
            image.ResourceBasePath = resourceBasePath;
        else if (element.Properties is MediaProperties media)
            media.ResourceBasePath = resourceBasePath;
        else if (element.Properties is Model3DProperties model)
            model.ResourceBasePath = resourceBasePath;
        else if (element.Properties is NativeModel3DProperties nativeModel)
            nativeModel.ResourceBasePath = resourceBasePath;
        else if (element.Properties is CameraProperties camera)
            camera.ResourceBasePath = resourceBasePath;
        else if (element.Properties is TextProperties text)
            text.ResourceBasePath = resourceBasePath;
    }

    /// <summary>
    /// Presentation-wide title, teleprompter text, transition metadata, and
    /// background opacity.
    /// </summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string TeleprompterText
    {
        get => _teleprompterText;
        set => SetProperty(ref _teleprompterText, value ?? string.Empty);
    }

    public double BackgroundOpacity
    {
        get => _backgroundOpacity;
        // The value is clamped to the range 0 to 1, so 1.4 is stored as 1.0 and -0.2 as 0.0.
        set => SetProperty(ref _backgroundOpacity, Math.Max(0.0, Math.Min(1.0, value)));
    }

    public int TransitionType
    {
        get => _transitionType;
        // Clamped to the range 0 to 5. Out-of-range input is stored as the nearest bound, not
        // rejected.
        set => SetProperty(ref _transitionType, Math.Clamp(value, 0, 5));
    }

    public int TransitionDurationMs
    {
        get => _transitionDurationMs;
        // Clamped to the range 100 to 2000 ms. For example, 50 is stored as 100 and 3000 as 2000.
        set => SetProperty(ref _transitionDurationMs, Math.Max(100, Math.Min(2000, value)));
    }

    public int TransitionEasing
    {
        get => _transitionEasing;
        // Clamped to the range 0 to 17.
        set => SetProperty(ref _transitionEasing, Math.Max(0, Math.Min(17, value)));
    }

    public int TransitionDirection
    {
        get => _transitionDirection;
        // Clamped to the range 0 to 3.
        set => SetProperty(ref _transitionDirection, Math.Max(0, Math.Min(3, value)));
    }

    /// <summary>
    /// The index is shown 1-based. With index 2 and 5 slides this reads "Scene 3 of 5".
    /// </summary>
    public string CurrentSlideDisplay =>
        _slides.Count > 0 ? $"Scene {CurrentSceneIndex + 1} of {Scenes.Count}" : "No slides";

    public ObservableCollection<Scene> Scenes => _slides;

    // ==================== Pinned-element surface ====================

    public ObservableCollection<SceneElement> PinnedElements => _pinnedElements;

    private int _currentSceneIndex;
    private readonly RangeObservableCollection<Scene> _slides;
    private readonly ObservableCollection<SceneElement> _pinnedElements;
    private readonly List<SceneElementDto> _preservedOpaquePinnedElements = [];
    private IReadOnlyList<string> _preservedSerializedPinnedElementOrder = [];
    private IReadOnlyDictionary<string, System.Text.Json.JsonElement>? _preservedExtensionData;
    private DateTime _preservedCreatedAt;
    private DateTime _preservedModifiedAt;
    private string? _preservedVersion;
    private SizeDto? _preservedBaseSize;
    private PresentationSettingsDto? _preservedSettings;
    private bool _hasPreservedProjectMetadata;
    private bool _hasPreservedOutputGraph;
    private string _title;
    private string _teleprompterText;
    private double _backgroundOpacity;
    private string _resourceBasePath;
    private int _transitionType;
    private int _transitionDurationMs;
    private int _transitionEasing;
    private int _transitionDirection;
    private OutputGraph _outputGraph;

    /// <summary>An empty, untitled project whose content version follows every later edit.</summary>
    public Project()
    {
        _slides = new RangeObservableCollection<Scene>();
        _pinnedElements = new ObservableCollection<SceneElement>();
        _title = string.Empty;
        _teleprompterText = string.Empty;
        _resourceBasePath = string.Empty;
        _backgroundOpacity = 1.0;
        _outputGraph = new OutputGraph();
        _slides.CollectionChanged += OnSlidesCollectionChangedForVersion;
        _pinnedElements.CollectionChanged += OnPinnedCollectionChangedForVersion;
        PropertyChanged += OnProjectPropertyChangedForVersion;
        SubscribeGraph(_outputGraph);
    }

    /// <summary>
    /// Presentation-level fields are otherwise reconstructed from domain
    /// invariants on save. Preserve supported unknown schema fields and opaque
    /// element DTOs only when the in-memory project came from a saved document.
    /// </summary>
    internal void SetPreservedSerializationData(ProjectDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        _preservedVersion = dto.Version;
        _preservedCreatedAt = dto.CreatedAt;
        _preservedModifiedAt = dto.ModifiedAt;
        _preservedBaseSize = dto.BaseSize;
        // The settings record is copied with its own copy of Transition. Later edits to the loaded
        // document's transition object do not reach the preserved state.
        _preservedSettings = dto.Settings is { } settings
            ? settings with
            {
                Transition = settings.Transition?.Copy()
            }
            : null;
        _hasPreservedOutputGraph = dto.OutputGraph is not null;
        _preservedSerializedPinnedElementOrder = dto.PinnedElements?
            .Select(element => element.Id).ToArray() ?? [];
        _preservedExtensionData = OpaqueSerializationData.CloneExtensionData(dto.ExtensionData);
        _hasPreservedProjectMetadata = true;
    }

    internal void AddPreservedOpaquePinnedElement(SceneElementDto element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _preservedOpaquePinnedElements.Add(element);
    }

    /// <summary>
    /// Raised when Pin / Unpin mutates the pinned collection. Lets
    /// the inspector re-target when a pinned element is bulk-edited.
    /// </summary>
    public event EventHandler<SceneElementChangedEventArgs>? PinnedElementsChanged;

    /// <summary>
    /// Undoable audio-routing source owned by this presentation. Every
    /// consumer must resolve through it rather than retaining a local copy.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public AudioRoutingState AudioRoutingState { get; } = new();

    public AudioRoutingConfiguration AudioRouting
    {
        get => AudioRoutingState.Configuration;
        set
        {
            // Routing cannot be replaced directly while a slide publication
            // holds the collection; the publication uses its own undoable
            // configuration change instead.
            _slides.ThrowIfMutationBlocked();
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(AudioRoutingState.Configuration, value))
                return;
            AudioRoutingState.Configuration = value;
            OnPropertyChanged(nameof(AudioRouting));
        }
    }

    /// <summary>
    /// Project-level output render graph.
    /// </summary>
    public OutputGraph OutputGraph
    {
        get => _outputGraph;
        // Null is replaced with a new empty graph, so _outputGraph is never null.
        internal set => SetProperty(ref _outputGraph, value ?? new OutputGraph());
    }

    /// <summary>
    /// Pin an element so it survives every <see cref="NextSlide"/> /
    /// <see cref="PreviousSlide"/> transition. The element is removed
    /// from whichever slide it currently lives on and added to the
    /// project-level pinned list.
    /// <para>Pinned elements have <see cref="SceneElement.IsLocked"/>
    /// forced to <c>true</c>.</para>
    /// <para><paramref name="layerHint"/> must be
    /// <see cref="SceneElement.LayerHintBackground"/> (pinned background) or
    /// <see cref="SceneElement.LayerHintOverlay"/> (pinned overlay); per-slide
    /// content elements are not eligible for pinning (their slot would
    /// shift during transition).</para>
    /// </summary>
    public void PinElement(SceneElement element, int layerHint)
    {
        if (element is null)
            throw new ArgumentNullException(nameof(element));
        // Only the background and overlay layers are accepted. Content-layer elements are
        // rejected.
        if (layerHint is not (SceneElement.LayerHintBackground or SceneElement.LayerHintOverlay))
        {
            throw new ArgumentOutOfRangeException(nameof(layerHint),
                "Pinned элемент живёт в Background (0) или Overlay (2); Content попадал бы под transitions.");
        }
        // Pinning an element that is already pinned does nothing and raises no event.
        if (_pinnedElements.Contains(element))
            return;

        element.LayerHint = layerHint;
        element.IsLocked = true;
        _pinnedElements.Add(element);
        PinnedElementsChanged?.Invoke(this, new SceneElementChangedEventArgs(
            SceneElementChangeType.Added, element));

        // Pulling it off its slide happens last so subscribers see the new
        // pinned state when the removal events fire.
        foreach (var scene in _slides)
        {
            if (scene.RemoveElement(element))
                break;
        }
    }

    /// <summary>
    /// Release a pinned element back into <paramref name="targetScene"/>.
    /// The element is appended to the target scene's element list, removed
    /// from <see cref="PinnedElements"/>, then
    /// <see cref="PinnedElementsChanged"/> fires with
    /// <see cref="SceneElementChangeType.Removed"/>.
    /// </summary>
    public void UnpinElement(SceneElement element, Scene targetScene)
    {
        if (element is null)
            throw new ArgumentNullException(nameof(element));
        if (targetScene is null)
            throw new ArgumentNullException(nameof(targetScene));
        if (!_pinnedElements.Contains(element))
            return;

        element.LayerHint = SceneElement.LayerHintContent;
        element.IsLocked = false;
        // The element is added to the target scene before it leaves the pinned list, so it is
        // always hosted somewhere while events fire.
        targetScene.AddElement(element);
        _pinnedElements.Remove(element);
        PinnedElementsChanged?.Invoke(this, new SceneElementChangedEventArgs(
            SceneElementChangeType.Removed, element));
    }

    /// <summary>
    /// Pinned-path symmetric of <see cref="UnpinElement"/>: drop the element
    /// from the pinned list (mirroring the per-slide
    /// <see cref="Scene.RemoveElement"/> API). Returns false when the element
    /// was not pinned. Caller is responsible for any subsequent commit.
    /// </summary>
    public bool RemovePinnedElement(SceneElement element)
    {
        if (element is null)
            return false;
        if (!_pinnedElements.Remove(element))
            return false;
        PinnedElementsChanged?.Invoke(this, new SceneElementChangedEventArgs(
            SceneElementChangeType.Removed, element));
        return true;
    }

    /// <summary>
    /// Replaces a pinned element in place, keeping its position in the
    /// pinned list. The replacement must carry the same element id.
    /// Returns false when <paramref name="current"/> is not pinned.
    /// </summary>
    public bool ReplacePinnedElement(SceneElement current, SceneElement replacement)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(replacement);
        // The replacement must keep the same id. The serialized pinned order is restored by id.
        if (!string.Equals(current.Id, replacement.Id, StringComparison.Ordinal))
            throw new ArgumentException(
                "Replacement element must preserve the source element id.", nameof(replacement));

        var index = _pinnedElements.IndexOf(current);
        if (index < 0)
            return false;

        // The replacement gets the current resource root before it becomes visible in the
        // collection.
        ApplyResourceBasePath(replacement, _resourceBasePath);
        // The indexer assignment raises the collection's own Replace event, ahead of the
        // Removed/Added pair raised below.
        _pinnedElements[index] = replacement;
        PinnedElementsChanged?.Invoke(this, new SceneElementChangedEventArgs(
            SceneElementChangeType.Removed, current));
        PinnedElementsChanged?.Invoke(this, new SceneElementChangedEventArgs(
            SceneElementChangeType.Added, replacement));
        return true;
    }

    /// <summary>
    /// 0-based index of the currently-displayed slide. The editor selection
    /// publishes through <see cref="Navigate"/>.
    /// </summary>
    public int CurrentSceneIndex
    {
        // Internal assignment goes through a silent Navigate; there is no
        // public setter.
        get => _currentSceneIndex;
        // An internal set of an out-of-range index, or of the current index, does nothing, because
        // Navigate returns false.
        internal set => Navigate(value, NavigationKind.Silent);
    }

    /// <summary>
    /// Navigate to an arbitrary slide index (0-based). This is the only
    /// sanctioned non-serialisation way to set <see cref="CurrentSceneIndex"/>.
    /// Raises <see cref="SceneNavigated"/> when the index changes.
    /// Returns false when <paramref name="targetIndex"/> is out of range or
    /// equals the current index.
    /// </summary>
    public bool Navigate(int targetIndex, NavigationKind kind)
    {
        // Navigation throws while a slide publication holds the collection.
        _slides.ThrowIfMutationBlocked();

        if (targetIndex < 0 || targetIndex >= _slides.Count)
            return false;

        if (_currentSceneIndex == targetIndex)
            return false;

        var previous = _currentSceneIndex;
        var direction = targetIndex > previous ? NavigationDirection.Next : NavigationDirection.Previous;

        var args = new SceneNavigationEvent
        {
            PreviousIndex = previous,
            CurrentIndex = targetIndex,
            Direction = direction,
            Kind = kind,
        };

        // Observers see the pending navigation before the index moves.
        SceneNavigating?.Invoke(this, args);
        // The index moves only after SceneNavigating handlers have returned. A throwing handler
        // leaves the index unchanged.
        _currentSceneIndex = targetIndex;
        OnPropertyChanged(nameof(CurrentSceneIndex));
        OnPropertyChanged(nameof(CurrentScene));
        OnPropertyChanged(nameof(CurrentSlideDisplay));
        OnPropertyChanged(nameof(HasNextSlide));
        OnPropertyChanged(nameof(HasPreviousSlide));

        SceneNavigated?.Invoke(this, args);
        return true;
    }

    /// <summary>
    /// Returns the currently displayed slide, or null if the index is invalid.
    /// </summary>
    public Scene? CurrentScene =>
        _currentSceneIndex >= 0 && _currentSceneIndex < _slides.Count
            ? _slides[_currentSceneIndex]
            : null;

    /// <summary>
    /// True when <see cref="NextSlide"/> can navigate forward.
    /// </summary>
    public bool HasNextSlide => _currentSceneIndex < _slides.Count - 1;

    /// <summary>
    /// True when <see cref="PreviousSlide"/> can navigate backward.
    /// </summary>
    public bool HasPreviousSlide => _currentSceneIndex > 0;

    /// <summary>
    /// Converts the project to a DTO for serialization.
    /// </summary>
    /// <param name="elementSerializer">The serializer to use for elements (defaults to PropertyElementSerializer).</param>
    /// <returns>A ProjectDto representing this project.</returns>
    public ProjectDto ToDto(
        IElementSerializer? elementSerializer = null,
        Func<Scene, IElementSerializer>? sceneElementSerializer = null)
    {
        return ToDtoWithCancellation(
            elementSerializer, sceneElementSerializer, CancellationToken.None);
    }

    /// <summary>
    /// Converts the project to its DTO, checking
    /// <paramref name="elementCancellationToken"/> between elements and slides.
    /// </summary>
    public ProjectDto ToDtoWithCancellation(
        IElementSerializer? elementSerializer,
        Func<Scene, IElementSerializer>? sceneSerializerFactory = null,
        CancellationToken elementCancellationToken = default)
    {
        elementCancellationToken.ThrowIfCancellationRequested();
        // Without an element serializer, live pinned elements are left out. Only preserved opaque
        // pinned DTOs are written.
        var pinnedDtos = elementSerializer is not null
            ? _pinnedElements.Select(element =>
            {
                elementCancellationToken.ThrowIfCancellationRequested();
                return elementSerializer.SerializeElement(element);
            }).ToList()
            : [];
        pinnedDtos.AddRange(_preservedOpaquePinnedElements.Select(element =>
        {
            elementCancellationToken.ThrowIfCancellationRequested();
            return OpaqueSerializationData.CloneSceneElement(element);
        }));

        var dto = new ProjectDto
        {
            // A loaded document keeps its version and timestamps; a new
            // project writes the defaults.
            Version = _hasPreservedProjectMetadata ? _preservedVersion! : "1.0",
            Title = Title,
            TeleprompterText = TeleprompterText,
            CreatedAt = _hasPreservedProjectMetadata ? _preservedCreatedAt : DateTime.UtcNow,
            ModifiedAt = _hasPreservedProjectMetadata ? _preservedModifiedAt : DateTime.UtcNow,
            BaseSize = _hasPreservedProjectMetadata ? _preservedBaseSize!
                : new SizeDto(1920.0, 1080.0),
            Scenes = Scenes.Select(scene =>
            {
                elementCancellationToken.ThrowIfCancellationRequested();
                return scene.ToDtoWithCancellation(
                    sceneSerializerFactory?.Invoke(scene) ?? elementSerializer, elementCancellationToken);
            }).ToList(),
            // Keep the property absent when there is no pinned element of any
            // kind.
            PinnedElements = pinnedDtos.Count > 0
                ? OpaqueSerializationData.RestoreSerializedElementOrder(
                    pinnedDtos, _preservedSerializedPinnedElementOrder)
                : null,
            // Omit a graph holding only scene nodes unless the loaded
            // document had one.
            OutputGraph = !_hasPreservedOutputGraph
                && !_outputGraph.Nodes.Any(n => n.Kind != OutputNodeKind.Scene)
                    ? null : _outputGraph.ToDto(),
            AudioRouting = AudioRouting,
            // Preserved settings from a loaded document (or the defaults),
            // with the current shared transition.
            Settings = (_preservedSettings is null
                    ? new PresentationSettingsDto
                    {
                        EnableElementAnimations = true,
                        ElementAnimationDelay = 100,
                        DefaultAnimationPreset = "fade",
                    }
                    : _preservedSettings with { })
                with
                {
                    Transition = CreateSerializedTransition(),
                },
            ExtensionData = OpaqueSerializationData.CloneExtensionData(_preservedExtensionData),
        };
        return dto;
    }

    private SceneTransitionDto? CreateSerializedTransition()
    {
        var current = new SceneTransitionSettings(
            TransitionType, TransitionDurationMs,
            TransitionEasing, TransitionDirection);
        // Omit the transition when it is the default and the loaded
        // document had none.
        if (current != SceneTransitionSettings.ProjectDefault ||
            _preservedSettings?.Transition is not null)
        {
            return new SceneTransitionDto(current.Type, current.DurationMs,
                    current.Easing, current.Direction)
            {
                ExtensionData = OpaqueSerializationData.CloneExtensionData(
                    _preservedSettings?.Transition?.ExtensionData)
            };
        }
        return null;
    }

    /// <summary>
    /// Adds a slide to the presentation.
    /// </summary>
    public void AddSlide(Scene scene, int? index = null)
    {
        _slides.ThrowIfMutationBlocked();
        ArgumentNullException.ThrowIfNull(scene);
        // A null or out-of-range index appends. With 3 slides, index 10 inserts at position 3.
        var position = index >= 0 && index <= _slides.Count ? index.Value : _slides.Count;
        InsertSlides(new[] { scene }, position);
    }

    /// <summary>
    /// Appends the slides as one validated publication.
    /// </summary>
    public void AddSlides(IReadOnlyList<Scene> scenes)
    {
        AddSlides(scenes, null);
    }

    /// <summary>
    /// Appends the slides, or replaces the slide at
    /// <paramref name="replaceIndex"/> with them, as one validated
    /// publication. When replacing, the first new slide becomes active.
    /// </summary>
    public void AddSlides(IReadOnlyList<Scene> scenes, int? replaceIndex)
    {
        _slides.ThrowIfMutationBlocked();
        ArgumentNullException.ThrowIfNull(scenes);
        // An empty list changes nothing and publishes nothing.
        if (scenes.Count == 0)
            return;

        var incoming = new List<Scene>(_slides.Count + scenes.Count);
        // replaceIndex must name an existing slide. It is checked before any slide is inspected.
        if (replaceIndex is not null &&
            (replaceIndex.Value < 0 || replaceIndex.Value >= _slides.Count))
        {
            throw new ArgumentOutOfRangeException(nameof(replaceIndex));
        }

        // Validate the complete replacement first so a later duplicate id
        // cannot throw after earlier additions have already been committed.
        for (var index = 0; index < scenes.Count; index++)
            ArgumentNullException.ThrowIfNull(scenes[index]);

        // With replaceIndex set, the replaced slide's id may be reused by an incoming slide.
        ThrowIfSceneIdsCollide(scenes, replaceIndex);
        incoming.AddRange(replaceIndex is null ? _slides : _slides.Take(replaceIndex.Value));
        incoming.AddRange(scenes);
        if (replaceIndex is not null)
            incoming.AddRange(_slides.Skip(replaceIndex.Value + 1));

        // When replacing, the first new slide becomes active. When appending, the current slide
        // stays active, or the first slide if there is no current one.
        ReplaceSlides(
            incoming,
            replaceIndex is not null
                ? scenes[0].Metadata.Id
                : (CurrentScene ?? incoming[0]).Metadata.Id);
    }

    public void InsertSlides(IReadOnlyList<Scene> scenes, int index)
    {
        _slides.ThrowIfMutationBlocked();
        ArgumentNullException.ThrowIfNull(scenes);
        if (index < 0 || index > _slides.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        // Validate every incoming slide before publishing anything.
        for (var position = 0; position < scenes.Count; position++)
            ArgumentNullException.ThrowIfNull(scenes[position]);
        ThrowIfSceneIdsCollide(scenes, replaceIndex: null);
        if (scenes.Count > 0)
        {
            var incoming = new List<Scene>(_slides.Count + scenes.Count);
            incoming.AddRange(_slides.Take(index));
            incoming.AddRange(scenes);
            incoming.AddRange(_slides.Skip(index));
            // The current slide stays selected by id even though its index shifts. With no current
            // slide, the first slide becomes active.
            ReplaceSlides(incoming, (CurrentScene ?? incoming[0]).Metadata.Id);
        }
    }

    private void ThrowIfSceneIdsCollide(IReadOnlyList<Scene> incoming,
        int? replaceIndex)
    {
        // A single incoming slide is checked by a linear scan, with no set allocated. Duplicates
        // within a batch are caught in the multi-slide path.
        if (incoming.Count == 1)
        {
            var id = incoming[0].Metadata.Id;
            for (var index = 0; index < _slides.Count; index++)
            {
                if (index != replaceIndex && _slides[index].Metadata.Id == id)
                {
                    throw new ArgumentException(
                        $"Slide id {id} is already used in the presentation.", nameof(incoming));
                }
            }
            return;
        }

        var preserved = new HashSet<Guid>(_slides.Count + incoming.Count);
        for (var index = 0; index < _slides.Count; index++)
        {
            if (index != replaceIndex)
                preserved.Add(_slides[index].Metadata.Id);
        }
        foreach (var scene in incoming)
        {
            if (!preserved.Add(scene.Metadata.Id))
            {
                throw new ArgumentException(
                    $"Slide id {scene.Metadata.Id} is already used in the presentation.",
                    nameof(incoming));
            }
        }
    }

    public bool RemoveSlide(int index)
    {
        _slides.ThrowIfMutationBlocked();
        if (index < 0 || index >= _slides.Count)
            return false;

        // The removal goes through RemoveSlides so the selection is chosen by the same rules.
        return RemoveSlides(new HashSet<Guid> { _slides[index].Metadata.Id }) > 0;
    }

    public int RemoveSlides(IReadOnlySet<Guid> sceneIds)
    {
        _slides.ThrowIfMutationBlocked();
        ArgumentNullException.ThrowIfNull(sceneIds);
        if (sceneIds.Count == 0 || _slides.Count == 0)
            return 0;

        var previousIndex = _currentSceneIndex;
        var previousCurrentScene = CurrentScene;
        var remaining = new List<Scene>(_slides.Count);
        var removedCount = 0;
        foreach (var scene in _slides)
        {
            if (sceneIds.Contains(scene.Metadata.Id))
                removedCount++;
            else
                remaining.Add(scene);
        }
        if (removedCount == 0)
            return 0;

        // Selection after a removal works like this. With slides A B C D, C selected, and C and D
        // removed, no later slide survives, so B becomes active.
        Scene? replacementScene = null;
        if (previousCurrentScene is not null &&
            !sceneIds.Contains(previousCurrentScene.Metadata.Id))
        {
            replacementScene = previousCurrentScene;
        }
        else
        {
            // Prefer the next surviving slide after the selected one, then
            // the nearest surviving previous slide, then no selection if empty.
            for (var index = previousIndex + 1; index < _slides.Count; index++)
            {
                if (!sceneIds.Contains(_slides[index].Metadata.Id))
                {
                    replacementScene = _slides[index];
                    break;
                }
            }
            if (replacementScene is null)
            {
                // Math.Min keeps the backward scan inside the list even if the stored index is
                // past its end.
                for (var index = Math.Min(previousIndex - 1, _slides.Count - 1);
                    index >= 0; index--)
                {
                    if (!sceneIds.Contains(_slides[index].Metadata.Id))
                    {
                        replacementScene = _slides[index];
                        break;
                    }
                }
            }
        }

        // When every slide is removed the id is null, which ReplaceSlides accepts only for an
        // empty set.
        ReplaceSlides(remaining, replacementScene?.Metadata.Id);
        return removedCount;
    }

    public Scene CreateNewSlide()
    {
        var scene = new Scene();
        AddSlide(scene);
        return scene;
    }

    public bool ReorderSlides(IReadOnlyList<Scene> order)
    {
        _slides.ThrowIfMutationBlocked();
        ArgumentNullException.ThrowIfNull(order);
        // The order must be a permutation of the current slides: the same count, no duplicates and
        // the same set.
        if (order.Count != _slides.Count ||
            order.Distinct().Count() != order.Count ||
            !order.ToHashSet().SetEquals(_slides))
        {
            throw new ArgumentException("Slide order must contain exactly the existing slides.", nameof(order));
        }
        return ReplaceSlides(order, CurrentScene?.Metadata.Id);
    }

    public bool MoveSlide(int from, int to)
    {
        _slides.ThrowIfMutationBlocked();
        if (from < 0 || from >= _slides.Count)
            return false;

        // A target index outside the list is clamped. Moving slide 0 to 99 in a 4-slide list moves
        // it to index 3.
        if (to < 0) to = 0;
        if (to >= _slides.Count) to = _slides.Count - 1;
        if (from == to) return false;

        var ordered = _slides.ToList();
        var slide = ordered[from];
        ordered.RemoveAt(from);
        ordered.Insert(to, slide);
        return ReplaceSlides(ordered, CurrentScene?.Metadata.Id);
    }

    /// <summary>
    /// Copy every observable field from <paramref name="source"/> into this
    /// instance, clamp the selected slide to the new collection, and raise
    /// change notifications for all of them.
    /// </summary>
    public void ReplaceFrom(Project source)
    {
        _slides.ThrowIfMutationBlocked();
        if (source is null)
            throw new ArgumentNullException(nameof(source));
        if (ReferenceEquals(source, this))
            return;

        // The state is assigned directly, bypassing the AudioRouting setter's checks and its
        // notification. The notification is raised below.
        AudioRoutingState.Configuration = source.AudioRouting;

        _title = source._title;
        _teleprompterText = source._teleprompterText;
        _resourceBasePath = source._resourceBasePath;
        _backgroundOpacity = source._backgroundOpacity;
        _transitionType = source._transitionType;
        _transitionDurationMs = source._transitionDurationMs;
        _transitionEasing = source._transitionEasing;
        _transitionDirection = source._transitionDirection;

        // Serialization preservation data travels with the content.
        _preservedOpaquePinnedElements.Clear();
        _preservedOpaquePinnedElements.AddRange(source._preservedOpaquePinnedElements);
        _preservedSerializedPinnedElementOrder = source._preservedSerializedPinnedElementOrder
            .ToArray();
        _preservedExtensionData = OpaqueSerializationData.CloneExtensionData(
            source._preservedExtensionData);
        _preservedVersion = source._preservedVersion;
        _preservedCreatedAt = source._preservedCreatedAt;
        _preservedModifiedAt = source._preservedModifiedAt;
        _preservedBaseSize = source._preservedBaseSize;
        _preservedSettings = source._preservedSettings;
        _hasPreservedProjectMetadata = source._hasPreservedProjectMetadata;
        _hasPreservedOutputGraph = source._hasPreservedOutputGraph;

        // These Clear and Add calls raise collection events one by one, and each event advances
        // ContentVersion.
        _slides.Clear();
        foreach (var scene in source._slides)
            _slides.Add(scene);

        _pinnedElements.Clear();
        foreach (var element in source._pinnedElements)
            _pinnedElements.Add(element);
        PinnedElementsChanged?.Invoke(this,
            new SceneElementChangedEventArgs(
                SceneElementChangeType.Cleared));
        _outputGraph = source._outputGraph;

        var previousIndex = _currentSceneIndex;
        var requestedIndex = source._currentSceneIndex;
        // The source index is clamped into the new list, and an empty list gives 0. With 3 slides,
        // a source index of 7 becomes 2.
        if (_slides.Count == 0)
            requestedIndex = 0;
        else if (requestedIndex < 0)
            requestedIndex = 0;
        else if (requestedIndex >= _slides.Count)
            requestedIndex = _slides.Count - 1;
        _currentSceneIndex = requestedIndex;

        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(TeleprompterText));
        OnPropertyChanged(nameof(ResourceBasePath));
        OnPropertyChanged(nameof(BackgroundOpacity));
        OnPropertyChanged(nameof(TransitionType));
        OnPropertyChanged(nameof(TransitionDurationMs));
        OnPropertyChanged(nameof(TransitionEasing));
        OnPropertyChanged(nameof(TransitionDirection));
        OnPropertyChanged(nameof(CurrentSceneIndex));
        OnPropertyChanged(nameof(CurrentScene));
        OnPropertyChanged(nameof(CurrentSlideDisplay));
        OnPropertyChanged(nameof(HasNextSlide));
        OnPropertyChanged(nameof(HasPreviousSlide));
        OnPropertyChanged(nameof(OutputGraph));
        OnPropertyChanged(nameof(AudioRouting));

        SceneNavigated?.Invoke(this, new SceneNavigationEvent
        {
            PreviousIndex = previousIndex,
            CurrentIndex = _currentSceneIndex,
            Direction = _currentSceneIndex < previousIndex
                ? NavigationDirection.Previous
                : NavigationDirection.Next,
            Kind = NavigationKind.Silent,
        });
    }

    public bool NextSlide()
    {
        // Past the last slide this returns false and nothing changes.
        return Navigate(_currentSceneIndex + 1, NavigationKind.Silent);
    }

    public bool PreviousSlide()
    {
        return Navigate(_currentSceneIndex - 1, NavigationKind.Silent);
    }

    public bool GoToSlide(int index)
    {
        return Navigate(index, NavigationKind.Silent);
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises nothing when the value equals the current one under the default
    /// equality comparer.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
