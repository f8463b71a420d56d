/*
 * Keeps a scene's elements, its metadata and its animation store, and turns the scene to and from
 * its serialized DTO form. Element mutations take a lock, rebuild the list and publish a fresh
 * immutable array, which readers and the animation store read without locking. Every content
 * change sets a dirty flag, and element changes raise PropertyChanged and ElementsChanged unless a
 * suppression guard is open. Each notification step records its exception so the later steps still
 * run, and ThrowIfFailed is called at the end. Scene-level data from an import (id, property bag,
 * extension data, element order, unknown elements, animation entries) is kept aside so ToDto can
 * write it back.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Project;

public class Scene : INotifyPropertyChanged
{
    /// <summary>
    /// Mutated only inside _elementsLock, and each mutation rebuilds _snapshot from it with
    /// ToArray.
    /// </summary>
    private readonly List<SceneElement> _elements = [];
    /// <summary>
    /// Element DTOs this scene does not model as SceneElement; ToDto appends copies of them after
    /// the live elements.
    /// </summary>
    private readonly List<SceneElementDto> _preservedOpaqueElements = [];
    /// <summary>
    /// Imported animation entry DTOs that are handed to AnimationSerialization.ExportEntries next
    /// to the live store when exporting.
    /// </summary>
    private readonly List<AnimationEntryDto> _preservedAnimationEntries = [];
    /// <summary>
    /// Element ids in source order. At export, RestoreSerializedElementOrder uses them to reorder
    /// the combined live and opaque element DTOs.
    /// </summary>
    private IReadOnlyList<string> _preservedSerializedElementOrder = [];
    /// <summary>
    /// When true, ToDto writes an Animations list even if it is empty instead of leaving it null.
    /// </summary>
    private bool _preservedSerializedAnimationsPresent;
    /// <summary>
    /// When true, ToDto sets Speaker even if Metadata.Speaker is null.
    /// </summary>
    private bool _preservedSerializedSpeakerSpecified;
    /// <summary>
    /// When not null, ToDto writes it in place of Metadata.Id, and IsUntouched returns false.
    /// </summary>
    private string? _preservedSerializedId;
    private IReadOnlyDictionary<string, object?>? _preservedProperties;
    private IReadOnlyDictionary<string, JsonElement>? _preservedExtensionData;
    private readonly SceneAnimationStore _animationStore;
    private SceneMetadata _metadata;
    /// <summary>
    /// Nesting depth of open SuppressEvents guards. ElementsChanged is raised only while it is
    /// zero.
    /// </summary>
    private int _suppressCount;
    private bool _hasContentChanges;

    /// <summary>
    /// True only for a scene with no recorded change, no elements, no preserved id or opaque
    /// elements, an empty animation store and empty title and teleprompter text. For example, new
    /// Scene() with nothing added is untouched, but new Scene(someMetadata) is not, because the
    /// constructor sets the dirty flag when metadata is supplied.
    /// </summary>
    public bool IsUntouched =>
        !_hasContentChanges
        && Elements.Count == 0
        && _preservedSerializedId is null
        && _preservedOpaqueElements.Count == 0
        && AnimationStore.IsEmpty
        && string.IsNullOrEmpty(Metadata.Title)
        && string.IsNullOrEmpty(Metadata.TeleprompterText);

    public SceneAnimationStore AnimationStore => _animationStore;

    public event EventHandler<SceneElementChangedEventArgs>? ElementsChanged;

    public SceneMetadata Metadata
    {
        get => _metadata;
        set
        {
            // This is a reference check: assigning a different instance with equal values still
            // swaps the subscription and marks the scene changed.
            if (ReferenceEquals(_metadata, value))
            {
                return;
            }

            // Unsubscribing before the swap keeps later edits to the old metadata object from
            // setting this scene's dirty flag.
            _metadata.PropertyChanged -= OnMetadataChanged;
            _metadata = value;
            _metadata.PropertyChanged += OnMetadataChanged;
            _hasContentChanges = true;
            OnPropertyChanged(nameof(Metadata));
        }
    }

    /// <summary>
    /// Read-only snapshot of all elements in the scene as an immutable array.
    /// Returns a consistent snapshot that is safe to enumerate from any thread.
    /// All mutations (add, remove, replace) are performed under a lock;
    /// callers that enumerate simply read the latest published snapshot.
    /// </summary>
    public IReadOnlyList<SceneElement> Elements => _snapshot;

    /// <summary>
    /// Called after copied elements are already in this scene. It carries the source scene's
    /// speaker, math-ink links, element order and opaque data over, translating source element ids
    /// through elementIdMap. The order matters: speaker and math-ink remapping read Elements, so
    /// the copies must be added first.
    /// </summary>
    public void RestoreCopiedSerializationData(
        SceneDto source,
        IReadOnlyDictionary<string, string> elementIdMap)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(elementIdMap);
        // A null source element list counts as empty. Ids are grouped by ordinal comparison.
        var sourceElementGroups = (source.Elements ?? [])
            .GroupBy(element => element.Id, StringComparer.Ordinal)
            .ToArray();
        // An id that occurs more than once in the source cannot be mapped to a single copy.
        // Example: source ids [a, a, b] give ambiguous {a}, so the map {a→x, b→y} shrinks to
        // {b→y}.
        var ambiguousIds = sourceElementGroups
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        var deterministicMap = elementIdMap
            .Where(mapping => !ambiguousIds.Contains(mapping.Key))
            .ToDictionary(
                mapping => mapping.Key,
                mapping => mapping.Value,
                StringComparer.Ordinal);
        // Counts how many elements in this scene carry each id, so targets that are not unique can
        // be dropped next.
        var copiedIdentityCounts = Elements
            .GroupBy(element => element.Id, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Count(),
                StringComparer.Ordinal);
        // Keeps only mappings whose target id occurs exactly once here. If two elements here both
        // have id y, b→y is removed from this map but stays in deterministicMap, which the
        // math-ink remapping uses.
        var uniqueOutputMap = deterministicMap
            .Where(mapping => copiedIdentityCounts.GetValueOrDefault(mapping.Value) == 1)
            .ToDictionary(
                mapping => mapping.Key,
                mapping => mapping.Value,
                StringComparer.Ordinal);
        // The speaker settings get the stricter map plus the full set of source ids and the
        // ambiguous set. A null source Speaker yields null, and assigning it clears this scene's
        // speaker.
        var speakerSettings = source.Speaker?.RemapCopiedElementIds(
            uniqueOutputMap,
            sourceElementGroups.Select(group => group.Key).ToHashSet(StringComparer.Ordinal),
            ambiguousIds);
        Metadata.Speaker = speakerSettings;
        MathInkAnswerBinding.RemapCopiedDependencies(Elements, deterministicMap);
        MathInkAnswerBinding.Reconcile(Elements);
        // This maps through the unfiltered elementIdMap and drops source ids that have no mapping.
        // A null source element list gives an empty order.
        var sourceElementIds = source.Elements?
            .Select(element => elementIdMap.TryGetValue(element.Id, out var copiedId) ? copiedId : null)
            .OfType<string>()
            .ToArray() ?? [];
        // The preserved id becomes this scene's own Metadata.Id, not the source id, so the export
        // carries this scene's identity. A non-null preserved id also makes IsUntouched false from
        // here on.
        SetPreservedSerializationData(
            Metadata.Id.ToString(),
            source.Properties,
            source.ExtensionData,
            sourceElementIds,
            source.Animations is not null,
            source.SpeakerSpecified);
    }

    /// <summary>
    /// ToDto prefers _preservedSerializedId, so it is rewritten here too. Otherwise the export
    /// would still carry the old id. A null preserved id stays null and Metadata.Id is used
    /// instead.
    /// </summary>
    internal void ReassignDuplicateIdentity(Guid id)
    {
        Metadata.Id = id;
        if (_preservedSerializedId is not null)
        {
            _preservedSerializedId = id.ToString();
        }
    }

    /// <summary>
    /// Overwrites every scene-level preserved value at once. It leaves _preservedOpaqueElements and
    /// _preservedAnimationEntries untouched. A null element order becomes an empty array, and the
    /// given order is copied so later changes to the caller's list do not reach it.
    /// </summary>
    internal void SetPreservedSerializationData(
        string? serializedId,
        IReadOnlyDictionary<string, object?>? properties,
        IReadOnlyDictionary<string, JsonElement>? extensionData,
        IReadOnlyList<string>? elementOrder,
        bool animationsPresent,
        bool speakerSpecified)
    {
        _preservedSerializedId = serializedId;
        _preservedProperties = OpaqueSerializationData.ClonePropertyBag(properties);
        _preservedExtensionData = OpaqueSerializationData.CloneExtensionData(extensionData);
        _preservedSerializedElementOrder = elementOrder?.ToArray() ?? [];
        _preservedSerializedAnimationsPresent = animationsPresent;
        _preservedSerializedSpeakerSpecified = speakerSpecified;
    }

    public void AddPreservedOpaqueElement(SceneElementDto element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The stored value is the result of CloneSceneElement, and ToDto exports that object
        // rather than the caller's DTO.
        _preservedOpaqueElements.Add(OpaqueSerializationData.CloneSceneElement(element)!);
    }

    /// <summary>
    /// Volatile so a read on another thread sees the latest assigned object.
    /// </summary>
    private volatile object? _inkSnapshot;

    /// <summary>
    /// The setter raises InkSnapshotChanged on every assignment, even when the same object is
    /// assigned again, and handlers run on the setting thread.
    /// </summary>
    public object? InkSnapshot
    {
        get => _inkSnapshot;
        set
        {
            _inkSnapshot = value;
            InkSnapshotChanged?.Invoke();
        }
    }

    public event Action? InkSnapshotChanged;

    /// <summary>
    /// Replaced as a whole on each mutation and never changed in place, so readers can enumerate it
    /// without locking.
    /// </summary>
    private volatile IReadOnlyList<SceneElement> _snapshot = [];
    private readonly Lock _elementsLock = new();

    /// <summary>
    /// The store receives a delegate to Elements, so it always reads the current snapshot rather
    /// than a list captured at construction. A supplied metadata object counts as content, while
    /// the default one does not.
    /// </summary>
    public Scene(SceneMetadata? metadata = null)
    {
        _animationStore = new SceneAnimationStore(() => Elements);
        _metadata = metadata ?? new SceneMetadata();
        _hasContentChanges = metadata is not null;
        _metadata.PropertyChanged += OnMetadataChanged;
        _animationStore.ScheduleInvalidated += OnAnimationChanged;
    }

    private void OnMetadataChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e) =>
        _hasContentChanges = true;

    private void OnAnimationChanged() => _hasContentChanges = true;

    /// <summary>
    /// Suppresses <see cref="ElementsChanged"/> notifications for bulk operations.
    /// Should only be called from the UI thread.
    /// </summary>
    public IDisposable SuppressEvents()
    {
        Interlocked.Increment(ref _suppressCount);
        return new SuppressGuard(this);
    }

    private sealed class SuppressGuard : IDisposable
    {
        private readonly Scene _scene;
        private int _disposed;

        public SuppressGuard(Scene scene) => _scene = scene;

        public void Dispose()
        {
            // Makes Dispose idempotent. Without it, disposing the same guard twice would decrement
            // twice and could end another guard's suppression early.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            if (Interlocked.Decrement(ref _scene._suppressCount) == 0)
            {
                _scene.OnElementsChanged(
                    new SceneElementChangedEventArgs(SceneElementChangeType.BulkUpdate, (SceneElement?)null));
            }
        }
    }

    /// <summary>
    /// The dirty flag is set before the suppression check, so suppressed changes still count as
    /// content changes.
    /// </summary>
    private void OnElementsChanged(SceneElementChangedEventArgs e)
    {
        _hasContentChanges = true;
        if (Volatile.Read(in _suppressCount) > 0)
        {
            return;
        }

        ContentNotificationDispatch dispatch = default;

        // `is` binds tighter than `&&`, so the interaction check covers all four change types.
        // Cleared is not listed, and ClearElements clears the store itself.
        if (e.ChangeType is SceneElementChangeType.Added
            or SceneElementChangeType.Removed
            or SceneElementChangeType.Modified
            or SceneElementChangeType.BulkUpdate
            && _animationStore.Entries.Any(e2 => e2.Interaction is not null))
        {
            // An exception from invalidation is recorded, so PropertyChanged and ElementsChanged
            // are still raised.
            try
            {
                _animationStore.InvalidateSchedule();
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
        }

        try
        {
            OnPropertyChanged(nameof(Elements));
        }
        catch (Exception exception)
        {
            dispatch.Record(exception);
        }

        dispatch.Invoke(ElementsChanged, this, e);
        dispatch.ThrowIfFailed();
    }

    /// <summary>
    /// Converts this scene to a serializable DTO.
    /// </summary>
    public SceneDto ToDto(IElementSerializer? elementSerializer = null)
        => ToDtoWithCancellation(elementSerializer, CancellationToken.None);

    /// <summary>
    /// Cancellation is checked at the start, for each live element, for each opaque element and
    /// before reordering. Without a serializer no live elements are exported, and only the
    /// preserved opaque ones are written.
    /// </summary>
    public SceneDto ToDtoWithCancellation(
        IElementSerializer? elementSerializer,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var elementDtos = elementSerializer is null
            ? []
            : Elements.Select(element =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return elementSerializer.SerializeElement(element);
            }).ToList();
        // Opaque DTOs are appended after the live ones. The reorder step below then places them
        // according to the preserved source order.
        elementDtos.AddRange(_preservedOpaqueElements.Select(element =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return OpaqueSerializationData.CloneSceneElement(element)!;
        }));
        cancellationToken.ThrowIfCancellationRequested();
        elementDtos = OpaqueSerializationData.RestoreSerializedElementOrder(
            elementDtos,
            _preservedSerializedElementOrder);
        var properties = OpaqueSerializationData.ClonePropertyBag(_preservedProperties)!;
        // Width and height always overwrite any values of the same keys in the preserved bag, so
        // the current size wins.
        properties["width"] = Metadata.Size.Width;
        properties["height"] = Metadata.Size.Height;
        var animationEntries = AnimationSerialization.ExportEntries(
            _animationStore,
            _preservedAnimationEntries);
        var scene = new SceneDto
        {
            Id = _preservedSerializedId ?? Metadata.Id.ToString(),
            Title = Metadata.Title,
            BackgroundResource = Metadata.BackgroundResource,
            BackgroundColor = Metadata.BackgroundColor?.ToString(),
            Transition = Metadata.Transition,
            TeleprompterText = string.IsNullOrEmpty(Metadata.TeleprompterText)
                ? null
                : Metadata.TeleprompterText,
            Elements = elementDtos,
            Properties = properties,
            Animations = animationEntries.Count > 0 || _preservedSerializedAnimationsPresent
                ? animationEntries
                : null,
            ExtensionData = OpaqueSerializationData.CloneExtensionData(_preservedExtensionData),
        };
        // Speaker is written only when one is set or the source specified one. In the second case
        // an explicit null can be written.
        if (Metadata.Speaker is null && !_preservedSerializedSpeakerSpecified)
        {
            return scene;
        }

        return scene with { Speaker = Metadata.Speaker };
    }

    /// <summary>
    /// Records a stub entry holding only an id and extension data. A later ImportAnimations call
    /// with a non-empty list clears these stubs, so they survive only if recorded after that call
    /// or when no such call occurs.
    /// </summary>
    internal void PreserveImportedAnimationMetadata(
        string entryId,
        IReadOnlyDictionary<string, JsonElement> extensionData)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentNullException.ThrowIfNull(extensionData);
        _preservedAnimationEntries.Add(new AnimationEntryDto
        {
            Id = entryId,
            ExtensionData = OpaqueSerializationData.CloneExtensionData(extensionData),
        });
    }

    public void ImportAnimations(IReadOnlyList<AnimationEntryDto>? dtos)
    {
        // A null or empty list leaves both the preserved entries and the store unchanged.
        if (dtos is null || dtos.Count is 0)
        {
            return;
        }

        // Copies of the incoming DTOs replace the preserved list before the live store is loaded
        // from the originals.
        _preservedAnimationEntries.Clear();
        _preservedAnimationEntries.AddRange(OpaqueSerializationData.CloneAnimationEntries(dtos));
        AnimationSerialization.ImportEntries(_animationStore, dtos);

        // Materialize preset entries: when an entry of an existing element has no
        // key frames, look up the referenced preset in the catalog and apply it.
        var elementSnapshot = _snapshot;
        var scheduleChanged = false;
        // Walks every entry in the store, including ones that existed before this import. It
        // matches an element by ordinal id with a linear search, so the cost is entries ×
        // elements. Entries whose element is not in the scene are skipped.
        for (var i = 0; i < _animationStore.Entries.Count; i++)
        {
            var entry = _animationStore.Entries[i];
            SceneElement? element = null;
            for (var e = 0; e < elementSnapshot.Count; e++)
            {
                if (string.Equals(elementSnapshot[e].Id, entry.ElementId, StringComparison.Ordinal))
                {
                    element = elementSnapshot[e];
                    break;
                }
            }
            if (element is null)
            {
                continue;
            }

            if (MaterializeMissingKeyFrames(entry, element))
            {
                scheduleChanged = true;
            }

            // Entries without anchor bounds take the element's current bounds. This alone does not
            // trigger a schedule refresh.
            if (entry.AnchorBounds is null)
            {
                entry.AnchorBounds = element.Bounds;
            }
        }

        // The schedule is invalidated once, and only if at least one entry got key frames.
        if (scheduleChanged)
        {
            _animationStore.InvalidateSchedule();
        }
    }

    /// <summary>
    /// Materializes key frames for an imported entry that has no key frames
    /// but references a known preset.
    /// Mutates the entry in-place.  Returns true when the schedule must be refreshed.
    /// </summary>
    private static bool MaterializeMissingKeyFrames(AnimationEntry entry, SceneElement element)
    {
        if (entry.HasAnyKeyFrames)
        {
            return false;
        }

        // No key frames — if a known preset is referenced, materialize
        if (string.IsNullOrEmpty(entry.PresetId))
        {
            return false;
        }

        // A preset id not in the catalog leaves the entry without key frames and reports no
        // change.
        var preset = AnimationPresetCatalog.FindById(entry.PresetId);
        if (preset is null)
        {
            return false;
        }

        PresetMaterializer.Apply(entry, preset, element);
        return true;
    }

    /// <summary>
    /// List.Add does not check for duplicates, so the same instance can be added twice. The
    /// notification is raised after the lock is released, so handlers can call back into the scene.
    /// </summary>
    public void AddElement(SceneElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        using (_elementsLock.EnterScope())
        {
            _elements.Add(element);
            _snapshot = _elements.ToArray();
        }
        OnElementsChanged(
            new SceneElementChangedEventArgs(SceneElementChangeType.Added, element));
    }

    public void AddElements(IEnumerable<SceneElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // The sequence is enumerated once, outside the lock, and the same list goes into the event
        // args. An empty input still raises Added.
        var copy = elements.ToList();
        using (_elementsLock.EnterScope())
        {
            _elements.AddRange(copy);
            _snapshot = _elements.ToArray();
        }
        OnElementsChanged(
            new SceneElementChangedEventArgs(SceneElementChangeType.Added, copy));
    }

    public bool ReplaceElement(SceneElement current, SceneElement replacement)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(replacement);
        // The id must stay the same because animation entries are keyed by element id and are not
        // touched here.
        if (!string.Equals(current.Id, replacement.Id, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Replacement element must preserve the source element id.",
                nameof(replacement));
        }

        bool replaced;
        using (_elementsLock.EnterScope())
        {
            // The element is found with List.IndexOf using SceneElement's default equality. Only
            // the first match is replaced. When there is no match, false is returned and nothing
            // is raised.
            var index = _elements.IndexOf(current);
            replaced = index >= 0;
            if (replaced)
            {
                _elements[index] = replacement;
                _snapshot = _elements.ToArray();
            }
        }

        if (replaced)
        {
            ContentNotificationDispatch dispatch = default;
            try
            {
                OnElementsChanged(
                    new SceneElementChangedEventArgs(
                        SceneElementChangeType.Removed,
                        current));
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
            try
            {
                // The replacement is reported as Removed followed by Added, not as Modified. The
                // Added event is raised even if a Removed handler throws.
                OnElementsChanged(
                    new SceneElementChangedEventArgs(
                        SceneElementChangeType.Added,
                        replacement));
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
            dispatch.ThrowIfFailed();
        }

        return replaced;
    }

    public bool RemoveElement(SceneElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        bool removed;
        using (_elementsLock.EnterScope())
        {
            // List.Remove removes only the first matching occurrence.
            removed = _elements.Remove(element);
            if (removed)
            {
                _snapshot = _elements.ToArray();
            }
        }

        if (removed)
        {
            ContentNotificationDispatch dispatch = default;
            try
            {
                // Animation entries are pruned by id before subscribers hear of the removal. Any
                // other element that shares the id also loses its entries.
                RemoveAnimationEntriesFor(element.Id);
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
            try
            {
                OnElementsChanged(
                    new SceneElementChangedEventArgs(
                        SceneElementChangeType.Removed,
                        element));
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
            dispatch.ThrowIfFailed();
        }

        return removed;
    }

    /// <summary>
    /// Null items are skipped. A repeated item removes one more occurrence only if another is
    /// present. Example: request [a, a, null] with a present once removes one and returns 1. When
    /// nothing is removed, no event is raised.
    /// </summary>
    public int RemoveElements(IEnumerable<SceneElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var requested = elements.ToList();
        var removedElements = new List<SceneElement>(requested.Count);
        using (_elementsLock.EnterScope())
        {
            foreach (var element in requested)
            {
                if (element is not null && _elements.Remove(element))
                {
                    removedElements.Add(element);
                }
            }

            if (removedElements.Count > 0)
            {
                // The snapshot is rebuilt once for the whole batch, not once per element.
                _snapshot = _elements.ToArray();
            }
        }

        ContentNotificationDispatch dispatch = default;
        foreach (var element in removedElements)
        {
            try
            {
                RemoveAnimationEntriesFor(element.Id);
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
        }
        if (removedElements.Count > 0)
        {
            try
            {
                OnElementsChanged(
                    new SceneElementChangedEventArgs(
                        SceneElementChangeType.Removed,
                        removedElements));
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
        }

        dispatch.ThrowIfFailed();
        return removedElements.Count;
    }

    /// <summary>
    /// Cleared is raised even if the scene was already empty. The whole animation store is cleared,
    /// including entries whose ids match no element.
    /// </summary>
    public void ClearElements()
    {
        List<SceneElement> removedElements;
        using (_elementsLock.EnterScope())
        {
            removedElements = new List<SceneElement>(_elements);
            _elements.Clear();
            _snapshot = [];
        }

        ContentNotificationDispatch dispatch = default;

        // Clear animation entries for all removed elements first, independent of
        // event-handler outcome. This ensures animations for deleted elements are
        // pruned even when one or more ElementsChanged subscribers throw.
        try
        {
            _animationStore.Clear();
        }
        catch (Exception exception)
        {
            dispatch.Record(exception);
        }
        try
        {
            OnElementsChanged(
                new SceneElementChangedEventArgs(SceneElementChangeType.Cleared, removedElements));
        }
        catch (Exception exception)
        {
            dispatch.Record(exception);
        }

        dispatch.ThrowIfFailed();
    }

    private void RemoveAnimationEntriesFor(string elementId)
    {
        // Matches are copied into an array first so the store's Entries is not enumerated while
        // RemoveEntry changes it. They are removed last to first, and each failure is recorded so
        // the remaining entries are still removed.
        var entries = _animationStore.Entries
            .Where(entry => string.Equals(entry.ElementId, elementId, StringComparison.Ordinal))
            .ToArray();
        ContentNotificationDispatch dispatch = default;
        for (var i = entries.Length - 1; i >= 0; i--)
        {
            try
            {
                _animationStore.RemoveEntry(entries[i]);
            }
            catch (Exception exception)
            {
                dispatch.Record(exception);
            }
        }

        dispatch.ThrowIfFailed();
    }

    /// <summary>
    /// Notifies a single element was modified externally, to be included in the
    /// next <see cref="ElementsChanged"/> notification.
    /// Batches rapid modifications via <see cref="SuppressEvents"/> + loop calls
    /// to produce a single notification.
    /// </summary>
    public void NotifyElementModified(SceneElement element, SceneElementChangeType changeType = SceneElementChangeType.Modified) =>
        OnElementsChanged(new SceneElementChangedEventArgs(changeType, element));

    /// <summary>
    /// Notifies multiple elements were modified. Used after group operations
    /// (move, rotate, scale, reorder).
    /// </summary>
    public void NotifyElementsModified(IEnumerable<SceneElement> elements, SceneElementChangeType changeType = SceneElementChangeType.Modified) =>
        OnElementsChanged(new SceneElementChangedEventArgs(changeType, elements));

    /// <summary>
    /// Returns a copy of the element list under the interim synchronization strategy.
    /// </summary>
    public List<SceneElement> GetElementsCopy()
    {
        // No lock needed for read-only copy while immutable snapshot is exposed.
        return new List<SceneElement>(_snapshot);
    }

    /// <summary>
    /// Replaces the entire element collection under the interim synchronization strategy.
    /// </summary>
    public void SetElements(IEnumerable<SceneElement> elements)
    {
        // The input is materialized before the lock is taken. Animation entries of elements that
        // drop out are not pruned here, unlike RemoveElement. A single BulkUpdate with a null
        // element is raised.
        ArgumentNullException.ThrowIfNull(elements);
        var list = elements.ToList();
        using (_elementsLock.EnterScope())
        {
            _elements.Clear();
            _elements.AddRange(list);
            _snapshot = _elements.ToArray();
        }
        OnElementsChanged(
            new SceneElementChangedEventArgs(SceneElementChangeType.BulkUpdate, (SceneElement?)null));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The event is invoked through the dispatch, and a recorded handler exception is rethrown
    /// through ThrowIfFailed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        ContentNotificationDispatch dispatch = default;
        dispatch.Invoke(
            PropertyChanged,
            this,
            new PropertyChangedEventArgs(propertyName));
        dispatch.ThrowIfFailed();
    }

    protected bool SetProperty<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality comparer. An equal value returns false and raises no
        // event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
