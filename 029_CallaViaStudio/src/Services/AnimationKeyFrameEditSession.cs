/*
 * Collects one gesture's keyframe changes over several animation tracks and ends either in a
 * rollback or in a single undo history entry. Cancel restores each track's captured state. Dispose
 * commits one snapshot command for the tracks that changed, or cancels instead when the session is
 * no longer current. After a successful commit the schedule is invalidated and the affected
 * elements get an animation change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Services;

/// <summary>
/// One continuous direct-manipulation edit across every selected, compatible,
/// unlocked scene element. Disposing commits exactly one authored animation delta.
/// </summary>
internal sealed class AnimationKeyFrameEditSession : IDisposable
{
    private readonly Scene _scene;
    private readonly IUndoRedoManager _history;
    private readonly IReadOnlyList<AnimationKeyFrameTrack> _tracks;
    /// <summary>
    /// Asked on every currency check; once it returns false the session counts as stale.
    /// </summary>
    private readonly Func<bool> _ownsContext;
    private readonly string _description;
    private bool _closed;

    public AnimationKeyFrameEditSession(
        Scene scene,
        IUndoRedoManager history,
        IReadOnlyList<AnimationKeyFrameTrack> tracks,
        Func<bool> ownsContext,
        string description)
    {
        _scene = scene;
        _history = history;
        _tracks = tracks;
        _ownsContext = ownsContext;
        _description = description;
    }

    /// <summary>
    /// Current only while open, while the context is owned, and while every track is current, its
    /// entry is still in the store and an unlocked element with the entry's element id is in the
    /// scene.
    /// </summary>
    public bool IsCurrent => !_closed && _ownsContext() && _tracks.All(track =>
        track.IsCurrent && _scene.AnimationStore.Entries.Contains(track.Entry) &&
        _scene.Elements.Any(element => element.Id == track.Entry.ElementId && !element.IsLocked));

    public void Cancel()
    {
        if (_closed)
            return;
        // Closed before restoring, so a repeated Cancel or a later Dispose does nothing even if a
        // restore throws.
        _closed = true;
        ContentNotificationDispatch notifications = default;
        foreach (var track in _tracks)
        {
            try
            {
                track.Restore();
            }
            catch (Exception error)
            {
                // Errors are collected so that one failing track does not stop the others from
                // being restored; they are thrown together at the end.
                notifications.Record(error);
            }
        }

        try
        {
            _scene.AnimationStore.InvalidateSchedule();
        }
        catch (Exception error)
        {
            notifications.Record(error);
        }
        notifications.ThrowIfFailed();
    }

    public void Dispose()
    {
        if (_closed)
            return;
        if (!IsCurrent)
        {
            // A stale session is rolled back rather than committed to history.
            Cancel();
            return;
        }
        // Marked closed before the commit, so a throw below cannot lead to a second commit.
        _closed = true;

        var changedTracks = _tracks.Where(track => track.HasChanges).ToArray();
        // When no track changed, no history entry is created.
        if (changedTracks.Length == 0)
            return;

        // The before snapshots were taken by the tracks earlier, and the after snapshots are
        // captured at this point.
        var command = new MultiAnimationSnapshotCommand(
            _scene,
            changedTracks.Select(track => track.Before).ToArray(),
            changedTracks.Select(track => track.Capture()).ToArray(),
            _description);
        if (!_history.AddExecutedCommand(command))
        {
            try
            {
                // The gesture has already mutated the authored animation store.
                // A rejected history registration must not leave that project
                // state orphaned; restore the complete captured baseline.
                command.Undo();
            }
            finally
            {
                command.Dispose();
            }
            throw new InvalidOperationException(
                "Animation keyframe history rejected the edit.");
        }

        _scene.AnimationStore.InvalidateSchedule();
        // An ordinal set of the changed entries' element ids picks out the scene elements to
        // include in one notification call.
        var ids = changedTracks.Select(track => track.Entry.ElementId).ToHashSet(System.StringComparer.Ordinal);
        _scene.NotifyElementsModified(_scene.Elements
            .Where(element => ids.Contains(element.Id))
            .ToArray(), SceneElementChangeType.Animation);
    }
}
