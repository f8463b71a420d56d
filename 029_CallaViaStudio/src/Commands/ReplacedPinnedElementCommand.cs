/*
 * Swaps a pinned element for a replacement at project level and swaps it back on undo, both
 * through Project.ReplacePinnedElement. A false result, meaning the element to swap out is no
 * longer pinned, raises InvalidOperationException. The command never merges.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

public sealed class ReplacedPinnedElementCommand : IUndoRedoCommand, IAffectsSceneElements
{
    private readonly Project _project;
    private readonly SceneElement _current;
    private readonly SceneElement _replacement;

    public long EstimatedRetainedBytes =>
        Math.Max(ElementMemoryEstimate.Of(_current), ElementMemoryEstimate.Of(_replacement));

    public ReplacedPinnedElementCommand(Project project, SceneElement current, SceneElement replacement)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _replacement = replacement ?? throw new ArgumentNullException(nameof(replacement));
        // Both the outgoing element and the incoming element are reported as affected, because
        // each is changed by Execute and again by Undo.
        AffectedElements = [current, replacement];
    }

    public string Description => "Заменить закреплённое содержимое";
    public IReadOnlyList<SceneElement> AffectedElements { get; }
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public void Execute()
    {
        // Execute expects _current to still be pinned. Undo in turn expects _replacement to be
        // pinned, so the two calls must alternate.
        if (!_project.ReplacePinnedElement(_current, _replacement))
            throw new InvalidOperationException("The source element is no longer pinned in the project.");
    }

    public void Undo()
    {
        if (!_project.ReplacePinnedElement(_replacement, _current))
            throw new InvalidOperationException("The replacement element is no longer pinned in the project.");
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
