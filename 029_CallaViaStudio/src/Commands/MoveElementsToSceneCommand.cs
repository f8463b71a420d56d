/*
 * Moves a set of elements from one scene to another as a single undoable step and carries their
 * animation entries along. The constructor orders the elements by stacking order and remembers
 * their old ZIndex values. Execute checks every element before changing anything, saves both
 * scenes' element lists and animation entries, and moves the elements to the top of the target's
 * stack. It then restores their animations on the target with links that point outside the moved
 * set removed. Undo puts back the saved lists, entries and ZIndex values, and only works after
 * Execute.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

/// <summary>Переносит набор элементов между слайдами как одну обратимую операцию.</summary>
public sealed class MoveElementsToSceneCommand : IUndoRedoCommand, IDisposable
{
    private readonly Scene _source;
    private readonly Scene _target;
    private readonly IReadOnlyList<SceneElement> _elements;
    private readonly int[] _originalZIndexes;
    private readonly Dictionary<string, string> _movedSequenceIds = new(StringComparer.Ordinal);
    private IReadOnlyList<SceneElement>? _sourceElementsBefore;
    private IReadOnlyList<SceneElement>? _targetElementsBefore;
    private List<AnimationEntryDto>? _sourceEntriesBefore;
    private List<AnimationEntryDto>? _targetEntriesBefore;

    public string Description { get; }
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public MoveElementsToSceneCommand(Scene source, Scene target, IReadOnlyList<SceneElement> elements)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        ArgumentNullException.ThrowIfNull(elements);
        if (ReferenceEquals(source, target))
            throw new ArgumentException("Слайд назначения совпадает с исходным.", nameof(target));
        if (elements.Count == 0)
            throw new ArgumentException("Нет элементов для переноса.", nameof(elements));
        // Sorting by ZIndex, with ties kept in input order, lets Execute renumber the elements
        // without changing their relative stacking; _originalZIndexes stays parallel to this
        // array.
        _elements = elements.Select((element, index) => (element, index))
            .OrderBy(item => item.element.ZIndex).ThenBy(item => item.index).Select(item => item.element).ToArray();
        _originalZIndexes = _elements.Select(element => element.ZIndex).ToArray();
        Description = _elements.Count == 1 ? "Перенести элемент на другой слайд" : $"Перенести элементы на другой слайд ({_elements.Count})";
    }

    public void Execute()
    {
        var source = _source.Elements;
        foreach (var element in _elements)
        {
            // All checks run before any state is captured or changed, so a failed check leaves
            // both scenes as they were.
            if (!source.Contains(element))
                throw new InvalidOperationException($"Элемент '{element.Id}' не принадлежит исходному слайду.");
            if (_target.Elements.Any(existing => string.Equals(existing.Id, element.Id, StringComparison.Ordinal)))
                throw new InvalidOperationException($"На целевом слайде уже есть элемент с id '{element.Id}'.");
        }
        _sourceElementsBefore = source;
        _targetElementsBefore = _target.Elements;
        _sourceEntriesBefore = AnimationUndoSnapshot.CaptureAll(_source);
        _targetEntriesBefore = AnimationUndoSnapshot.CaptureAll(_target);
        var moved = AnimationUndoSnapshot.CaptureForElements(_source, _elements.Select(element => element.Id));
        _source.RemoveElements(_elements);
        // The moved elements stack above everything already on the target: with target ZIndex
        // values 0 and 4, three moved elements get 5, 6 and 7; an empty target starts at 0.
        var targetZIndex = _target.Elements.Count == 0 ? 0 : _target.Elements.Max(element => element.ZIndex) + 1;
        foreach (var element in _elements) element.ZIndex = targetZIndex++;
        _target.AddElements(_elements);
        AnimationUndoSnapshot.Restore(_target, DetachExternalTriggerReferences(moved));
    }

    public void Undo()
    {
        if (_sourceElementsBefore is null || _targetElementsBefore is null)
            throw new InvalidOperationException("Undo переноса вызван до Execute.");
        _target.SetElements(_targetElementsBefore);
        AnimationUndoSnapshot.RestoreCompleteEntrySet(_target, _targetEntriesBefore!);
        for (var i = 0; i < _elements.Count; i++) _elements[i].ZIndex = _originalZIndexes[i];
        _source.SetElements(_sourceElementsBefore);
        AnimationUndoSnapshot.RestoreCompleteEntrySet(_source, _sourceEntriesBefore!);
    }

    private List<AnimationEntryDto> DetachExternalTriggerReferences(List<AnimationEntryDto> moved)
    {
        var movedOrders = moved.Select(entry => entry.Order).ToHashSet();
        var movedIds = moved.Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal);
        var elementIds = _elements.Select(element => element.Id).ToHashSet(StringComparer.Ordinal);
        var sourceIds = new HashSet<string>(StringComparer.Ordinal);
        var ambiguousSourceIds = new HashSet<string>(StringComparer.Ordinal);
        // Ids that occur more than once on the source slide are marked ambiguous, so an
        // interaction's source link is never kept for them.
        foreach (var source in _sourceElementsBefore!)
            if (!sourceIds.Add(source.Id)) ambiguousSourceIds.Add(source.Id);
        // Each original sequence id maps to a fresh 32-digit hex id; the dictionary is a field, so
        // a redo reuses the ids chosen by the first Execute.
        foreach (var interaction in moved.Select(entry => entry.Interaction).OfType<AnimationInteractionDto>())
            if (!_movedSequenceIds.ContainsKey(interaction.SequenceId))
                _movedSequenceIds.Add(interaction.SequenceId, Guid.NewGuid().ToString("N"));
        return moved.Select(entry =>
        {
            if (!entry.IsPropertySequence)
                return entry.TriggerRefOrder is not { } p || movedOrders.Contains(p) ? entry : entry with { TriggerRefOrder = null };
            // Property sequences keep ReferenceEntryId only when it points at a moved entry, and
            // keep an interaction's SourceElementId only when it is one of the moved elements and
            // not ambiguous.
            var retained = entry with { ReferenceEntryId = entry.ReferenceEntryId is { } r && movedIds.Contains(r) ? r : null };
            var interaction = entry.Interaction;
            return retained with
            {
                Interaction = interaction is null ? null : interaction with
                {
                    SequenceId = _movedSequenceIds[interaction.SequenceId],
                    SourceElementId = interaction.SourceElementId is { } source
                        && elementIds.Contains(source) && !ambiguousSourceIds.Contains(source) ? source : null
                },
            };
        }).ToList();
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
