using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Recording;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Bridge;

/// <summary>
/// Bridges CallaVia.Studio.Domain entities to Engine's CallaVia.Studio.Engine.SceneGraph.RecordingScene.
/// Creates SceneItems from domain elements.
/// </summary>
public sealed class SceneGraphBridge : IDisposable
{
    private readonly RecordingScene _scene;
    private readonly Project _project;
    /// <summary>
    /// Used only to derive the render scale as max(1, width / BaseSceneWidth); for example 3840
    /// over a 1920-wide scene gives 2, while 1280 gives 0.67 and is raised to 1.
    /// </summary>
    private readonly int _recordingWidth;
    /// <summary>
    /// Keyed by item id; remembers each media foreground renderer's lifetime together with the
    /// playback source it was built for, so RefreshMediaForeground can tell whether the source
    /// changed and the old renderer must be replaced.
    /// </summary>
    private readonly Dictionary<int, ForegroundResource> _foregroundResources = [];
    /// <summary>
    /// Holds the last committed snapshot element per domain element; the weak table lets entries go
    /// away with their element instead of keeping it alive.
    /// </summary>
    private readonly ConditionalWeakTable<SceneElement, CommittedProperties> _committedCanvasProperties = [];
    /// <summary>
    /// Committed copy of each animation store's schedule; GetCommittedAnimationSchedule falls back
    /// to AnimationSchedule.Empty for stores missing here.
    /// </summary>
    private readonly ConditionalWeakTable<SceneAnimationStore, CommittedAnimation> _committedAnimations = [];
    /// <summary>
    /// Presence-only marker: any registered element found here makes CanAttestCommittedInputs false
    /// until ReconcileCommittedInputPublication removes it.
    /// </summary>
    private readonly ConditionalWeakTable<SceneElement, UnattestableInput> _unattestableCanvasElements = [];
    /// <summary>
    /// Properties and renderer of a stroke being drawn; presence alone also makes
    /// CanAttestCommittedInputs false.
    /// </summary>
    private readonly ConditionalWeakTable<SceneElement, LiveStrokeInput> _liveStrokeInputs = [];
    /// <summary>
    /// Cleared when CaptureCommittedAnimationSchedule fails and set again only by a later
    /// successful capture.
    /// </summary>
    private bool _committedAnimationAvailable = true;
    /// <summary>
    /// Copied from CanAttestCommittedInputs of the outgoing scene when a transition starts; it only
    /// counts while a transition is active.
    /// </summary>
    private bool _transitionInputsAttestable = true;
    /// <summary>
    /// When false, PublishPreparedNeighbors does nothing, so no neighbouring scene items are
    /// prepared.
    /// </summary>
    public bool PrepareNeighbors { get; init; } = true;
    /// <summary>
    /// The background layout task of the prepared set now published; the next publication chains
    /// retirement of that set onto this task.
    /// </summary>
    private Task _preparationLayout = Task.CompletedTask;
    /// <summary>
    /// Result of the latest Dispose pass, read by CloseChecked through Volatile.Read.
    /// </summary>
    Exception? _disposalFailure;
    /// <summary>
    /// Guards against a Dispose or CloseChecked that starts while a Dispose is still running.
    /// </summary>
    bool _disposalInProgress;
    internal Task PreparationLayout => _preparationLayout;

    /// <summary>
    /// The scene whose events are subscribed; also supplies BaseSceneWidth and the animation store
    /// used for committed schedules.
    /// </summary>
    Scene? _subscribedScene;
    SceneMetadata? _subscribedMetadata;
    int? _backgroundImageItemId;
    /// <summary>
    /// While false, NeedsSceneBackgroundSync reports a change regardless of the remembered values
    /// below, so the first background sync always runs.
    /// </summary>
    bool _hasSyncedBackground;
    ColorRgba? _syncedBackgroundColor;
    ResourceReference? _syncedBackgroundResource;
    /// <summary>
    /// Remembered inputs of the last applied background; NeedsSceneBackgroundSync compares the
    /// current metadata and project values against them.
    /// </summary>
    string _syncedBackgroundBasePath = string.Empty;
    double _syncedBackgroundOpacity = double.NaN;
    Size2D _syncedBackgroundSize;
    /// <summary>
    /// Starts at -1 so no real scene index matches before Initialize records one.
    /// </summary>
    int _lastNavigatedSceneIndex = -1;

    /// <summary>
    /// Shared counter for element and backdrop ids, advanced with Interlocked.Increment, so the
    /// first allocated id is 1.
    /// </summary>
    int _nextItemId;
    /// <summary>
    /// Registry of elements that currently own a published item; most add, replace and remove paths
    /// check or update it to decide ownership.
    /// </summary>
    readonly Dictionary<SceneElement, int> _registeredItemIds = new();
    /// <summary>
    /// Subset of registered elements that are pinned; these survive navigation and scene clears.
    /// </summary>
    readonly HashSet<SceneElement> _pinnedRegistered = new();
    /// <summary>
    /// Unready elements awaiting creation, each with the action that removes its ElementChanged
    /// handler.
    /// </summary>
    readonly Dictionary<SceneElement, Action> _pendingElements = new();
    /// <summary>
    /// Elements whose provider or image resource is watched, each with the action that removes the
    /// watch.
    /// </summary>
    readonly Dictionary<SceneElement, Action> _resourceWatchers = new();
    /// <summary>
    /// Factory-owned resources per item id, released through CleanupItem or handed to transitions
    /// with an extra reference.
    /// </summary>
    readonly Dictionary<int, DisposableRef> _itemDisposables = new();
    /// <summary>
    /// Item ids whose cleanup is still owed by Dispose; a repeated Dispose works through whatever
    /// remains here.
    /// </summary>
    readonly HashSet<int> _deferredDisposalItems = [];
    /// <summary>
    /// The exact SceneItem objects seen at the start of disposal, so a later pass can tell whether
    /// the scene still holds that same item.
    /// </summary>
    readonly Dictionary<int, SceneItem> _disposalPublishedItems = [];
    /// <summary>
    /// Deferred items that carried audio; their cleanup waits until the audio drain succeeds.
    /// </summary>
    readonly HashSet<int> _deferredDisposalAudio = [];
    /// <summary>
    /// Failures from disposal steps and deferred cleanup, reported again by every later Dispose
    /// pass.
    /// </summary>
    readonly List<Exception> _terminalDisposalFailures = [];
    /// <summary>
    /// Actions run by CleanupItem to detach event handlers tied to an item id.
    /// </summary>
    readonly Dictionary<int, List<Action>> _itemUnsubscribers = new();
    /// <summary>
    /// Gives an element the same item id each time it is rebuilt while the old id is not
    /// registered, see AllocateItemId.
    /// </summary>
    readonly ConditionalWeakTable<SceneElement, StrongBox<int>> _stableItemIdByElement = [];
    /// <summary>
    /// Per scene, the image path and item id last used for its backdrop, see
    /// AllocateBackdropItemId.
    /// </summary>
    readonly ConditionalWeakTable<Scene, StrongBox<(string BasePath, int ItemId)>> _stableBackdropItemIdByScene = [];
    /// <summary>
    /// Order matters: item creation uses the first factory whose CanHandle accepts the element
    /// type.
    /// </summary>
    private readonly List<ISceneItemFactory> _factories;
    private readonly Action? _drainAudioMixEpoch;
    private readonly IElementAudioChains? _elementAudio;
    /// <summary>
    /// Texture budget for prepared neighbours: 128 × 1024 × 1024 = 134,217,728 bytes.
    /// </summary>
    internal const long PreparedTextureBudgetBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Prepared scenes lie at most this many positions before or after the current one.
    /// </summary>
    internal const int MaxPreparedDistance = 16;
    /// <summary>
    /// Volatile so that handlers and the layout path read the latest disposal state; event handlers
    /// return early once it is set.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Cancels the layout task of the previous prepared set when a new set is published.
    /// </summary>
    private CancellationTokenSource? _preparationCancellation;

    /// <summary>
    /// True only when every committed input shared by the source and target schedules is known.
    /// </summary>
    internal bool CanAttestCommittedInputs =>
        _committedAnimationAvailable
        && (_scene.ActiveTransition is null || _transitionInputsAttestable)
        && !_registeredItemIds.Keys.Any(element => _unattestableCanvasElements.TryGetValue(element, out _)
            || _liveStrokeInputs.TryGetValue(element, out _));

    /// <summary>
    /// Produces a render snapshot by dispatching on the concrete properties type; any unlisted type
    /// throws NotSupportedException, which CaptureCommittedCanvasProperties catches and turns into
    /// an unattestable mark.
    /// </summary>
    private static CallaVia.Studio.Domain.Elements.IElementProperties CopyCanvasProperties(
        CallaVia.Studio.Domain.Elements.IElementProperties properties)
    {
        return properties switch
        {
            TextProperties typed => typed.CreateRenderSnapshot(),
            GeometricProperties typed => typed.CreateRenderSnapshot(),
            ImageProperties typed => typed.CreateRenderSnapshot(),
            StrokeProperties typed => typed.CreateRenderSnapshot(),
            MediaProperties typed => typed.CreateRenderSnapshot(),
            _ => throw new NotSupportedException(
                $"No committed canvas snapshot for {properties.GetType().Name}."),
        };
    }

    /// <summary>
    /// Stores a snapshot of the element built from copied properties and returns true; returns
    /// false only for the three caught exception types, while any other exception propagates with
    /// the element already marked unattestable.
    /// </summary>
    private bool CaptureCommittedCanvasProperties(SceneElement element)
    {
        // The mark is placed before capture and is not removed on success; only
        // ReconcileCommittedInputPublication clears it, once the item carrying this snapshot is
        // published.
        _unattestableCanvasElements.AddOrUpdate(element, new UnattestableInput());
        try
        {
            _committedCanvasProperties.AddOrUpdate(element,
                new CommittedProperties(element.CreateRenderSnapshot(
                    CopyCanvasProperties(element.Properties))));
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _unattestableCanvasElements.AddOrUpdate(element, new UnattestableInput());
            Trace.TraceError(
                "[SceneGraphBridge] Committed canvas input unavailable: element={0}, error={1}",
                element.Id, ex);
            return false;
        }
    }

    /// <summary>
    /// Chooses how an item is built: media types use the live element plus a committed foreground,
    /// non-canvas types go straight to the factory, an active stroke builds from live properties
    /// and is marked unattestable, and other canvas types build from a committed snapshot. With
    /// prepared set, the two cases that would render live input return null instead.
    /// </summary>
    private SceneItemCreationResult? CreateCommittedFactoryItem(
        ISceneItemFactory factory,
        SceneItemCreationContext context,
        bool prepared = false)
    {
        var element = context.Element;
        // Video and image sequences keep their live element for playback; the committed snapshot
        // and a MediaForegroundRenderer are attached only when the factory built an item, there is
        // authored content and the snapshot succeeds.
        if (element.Type is ElementType.Video or ElementType.ImageSequence)
        {
            var result = factory.Create(context);
            if (result is not null
                && element.Properties is MediaProperties media
                && MediaForegroundRenderer.HasAuthoredContent(element.Type, media)
                && TryCreateCommittedElement(element, out var committed))
            {
                result.Item.CommittedElement = committed;
                result.Item.ForegroundRenderer = new MediaForegroundRenderer(
                    committed, element.MediaSource as IMediaPlaybackSnapshotProvider);
            }
            return result;
        }
        // Elements the registry does not render on canvas need no committed snapshot.
        if (!ElementTypeRegistry.Instance.IsCanvasRendered(element.Type))
            return factory.Create(context);
        if (element.IsRenderEditActive
            && element.Properties is StrokeProperties strokeProperties)
        {
            // An active stroke can be committed only by a mouse release. A playback
            // schedule may therefore arrive before the matching property snapshot.
            _unattestableCanvasElements.AddOrUpdate(element, new UnattestableInput());
            // A prepared item must never render an uncommitted stroke, so none is created.
            if (prepared)
                return null;
            var result = factory.Create(context);
            // Only a result with a canvas renderer is remembered as live stroke input, pairing
            // properties and renderer so later refreshes can recognise the same draft.
            if (result?.Item.CanvasRenderer is { } renderer)
            {
                _liveStrokeInputs.AddOrUpdate(element,
                    new LiveStrokeInput(strokeProperties, renderer));
            }
            return result;
        }
        // If capture fails, a normal build falls back to the live element, which stays marked
        // unattestable; a prepared build is abandoned.
        if (!TryCreateCommittedElement(element, out var committedElement))
            return prepared ? null : factory.Create(context);
        // Only Element changes in the context; id, bounds, scene and scale come from the caller,
        // so the snapshot item occupies the same slot as a live one would.
        var snapshotResult = factory.Create(new SceneItemCreationContext
        {
            Element = committedElement,
            ItemId = context.ItemId,
            Bounds = context.Bounds,
            RecordingScene = context.RecordingScene,
            RenderScale = context.RenderScale,
        });
        if (snapshotResult is not null)
            snapshotResult.Item.CommittedElement = committedElement;
        return snapshotResult;
    }

    /// <summary>
    /// Runs a capture and hands back the stored snapshot; false means the snapshot stays null and
    /// the element is marked unattestable.
    /// </summary>
    private bool TryCreateCommittedElement(
        SceneElement element,
        out SceneElement? snapshot)
    {
        snapshot = null;
        if (!CaptureCommittedCanvasProperties(element)
            || !_committedCanvasProperties.TryGetValue(element, out var committed))
            return false;
        snapshot = committed.Element;
        return true;
    }

    /// <summary>
    /// Called at the end of every property-sync notification. Decides whether a change affects what
    /// the committed renderer draws and, if so, republishes the item with a fresh snapshot, either
    /// by swapping only the committed element or by building a new renderer through the factories.
    /// </summary>
    private void RefreshCommittedCanvasRenderer(
        SceneElement element,
        int itemId,
        string propertyName)
    {
        // Media types have their own refresh path because their renderer is a foreground over a
        // playback source.
        if (element.Type is ElementType.Video or ElementType.ImageSequence)
        {
            RefreshMediaForeground(element, itemId, propertyName);
            return;
        }
        // Nothing to refresh when the type is not canvas-rendered or the scene holds no canvas
        // item for this id.
        if (!ElementTypeRegistry.Instance.IsCanvasRendered(element.Type)
            || _scene.FindItem(itemId) is not { CanvasRenderer: not null } existing)
            return;
        // Draft stroke playback updates the declared current tip. A completed
        // mouse sample is a distinct committed declaration and must remain hidden
        // until the property mutation supplies a full stroke snapshot.
        if (element.IsRenderEditActive
            && _liveStrokeInputs.TryGetValue(element, out var live)
            && ReferenceEquals(live.Properties, element.Properties)
            && ReferenceEquals(live.Renderer, existing.CanvasRenderer))
            return;
        // These properties are applied to the SceneItem itself by the sync handler, so the
        // committed renderer need not change and the element keeps its attestation state.
        if (propertyName
            is nameof(SceneElement.Opacity) or nameof(SceneElement.Filters)
            or nameof(SceneElement.IsVisible) or nameof(SceneElement.LayerHint)
            or nameof(SceneElement.IsIncludedInCapture)
            or nameof(SceneElement.IsRenderSuppressed) or nameof(SceneElement.ZIndex)
            or nameof(SceneElement.Pivot) or nameof(SceneElement.Clips))
            return;
        // The shortcuts below apply only while the element is attestable and a snapshot exists;
        // otherwise every change rebuilds.
        if (!_unattestableCanvasElements.TryGetValue(element, out _)
            && _committedCanvasProperties.TryGetValue(element, out var committed))
        {
            // Rotation changes the renderer output only for geometric shapes; other renderers keep
            // their snapshot.
            if (propertyName == nameof(SceneElement.Rotation)
                && existing.CanvasRenderer is not GeometricCanvasRenderer)
                return;
            // For text and image renderers a bounds change with the same width and height is a
            // pure move carried by the item, so no new snapshot is needed.
            if (propertyName == nameof(SceneElement.Bounds)
                && existing.CanvasRenderer is TextCanvasRenderer or ImageCanvasRenderer
                && committed.Element.Bounds.Width == element.Bounds.Width
                && committed.Element.Bounds.Height == element.Bounds.Height)
                return;
        }
        // Marked before any rebuild so that a failure below leaves CanAttestCommittedInputs false.
        _unattestableCanvasElements.AddOrUpdate(element, new UnattestableInput());
        // A QR code that is no longer ready loses its item; re-registering it puts it back into
        // pending until it becomes ready.
        if (element.Type == ElementType.QrCode && !IsElementReadyForCreation(element))
        {
            UnregisterElement(element);
            TryRegisterElement(element);
            return;
        }
        // Text and image items keep their current renderer; a clone with only the committed
        // element swapped is published, and input attestation is restored if it took effect.
        if (existing.CanvasRenderer is TextCanvasRenderer or ImageCanvasRenderer
            && TryCreateCommittedElement(element, out var committedElement))
        {
            var snapshot = existing.Clone();
            snapshot.CommittedElement = committedElement!;
            if (_scene.ReplaceCanvasItem(itemId, snapshot))
                ReconcileCommittedInputPublication(element, snapshot);
            return;
        }
        // Other canvas types rebuild through the first factory that handles the type, then replace
        // the published item in place.
        foreach (var factory in _factories)
        {
            if (!factory.CanHandle(element.Type))
                continue;
            var created = CreateCommittedFactoryItem(factory, new SceneItemCreationContext
            {
                Element = element,
                ItemId = itemId,
                Bounds = GetElementBounds(element),
                RecordingScene = _scene,
                RenderScale = Math.Max(1f, _recordingWidth / BaseSceneWidth),
            });
            // With no canvas renderer the existing item stays as it is.
            if (created?.Item.CanvasRenderer is not { } renderer)
                return;
            // A committed snapshot must be self-contained; any subscriptions the factory made are
            // undone and its disposable released before failing.
            if (created.Unsubscribers is { Count: > 0 })
            {
                foreach (var unsubscribe in created.Unsubscribers)
                    unsubscribe();
                created.Disposable?.Dispose();
                throw new InvalidOperationException(
                    "Committed canvas snapshots cannot own provider subscriptions.");
            }
            // Cloning keeps id, bounds and synced properties; only renderer and committed element
            // differ from the published item.
            var scheduleEquivalent = existing.Clone();
            scheduleEquivalent.CanvasRenderer = renderer;
            scheduleEquivalent.CommittedElement = created.Item.CommittedElement!;
            // The new lifetime owns the factory's disposable or, when there is none, the renderer
            // itself.
            var lifetime = new DisposableRef(
                created.Disposable ?? renderer,
                $"committed:{element.Type}:{itemId}");
            bool replaced;
            try
            {
                replaced = _scene.ReplaceCanvasItem(itemId, scheduleEquivalent);
            }
            catch
            {
                // On a throwing replacement the scene may already reference the renderer, so it is
                // retired through the scene rather than disposed here.
                _scene.RetireRenderResource(lifetime);
                throw;
            }
            if (!replaced)
            {
                // An unpublished lifetime is disposed directly.
                lifetime.Dispose();
                return;
            }
            // ReplaceCanvasItem can dispatch an input-publication callback before
            // returning. SceneItem identity is the publication latch; never retire
            // a lifetime that the synchronous callback may have already consumed.
            if (_disposed
                || !_registeredItemIds.TryGetValue(element, out var registeredItemId)
                || registeredItemId != itemId
                || !ReferenceEquals(_scene.FindItem(itemId), scheduleEquivalent))
            {
                // The bridge was disposed, the element now has another id, or the scene holds a
                // different item; the lifetime is no longer owned here and is retired through the
                // scene.
                _scene.RetireRenderResource(lifetime);
                return;
            }
            // The new lifetime is recorded before the old one is retired, so at every moment the
            // published renderer has an owner.
            _itemDisposables.Remove(itemId, out var previous);
            _itemDisposables[itemId] = lifetime;
            ReconcileCommittedInputPublication(element, scheduleEquivalent);
            if (previous is not null)
                _scene.RetireRenderResource(previous);
            return;
        }
    }

    /// <summary>
    /// Refreshes the committed element and foreground renderer of a video or image sequence item.
    /// Unlike the canvas path, rotation is also skipped because the item carries it. A new
    /// MediaForegroundRenderer is built only when content is present and the tracked source changed
    /// or no renderer exists; when content disappears the renderer is removed.
    /// </summary>
    private void RefreshMediaForeground(
        SceneElement element,
        int itemId,
        string propertyName)
    {
        if (propertyName
            is nameof(SceneElement.Opacity)
            or nameof(SceneElement.Filters)
            or nameof(SceneElement.IsVisible)
            or nameof(SceneElement.LayerHint)
            or nameof(SceneElement.IsIncludedInCapture)
            or nameof(SceneElement.IsRenderSuppressed)
            or nameof(SceneElement.ZIndex)
            or nameof(SceneElement.Rotation)
            or nameof(SceneElement.Pivot)
            or nameof(SceneElement.Clips))
            return;
        if (_scene.FindItem(itemId) is not { } item
            || element.Properties is not MediaProperties properties)
            return;
        var present = MediaForegroundRenderer.HasAuthoredContent(
            element.Type, properties);
        // Nothing to add and nothing to remove, so the item is left untouched.
        if (!present && item.ForegroundRenderer is null
            && !_foregroundResources.ContainsKey(itemId))
            return;
        // When capture fails the item keeps its previous foreground and the element stays
        // unattestable.
        if (!TryCreateCommittedElement(element, out var committed))
            return;
        var source = element.MediaSource as IMediaPlaybackSnapshotProvider;
        // Example: content present and the same source object already tracked means the clone
        // keeps its renderer and only its committed element changes.
        var replaceRenderer = present && (item.ForegroundRenderer is null
            || !_foregroundResources.TryGetValue(itemId, out var current)
            || !ReferenceEquals(current.Source, source));
        var replacement = item.Clone();
        replacement.CommittedElement = committed;
        DisposableRef? replacementLifetime = null;
        // Without authored content the published clone carries no foreground renderer.
        if (!present)
            replacement.ForegroundRenderer = null;
        if (replaceRenderer)
        {
            replacement.ForegroundRenderer = new MediaForegroundRenderer(
                committed, source);
            replacementLifetime = new DisposableRef(
                replacement.ForegroundRenderer!, $"foreground:{itemId}");
        }
        bool replaced;
        try
        {
            replaced = _scene.ReplaceCanvasItem(itemId, replacement);
        }
        catch
        {
            // A new renderer that the scene may have seen is retired through the scene rather than
            // disposed.
            if (replacementLifetime is not null)
                _scene.RetireRenderResource(replacementLifetime);
            throw;
        }
        if (!replaced)
        {
            // Never published, so the new renderer is disposed directly.
            replacementLifetime?.Dispose();
            return;
        }
        // Same ownership checks as the canvas path: only a still-registered element whose
        // published item is this replacement keeps the new lifetime.
        if (_disposed
            || !_registeredItemIds.TryGetValue(element, out var itemIdAfterPublish)
            || itemIdAfterPublish != itemId
            || !ReferenceEquals(_scene.FindItem(itemId), replacement))
        {
            if (replacementLifetime is not null)
                _scene.RetireRenderResource(replacementLifetime);
            return;
        }
        // Tracking changes only when a renderer was created or content went away; in both cases
        // the old lifetime is retired after the new one is recorded.
        if (replacementLifetime is not null || !present)
        {
            _foregroundResources.Remove(itemId, out var oldForeground);
            if (replacementLifetime is not null)
            {
                _foregroundResources[itemId] = new ForegroundResource(
                    source, replacementLifetime);
            }
            if (oldForeground is not null)
                _scene.RetireRenderResource(oldForeground.Lifetime);
        }
        ReconcileCommittedInputPublication(element, replacement);
    }

    /// <summary>
    /// Clears both the unattestable and the live-stroke mark only when the item carries the
    /// snapshot currently stored for the element, the element is not being edited, it is registered
    /// under this item's id and the scene holds this exact item; otherwise the marks stay.
    /// </summary>
    private void ReconcileCommittedInputPublication(
        SceneElement element,
        SceneItem item)
    {
        if (item.CommittedElement is not null && !element.IsRenderEditActive
            && _committedCanvasProperties.TryGetValue(element, out var published)
            && ReferenceEquals(item.CommittedElement, published.Element)
            && _registeredItemIds.TryGetValue(element, out var registered)
            && registered == item.Id
            && ReferenceEquals(_scene.FindItem(item.Id), item))
        {
            _liveStrokeInputs.Remove(element);
            _unattestableCanvasElements.Remove(element);
        }
    }

    internal AnimationSchedule GetCommittedAnimationSchedule(
        SceneAnimationStore store) =>
        _committedAnimations.TryGetValue(store, out var committed)
            ? committed.Schedule
            : AnimationSchedule.Empty;

    /// <summary>
    /// Captures an independent copy of the subscribed scene's animation schedule by exporting the
    /// store's entries and importing them into a new store. A deferred schedule update or an export
    /// that drops timelines sets the unavailable flag instead; exceptions outside the three caught
    /// types propagate.
    /// </summary>
    private void CaptureCommittedAnimationSchedule()
    {
        var scene = _subscribedScene;
        if (scene is null)
            return;
        try
        {
            // A pending deferred update means the live schedule is not a committed one yet.
            if (scene.AnimationStore.IsScheduleUpdateDeferred)
                throw new InvalidDataException(
                    "Animation render input has an uncommitted schedule update.");
            var exactCopy = new SceneAnimationStore();
            var entries = AnimationSerialization.ExportEntries(scene.AnimationStore, null);
            // Entries are compared by position; an exported entry with fewer timelines than the
            // store entry has key frames means some values could not be exported.
            for (var index = 0; index < entries.Count; index++)
            {
                if (entries[index].Timelines.Count
                    != scene.AnimationStore.Entries[index].KeyFrames.Count())
                {
                    throw new NotSupportedException(
                        "Animation snapshot cannot omit unknown timeline value types.");
                }
            }
            AnimationSerialization.ImportEntries(exactCopy, entries);
            _committedAnimations.AddOrUpdate(scene.AnimationStore,
                new CommittedAnimation(exactCopy.Schedule));
            _committedAnimationAvailable = true;
        }
        catch (Exception ex) when (ex is InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _committedAnimationAvailable = false;
            Trace.TraceError(
                "[SceneGraphBridge] Committed animation input unavailable: {0}", ex);
        }
    }

    /// <summary>
    /// Recaptures the committed schedule inside the scene's frame-source mutation scope, as the
    /// other event handlers here do.
    /// </summary>
    private void OnCommittedScheduleInvalidated()
    {
        using var committedScope = _scene.BeginFrameSourceMutation();
        CaptureCommittedAnimationSchedule();
    }

    /// <summary>
    /// Wraps a snapshot element so it can live in a ConditionalWeakTable.
    /// </summary>
    private sealed record CommittedProperties(SceneElement Element);
    private sealed record CommittedAnimation(AnimationSchedule Schedule);

    /// <summary>
    /// Carries no state; only its presence in the weak table matters.
    /// </summary>
    private sealed class UnattestableInput;

    /// <summary>
    /// Identifies a draft stroke by properties and renderer references; the refresh path compares
    /// both with ReferenceEquals.
    /// </summary>
    private sealed record LiveStrokeInput(
        StrokeProperties Properties,
        IDirectCanvasRenderer Renderer);

    /// <summary>
    /// A source of null is valid and is tracked like any other source value.
    /// </summary>
    private sealed record ForegroundResource(
        IMediaPlaybackSnapshotProvider? Source,
        DisposableRef Lifetime);
    /// <summary>
    /// Creates a new SceneGraphBridge.
    /// </summary>
    public SceneGraphBridge(
        RecordingScene scene,
        Project project,
        int recordingWidth,
        int recordingHeight,
        IEnumerable<ISceneItemFactory>? factories = null,
        Action? drainAudioMixEpoch = null,
        IElementAudioChains? elementAudio = null)
    {
        // Scene and project are required; every other argument may be omitted.
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _recordingWidth = recordingWidth;
        // A supplied sequence is copied into a list, so later changes to it are not seen; null
        // selects the default factories.
        _factories = factories?.ToList() ?? CreateDefaultFactories();
        _drainAudioMixEpoch = drainAudioMixEpoch;
        _elementAudio = elementAudio;
    }

    /// <summary>
    /// Creates the default set of item factories for all supported element types.
    /// </summary>
    private static List<ISceneItemFactory> CreateDefaultFactories() =>
    [
        new Factories.StrokeSceneItemFactory(),
        new Factories.GeometricSceneItemFactory(),
        new Factories.TextSceneItemFactory(),
        new Factories.StaticImageSceneItemFactory(),
        new Factories.VideoSceneItemFactory(),
        new Factories.AudioSceneItemFactory(),
        new Factories.ScreenCaptureSceneItemFactory(),
        new Factories.BrowserSceneItemFactory(),
        new Factories.NativeModel3DSceneItemFactory(),
        new Factories.CameraSceneItemFactory(),
        new Factories.NdiSceneItemFactory(),
        new Factories.WebRtcSceneItemFactory(),
    ];

    /// <summary>
    /// Synchronizes the Domain project to a Engine RecordingScene.
    /// Subscribes to navigation, pinned element and project property changes.
    /// </summary>
    public void Initialize()
    {
        // Presentation size is validated before any handler is attached, so an invalid initial
        // size throws without leaving subscriptions behind.
        using var committedScope = _scene.BeginFrameSourceMutation();
        if (_project.CurrentScene is { } initialScene)
            RecordingScene.ValidatePresentationSize(initialScene.Metadata.Size);
        using var update = _scene.BeginPresentationUpdate();
        _scene.BindAudioRouting(_project.AudioRoutingState);
        // Removing each handler before adding it keeps a repeated Initialize from subscribing
        // twice.
        _project.SceneNavigated -= OnSceneNavigated;
        _project.SceneNavigated += OnSceneNavigated;
        _project.PinnedElementsChanged -= OnPinnedElementsChanged;
        _project.PinnedElementsChanged += OnPinnedElementsChanged;
        _project.PropertyChanged -= OnProjectPropertyChanged;
        _project.PropertyChanged += OnProjectPropertyChanged;

        // With no scenes only pinned elements are registered and no neighbours are prepared.
        if (_project.Scenes.Count > 0)
        {
            // Recorded so that a navigation event for the same index and the same scene object is
            // ignored.
            _lastNavigatedSceneIndex = _project.CurrentSceneIndex;
            RegisterCurrentScene();
            PublishPreparedNeighbors();
        }
        RegisterPinnedElements();
    }

    // ── Item updates ──

    /// <summary>
    /// Updates the opacity of a registered item.
    /// </summary>
    public void SetItemOpacity(int itemId, float opacity) =>
        _scene.UpdateItem(itemId, item => item.Opacity = opacity);

    /// <summary>
    /// Updates the visibility of a registered item.
    /// </summary>
    public void SetItemVisible(int itemId, bool visible) =>
        _scene.UpdateItem(itemId, item => item.Visible = visible);

    /// <summary>
    /// Re-syncs the scene background when the current scene's background state has changed.
    /// </summary>
    public void SyncContentPropertiesFromUI()
    {
        // Runs a sync only when background color, resource, base path, opacity or size differ from
        // the last applied values.
        if (_subscribedScene is { } scene && NeedsSceneBackgroundSync(scene))
            SyncSceneBackground(scene);
    }

    /// <summary>
    /// Readiness is decided entirely by the element type registry.
    /// </summary>
    private static bool IsElementReadyForCreation(SceneElement element) =>
        ElementTypeRegistry.Instance.IsContentReady(element);
    #region Private Methods

    /// <summary>
    /// Attempts to register the given domain element as a SceneItem and add it to the scene.
    /// If the element's factory policy rejects the domain state (e.g., a QrCode with no
    /// payload), it records the element for deferred registration when its
    /// policy-attested ready state change arrives.
    /// </summary>
    private bool TryRegisterElement(SceneElement element)
    {
        // After disposal nothing is registered or put into pending.
        if (_disposed)
            return false;
        // An unready element gets at most one pending subscription; it is retried when its change
        // notifications arrive.
        if (!IsElementReadyForCreation(element))
        {
            if (!_pendingElements.ContainsKey(element))
                RegisterPendingElement(element);
            return false;
        }

        SceneItem? item;
        try
        {
            // The first registration path warms the video source before publication.
            item = CreateSceneItemForElement(element);
            if (item is not null)
                CompleteItemRegistration(element, item, warmUp: true);
        }
        catch
        {
            // A camera whose creation threw is put into pending without the immediate retry, then
            // the exception is rethrown.
            if (element.Type == ElementType.Camera && !_pendingElements.ContainsKey(element))
                RegisterPendingElement(element, reconcileNativePublication: false);
            throw;
        }
        if (item is not null)
        {
            // Types whose item must be rebuilt when their resource changes also get a watcher
            // after successful registration.
            if (ElementTypeRegistry.Instance.RequiresSceneItemRecreationOnResourceChange(element.Type))
            {
                RegisterResourceChangeWatch(element);
            }
            return true;
        }
        // A ready element for which no factory produced an item waits in pending as well.
        if (!_pendingElements.ContainsKey(element))
            RegisterPendingElement(element);
        return false;
    }

    /// <summary>
    /// Registers an unready element for deferred item creation.
    /// </summary>
    private void RegisterPendingElement(SceneElement element, bool reconcileNativePublication = true)
    {
        // Subscribes to the element's changes and completes registration once it becomes ready,
        // recording an unsubscribe action in _pendingElements. Image types needing recreation
        // retry only when their resource version moves; shared-provider types only when
        // MediaSource changes; other types retry on any change.
        if (_disposed)
            return;
        var props = element.Properties;
        ImageProperties? pendingImageProperties = ElementTypeRegistry.Instance
            .RequiresSceneItemRecreationOnResourceChange(element.Type)
            ? props as ImageProperties
            : null;
        // Zero when there are no watched image properties; that path is then never consulted.
        var observedResourceVersion = pendingImageProperties?.ResourceVersion ?? 0;

        // Rechecks disposal, registration and readiness on each attempt, so duplicate
        // notifications after success do nothing; on success it drops the pending subscription and
        // adds the resource watch where required.
        void TryCompletePendingRegistration()
        {
            if (_disposed || _registeredItemIds.ContainsKey(element)
                || !IsElementReadyForCreation(element))
                return;
            var item = CreateSceneItemForElement(element);
            if (item is null)
                return;
            CompleteItemRegistration(element, item, warmUp: false);
            CleanupPendingElement(element);
            if (ElementTypeRegistry.Instance.RequiresSceneItemRecreationOnResourceChange(element.Type))
            {
                RegisterResourceChangeWatch(element);
            }
        }

        // Example: with version 3 observed, a change still at version 3 is ignored, while version
        // 4 is stored and triggers a retry.
        void OnElementChanged(SceneElement el, string prop)
        {
            if (ElementTypeRegistry.Instance.GetProviderKind(element.Type) == ProviderKind.Shared)
            {
                if (prop != nameof(SceneElement.MediaSource))
                    return;
            }
            else if (pendingImageProperties is not null)
            {
                var version = pendingImageProperties.ResourceVersion;
                if (version == observedResourceVersion)
                    return;
                observedResourceVersion = version;
            }

            TryCompletePendingRegistration();
        }

        element.ElementChanged += OnElementChanged;
        // The stored action detaches exactly the handler added here.
        _pendingElements[element] = () => element.ElementChanged -= OnElementChanged;

        // Cameras try completion at once, unless the caller is the failure path of
        // TryRegisterElement.
        if (element.Type == ElementType.Camera && reconcileNativePublication)
            TryCompletePendingRegistration();
    }

    /// <summary>
    /// Transfers a prepared Engine item into Domain, render, and disposal ownership.
    /// </summary>
    private void CompleteItemRegistration(
        SceneElement element,
        SceneItem item,
        bool warmUp)
    {
        // Set once the item has been added to the scene; it is then passed to CleanupItem as the
        // published flag, so resources are retired through the scene instead of disposed directly.
        var audioRetired = false;
        FrameReadLease warmUpRead = default;
        try
        {
            // Acquiring and releasing one read lease on the video source before publication
            // happens only on the warm-up path.
            if (warmUp && item.Video is { } video
                && FrameSourceReadExtensions.TryAcquireRead(video, out warmUpRead))
            {
                warmUpRead.Dispose();
            }
            // The registry is updated before AddItem, so handlers triggered during publication
            // already see the element as registered.
            TrackRegisteredItem(element, item.Id);
            // Layer hints are clamped to 0–2; for example 5 becomes 2 and -1 becomes 0.
            _scene.AddItem(Math.Clamp(element.LayerHint, 0, 2), item);
            audioRetired = true;
            RegisterElementPropertySync(element, item.Id);
            ReconcileCommittedInputPublication(element, item);
        }
        catch (Exception publicationException)
        {
            try
            {
                try
                {
                    // The item is removed only when the scene holds this exact object, so another
                    // item under the same id is left alone.
                    if (ReferenceEquals(_scene.FindItem(item.Id), item))
                    {
                        audioRetired = true;
                        DrainAudioAfterRemoval(RemoveSceneItem(item.Id));
                    }
                }
                finally
                {
                    // The registration is dropped only when it still points at this item id.
                    if (_registeredItemIds.TryGetValue(element, out var currentId)
                        && currentId == item.Id)
                    {
                        _registeredItemIds.Remove(element);
                        _pinnedRegistered.Remove(element);
                    }
                    CleanupItem(item.Id, audioRetired);
                }
            }
            catch (Exception cleanupException)
            {
                // A cleanup failure is combined with the publication failure; otherwise the
                // publication failure is logged and rethrown unchanged.
                throw new AggregateException(
                    "Scene item publication and cleanup failed.",
                    publicationException, cleanupException);
            }
            DiagnosticsLogger.Error("SceneGraphBridge",
                $"Scene item publication failed: {publicationException}");
            throw;
        }
    }

    /// <summary>
    /// Registers a provider-replacement and post-added resource-correction watch.
    /// </summary>
    private void RegisterResourceChangeWatch(SceneElement element)
    {
        // Each element gets one watcher; a second call returns without subscribing again.
        if (_disposed || _resourceWatchers.ContainsKey(element))
        {
            return;
        }

        // Cameras are watched for MediaSource replacement instead of resource versions.
        if (element.Type == ElementType.Camera)
        {
            var refreshing = false;
            var refreshRequested = false;
            void RefreshSharedMedia(SceneElement changed, string propertyName)
            {
                if (_disposed || propertyName != nameof(SceneElement.MediaSource)
                    || _registeredItemIds.ContainsKey(changed) is false)
                    return;
                // A notification arriving during a refresh only sets the request flag; the running
                // loop then repeats instead of recursing.
                refreshRequested = true;
                if (refreshing)
                    return;
                refreshing = true;
                try
                {
                    using var scope = _scene.BeginPresentationUpdate();
                    do
                    {
                        refreshRequested = false;
                        // Unregistration during the loop ends the refresh.
                        if (_registeredItemIds.TryGetValue(changed, out var itemId) is false)
                            return;
                        // The item is rebuilt only when the published video provider differs from
                        // the source's current one.
                        var source = (changed.MediaSource as IMediaSource)?.VideoProvider;
                        if (!ReferenceEquals(_scene.FindItem(itemId)?.Video, source))
                            HandleResourceChange(changed);
                    } while (refreshRequested && !_disposed);
                }
                finally
                {
                    refreshing = false;
                }
            }
            element.ElementChanged += RefreshSharedMedia;
            _resourceWatchers[element] = () => element.ElementChanged -= RefreshSharedMedia;
            // An immediate check catches a source that changed between item creation and this
            // subscription.
            RefreshSharedMedia(element, nameof(SceneElement.MediaSource));
            return;
        }

        // Other types are watched only when their properties are ImageProperties.
        var props = element.Properties;
        if (props is not ImageProperties imageProperties)
        {
            return;
        }

        long observedResourceVersion = imageProperties.ResourceVersion;
        void OnPropertyChanged()
        {
            if (_disposed)
            {
                return;
            }

            long currentResourceVersion = imageProperties.ResourceVersion;
            if (currentResourceVersion == observedResourceVersion)
            {
                return;
            }

            observedResourceVersion = currentResourceVersion;
            // Version bumps for an element that is no longer registered only update the observed
            // version.
            if (_registeredItemIds.ContainsKey(element))
            {
                HandleResourceChange(element);
            }
        }

        props.Changed += OnPropertyChanged;
        _resourceWatchers[element] = () => props.Changed -= OnPropertyChanged;
    }

    /// <summary>
    /// Replaces the render item when a provider-taking resource appears or changes.
    /// </summary>
    private void HandleResourceChange(SceneElement element)
    {
        // Only image, VR photo sphere and camera elements rebuild their item on a resource change.
        if (element.Type is not (ElementType.Image or ElementType.VrPhotoSphere
            or ElementType.Camera))
        {
            return;
        }

        var newItem = CreateSceneItemForElement(element);
        if (newItem is null)
        {
            // A camera that can no longer build an item is withdrawn and, when it is still pinned
            // or in the current scene, put into pending; failures of both steps are collected into
            // one AggregateException.
            if (element.Type == ElementType.Camera)
            {
                List<Exception>? failures = null;
                try { UnregisterElement(element); }
                catch (Exception ex) { (failures ??= []).Add(ex); }
                try
                {
                    if (!_disposed && (_project.PinnedElements.Contains(element)
                        || _subscribedScene?.Elements.Contains(element) == true))
                    {
                        RegisterPendingElement(element);
                    }
                }
                catch (Exception ex) { (failures ??= []).Add(ex); }
                if (failures is not null)
                    throw new AggregateException("Native scene withdrawal cleanup failed.", failures);
            }
            return;
        }

        if (_registeredItemIds.TryGetValue(element, out var oldItemId))
        {
            // A replacement the scene rejects leaves the old item; the new item's resources are
            // disposed as unpublished.
            if (!_scene.ReplaceItem(oldItemId, newItem))
            {
                CleanupItem(newItem.Id, false);
                return;
            }
            List<Exception>? failures = null;
            // The old item's resources are released after the swap, and errors are collected so
            // registration of the new item still runs.
            try { CleanupItem(oldItemId); }
            catch (Exception ex) { (failures ??= []).Add(ex); }
            try
            {
                // If the bridge was disposed or the element re-registered during cleanup, the new
                // item is removed again instead of being tracked.
                if (_disposed || !_registeredItemIds.TryGetValue(element, out var currentItemId)
                    || currentItemId != oldItemId)
                {
                    try { DrainAudioAfterRemoval(RemoveSceneItem(newItem.Id)); }
                    finally { CleanupItem(newItem.Id); }
                    return;
                }
                TrackRegisteredItem(element, newItem.Id);
                RegisterElementPropertySync(element, newItem.Id);
            }
            catch (Exception ex) { (failures ??= []).Add(ex); }
            if (failures is not null)
                throw new AggregateException("Scene item replacement cleanup failed.", failures);
        }
        else
        {
            // An element that is not registered gets the new item added as a fresh registration.
            _scene.AddItem(Math.Clamp(element.LayerHint, 0, 2), newItem);
            TrackRegisteredItem(element, newItem.Id);
            RegisterElementPropertySync(element, newItem.Id);
        }
    }

    /// <summary>
    /// Subscribes to element.Changed and pushes property updates to the SceneItem.
    /// </summary>
    private void RegisterElementPropertySync(SceneElement element, int itemId)
    {
        // Pushes the element's audio, visibility and stretch to the item, then subscribes to
        // element and render-edit changes; every notification republishes the full item state, not
        // just the named property. Unsubscribe actions are stored under the item id so CleanupItem
        // detaches them.
        if (_disposed)
            return;
        _scene.UpdateItem(itemId, item =>
        {
            item.Volume = element.AudioVolume;
            item.Muted = element.AudioMuted;
            item.AudioRouting = element.AudioRouting;
            item.AudioSyncOffsetNs = AudioSyncOffsetConverter.ToNanoseconds(element.AudioSyncOffsetSeconds);
            item.SetDomainVisibility(element.IsVisible, element.IsIncludedInCapture,
                element.IsRenderSuppressed);
            if (element.Properties is MediaProperties mediaProperties)
            {
                item.Stretch = mediaProperties.Stretch;
            }
        });
        SyncAudioProvider(element, itemId);

        // The property name only selects the filter rebuild, the layer move and the
        // committed-renderer shortcuts; all other values are copied on every call.
        void OnPropertyChanged(SceneElement el, string propertyName)
        {
            if (_disposed)
                return;
            using var committedScope = _scene.BeginFrameSourceMutation();
            var x = (float)el.Bounds.X;
            var y = (float)el.Bounds.Y;
            // Non-positive sizes are published as 1, matching GetElementBounds.
            var w = el.Bounds.Width > 0 ? (float)el.Bounds.Width : 1f;
            var h = el.Bounds.Height > 0 ? (float)el.Bounds.Height : 1f;
            var providerKind = ElementTypeRegistry.Instance.GetProviderKind(el.Type);
            // Shared-provider elements take video and audio from their media source, with audio
            // routed through the editor chain when one is configured.
            var sharedMedia = providerKind == ProviderKind.Shared ? el.MediaSource as IMediaSource : null;
            var sharedAudio = sharedMedia is null ? null : ResolveElementAudio(el, sharedMedia.AudioProvider);
            var audioProviderChanged = false;
            _scene.UpdateItem(itemId, item =>
            {
                item.Bounds = new RectF(x, y, w, h);
                item.Opacity = el.Opacity;
                item.Rotation = ResolveElementRotation(el);
                item.Pivot = el.Pivot;
                item.Clips = el.Clips;
                item.SetDomainVisibility(el.IsVisible, el.IsIncludedInCapture,
                    el.IsRenderSuppressed);
                item.ZIndex = el.ZIndex;
                if (el.Properties is MediaProperties mediaProperties)
                {
                    item.Stretch = mediaProperties.Stretch;
                }
                else if (el.Properties is NdiSourceProperties ndi)
                {
                    item.Stretch = ndi.Stretch;
                }
                else if (el.Properties is WebRtcSourceProperties webRtc)
                {
                    item.Stretch = webRtc.Stretch;
                }
                else if (el.Properties is ScreenCaptureProperties capture)
                {
                    item.Stretch = capture.Stretch;
                }
                else if (el.Properties is CameraProperties camera)
                {
                    item.Stretch = camera.Stretch;
                }
                // Publish the persisted audio value, including an explicit silence.
                item.Volume = el.AudioVolume;
                item.Muted = el.AudioMuted;
                item.AudioRouting = el.AudioRouting;
                item.AudioSyncOffsetNs = AudioSyncOffsetConverter.ToNanoseconds(el.AudioSyncOffsetSeconds);
                // Cameras are excluded because their video provider changes by item replacement in
                // the resource watcher.
                if (el.Type != ElementType.Camera && sharedMedia is not null)
                {
                    item.Video = sharedMedia.VideoProvider;
                    audioProviderChanged = !ReferenceEquals(item.Audio, sharedAudio);
                    item.Audio = sharedAudio;
                }
                else if (el.Type != ElementType.Camera
                    && providerKind == ProviderKind.Shared)
                {
                    audioProviderChanged = item.Audio is not null;
                    item.Video = null;
                    item.Audio = null;
                }
                // The filter chain is rebuilt only for filter changes or a "Batch" notification.
                if (propertyName == nameof(SceneElement.Filters)
                    || propertyName == "Batch")
                {
                    item.Filters = Engine.Filters.FilterRegistry.Instance.BuildChain(el.Filters);
                }
            });
            // Layer moves happen outside UpdateItem and only for LayerHint or "Batch"
            // notifications, again clamped to 0–2.
            if (propertyName == nameof(SceneElement.LayerHint)
                || propertyName == "Batch")
            {
                _scene.MoveItemToLayer(itemId, Math.Clamp(el.LayerHint, 0, 2));
            }
            // Draining happens after UpdateItem has published the new provider.
            DrainAudioMixEpochAfterProviderSwap(audioProviderChanged, itemId);
            // The committed renderer is refreshed last, after the item's own state has been
            // updated.
            RefreshCommittedCanvasRenderer(el, itemId, propertyName);
        }

        // Edit state changes reuse the handler under the IsRenderEditActive name, which none of
        // the skip lists contain, so the committed renderer is refreshed.
        void OnRenderEditStateChanged(SceneElement element, bool active) =>
            OnPropertyChanged(element, nameof(SceneElement.IsRenderEditActive));

        element.ElementChanged += OnPropertyChanged;
        element.RenderEditStateChanged += OnRenderEditStateChanged;
        // Unsubscribers accumulate per item id, alongside any that the factory registered.
        if (!_itemUnsubscribers.TryGetValue(itemId, out var unsubscribers))
        {
            unsubscribers = new List<Action>();
            _itemUnsubscribers[itemId] = unsubscribers;
        }
        unsubscribers.Add(() => element.ElementChanged -= OnPropertyChanged);
        unsubscribers.Add(
            () => element.RenderEditStateChanged -= OnRenderEditStateChanged);
        // A second sync after subscribing picks up a provider change made between the first sync
        // and the subscription.
        SyncAudioProvider(element, itemId);
    }

    /// <summary>
    /// Synchronizes a mutable audio element's provider and routing identity.
    /// </summary>
    private void SyncAudioProvider(SceneElement element, int itemId)
    {
        // The raw provider comes from the media source when it is an IMediaSource, then passes
        // through the editor chain.
        var currentAudioProvider = ResolveElementAudio(element,
            (element.MediaSource as IMediaSource)?.AudioProvider);
        var audioProviderChanged = false;
        _scene.UpdateItem(itemId, item =>
        {
            // Only a different provider object counts as a swap that requires draining.
            audioProviderChanged = !ReferenceEquals(item.Audio, currentAudioProvider);
            item.Audio = currentAudioProvider;
        });
        DrainAudioMixEpochAfterProviderSwap(audioProviderChanged, itemId);
    }

    /// <summary>
    /// Removes an item and reports whether it carried audio.
    /// </summary>
    private bool RemoveSceneItem(int itemId, bool continuity = true)
    {
        // Audio presence is read before removal, while the item can still be found.
        var itemHasAudio = _scene.FindItem(itemId)?.Audio is not null;
        _scene.RemoveItem(itemId, continuity);
        return itemHasAudio;
    }

    private void DrainAudioAfterRemoval(bool removedAudio)
    {
        // Callers pass whether any removed item had audio; both callbacks are optional.
        if (!removedAudio)
            return;
        _drainAudioMixEpoch?.Invoke();
        _elementAudio?.ReleaseRetired();
    }

    private void DrainAudioMixEpochAfterProviderSwap(bool audioProviderChanged, int itemId)
    {
        if (!audioProviderChanged) return;
        _drainAudioMixEpoch?.Invoke();
        _elementAudio?.ReleaseRetired();
    }

    /// <summary>
    /// Routes element audio through the editor chain when one is configured.
    /// </summary>
    private IAudioProvider? ResolveElementAudio(SceneElement element, IAudioProvider? raw) =>
        _elementAudio is not null ? _elementAudio.Resolve(element, raw) : raw;



    /// <summary>
    /// Handles scene navigation: swaps the registered items and starts the configured transition.
    /// </summary>
    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        // Swaps the registered items for the newly current scene. A revision replacement of the
        // same scene id only reconciles membership. Otherwise outgoing content, backdrop and
        // committed schedule are captured, non-pinned items are unregistered, retained resources
        // get extra references for a transition when its duration is positive, and old items are
        // removed and cleaned up after the new scene registers.
        if (_disposed)
            return;
        using var committedScope = _scene.BeginFrameSourceMutation();
        var previousScene = _subscribedScene;
        // An out-of-range current index yields no scene, and the handler then only unregisters
        // items.
        var currentScene = _project.CurrentSceneIndex >= 0 && _project.CurrentSceneIndex < _project.Scenes.Count
            ? _project.Scenes[_project.CurrentSceneIndex] : null;
        var identityChanged = currentScene is not null && !ReferenceEquals(currentScene, _subscribedScene);
        // Same index and same scene object means a duplicate notification, which changes nothing.
        if (e.CurrentIndex == _lastNavigatedSceneIndex && !identityChanged)
            return;
        // Size validation happens before any mutation, so an invalid scene throws with the
        // previous scene intact.
        if (currentScene is not null)
            RecordingScene.ValidatePresentationSize(currentScene.Metadata.Size);
        using var update = _scene.BeginPresentationUpdate();
        _lastNavigatedSceneIndex = e.CurrentIndex;

        // Revision replacement of a scene with the same id keeps matching items and starts no
        // transition.
        if (identityChanged && e.Kind == NavigationKind.RevisionReplacement && previousScene is not null
            && previousScene.Metadata.Id == currentScene!.Metadata.Id)
        {
            UnsubscribeCurrentSlide();
            _subscribedScene = currentScene;
            ReconcileCurrentSceneElements();
            RegisterCurrentScene();
            PublishPreparedNeighbors();
            return;
        }

        // The outgoing schedule is read before unsubscribing, while _subscribedScene still names
        // the old scene.
        var fromAnimationStore = _subscribedScene?.AnimationStore;
        // Attestability is captured now because unregistering elements below changes what
        // CanAttestCommittedInputs reports.
        var fromScheduleAttestable = CanAttestCommittedInputs;
        var fromSchedule = fromAnimationStore is null
            ? null
            : GetCommittedAnimationSchedule(fromAnimationStore);
        // Preserve the outgoing transport position while changing schedule ownership.
        var fromPlaybackState = fromAnimationStore?.Schedule.PlaybackState;
        fromSchedule = fromSchedule?.WithPlaybackState(fromPlaybackState);
        // Content items and backdrop are snapshotted before any item leaves the scene, so the
        // transition can draw them.
        var fromContentItems = _scene.Content.GetItems();
        var fromBackdrop = new SceneSlideBackdrop(
            _scene.BackgroundColor,
            SceneSlideBackdrop.FindImage(_scene.Background.GetItems()));

        var fromScene = _subscribedScene;
        // Set from the outgoing scene, or null when there was none.
        _scene.TransitionFromSlideId = fromScene?.Metadata.Id;

        UnsubscribeCurrentSlide();
        CleanupAllPendingElements();

        // Unregister non-pinned elements
        var itemIdsToRemove = new List<int>();
        // Non-pinned elements leave the registry here, but their items stay published until after
        // the transition is created.
        foreach (var (domainElement, itemId) in _registeredItemIds.ToList())
        {
            if (!_pinnedRegistered.Contains(domainElement))
            {
                itemIdsToRemove.Add(itemId);
                _registeredItemIds.Remove(domainElement);
            }
        }

        var transitionSettings = _project.ResolveTransition(
            e.PreviousIndex, e.CurrentIndex, e.Kind);
        var durationMs = transitionSettings.DurationMs;

        List<DisposableRef>? resourceRefs = null;
        // Each retained resource gets an extra reference handed to the transition, so the
        // reference later released by CleanupItem is not the last one.
        if (durationMs > 0)
        {
            resourceRefs = new List<DisposableRef>();
            foreach (var itemId in itemIdsToRemove)
            {
                if (_itemDisposables.TryGetValue(itemId, out var disposableRef))
                {
                    disposableRef.AddRef();
                    resourceRefs.Add(disposableRef);
                }

                if (_foregroundResources.TryGetValue(itemId, out var foreground))
                {
                    foreground.Lifetime.AddRef();
                    resourceRefs.Add(foreground.Lifetime);
                }
            }

            // The backdrop is snapshotted beside the live item list, but its
            // image has its own source lifetime.
            var backdropImage = fromBackdrop.Image;
            // The backdrop image is looked up by item id because its lifetime is held in
            // _itemDisposables rather than with the content items.
            if (backdropImage is not null
                && _itemDisposables.TryGetValue(backdropImage.Id, out var imageLifetime))
            {
                imageLifetime.AddRef();
                resourceRefs.Add(imageLifetime);
            }

            // Transition settings store easing and direction as integers that are cast to the
            // engine enums.
            var easing = (EasingType)transitionSettings.Easing;
            var direction = (TransitionDirection)transitionSettings.Direction;
            // The outgoing items render at the playback position, else at the schedule's exit
            // duration, else at zero.
            var fromRenderContext = new SceneItemRenderContext(
                fromPlaybackState?.Position ?? fromSchedule?.ExitDuration ?? TimeSpan.Zero,
                fromAnimationStore,
                fromPlaybackState?.Phase ?? AnimationPhase.During,
                SceneRenderAudience.Composite,
                fromSchedule);

            var transition = CreateTransition(
                transitionSettings.Type, fromContentItems,
                durationMs, easing, direction, resourceRefs,
                fromRenderContext, fromBackdrop);
            if (transition is not null)
            {
                // Recorded only when a transition is published; CanAttestCommittedInputs consults
                // it while that transition is active.
                _transitionInputsAttestable = fromScheduleAttestable;
                _scene.ActiveTransition = transition;
            }
        }
        else
        {
            // A zero or negative duration clears any running transition.
            _scene.ActiveTransition = null;
        }

        // The continuity flag passed to RemoveSceneItem is true only when the outgoing scene is no
        // longer in the project.
        var sourceIsLiveInTimeline = fromScene is not null
            && _project.Scenes.Contains(fromScene);
        var removedAudio = false;
        foreach (var itemId in itemIdsToRemove)
        {
            removedAudio |= RemoveSceneItem(itemId, continuity: !sourceIsLiveInTimeline);
        }
        DrainAudioAfterRemoval(removedAudio);

        // Remove old background image if present
        if (currentScene is not null
            && _backgroundImageItemId != null && NeedsSceneBackgroundSync(currentScene))
            RemoveSceneBackgroundImage(raiseItemRemoved: !sourceIsLiveInTimeline);

        // Register current scene
        RegisterCurrentScene();

        // Old items are cleaned up after the new scene is registered; resources retained by a
        // transition survive through their extra references.
        foreach (var itemId in itemIdsToRemove)
        {
            CleanupItem(itemId);
        }

        PublishPreparedNeighbors();
    }

    /// <summary>
    /// Prepares canvas items of neighbouring scenes within a distance and texture budget,
    /// publishes them to the scene and lays them out on a background task.
    /// </summary>
    private void PublishPreparedNeighbors()
    {
        // Collects canvas items for scenes around the current one, nearest first, until the
        // distance limit or the texture budget is reached, then publishes them as the new prepared
        // set.
        if (_disposed || !PrepareNeighbors) return;
        var current = _project.CurrentSceneIndex;
        var count = _project.Scenes.Count;
        var renderScale = Math.Max(1f, _recordingWidth / BaseSceneWidth);
        var prepared = new List<PreparedSceneItem>();
        long estimatedBytes = 0;

        // Nearest scenes first; at each distance the next scene before the previous one.
        for (var distance = 1; distance < count && distance <= MaxPreparedDistance; distance++)
        {
            // The budget is checked only between distances and never before distance 1, so
            // distance 1 is always prepared and a distance can overshoot. Example: 100 MiB after
            // distance 1 still allows distance 2; 150 MiB then stops before distance 3.
            if (distance > 1 && estimatedBytes >= PreparedTextureBudgetBytes) break;
            // With current index 4, the order is 5, 3, then 6, 2, and so on.
            foreach (var index in new[] { current + distance, current - distance })
            {
                if (index < 0 || index >= count) continue;
                foreach (var element in _project.Scenes[index].Elements)
                {
                    // Invisible elements, elements with a media source and already registered ones
                    // such as pinned elements are skipped.
                    if (!element.EffectiveIsVisible || element.MediaSource is not null
                        || _registeredItemIds.ContainsKey(element)) continue;
                    var item = CreatePreparedItem(element);
                    if (item is null) continue;
                    prepared.Add(new(item, distance));
                    estimatedBytes += EstimateTextureBytes(item.Bounds, renderScale);
                }
            }
        }
        PublishPreparedItems(prepared.ToArray());
    }

    /// <summary>
    /// Cancels the previous layout, exchanges the prepared set in the scene and starts layout of
    /// the new set on the thread pool; an empty set means no task.
    /// </summary>
    private void PublishPreparedItems(PreparedSceneItem[] items)
    {
        _preparationCancellation?.Cancel(); _preparationCancellation?.Dispose();
        var cancellation = new CancellationTokenSource(); _preparationCancellation = cancellation;
        var previousLayout = _preparationLayout;
        var previous = _scene.ExchangePreparedItems(items);
        var token = cancellation.Token;
        _preparationLayout = items.Length == 0
            ? Task.CompletedTask
            : Task.Run(() => LayoutPreparedItems(items, token));
        // Previous renderers are retired only after the earlier layout task has ended, whether
        // completed or stopped by cancellation, so retirement never overlaps that layout pass.
        if (previous.Length != 0)
            previousLayout.ContinueWith(_ => RetirePreparedItems(previous),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    private static void LayoutPreparedItems(PreparedSceneItem[] items, CancellationToken token)
    {
        foreach (var item in items)
        {
            // Cancellation stops before the next item; items not reached are never marked ready.
            if (token.IsCancellationRequested) return;
            // A layout failure is logged and the item is still marked ready.
            try { item.Item.CanvasRenderer?.UpdateLayout(default); }
            catch (Exception ex) { DiagnosticsLogger.Warn("SceneGraphBridge", $"Подготовка элемента {item.Item.ElementId}: {ex.GetType().Name}: {ex.Message}"); }
            item.MarkReady();
        }
    }

    /// <summary>
    /// Estimates an RGBA texture at 4 bytes per pixel. Example: 400 × 300 at scale 2 gives 800 ×
    /// 600 × 4 = 1,920,000 bytes. Negative sizes count as zero, non-finite results as 0, and the
    /// result is capped at a quarter of long.MaxValue.
    /// </summary>
    private static long EstimateTextureBytes(RectF bounds, float scale)
    {
        var width = Math.Ceiling(Math.Max(0f, bounds.Width) * scale);
        var height = Math.Ceiling(Math.Max(0f, bounds.Height) * scale);
        var estimate = width * height * 4d;
        return double.IsFinite(estimate) ? (long)Math.Min(estimate, long.MaxValue / 4) : 0L;
    }

    /// <summary>
    /// Creates a fully constructed component without publishing mutable renderers into
    /// the current scene or schedule. Items with video or provider subscriptions are rejected.
    /// </summary>
    private SceneItem? CreatePreparedItem(SceneElement element)
    {
        // Only canvas-rendered types are prepared; only the first factory that handles the type is
        // tried.
        if (!ElementTypeRegistry.Instance.IsCanvasRendered(element.Type)) return null;
        foreach (var factory in _factories)
        {
            if (!factory.CanHandle(element.Type)) continue;
            // Uses the element's stable id, so a later real registration can reuse the same id.
            var itemId = AllocateItemId(element);
            var context = new SceneItemCreationContext
            { Element = element, ItemId = itemId,
                Bounds = GetElementBounds(element), RecordingScene = _scene,
                RenderScale = Math.Max(1f, _recordingWidth / BaseSceneWidth) };
            // The prepared flag makes live strokes and failed snapshots return null.
            var result = CreateCommittedFactoryItem(factory, context, prepared: true);
            if (result is null) return null;
            // Accepted items have a canvas renderer, no video and no provider subscriptions.
            if (result.Item.CanvasRenderer is not null && result.Item.Video is null
                && result.Unsubscribers is not { Count: > 0 })
            {
                result.Item.ElementId = element.Id;
                result.Item.Rotation = ResolveElementRotation(element);
                result.Item.Pivot = element.Pivot;
                result.Item.Clips = element.Clips;
                result.Item.SetDomainVisibility(element.IsVisible, element.IsIncludedInCapture,
                    element.IsRenderSuppressed);
                return result.Item;
            }
            // A rejected result was never published, so its subscriptions are undone and its
            // resources disposed directly.
            foreach (var unsubscribe in result.Unsubscribers ?? []) unsubscribe();
            result.Disposable?.Dispose();
            result.Item.ForegroundRenderer?.Dispose();
            return null;
        }
        return null;
    }

    private void RetirePreparedItems(PreparedSceneItem[] items)
    {
        foreach (var item in items)
        {
            // Prepared items own no DisposableRef, so their renderers are retired individually.
            if (item.Item.CanvasRenderer is { } renderer)
                _scene.RetireRenderResource(renderer);
            if (item.Item.ForegroundRenderer is { } foreground)
                _scene.RetireRenderResource(foreground);
        }
    }

    /// <summary>
    /// Constructs the transition and has it acquire exclusive retained sources.
    /// Committed transition state is published by the caller afterward.
    /// </summary>
    internal static ISceneTransition? CreateTransition(int type,
        SceneItem[] fromContentItems,
        int durationMs, EasingType easing, TransitionDirection direction,
        List<DisposableRef> resourceRefs,
        SceneItemRenderContext fromRenderContext,
        SceneSlideBackdrop fromBackdrop)
    {
        // Types 0–5 map to slide, fade, zoom, wipe, zoom-and-slide and scale; any other value
        // falls back to slide.
        return type switch
        {
            0 => new SlideTransition(fromContentItems, durationMs, direction, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
            1 => new FadeTransition(fromContentItems, durationMs, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
            2 => new ZoomTransition(fromContentItems, durationMs, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
            3 => new WipeTransition(fromContentItems, durationMs, direction, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
            4 => new ZoomAndSlideTransition(fromContentItems, durationMs, direction, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
            5 => new ScaleTransition(fromContentItems, durationMs, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
            _ => new SlideTransition(fromContentItems, durationMs, direction, easing,
                resourceRefs, fromRenderContext, fromBackdrop),
        };
    }

    /// <summary>
    /// Unsubscribes from the current slide's metadata and elements changed events.
    /// </summary>
    private void UnsubscribeCurrentSlide()
    {
        // Metadata and scene handlers are detached separately, because metadata can be replaced
        // while the scene stays subscribed.
        if (_subscribedMetadata is not null)
        {
            _subscribedMetadata.PropertyChanged -= OnSceneMetadataPropertyChanged;
            _subscribedMetadata = null;
        }

        // Clearing _subscribedScene also makes BaseSceneWidth fall back to its default until a
        // scene is registered again.
        if (_subscribedScene is not null)
        {
            _subscribedScene.AnimationStore.ScheduleInvalidated
                -= OnCommittedScheduleInvalidated;
            _subscribedScene.ElementsChanged -= OnSceneElementsChanged;
            _subscribedScene.PropertyChanged -= OnScenePropertyChanged;
            _subscribedScene = null;
        }
    }

    /// <summary>
    /// Registers the current scene's metadata, elements, and event handlers.
    /// </summary>
    private void RegisterCurrentScene()
    {
        // Syncs the background, subscribes to the current scene's animation, element, property and
        // metadata events, and registers each element not yet registered.
        var currentScene = _project.CurrentSceneIndex >= 0 && _project.CurrentSceneIndex < _project.Scenes.Count
            ? _project.Scenes[_project.CurrentSceneIndex] : null;
        if (currentScene is null) return;

        SyncSceneBackground(currentScene);

        // Set before capturing the schedule and registering elements, because both read
        // _subscribedScene, and registration derives its render scale from its width.
        _subscribedScene = currentScene;
        CaptureCommittedAnimationSchedule();
        // Removing before adding keeps the schedule handler single even if this scene was already
        // subscribed.
        currentScene.AnimationStore.ScheduleInvalidated
            -= OnCommittedScheduleInvalidated;
        currentScene.AnimationStore.ScheduleInvalidated
            += OnCommittedScheduleInvalidated;
        // These two handlers are not guarded; UnsubscribeCurrentSlide must run before a scene is
        // registered again.
        currentScene.ElementsChanged += OnSceneElementsChanged;
        currentScene.PropertyChanged += OnScenePropertyChanged;
        SubscribeToSceneMetadata(currentScene.Metadata);

        var registered = 0;
        foreach (var element in currentScene.Elements)
        {
            if (element is null) continue;
            // Already registered elements, for example pinned ones that are also in this scene,
            // keep their items.
            if (_registeredItemIds.ContainsKey(element)) continue;
            if (TryRegisterElement(element)) registered++;
        }
    }

    /// <summary>
    /// Subscribes to changes on the given SceneMetadata instance.
    /// </summary>
    private void SubscribeToSceneMetadata(SceneMetadata metadata)
    {
        // Detaches the previous metadata so only one metadata object drives background syncs.
        if (_subscribedMetadata is not null)
            _subscribedMetadata.PropertyChanged -= OnSceneMetadataPropertyChanged;

        _subscribedMetadata = metadata;
        metadata.PropertyChanged += OnSceneMetadataPropertyChanged;
    }

    /// <summary>
    /// Handles metadata replacement on the current scene.
    /// Re-subscribes to the new metadata and re-syncs the background.
    /// </summary>
    private void OnScenePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed) return;
        // Only a replacement of the whole metadata object matters here; changes inside it arrive
        // through OnSceneMetadataPropertyChanged.
        if (e.PropertyName != nameof(Scene.Metadata)) return;
        if (sender is not Scene changed) return;

        SubscribeToSceneMetadata(changed.Metadata);
        SyncSceneBackground(changed);
    }

    /// <summary>
    /// Handles current slide metadata changes (background/size) during a visit to avoid losing
    /// edits made after the slide was first navigated to.
    /// </summary>
    private void OnSceneMetadataPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed || _subscribedScene is null) return;
        // Background color, background resource and size are the only metadata properties that
        // trigger a background sync.
        if (e.PropertyName is nameof(SceneMetadata.BackgroundColor)
            or nameof(SceneMetadata.BackgroundResource)
            or nameof(SceneMetadata.Size))
            SyncSceneBackground(_subscribedScene);
    }

    private void OnProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
            return;
        if (_subscribedScene is null)
            return;
        // Opacity scales the background alpha and the backdrop's opacity, and the base path
        // resolves the image file.
        if (e.PropertyName is nameof(Project.BackgroundOpacity)
            or nameof(Project.ResourceBasePath))
            SyncSceneBackground(_subscribedScene);
    }

    /// <summary>
    /// Synchronizes the render scene background from the current slide metadata.
    /// Removes the previous background image element, sets the scene background color,
    /// and, when no color is set, creates a new background image element from the metadata resource.
    /// </summary>
    private void SyncSceneBackground(Scene currentScene)
    {
        using var update = _scene.BeginPresentationUpdate();
        // Presentation size is applied on every call, even when the background itself needs no
        // sync.
        _scene.SetPresentationSize(currentScene.Metadata.Size);
        // Takes the old backdrop out of publication, then applies either a color or an image
        // backdrop and remembers the inputs. A missing, empty, non-image or absent-file resource
        // leaves no backdrop but is still remembered, so it is not retried until an input changes.
        if (!NeedsSceneBackgroundSync(currentScene)) return;
        // Take the background out of publication before replacing its color or renderer.
        RemoveSceneBackgroundImage();

        // Alpha is scaled by the project opacity and clamped; for example A = 200 at opacity 0.5
        // gives 100.
        _scene.BackgroundColor = currentScene.Metadata.BackgroundColor is { } bg
            ? new SceneBackgroundColor(bg.R, bg.G, bg.B,
                (byte)Math.Clamp((int)Math.Round(bg.A * _project.BackgroundOpacity), 0, 255))
            : null;
        // A background color takes precedence; no backdrop image is created then.
        if (_scene.BackgroundColor.HasValue)
        {
            RememberSyncedBackground(currentScene);
            return;
        }

        var resource = currentScene.Metadata.BackgroundResource;
        if (resource is null || resource.IsEmpty || resource.Type != ResourceType.Image)
        {
            RememberSyncedBackground(currentScene);
            return;
        }
        var path = resource.GetAbsolutePath(_project.ResourceBasePath);
        if (!File.Exists(path))
        {
            RememberSyncedBackground(currentScene);
            return;
        }

        var imageProperties = new ImageProperties
        {
            ImagePath = path,
            Stretch = (int)Avalonia.Media.Stretch.Uniform,
        };
        // The synthetic element covers the whole scene and is named after the scene id.
        var backdropElement = new SceneElement(
            $"scene-background:{currentScene.Metadata.Id:N}",
            ElementType.Image,
            new Rect2D(0, 0, currentScene.Metadata.Size.Width, currentScene.Metadata.Size.Height),
            imageProperties);
        var itemId = AllocateBackdropItemId(currentScene, path);
        IDirectCanvasRenderer? renderer = null;
        var scopeAdded = false;
        try
        {
            renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(backdropElement);
            // The renderer is laid out before the item is published.
            renderer.UpdateLayout(default);
            // ZIndex int.MinValue keeps the backdrop below the other items of layer 0.
            var item = new SceneItem(itemId)
            {
                Name = "SceneBackground:" + System.IO.Path.GetFileName(path),
                IsSlideBackdrop = true,
                CanvasRenderer = renderer,
                Bounds = GetElementBounds(backdropElement),
                ZIndex = int.MinValue,
                Opacity = (float)_project.BackgroundOpacity,
                Visible = true,
            };
            // Register cleanup before publication.
            _itemDisposables[itemId] = new DisposableRef(renderer, $"SceneBackground:{itemId}");
            // From here a failure goes through CleanupItem, which disposes the registered resource
            // as unpublished; before this point only the renderer is disposed.
            scopeAdded = true;
            _scene.AddItem(0, item);
            _backgroundImageItemId = itemId;
            RememberSyncedBackground(currentScene);
        }
        catch
        {
            if (scopeAdded)
                CleanupItem(itemId, wasPublished: false);
            else renderer?.Dispose();
            throw;
        }
    }

    private bool NeedsSceneBackgroundSync(Scene currentScene)
    {
        var metadata = currentScene.Metadata;
        // Opacity differences up to 0.0001 are ignored; for example 0.5 against 0.50005 needs no
        // sync.
        return !_hasSyncedBackground
            || metadata.BackgroundColor != _syncedBackgroundColor
            || !Equals(metadata.BackgroundResource, _syncedBackgroundResource)
            || !string.Equals(_project.ResourceBasePath, _syncedBackgroundBasePath, StringComparison.Ordinal)
            || Math.Abs(_project.BackgroundOpacity - _syncedBackgroundOpacity) > 0.0001
            || metadata.Size != _syncedBackgroundSize;
    }

    private void RememberSyncedBackground(Scene currentScene)
    {
        // Called on every completed sync path, including those that create no backdrop.
        _hasSyncedBackground = true;
        _syncedBackgroundColor = currentScene.Metadata.BackgroundColor;
        _syncedBackgroundResource = currentScene.Metadata.BackgroundResource;
        _syncedBackgroundBasePath = _project.ResourceBasePath;
        _syncedBackgroundOpacity = _project.BackgroundOpacity;
        _syncedBackgroundSize = currentScene.Metadata.Size;
    }

    /// <summary>
    /// Reuses the backdrop item id for the same scene and image path
    /// while that item is not in the scene.
    /// </summary>
    private int AllocateBackdropItemId(Scene scene, string path)
    {
        // The stored tuple field named BasePath holds the absolute image path passed in; the id is
        // reused only for the same path and only while no item with that id is in the scene.
        if (_stableBackdropItemIdByScene.TryGetValue(scene, out var stable)
            && string.Equals(stable.Value.BasePath, path, StringComparison.Ordinal)
            && _scene.FindItem(stable.Value.ItemId) is null)
        {
            return stable.Value.ItemId;
        }
        // A new path or an id still in use allocates a fresh id and overwrites the stored pair.
        var itemId = Interlocked.Increment(ref _nextItemId);
        _stableBackdropItemIdByScene.AddOrUpdate(scene, new((path, itemId)));
        return itemId;
    }

    /// <summary>
    /// Removes the background image that was created by SyncSceneBackground.
    /// </summary>
    private void RemoveSceneBackgroundImage(bool raiseItemRemoved = true)
    {
        // Does nothing when no backdrop image was published.
        if (_backgroundImageItemId is not { } itemId)
            return;

        // The flag is forwarded as RemoveSceneItem's continuity argument.
        DrainAudioAfterRemoval(RemoveSceneItem(itemId, raiseItemRemoved));
        CleanupItem(itemId);
        _backgroundImageItemId = null;
    }

    /// <summary>
    /// Records the domain element and its engine item id.
    /// Pinned elements are also tracked in _pinnedRegistered.
    /// </summary>
    private void TrackRegisteredItem(SceneElement element, int itemId)
    {
        _registeredItemIds[element] = itemId;

        // Pinned membership is re-evaluated on every tracking call, so an element can move between
        // pinned and slide tracking.
        if (_project.PinnedElements.Contains(element))
            _pinnedRegistered.Add(element);
        else
            _pinnedRegistered.Remove(element);
    }

    /// <summary>
    /// Registers all pinned elements from the project with the engine scene.
    /// </summary>
    private void RegisterPinnedElements()
    {
        // Elements already registered, for example through the current scene, keep their items.
        foreach (var element in _project.PinnedElements)
        {
            if (_registeredItemIds.ContainsKey(element))
                continue;
            TryRegisterElement(element);
        }
    }

    /// <summary>
    /// Removes a registered element, its pending creation subscription, and any resource
    /// watcher. The common path drives removal from project collection events, but pinned
    /// and slide elements can also be withdrawn or have their camera reference replaced.
    /// </summary>
    private void UnregisterElement(SceneElement element)
    {
        // Pending subscription and resource watcher are dropped even when the element has no item.
        CleanupPendingElement(element);
        CleanupResourceWatcher(element);
        _pinnedRegistered.Remove(element);

        if (_registeredItemIds.Remove(element, out var itemId))
        {
            DrainAudioAfterRemoval(RemoveSceneItem(itemId));
            CleanupItem(itemId);
            return;
        }
    }

    /// <summary>
    /// Handles changes to the project's pinned elements collection.
    /// </summary>
    private void OnPinnedElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        if (_disposed)
            return;

        switch (e.ChangeType)
        {
            // Added pinned elements are unregistered first, so an existing slide registration is
            // replaced by a fresh one tracked as pinned.
            case SceneElementChangeType.Added:
                foreach (var element in e.AffectedElements)
                {
                    UnregisterElement(element);
                    TryRegisterElement(element);
                }
                break;
            case SceneElementChangeType.Removed:
                foreach (var element in e.AffectedElements)
                {
                    // An element unpinned while still in the current scene is re-registered as a
                    // slide element instead of being removed.
                    var isDuplicateInCurrentScene = _subscribedScene?.Elements.Contains(element) == true;
                    if (isDuplicateInCurrentScene)
                    {
                        UnregisterElement(element);
                        TryRegisterElement(element);
                    }
                    else
                    {
                        UnregisterElement(element);
                    }
                }
                break;
            // Only pinned registrations no longer in the project's pinned collection are dropped;
            // the remaining pinned elements are then registered.
            case SceneElementChangeType.Cleared:
                {
                    var pinned = _pinnedRegistered.ToList();
                    foreach (var element in pinned)
                    {
                        if (!_project.PinnedElements.Contains(element))
                            UnregisterElement(element);
                    }
                }
                RegisterPinnedElements();
                break;
        }
    }

    /// <summary>
    /// Allocates a new unique item ID.
    /// </summary>
    private int AllocateItemId(SceneElement element)
    {
        // The stable id is reused unless a registered element already holds it; ContainsValue
        // scans the whole registry.
        if (_stableItemIdByElement.TryGetValue(element, out var stable)
            && !_registeredItemIds.ContainsValue(stable.Value))
        {
            return stable.Value;
        }
        var itemId = Interlocked.Increment(ref _nextItemId);
        _stableItemIdByElement.AddOrUpdate(element, new(itemId));
        return itemId;
    }

    /// <summary>
    /// Creates a SceneItem for the given domain element based on its type.
    /// Returns null if the element type is unrecognized or media source is unavailable.
    /// </summary>
    private SceneItem? CreateSceneItemForElement(SceneElement element)
    {
        // Tries factories in order and returns the first item built, recording its disposable,
        // foreground renderer and unsubscribers under the item id before finishing setup; a
        // factory returning null lets the next handling factory try.
        var bounds = GetElementBounds(element);
        var renderScale = Math.Max(1f, _recordingWidth / BaseSceneWidth);

        foreach (var factory in _factories)
        {
            if (!factory.CanHandle(element.Type)) continue;

            // Each attempt asks for an id, which is the same stable id while the element is not
            // registered.
            var itemId = AllocateItemId(element);
            var context = new SceneItemCreationContext
            {
                Element = element,
                ItemId = itemId,
                Bounds = bounds,
                RecordingScene = _scene,
                RenderScale = renderScale,
            };

            var result = CreateCommittedFactoryItem(factory, context);
            if (result != null)
            {
                // Ownership is recorded before item setup so a setup failure can release it
                // through CleanupItem.
                if (result.Disposable is not null)
                    _itemDisposables[itemId] = new DisposableRef(
                        result.Disposable, $"{element.Type}:{itemId}");
                if (result.Item.ForegroundRenderer is { } foreground)
                    _foregroundResources[itemId] = new ForegroundResource(
                        element.MediaSource as IMediaPlaybackSnapshotProvider,
                        new DisposableRef(foreground, $"foreground:{itemId}"));
                if (result.Unsubscribers is not null)
                {
                    if (!_itemUnsubscribers.TryGetValue(itemId, out var unsubscribers))
                    {
                        unsubscribers = [];
                        _itemUnsubscribers[itemId] = unsubscribers;
                    }
                    unsubscribers.AddRange(result.Unsubscribers);
                }

                try
                {
                    result.Item.ElementId = element.Id;
                    result.Item.AudioSourceId = AudioRoutingIds.ElementSource(element.Id);
                    result.Item.AudioRouting = element.AudioRouting;
                    result.Item.Audio = ResolveElementAudio(element, result.Item.Audio);
                    result.Item.Rotation = ResolveElementRotation(element);
                    result.Item.Pivot = element.Pivot;
                    result.Item.Clips = element.Clips;
                    result.Item.SetDomainVisibility(element.IsVisible, element.IsIncludedInCapture,
                        element.IsRenderSuppressed);
                    result.Item.Filters = Engine.Filters.FilterRegistry.Instance
                        .BuildChain(element.Filters);
                    return result.Item;
                }
                catch (Exception setupException)
                {
                    DiagnosticsLogger.Error("SceneGraphBridge",
                        $"Scene item preparation failed: {setupException}");
                    // The item was never published, so CleanupItem disposes its resources
                    // directly.
                    try { CleanupItem(itemId, wasPublished: false); }
                    catch (Exception cleanupException)
                    {
                        throw new AggregateException(
                            "Scene item preparation and cleanup failed.",
                            setupException, cleanupException);
                    }
                    throw;
                }
            }
        }

        return null;
    }

    /// <summary>Combines static frame rotation with dynamic camera roll.</summary>
    private static float ResolveElementRotation(SceneElement element)
    {
        // Frame and camera rotation are summed and wrapped into [0, 360); for example 350 + 20
        // gives 10, and -30 gives 330.
        var cameraRotation = element.Properties is CameraProperties camera ? camera.Rotation : 0;
        var rotation = (element.Rotation + cameraRotation) % 360d;
        return (float)(rotation < 0 ? rotation + 360d : rotation);
    }

    /// <summary>
    /// Handles collection changes (Added/Removed/Cleared) from the slide's elements collection.
    /// </summary>
    private void OnSceneElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        if (_disposed)
            return;

        switch (e.ChangeType)
        {
            // Elements that already have an item are not registered twice.
            case SceneElementChangeType.Added:
                foreach (var element in e.AffectedElements)
                {
                    if (element is null) continue;
                    if (_registeredItemIds.ContainsKey(element)) continue;
                    TryRegisterElement(element);
                }
                break;

            case SceneElementChangeType.Removed:
                foreach (var element in e.AffectedElements)
                {
                    if (element is null) continue;
                    // Pinned elements keep their items when removed from the scene's collection.
                    if (_pinnedRegistered.Contains(element)) continue;

                    CleanupPendingElement(element);
                    CleanupResourceWatcher(element);

                    if (_registeredItemIds.Remove(element, out var itemId))
                    {
                        DrainAudioAfterRemoval(RemoveSceneItem(itemId));
                        CleanupItem(itemId);
                    }
                }
                break;

            // All non-pinned items are removed first and audio drained once, then each item is
            // cleaned up and pending subscriptions dropped.
            case SceneElementChangeType.Cleared:
            {
                var itemIdsToRemove = new List<int>();
                var removed = false;
                foreach (var (domainElement, itemId) in _registeredItemIds.ToList())
                {
                    if (_pinnedRegistered.Contains(domainElement)) continue;
                    removed |= RemoveSceneItem(itemId);
                    itemIdsToRemove.Add(itemId);
                    _registeredItemIds.Remove(domainElement);
                }
                DrainAudioAfterRemoval(removed);
                foreach (var itemId in itemIdsToRemove)
                {
                    CleanupItem(itemId);
                }
                CleanupAllPendingElements();
                break;
            }

            // These changes only affect background and size, which the background sync handles.
            case SceneElementChangeType.BackgroundChanged:
            case SceneElementChangeType.SizeChanged:
            case SceneElementChangeType.DurationChanged:
                SyncContentPropertiesFromUI();
                break;

            // A replaced slide keeps matching registrations and only reconciles membership before
            // the background sync.
            case SceneElementChangeType.SlideReplaced:
                ReconcileCurrentSceneElements();
                SyncContentPropertiesFromUI();
                break;
        }
    }

    /// <summary>
    /// Reconciles registrations with the current scene's element membership: elements no longer
    /// present are removed, pending subscriptions of absent elements are dropped, and new
    /// members are registered. Pinned elements are kept.
    /// </summary>
    private void ReconcileCurrentSceneElements()
    {
        // Uses the subscribed scene, so it must run after _subscribedScene points at the scene to
        // reconcile against.
        var currentScene = _subscribedScene;
        if (currentScene is null) return;
        var currentElements = new HashSet<SceneElement>(currentScene.Elements);

        foreach (var element in _registeredItemIds.Keys.ToArray())
        {
            if (_pinnedRegistered.Contains(element)) continue;
            if (!currentElements.Contains(element))
                UnregisterElement(element);
        }
        foreach (var element in _pendingElements.Keys.ToArray())
        {
            // Pending entries of pinned elements are kept even when the scene no longer contains
            // them.
            if (_project.PinnedElements.Contains(element)) continue;
            if (!currentElements.Contains(element))
                CleanupPendingElement(element);
        }
        foreach (var element in currentElements)
        {
            // Elements already pending keep their existing subscription instead of retrying now.
            if (!_registeredItemIds.ContainsKey(element)
                && !_pendingElements.ContainsKey(element))
                TryRegisterElement(element);
        }
    }

    /// <summary>
    /// Gets the screen bounds of an element.
    /// </summary>
    private RectF GetElementBounds(SceneElement element)
    {
        // Non-positive width or height becomes 1, so an element of size 0 × 40 is published as 1 ×
        // 40.
        var b = element.Bounds;
        var w = b.Width > 0 ? (float)b.Width : 1f;
        var h = b.Height > 0 ? (float)b.Height : 1f;
        return new RectF((float)b.X, (float)b.Y, w, h);
    }

    /// <summary>
    /// Falls back to 1920 when no scene is subscribed.
    /// </summary>
    private float BaseSceneWidth => (float)(_subscribedScene?.Metadata.Size.Width ?? 1920d);

    /// <summary>
    /// Removes all item-specific subscriptions and references for the specified item ID.
    /// </summary>
    private void CleanupItem(int itemId, bool wasPublished = true)
    {
        // Releases the foreground renderer, then runs unsubscribers, then the factory disposable;
        // each step is attempted even if an earlier one fails. Published resources are retired
        // through the scene, unpublished ones disposed directly, and failures are logged and
        // thrown together.
        List<Exception>? failures = null;
        if (_foregroundResources.Remove(itemId, out var foreground))
        {
            try
            {
                if (wasPublished)
                    _scene.RetireRenderResource(foreground.Lifetime);
                else foreground.Lifetime.Dispose();
            }
            catch (Exception ex) { (failures ??= []).Add(ex); }
        }
        if (_itemUnsubscribers.Remove(itemId, out var unsubscribers))
        {
            foreach (var unsub in unsubscribers)
            {
                try { unsub(); }
                catch (Exception ex) { (failures ??= []).Add(ex); }
            }
        }
        if (_itemDisposables.Remove(itemId, out var disposable))
        {
            try
            {
                if (!wasPublished) disposable.Dispose();
                else _scene.RetireRenderResource(disposable);
            }
            catch (Exception ex) { (failures ??= []).Add(ex); }
        }
        if (failures is not null)
        {
            DiagnosticsLogger.Error("SceneGraphBridge",
                $"Scene item {itemId} cleanup failed: {failures.Count} error(s).");
            throw new AggregateException(
                $"Scene item {itemId} cleanup failed.", failures);
        }
    }

    /// <summary>
    /// Removes the pending element creation subscription.
    /// </summary>
    private void CleanupPendingElement(SceneElement element)
    {
        // Removing the entry before invoking the action means a second call does nothing.
        if (_pendingElements.Remove(element, out var unsubscribe))
        {
            unsubscribe();
        }
    }

    private void CleanupResourceWatcher(SceneElement element)
    {
        if (_resourceWatchers.Remove(element, out var unsubscribe))
        {
            unsubscribe();
        }
    }

    /// <summary>
    /// Removes all pending element creation subscriptions and resource watchers.
    /// </summary>
    private void CleanupAllPendingElements()
    {
        // Both maps are snapshotted and cleared before any action runs, so every action is
        // attempted once and failures are thrown together.
        IEnumerable<Action> cleanups = _pendingElements.Values;
        cleanups = cleanups.Concat(_resourceWatchers.Values);
        var cleanupArray = cleanups.ToArray();
        _pendingElements.Clear();
        _resourceWatchers.Clear();
        List<Exception>? failures = null;
        foreach (var unsubscribe in cleanupArray)
        {
            try { unsubscribe(); }
            catch (Exception ex) { (failures ??= []).Add(ex); }
        }
        if (failures is not null)
            throw new AggregateException("Pending scene subscriptions cleanup failed.", failures);
    }
    #endregion

    #region IDisposable
    /// <summary>
    /// Disposes the bridge and rethrows any disposal failure.
    /// </summary>
    public void CloseChecked()
    {
        // A Dispose already running makes CloseChecked throw instead of returning a partial
        // result.
        if (_disposalInProgress)
            throw new InvalidOperationException("Scene graph bridge closure is already in progress.");
        Dispose();
        // The failure of the latest Dispose pass, including failures kept from earlier passes, is
        // rethrown with its original stack.
        var failure = Volatile.Read(ref _disposalFailure);
        if (failure is not null)
            ExceptionDispatchInfo.Throw(failure);
    }

    public void Dispose()
    {
        // Returns at once during a reentrant call, or when already disposed with nothing deferred;
        // otherwise a later call retries remaining items.
        if (_disposalInProgress || (_disposed && _deferredDisposalItems.Count == 0)) return;
        _disposalInProgress = true;
        try
        {
            // The first pass records what must be torn down, detaches every subscription, clears
            // registrations, background and transition, and retires the prepared set; later passes
            // start below this block.
            if (!_disposed)
            {
            _disposed = true;
            // Every registered item and the backdrop image are owed cleanup.
            _deferredDisposalItems.UnionWith(_registeredItemIds.Values);
            if (_backgroundImageItemId is { } achievedBackground)
                _deferredDisposalItems.Add(achievedBackground);
            // The exact published objects are remembered, and audio-carrying ones noted for the
            // drain.
            foreach (var id in _deferredDisposalItems)
            {
                var published = _scene.FindItem(id);
                if (published is null) continue;
                _disposalPublishedItems.Add(id, published);
                if (published.Audio is not null) _deferredDisposalAudio.Add(id);
            }

            _project.SceneNavigated -= OnSceneNavigated;
            _project.PinnedElementsChanged -= OnPinnedElementsChanged;
            _project.PropertyChanged -= OnProjectPropertyChanged;
            // Each step's failure is recorded in _terminalDisposalFailures so the remaining steps
            // still run.
            DisposalStep(UnsubscribeCurrentSlide);
            DisposalStep(CleanupAllPendingElements);
            _registeredItemIds.Clear();
            _pinnedRegistered.Clear();
            _backgroundImageItemId = null;
            _scene.BackgroundColor = null;
            _scene.ActiveTransition = null;
            // Publishing an empty set cancels layout and retires the previous prepared items once
            // that layout ends.
            DisposalStep(() => PublishPreparedItems([]));
            DisposalStep(() => _preparationCancellation?.Dispose());
            _preparationCancellation = null;
            }
            // Failures of earlier passes are included again in this pass's result.
            var failures = new List<Exception>(_terminalDisposalFailures);
            try { _scene.RemoveItems(_disposalPublishedItems); }
            catch (Exception ex) { failures.Add(ex); }
            var audioRemoved = false;
            try
            {
                DrainAudioAfterRemoval(_deferredDisposalAudio.Count != 0);
                audioRemoved = true;
            }
            catch (Exception ex) { failures.Add(ex); }
            // An item the scene still holds as the same object was not removed; it stays deferred
            // for a later Dispose.
            foreach (var itemId in _deferredDisposalItems.ToArray())
            {
                if (_disposalPublishedItems.TryGetValue(itemId, out var closedItem)
                    && ReferenceEquals(_scene.FindItem(itemId), closedItem)) continue;
                // When the audio drain failed, audio-carrying items stay deferred.
                if (!audioRemoved && _deferredDisposalAudio.Contains(itemId)) continue;
                try { CleanupItem(itemId); }
                catch (Exception ex) { _terminalDisposalFailures.Add(ex); failures.Add(ex); }
                // Cleanup is attempted once per item; even a failed cleanup removes the item from
                // the deferred sets, with its failure kept in _terminalDisposalFailures.
                _deferredDisposalItems.Remove(itemId);
                _disposalPublishedItems.Remove(itemId);
                _deferredDisposalAudio.Remove(itemId);
            }
            // A pass with no failures clears the stored failure.
            var disposalFailure = failures.Count == 0 ? null : new AggregateException(
                "Scene graph bridge disposal failed.", failures);
            Volatile.Write(ref _disposalFailure, disposalFailure);
            if (disposalFailure is not null)
                DiagnosticsLogger.Error("SceneGraphBridge",
                    $"Disposal failed; retained={_deferredDisposalItems.Count}: {disposalFailure}");
        }
        finally { _disposalInProgress = false; }
    }

    /// <summary>
    /// Keeps one failing disposal step from stopping the others, recording its failure for every
    /// later pass.
    /// </summary>
    private void DisposalStep(Action action)
    {
        try { action(); }
        catch (Exception ex) { _terminalDisposalFailures.Add(ex); }
    }

    #endregion
}
