/*
 * Deletes a set of slides from a project as an undoable command, snapshotting the scene order and
 * active scene at construction. When every slide is deleted, it also creates a blank replacement
 * scene sized like the active slide. Execute rebuilds the surviving list from the project's
 * current scenes on every run, so redo works after later edits. The first run records the
 * resulting active scene and selection, and later runs restore that selection. Undo rebuilds the
 * order from the snapshot, and both paths commit through ReplaceSlides before restoring selection.
 */
using System.Diagnostics;
using System.Linq;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Commands;

public sealed class DeleteSlidesCommand : IUndoRedoCommand
{
    private readonly Project _project;
    /// <summary>
    /// Scene order at construction; Undo uses it to put restored scenes back in their original
    /// positions.
    /// </summary>
    private readonly Scene[] _before;
    private readonly Scene[] _removed;
    private readonly Scene? _active;
    private readonly Scene? _replacement;
    private readonly SlideSelectionModel? _selection;
    /// <summary>
    /// Stays null until the first Execute; a non-null _afterSelection marks later runs as redo.
    /// </summary>
    private Scene? _afterActive;
    private Guid[]? _afterSelection;

    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public DeleteSlidesCommand(
        Project project,
        IReadOnlySet<Guid> ids,
        string description,
        SlideSelectionModel? selection = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(ids);
        _project = project;
        _before = project.Scenes.ToArray();
        _removed = _before.Where(scene => ids.Contains(scene.Metadata.Id)).ToArray();
        // Only ids that match a scene are kept, and unknown ids are ignored; if none match,
        // construction fails.
        if (_removed.Length == 0)
            throw new ArgumentException("Delete must contain at least one existing slide.", nameof(ids));
        _active = project.CurrentScene;
        _selection = selection;
        // Deleting every slide would leave the project empty, so a blank scene takes their place,
        // copying the size of the active scene or else the first one.
        if (_removed.Length == _before.Length)
        {
            _replacement = new Scene(null);
            _replacement.Metadata.Size = (_active ?? _before[0]).Metadata.Size;
        }
        Description = description;
    }

    public string Description { get; }
    public long EstimatedRetainedBytes => CallaVia.Studio.Domain.Snapshots.ElementMemoryEstimate.Of(_removed.SelectMany(scene => scene.Elements).ToArray());

    public void Execute()
    {
        var removedIds = _removed.Select(scene => scene.Metadata.Id).ToHashSet();
        var after = _project.Scenes.ToList();
        // The replacement is added only if absent, so a repeated redo does not insert it twice.
        if (_replacement != null && !after.Any(scene => scene.Metadata.Id == _replacement.Metadata.Id))
            after.Add(_replacement);
        var remaining = after.Where(scene => !removedIds.Contains(scene.Metadata.Id)).ToArray();
        // On the first run _afterActive is null, so the current scene is kept if it survives.
        var desiredActive = remaining.FirstOrDefault(scene => scene.Metadata.Id == _afterActive?.Metadata.Id);
        Guid? activeId = desiredActive?.Metadata.Id ?? _project.CurrentScene?.Metadata.Id;
        if (!remaining.Any(scene => scene.Metadata.Id == activeId))
        {
            // Picks the nearest surviving scene after the current index, else before it: with
            // A,B,C and B current, deleting B activates C; deleting B and C activates A.
            var fallback = after.Skip(_project.CurrentSceneIndex + 1).FirstOrDefault(scene => !removedIds.Contains(scene.Metadata.Id))
                ?? after.Take(_project.CurrentSceneIndex).LastOrDefault(scene => !removedIds.Contains(scene.Metadata.Id));
            activeId = fallback?.Metadata.Id ?? remaining.FirstOrDefault()?.Metadata.Id;
        }
        _project.ReplaceSlides(remaining, activeId);
        if (_afterSelection == null)
        {
            _afterActive = _project.CurrentScene;
            _afterSelection = _selection?.SelectedSceneIds.ToArray() ?? Array.Empty<Guid>();
        }
        else RestoreSelectionAfterCommit(_afterSelection);
    }

    public void Undo()
    {
        // Leaving the replacement out of this map makes it disappear on undo.
        var existing = _project.Scenes
            .Where(scene => scene.Metadata.Id != _replacement?.Metadata.Id)
            .ToDictionary(scene => scene.Metadata.Id);
        // Removed scenes overwrite any same-id entry, so the original instances return.
        foreach (var scene in _removed)
            existing[scene.Metadata.Id] = scene;
        var originalIds = _before.Select(scene => scene.Metadata.Id).ToHashSet();
        // Surviving snapshot scenes keep their original order, and scenes added since construction
        // go at the end: before A,B,C, delete B, then add D gives A,B,C,D.
        var restored = _before.Where(scene => existing.ContainsKey(scene.Metadata.Id))
            .Select(scene => existing[scene.Metadata.Id])
            .Concat(_project.Scenes.Where(scene => !originalIds.Contains(scene.Metadata.Id)
                                                    && scene.Metadata.Id != _replacement?.Metadata.Id))
            .ToArray();
        var activeId = restored.FirstOrDefault(scene => scene.Metadata.Id == _active?.Metadata.Id)?.Metadata.Id
            ?? _project.CurrentScene?.Metadata.Id;
        // If the old active scene no longer exists, the first restored scene becomes active.
        if (restored.All(scene => scene.Metadata.Id != activeId))
            activeId = restored.FirstOrDefault()?.Metadata.Id;
        _project.ReplaceSlides(restored, activeId);
        // After undo, exactly the deleted slides are selected.
        RestoreSelectionAfterCommit(_removed.Select(scene => scene.Metadata.Id));
    }

    private void RestoreSelectionAfterCommit(IEnumerable<Guid> ids)
    {
        // The document commit succeeded. A selection observer failure must not
        // turn Undo/Redo into a failed command and desynchronize history.
        try { _selection?.RestoreSelection(ids); }
        catch (Exception ex) { Trace.TraceError("[DeleteSlidesCommand] Committed selection notification failed: {0}", ex); }
    }

    /// <summary>
    /// Deletions never merge, so each one is its own history step.
    /// </summary>
    public bool CanMergeWith(IUndoRedoCommand other) => false;

    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();

    public void Dispose() { }
}
