/*
 * Adds a batch of scene elements as one undoable step, optionally carrying their animation entries
 * and audio buses into a target project. The constructor copies its inputs and validates the
 * animation list before any scene state changes. Execute merges the buses into the project's
 * routing, records which of them were new, adds the elements, restores the captured animations and
 * runs the commit action once; if a step throws, it removes the elements and puts the prior
 * routing back. Undo captures the elements' current animations for a later redo, drops only new
 * buses nothing else still uses, and removes the elements, rolling the scene back if that fails.
 */
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для добавления нескольких элементов на сцену.
/// </summary>
public class AddedMultipleElementsCommand : SceneCommandBase
{
    /// <summary>
    /// Copied list of the added elements; its order is reused in reverse whenever they are removed
    /// again.
    /// </summary>
    private readonly List<SceneElement> _elements;
    private readonly Project? _routingProject;
    /// <summary>
    /// Asked during Undo for each new bus id; returning true keeps that bus in the routing even if
    /// no element in the project sends to it.
    /// </summary>
    private readonly Func<string, bool>? _externalBusInUse;
    /// <summary>
    /// Array copy of the buses to merge; a non-empty list is only accepted together with a routing
    /// project.
    /// </summary>
    private readonly IReadOnlyList<AudioBusDefinition>? _audioBuses;
    /// <summary>
    /// Buses that the latest Execute found absent from the routing before merging; empty until
    /// Execute runs, and the only buses Undo may remove.
    /// </summary>
    private AudioBusDefinition[] _addedBuses = [];
    /// <summary>
    /// Starts as the supplied animations and is replaced in Undo by what the scene holds for these
    /// elements, so each redo restores the animations as they were at the last undo.
    /// </summary>
    private List<AnimationEntryDto>? _capturedEntries;
    /// <summary>
    /// Cleared after the first fully successful Execute, so redo does not invoke it again.
    /// </summary>
    private Action? _commitAction;

    /// <inheritdoc />
    public override long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_elements);

    /// <summary>
    /// Создает команду добавления элементов.
    /// </summary>
    /// <param name="scene">Сцена, на которую добавляются элементы.</param>
    /// <param name="elements">Добавляемые элементы.</param>
    public AddedMultipleElementsCommand(
        Domain.Project.Scene scene,
        IEnumerable<SceneElement> elements,
        IReadOnlyList<AnimationEntryDto>? initialAnimations = null,
        string? description = null,
        Action? commitAction = null,
        Project? routingProject = null,
        IReadOnlyList<AudioBusDefinition>? audioBuses = null,
        Func<string, bool>? externalBusInUse = null)
        : base(scene, description ?? "Добавить элементы")
    {
        // A null sequence throws; otherwise the elements are copied into a new list.
        _elements = elements?.ToList() ?? throw new ArgumentNullException(nameof(elements));
        _capturedEntries = initialAnimations?.ToList();
        _commitAction = commitAction;
        _routingProject = routingProject;
        _externalBusInUse = externalBusInUse;
        _audioBuses = audioBuses?.ToArray();
        // Buses without a project have no routing to merge into, so the combination is rejected
        // here rather than during Execute.
        if (_audioBuses is { Count: > 0 } && _routingProject == null)
        {
            throw new ArgumentException("Clipboard audio buses require a target project.",
                nameof(routingProject));
        }
        // A malformed animation list therefore fails at construction, before the scene or routing
        // is touched.
        ValidateInitialAnimations(_elements, _capturedEntries);
        // Overwrites the base description with a counted one unless the caller supplied text; for
        // 3 elements it becomes "Добавить элементы (3)".
        Description = description ?? $"Добавить элементы ({_elements.Count})";
    }

    /// <inheritdoc />
    public override void Execute()
    {
        // Kept both to detect which buses are new and to restore the routing if a later step
        // throws.
        AudioRoutingConfiguration? previousRouting = _routingProject?.AudioRouting;
        // Without a routing project this stays null and no buses are merged.
        AudioRoutingConfiguration? withBuses = previousRouting == null
            ? null
            : AudioRoutingTransfer.Merge(previousRouting, _audioBuses);
        // New buses are those in the merged configuration whose id is missing from the previous
        // one: previous {A}, clipboard {A, B} gives [B]. Recomputed on every Execute, so a redo
        // reflects the routing at that moment.
        _addedBuses = withBuses?.Buses
            .Where(bus => previousRouting!.FindBus(bus.Id) == null)
            .ToArray() ?? [];
        try
        {
            if (_routingProject != null)
            {
                // Routing is replaced before the elements are added; the catch block reverts it if
                // anything after this point throws.
                _routingProject.AudioRouting = withBuses;
            }

            Scene.AddElements(_elements);
            AnimationUndoSnapshot.Restore(Scene, _capturedEntries);
            _commitAction?.Invoke();
            // Reached only when every earlier step succeeded, so a failed Execute keeps the action
            // for the next attempt.
            _commitAction = null;
        }
        catch
        {
            try
            {
                // Removal is attempted for all elements in reverse, and the finally block restores
                // routing even if removal itself throws.
                Scene.RemoveElements(_elements.AsEnumerable().Reverse());
            }
            finally
            {
                if (_routingProject != null)
                {
                    _routingProject.AudioRouting = previousRouting;
                }
            }
            // Rethrows the original exception when rollback succeeded; an exception from rollback
            // propagates in its place.
            throw;
        }
    }

    /// <inheritdoc />
    public override void Undo()
    {
        // Captures the pasted elements' animations now, before removal, so Execute can restore
        // them on redo.
        var elementIds = new HashSet<string>(_elements.Select(element => element.Id));
        _capturedEntries = AnimationUndoSnapshot.CaptureForElements(Scene, elementIds);
        AudioRoutingConfiguration? previousRouting = _routingProject?.AudioRouting;
        // Full element list and full animation set, kept as the rollback target if removal fails.
        List<SceneElement> currentElements = Scene.Elements.ToList();
        List<AnimationEntryDto> currentEntries = AnimationUndoSnapshot.CaptureAll(Scene);
        AudioRoutingConfiguration? reverted = previousRouting;
        if (_routingProject != null)
        {
            var pasted = _elements.ToHashSet();
            // Bus ids still referenced by sends of any element outside the pasted set, across
            // every scene of the project and its pinned elements, compared ordinally.
            HashSet<string> remainingReferences = _routingProject.Scenes
                .SelectMany(scene => scene.Elements)
                .Concat(_routingProject.PinnedElements)
                .Where(element => !pasted.Contains(element))
                .SelectMany(element => element.AudioRouting.Sends)
                .Select(send => send.BusId)
                .ToHashSet(StringComparer.Ordinal);
            AudioRoutingConfiguration current = _routingProject.AudioRouting;
            foreach (AudioBusDefinition bus in _addedBuses)
            {
                // A new bus is kept if another element still sends to it, the external check
                // reports it in use, or the configuration's bus under that id no longer equals the
                // one merged in.
                if (remainingReferences.Contains(bus.Id)
                    || _externalBusInUse?.Invoke(bus.Id) == true
                    || current.FindBus(bus.Id) != bus)
                {
                    continue;
                }
                // RemoveBus yields a configuration that is chained through later iterations and
                // assigned once below.
                current = current.RemoveBus(bus.Id);
            }
            reverted = current;
        }
        try
        {
            if (_routingProject != null)
            {
                _routingProject.AudioRouting = reverted;
            }

            // Elements are removed in the reverse of their added order.
            Scene.RemoveElements(_elements.AsEnumerable().Reverse());
        }
        catch (Exception primaryFailure)
        {
            // Each rollback step runs in its own try, so one failure does not stop the others from
            // being attempted.
            var failures = new List<Exception> { primaryFailure };
            try { Scene.SetElements(currentElements); } catch (Exception ex) { failures.Add(ex); }
            try { AnimationUndoSnapshot.RestoreCompleteEntrySet(Scene, currentEntries); } catch (Exception ex)
            {
                failures.Add(ex);
            }
            try
            {
                if (_routingProject != null)
                {
                    _routingProject.AudioRouting = previousRouting;
                }
            }
            catch (Exception ex) { failures.Add(ex); }
            // If only the primary failure occurred it is rethrown with its stack; otherwise all
            // failures are aggregated with the primary one first.
            if (failures.Count > 1)
            {
                throw new AggregateException(
                    "Element paste undo and rollback both failed.", failures);
            }
            throw;
        }
    }

    /// <summary>
    /// Accepts a null or empty list. Otherwise each entry must be non-null and belong to an added
    /// element, and its Order must equal its 1-based position. Property-sequence entries must carry
    /// no trigger reference; WithPrevious and WithPreviousLast entries must reference an earlier
    /// order of the same Kind; all other triggers must carry none.
    /// </summary>
    private static void ValidateInitialAnimations(
        IReadOnlyCollection<SceneElement> elements,
        IReadOnlyList<AnimationEntryDto>? animations)
    {
        if (animations == null || animations.Count == 0)
        {
            return;
        }

        HashSet<string> elementIds = elements.Select(element => element.Id).ToHashSet(StringComparer.Ordinal);
        var orders = new Dictionary<int, AnimationEntryDto>();
        for (int i = 0; i < animations.Count; i++)
        {
            AnimationEntryDto entry = animations[i]
                ?? throw new ArgumentException("Список анимаций содержит пустую запись.", nameof(animations));
            if (!elementIds.Contains(entry.ElementId))
            {
                throw new ArgumentException($"Анимация '{entry.Id}' не принадлежит добавляемым элементам.", nameof(animations));
            }

            // Entries at indexes 0, 1 and 2 must have Order 1, 2 and 3; an entry with Order 5 at
            // index 1 throws.
            if (entry.Order != i + 1 || !orders.TryAdd(entry.Order, entry))
            {
                throw new ArgumentException($"Анимация '{entry.Id}' нарушает канонический порядок.", nameof(animations));
            }

            AnimationTrigger trigger = (AnimationTrigger)entry.Trigger;
            if (entry.IsPropertySequence)
            {
                if (entry.TriggerRefOrder.HasValue)
                    throw new ArgumentException("V2 animations require stable references.", nameof(animations));
                continue;
            }

            bool requiresReference = trigger is AnimationTrigger.WithPrevious or AnimationTrigger.WithPreviousLast;
            if (!requiresReference && entry.TriggerRefOrder.HasValue)
            {
                throw new ArgumentException($"Анимация '{entry.Id}' содержит лишнюю trigger-ссылку.", nameof(animations));
            }

            if (requiresReference)
            {
                // Example: Order 3 with WithPrevious and TriggerRefOrder 2 passes only if entry 2
                // has the same Kind; a reference of 3 or 4 fails the less-than check.
                if (entry.TriggerRefOrder is int reference && reference < entry.Order &&
                    orders.TryGetValue(reference, out AnimationEntryDto? target) && target.Kind == entry.Kind)
                {
                    continue;
                }

                throw new ArgumentException($"Анимация '{entry.Id}' содержит недопустимую trigger-ссылку.", nameof(animations));
            }
        }
    }
}
