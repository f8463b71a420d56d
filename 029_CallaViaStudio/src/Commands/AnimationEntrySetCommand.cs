using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Commands;

/// <summary>
/// One complete animation-entry set. The command owns both immutable DTO lists and
/// materializes fresh live entries on each transition, so redo never reuses objects
/// detached from the current scene/store graph.
/// </summary>
public sealed class AnimationEntrySetCommand : IUndoRedoCommand
{
    private readonly Scene _scene;
    private readonly List<AnimationEntryDto> _before;
    private readonly List<AnimationEntryDto> _after;

    public AnimationEntrySetCommand(Scene scene,
                                    List<AnimationEntryDto> before,
                                    List<AnimationEntryDto> after,
                                    string description)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _before = before ?? throw new ArgumentNullException(nameof(before));
        _after = after ?? throw new ArgumentNullException(nameof(after));
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        Description = description;
        Timestamp = DateTime.UtcNow;
    }

    public string Description { get; }
    public DateTime Timestamp { get; }

    public void Execute()
    {
        // The whole entry set is replaced with fresh entries built from the DTOs, so live objects
        // from an earlier transition are never reused.
        AnimationUndoSnapshot.RestoreCompleteEntrySet(_scene, _after);
        NotifyScene();
    }

    public void Undo()
    {
        AnimationUndoSnapshot.RestoreCompleteEntrySet(_scene, _before);
        NotifyScene();
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;

    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) =>
        throw new NotSupportedException("Animation entry-set commands represent complete user actions and do not merge.");

    public void Dispose()
    {
        // Immutable DTOs and no scene subscriptions; ownership is normal managed garbage.
    }

    private void NotifyScene()
    {
        // Every element is notified, because a full-set replacement may change the animations of
        // any element.
        if (_scene.Elements.Count > 0)
            _scene.NotifyElementsModified(_scene.Elements, SceneElementChangeType.AnimationEntriesChanged);
    }
}
