using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

// ==================== Base Command ====================

/// <summary>
/// Base class for scene commands.
/// </summary>
public abstract class SceneCommandBase : IUndoRedoCommand
{
    protected readonly Scene Scene;

    public string Description { get; protected set; }
    public DateTime Timestamp { get; internal set; }

    protected SceneCommandBase(Scene scene, string description)
    {
        Scene = scene ?? throw new ArgumentNullException(nameof(scene));
        Description = description;
        Timestamp = DateTime.UtcNow;
    }

    public virtual bool CanMergeWith(IUndoRedoCommand other) => false;

    public virtual IUndoRedoCommand MergeWith(IUndoRedoCommand other)
        => throw new NotSupportedException();

    /// <summary>Default 0 = no ownership.</summary>
    public virtual long EstimatedRetainedBytes => 0;

    public abstract void Execute();

    public abstract void Undo();

    public virtual void Dispose()
    {
        // Subclasses do not own resources by default
    }
}

/// <summary>Captures/reapplies animation-store state for element command undo.</summary>
internal static class AnimationUndoSnapshot
{
    public static List<AnimationEntryDto> CaptureForElements(Scene scene, IEnumerable<string> elementIds)
    {
        // A HashSet passed in is used as is; any other sequence is copied once so the lookups
        // below stay constant-time.
        var targetIds = elementIds as HashSet<string> ?? new HashSet<string>(elementIds);
        if (targetIds.Count == 0)
            return [];

        var result = new List<AnimationEntryDto>();
        foreach (var entry in AnimationSerialization.ExportEntries(scene.AnimationStore))
            if (targetIds.Contains(entry.ElementId))
                result.Add(entry);
        return result;
    }

    public static List<AnimationEntryDto> CaptureAll(Scene scene) =>
        AnimationSerialization.ExportEntries(scene.AnimationStore);

    /// <summary>
    /// Restores captured animation entries by appending renumbered copies over the
    /// current store state.
    /// </summary>
    // NO Clear(): other elements' animations must survive the undo.
    public static void Restore(Scene scene, List<AnimationEntryDto>? captured)
    {
        if (captured == null || captured.Count == 0) return;

        // New orders start past the current count. For example, with 5 entries in the store, three
        // captured entries become orders 6, 7 and 8.
        var nextOrder = scene.AnimationStore.Entries.Count + 1;
        // ToDictionary throws if two captured entries have the same Order.
        var orderMap = captured.Select((entry, index) => (entry.Order, NewOrder: nextOrder + index))
                               .ToDictionary(pair => pair.Order, pair => pair.NewOrder);
        var remapped = captured.Select((entry, index) => entry with
        {
            Order = nextOrder + index,
            TriggerRefOrder = entry.TriggerRefOrder is { } original && orderMap.TryGetValue(original, out var replacement)
                ? replacement
                : entry.TriggerRefOrder
        }).ToList();

        AnimationSerialization.ImportEntries(scene.AnimationStore, remapped);
    }

    public static void RestoreCompleteEntrySet(Scene scene, List<AnimationEntryDto>? captured)
    {
        // A null capture does nothing, but an empty list clears the store's entries.
        if (captured == null) return;

        AnimationSerialization.ReplaceEntries(scene.AnimationStore, captured);
    }
}

// ==================== Element Commands ====================

/// <summary>
/// Command to add an element.
/// </summary>
public class AddedElementCommand : SceneCommandBase
{
    private readonly SceneElement _element;
    // Captured at Undo() time and reapplied after every Execute() so a redo
    // cannot lose the entries that referenced the element.
    private List<AnimationEntryDto>? _capturedEntries;

    public override long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_element);

    public AddedElementCommand(Scene scene, SceneElement element)
        : base(scene, "Добавить элемент")
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
    }

    public override void Execute()
    {
        Scene.AddElement(_element);
        // On the first Execute nothing has been captured yet, so this does nothing; after an undo
        // it puts back the entries that belonged to the element.
        AnimationUndoSnapshot.Restore(Scene, _capturedEntries);
    }

    public override void Undo()
    {
        // The capture must happen before removal, because removing the element may drop its
        // animation entries from the store.
        _capturedEntries = AnimationUndoSnapshot.CaptureForElements(Scene, [_element.Id]);
        Scene.RemoveElement(_element);
    }
}
