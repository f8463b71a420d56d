/*
 * Keeps a multi-scene selection over a project's scene list, in project order, while the active
 * scene stays the project's CurrentScene. Gesture methods change the membership set and the
 * anchor, record the scene they expect to become current, and return an index for the caller to
 * navigate to. When the project raises SceneNavigated, that pending mark (or one set by
 * PrepareUserNavigation) decides whether the selection is kept or collapses to the navigated
 * scene. Changes to the scene list prune membership and anchor. Every change to the set is copied
 * into the exposed ordered list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Tracks explicit observational multi-selection while leaving scene membership
/// and navigation identity rooted in <see cref="Project"/>.
/// </summary>
public sealed class SlideSelectionModel : BaseViewModel, IDisposable
{
    private readonly CallaVia.Studio.Domain.Project.Project _project;
    /// <summary>
    /// Authoritative membership; _orderedSelection is only its projection in scene order.
    /// </summary>
    private readonly HashSet<Guid> _membership = new();
    private readonly ObservableCollection<Guid> _orderedSelection = new();
    private readonly ReadOnlyObservableCollection<Guid> _readOnlySelection;
    /// <summary>
    /// Fixed end for SelectRange; null when the selection is empty or the anchor scene was removed.
    /// </summary>
    private Guid? _anchorSceneId;
    /// <summary>
    /// Scene a gesture expects to become current; consumed and cleared by the next navigation.
    /// </summary>
    private Guid? _pendingGesturePrimarySceneId;
    /// <summary>
    /// Set by PrepareUserNavigation; a matching navigation collapses the selection even if its kind
    /// would keep it.
    /// </summary>
    private Guid? _pendingUserNavigationSceneId;
    /// <summary>
    /// Compared with each navigation to tell a real scene change from a repeat.
    /// </summary>
    private Guid? _lastNavigatedSceneId;
    private bool _isReconcilingProjectMutation;
    private int _isDisposed;

    public SlideSelectionModel(CallaVia.Studio.Domain.Project.Project project)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _readOnlySelection = new ReadOnlyObservableCollection<Guid>(_orderedSelection);
        _project.Scenes.CollectionChanged += OnScenesCollectionChanged;
        _project.SceneNavigated += OnSceneNavigated;

        // Starts with the current scene selected, anchored and recorded as last navigated.
        if (_project.CurrentScene is { } current)
        {
            _membership.Add(current.Metadata.Id);
            _orderedSelection.Add(current.Metadata.Id);
            _anchorSceneId = current.Metadata.Id;
            _lastNavigatedSceneId = current.Metadata.Id;
        }
    }

    public ReadOnlyObservableCollection<Guid> SelectedSceneIds => _readOnlySelection;

    public Guid? AnchorSceneId
    {
        get => _anchorSceneId;
        private set => SetProperty(ref _anchorSceneId, value);
    }

    /// <summary>Project-owned active scene. This model never shadows it.</summary>
    public Guid? PrimarySceneId => _project.CurrentScene?.Metadata.Id;

    public bool IsReconcilingProjectMutation => _isReconcilingProjectMutation;

    public int SelectSingle(Guid sceneId)
    {
        ThrowIfDisposed();
        // Looked up first so an unknown id throws before the membership is cleared.
        int index = FindSceneIndex(sceneId);
        _membership.Clear();
        _membership.Add(sceneId);
        AnchorSceneId = sceneId;
        RebuildOrderedSelection();
        _pendingGesturePrimarySceneId = sceneId;
        return index;
    }

    public int Toggle(Guid sceneId)
    {
        ThrowIfDisposed();
        int index = FindSceneIndex(sceneId);
        Guid? previousPrimary = PrimarySceneId;

        if (_membership.Contains(sceneId))
        {
            // The last selected scene cannot be deselected; it stays selected and becomes the
            // anchor.
            if (_membership.Count == 1)
            {
                AnchorSceneId = sceneId;
                _pendingGesturePrimarySceneId = sceneId;
                return index;
            }

            _membership.Remove(sceneId);
            RebuildOrderedSelection();

            // When the removed scene was current, the nearest remaining selected scene becomes the
            // target. With scenes 0, 2 and 5 selected, removing current scene 2 gives distances 2
            // and 3, so index 0 is returned.
            if (previousPrimary == sceneId)
            {
                int nextIndex = FindNearestSelectedIndex(index);
                AnchorSceneId = _project.Scenes[nextIndex].Metadata.Id;
                _pendingGesturePrimarySceneId = AnchorSceneId;
                return nextIndex;
            }

            // Removing a non-current scene keeps the current scene as the anchor and the
            // navigation target.
            AnchorSceneId = previousPrimary;
            _pendingGesturePrimarySceneId = previousPrimary;
            return _project.CurrentSceneIndex;
        }

        _membership.Add(sceneId);
        AnchorSceneId = sceneId;
        RebuildOrderedSelection();
        _pendingGesturePrimarySceneId = sceneId;
        return index;
    }

    public int SelectRange(Guid sceneId)
    {
        ThrowIfDisposed();
        int targetIndex = FindSceneIndex(sceneId);
        // Falls back to the current scene, then to the target itself, which selects just that
        // scene.
        Guid anchorId = AnchorSceneId ?? PrimarySceneId ?? sceneId;
        int anchorIndex = FindSceneIndex(anchorId);
        int start = Math.Min(anchorIndex, targetIndex);
        int end = Math.Max(anchorIndex, targetIndex);
        _membership.Clear();
        // Selects every scene between anchor and target inclusive; an anchor at index 4 and a
        // target at 1 select 1 through 4.
        for (int index = start; index <= end; index++)
            _membership.Add(_project.Scenes[index].Metadata.Id);
        AnchorSceneId = anchorId;
        RebuildOrderedSelection();
        _pendingGesturePrimarySceneId = sceneId;
        return targetIndex;
    }

    public bool IsSelected(Guid sceneId)
    {
        ThrowIfDisposed();
        return _membership.Contains(sceneId);
    }

    public int ActivateWithinSelection(Guid sceneId)
    {
        ThrowIfDisposed();
        // A scene outside the selection resets the selection to itself; one inside keeps the
        // membership and only moves anchor and target.
        if (!_membership.Contains(sceneId))
            return SelectSingle(sceneId);

        int index = FindSceneIndex(sceneId);
        AnchorSceneId = sceneId;
        _pendingGesturePrimarySceneId = sceneId;
        return index;
    }

    /// <summary>
    /// Drops the pending selection gesture when the caller decides not to navigate.
    /// </summary>
    internal void CompleteSelectionWithoutNavigation()
    {
        _pendingGesturePrimarySceneId = null;
    }

    /// <summary>
    /// Restores selection membership to the given scenes that still belong to the
    /// project. Empty input leaves the selection empty and <see cref="AnchorSceneId"/> null.
    /// </summary>
    internal void RestoreSelection(IEnumerable<Guid> sceneIds)
    {
        ThrowIfDisposed();
        _membership.Clear();
        _membership.UnionWith(sceneIds);
        // Drops ids that are not in the project; duplicates collapse in the set.
        _membership.IntersectWith(_project.Scenes.Select(scene => scene.Metadata.Id));
        _pendingGesturePrimarySceneId = null;
        _pendingUserNavigationSceneId = null;
        RebuildOrderedSelection();
        // The anchor becomes the first selected scene in project order.
        AnchorSceneId = _orderedSelection.Count > 0 ? _orderedSelection[0] : null;
    }

    /// <summary>
    /// Marks the next project navigation to this scene as user-initiated, so it
    /// replaces the selection with that scene.
    /// </summary>
    internal void PrepareUserNavigation(Guid sceneId)
    {
        ThrowIfDisposed();
        // Called only for its exception on an unknown scene id.
        FindSceneIndex(sceneId);
        _pendingUserNavigationSceneId = sceneId;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;

        // Unsubscribing stops the project from keeping this model alive through its handlers.
        _project.Scenes.CollectionChanged -= OnScenesCollectionChanged;
        _project.SceneNavigated -= OnSceneNavigated;
    }

    private void OnScenesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Volatile.Read(ref _isDisposed) != 0)
            return;

        // Exposes that the selection is changing because the project changed, not because of a
        // gesture.
        _isReconcilingProjectMutation = true;
        try
        {
            ReconcileWithProject();
        }
        finally
        {
            _isReconcilingProjectMutation = false;
        }
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        if (Volatile.Read(ref _isDisposed) != 0)
            return;

        Scene? current = _project.CurrentScene;
        if (current is null)
            return;

        Guid sceneId = current.Metadata.Id;
        bool changed = _lastNavigatedSceneId != sceneId;
        _lastNavigatedSceneId = sceneId;

        // Both pending marks are cleared on every navigation, so one that did not match cannot
        // apply to a later navigation.
        bool consumedGesture = _pendingGesturePrimarySceneId == sceneId;
        bool consumedUserNavigation = _pendingUserNavigationSceneId == sceneId;
        _pendingGesturePrimarySceneId = null;
        _pendingUserNavigationSceneId = null;

        // Collapses to the new scene unless the navigation is the pending gesture's target. A
        // marked user navigation always collapses; otherwise only kinds other than Unknown and
        // Unnavigate do.
        if (!consumedGesture &&
            (consumedUserNavigation ||
             (e.Kind != NavigationKind.Unknown &&
              e.Kind != NavigationKind.Unnavigate)))
        {
            _membership.Clear();
            _membership.Add(sceneId);
            AnchorSceneId = sceneId;
            RebuildOrderedSelection();
        }
        else if (changed || consumedGesture || _membership.Count == 0)
        {
            if (_membership.Add(sceneId))
                RebuildOrderedSelection();
        }

        if (AnchorSceneId is null)
            AnchorSceneId = sceneId;
        // Raised here because PrimarySceneId is read from the project and has no field of its own.
        OnPropertyChanged(nameof(PrimarySceneId));
    }

    private void ReconcileWithProject()
    {
        var tokens = new HashSet<Guid>();
        foreach (Scene scene in _project.Scenes)
            tokens.Add(scene.Metadata.Id);

        _membership.IntersectWith(tokens);
        // If pruning emptied the selection, the current scene is selected again, but only when it
        // is the last navigated scene and still in the list.
        if (_membership.Count == 0 &&
            PrimarySceneId is { } primary &&
            _lastNavigatedSceneId == primary &&
            tokens.Contains(primary))
        {
            _membership.Add(primary);
        }

        if (AnchorSceneId is { } anchor && !tokens.Contains(anchor))
            AnchorSceneId = null;

        RebuildOrderedSelection();
        OnPropertyChanged(nameof(PrimarySceneId));
    }

    private void RebuildOrderedSelection()
    {
        var ordered = new List<Guid>(_membership.Count);
        foreach (Scene scene in _project.Scenes)
        {
            Guid id = scene.Metadata.Id;
            if (_membership.Contains(id))
                ordered.Add(id);
        }

        // Skipped when the order is unchanged, so no Clear/Add notifications fire for a no-op.
        if (OrdersEqual(ordered))
            return;

        _orderedSelection.Clear();
        foreach (Guid id in ordered)
            _orderedSelection.Add(id);
        OnPropertyChanged(nameof(SelectedSceneIds));
    }

    private bool OrdersEqual(IReadOnlyList<Guid> candidate)
    {
        if (_orderedSelection.Count != candidate.Count)
            return false;

        for (int index = 0; index < candidate.Count; index++)
        {
            if (_orderedSelection[index] != candidate[index])
                return false;
        }

        return true;
    }

    private int FindSceneIndex(Guid sceneId)
    {
        for (int index = 0; index < _project.Scenes.Count; index++)
        {
            if (_project.Scenes[index].Metadata.Id == sceneId)
                return index;
        }

        throw new ArgumentOutOfRangeException(nameof(sceneId), sceneId,
            "Scene does not belong to the selected project.");
    }

    private int FindNearestSelectedIndex(int originIndex)
    {
        // Ties keep the lower index because the comparison is strict.
        int nearestIndex = -1;
        int nearestDistance = int.MaxValue;
        for (int index = 0; index < _project.Scenes.Count; index++)
        {
            if (!_membership.Contains(_project.Scenes[index].Metadata.Id))
                continue;

            int distance = Math.Abs(index - originIndex);
            if (distance < nearestDistance)
            {
                nearestIndex = index;
                nearestDistance = distance;
            }
        }

        // Toggle removes a scene only when another one stays selected, so this point is reached
        // only if the set is empty.
        if (nearestIndex < 0)
            throw new InvalidOperationException("Selection membership is unexpectedly empty.");

        return nearestIndex;
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) != 0, this);
}
