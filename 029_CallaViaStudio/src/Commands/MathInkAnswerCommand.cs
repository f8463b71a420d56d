/*
 * Adds a computed answer element to a scene and puts it under one shared group id together with
 * the existing stroke elements it came from, as one reversible step. The constructor records each
 * affected element's old GroupId and GroupName. Execute and Undo switch between that saved state
 * and the shared group, while an AddedElementCommand inserts and removes the answer. When a step
 * fails, each side rolls back what it already changed and rethrows, wrapping any rollback failures
 * in an AggregateException.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Atomically appends a calculated handwriting answer and groups the original
/// source strokes with it. Undo detaches the answer before restoring group data.
/// </summary>
internal sealed class MathInkAnswerCommand : IUndoRedoCommand, IAffectsSceneElements
{
    private readonly Scene _scene;
    private readonly SceneElement _answer;
    private readonly string _groupId;
    private readonly AddedElementCommand _added;
    private readonly (SceneElement Source, string? GroupId, string? GroupName)[] _before;

    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public MathInkAnswerCommand(
        Scene scene,
        IReadOnlyList<SceneElement> sources,
        SceneElement answer,
        string groupId)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        ArgumentNullException.ThrowIfNull(sources);
        _answer = answer ?? throw new ArgumentNullException(nameof(answer));
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        // Every source must already be in the scene and the answer must not be, so Execute only
        // ever adds one element; an empty source list is rejected.
        if (sources.Count == 0 || sources.Any(source => !scene.Elements.Contains(source)) || scene.Elements.Contains(answer))
            throw new ArgumentException("Math answer requires existing sources and a new answer.", nameof(sources));

        AffectedElements = sources.Append(answer).ToArray();
        // The answer is captured here too, so restoring groups also resets the answer's own group
        // fields.
        _before = AffectedElements.Select(element => (element, element.GroupId, element.GroupName)).ToArray();
        _groupId = groupId;
        _added = new AddedElementCommand(scene, answer);
    }

    public string Description => "Вычислить рукописное выражение";
    public IReadOnlyList<SceneElement> AffectedElements { get; }
    /// <summary>
    /// With three sources plus the answer, this is 256 + 4 × 64 = 512 bytes beyond the element
    /// estimate, plus two bytes per character of each saved group id and name.
    /// </summary>
    public long EstimatedRetainedBytes =>
        ElementMemoryEstimate.Of(AffectedElements) + 256L + _before.Length * 64L
        + _before.Sum(item => 2L * ((item.GroupId?.Length ?? 0) + (item.GroupName?.Length ?? 0)));

    public void Execute()
    {
        try
        {
            // Groups are applied before the answer is added; the catch below undoes the add only
            // if the answer actually reached the scene.
            ApplyGroups();
            _added.Execute();
        }
        catch (Exception primary)
        {
            var failures = new List<Exception> { primary };
            if (_scene.Elements.Contains(_answer))
            {
                try { _added.Undo(); }
                catch (Exception rollback) { failures.Add(rollback); }
            }
            RestoreGroups(failures);
            if (failures.Count > 1) throw new AggregateException("Math answer creation rollback failed.", failures);
            throw;
        }
    }

    public void Undo()
    {
        try
        {
            _added.Undo();
            var failures = new List<Exception>();
            RestoreGroups(failures);
            // An aggregate thrown here is caught by the catch below, so a failed group restore
            // also re-applies the shared group and re-adds the answer.
            if (failures.Count > 0) throw new AggregateException("Math answer group restoration failed.", failures);
        }
        catch (Exception primary)
        {
            var failures = new List<Exception> { primary };
            try { ApplyGroups(); } catch (Exception rollback) { failures.Add(rollback); }
            if (!_scene.Elements.Contains(_answer))
            {
                try { _added.Execute(); } catch (Exception rollback) { failures.Add(rollback); }
            }
            if (failures.Count > 1) throw new AggregateException("Math answer undo rollback failed.", failures);
            throw;
        }
    }

    private void ApplyGroups()
    {
        foreach (var element in AffectedElements)
        {
            element.GroupId = _groupId;
            element.GroupName = null;
        }
    }

    private void RestoreGroups(List<Exception> failures)
    {
        foreach ((var source, var groupId, var groupName) in _before)
        {
            // Each field is set in its own try, so one failure does not stop the remaining
            // elements from being restored.
            try { source.GroupId = groupId; } catch (Exception ex) { failures.Add(ex); }
            try { source.GroupName = groupName; } catch (Exception ex) { failures.Add(ex); }
        }
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() => _added.Dispose();
}
