/*
 * Handles input for the animation timeline's label column: context menus for folder, layer and
 * entry rows, drag-to-reorder of element and entry rows, keyboard shortcuts, zoom buttons and
 * keeping the label scroll in step with the canvas scroll. A left press on an element or entry row
 * selects it and captures the pointer as a pending drag. Movement past a small threshold makes the
 * drag active, which shows a ghost and an insertion indicator and starts a timer-driven
 * auto-scroll. Release applies the move through the view model or the inspector. Release, Escape
 * and a source that has left the scene all end in CancelReorder, which clears the shared drag
 * fields.
 */
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.Animation.Timeline;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation;

public partial class AnimationTimelinePanel : UserControl
{
    /// <summary>
    /// Closes any open entry menu or editor first, so only one menu is open at a time, then builds
    /// a fresh menu for this folder row.
    /// </summary>
    void ShowFolderMenu(Control anchor, AnimationTimelineRow row)
    {
        if (ViewModel is not { } vm || row.FolderId is not { } id) return;
        CloseEntryUi();
        _entryMenu = new ContextMenu();
        var rename = new MenuItem { Header = LocalizationManager.Instance.Get("LayersRename") };
        rename.Click += (_, _) => vm.RenameFolder(row);
        _entryMenu.Items.Add(rename);
        var ungroup = new MenuItem { Header = LocalizationManager.Instance.Get("Ungroup") };
        ungroup.Click += (_, _) => vm.UngroupFolder(id);
        _entryMenu.Items.Add(ungroup);
        _entryMenu.Open(anchor);
    }

    void OnLabelPressed(object? sender, PointerPressedEventArgs e)
    {
        // While a press is pending or dragging, further presses are ignored so the stored source,
        // start point and captured pointer are not overwritten.
        if (_reorderPointer is not null) return;
        if (sender is not Control control || control.DataContext is not AnimationTimelineRow row || ViewModel is not { } vm) return;
        if (row.IsFolderRow)
        {
            // Presses on a button inside a folder row, such as its expand toggle, are left to that
            // button; OnExpandClick handles the toggle.
            if (e.Source is Button || e.Source is Control source && source.FindAncestorOfType<Button>() is not null) return;
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed) ShowFolderMenu(control, row);
            else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) vm.ToggleExpanded(row);
            // Folder rows always consume the press, so they never reach selection or reorder.
            e.Handled = true; return;
        }
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed && row.IsElementRow)
        {
            ShowLayerMenu(control, row);
            e.Handled = true;
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed && row.IsEntryRow)
        {
            ShowEntryMenu(control, row);
            e.Handled = true;
            return;
        }
        // Middle and other non-left presses stop here without selecting anything.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Taking focus lets OnPanelKeyDown receive shortcuts for the newly selected row.
        Focus();
        vm.SelectRow(row);
        // Only element and entry rows can be dragged, and not from a button. Capturing the pointer
        // makes moves and the release arrive here even outside the label. Until the pointer moves,
        // this is only a pending drag.
        if ((row.IsEntryRow || row.IsElementRow) && e.Source is not Button && (e.Source as Control)?.FindAncestorOfType<Button>() is null)
        {
            _reorderSource = row;
            _reorderStart = e.GetPosition(_labelsScroll);
            _reorderPointer = e.Pointer;
            e.Pointer.Capture(this);
        }
    }

    void OnReorderMoved(object? sender, PointerEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _reorderPointer) || _reorderSource is null) return;
        var point = e.GetPosition(_labelsScroll);
        // Movement under 6 pixels on both axes still counts as a click; for example 4 px across
        // and 5 px down stays pending, while 7 px down starts the drag.
        if (!_reorderActive && Math.Abs(point.X - _reorderStart.X) < 6 && Math.Abs(point.Y - _reorderStart.Y) < 6) return;
        if (!_reorderActive)
        {
            _reorderActive = true;
            // Resets the timestamp so the first auto-scroll tick measures time from the start of
            // the drag.
            _reorderScrollTimestamp = Stopwatch.GetTimestamp();
            _reorderScrollTimer.Start();
        }
        _reorderPosition = point;
        UpdateReorderTarget();
        e.Handled = true;
    }

    void UpdateReorderTarget()
    {
        // Recomputes the drop target from the last pointer position; it runs on each move and
        // after each auto-scroll step.
        if (_reorderSource is not { } source || ViewModel is not { } vm || vm.Scene is not { } scene)
            return;
        // The target is cleared and the indicator hidden up front, so any position with no valid
        // row leaves no target.
        _reorderTarget = null;
        var indicator = this.FindControl<Border>("ReorderIndicator")!;
        var ghost = this.FindControl<Border>("ReorderGhost")!;
        indicator.IsVisible = false;
        // If the scene was switched, or the dragged element or entry was removed while dragging,
        // the drag is abandoned.
        if (!ReferenceEquals(scene, source.Scene) ||
            source.Element is null ||
            !scene.Elements.Contains(source.Element) ||
            source.IsEntryRow && (source.Entry is null || !scene.AnimationStore.Entries.Contains(source.Entry)))
        {
            CancelReorder();
            return;
        }
        ghost.IsVisible = _reorderActive;
        ((TextBlock)ghost.Child!).Text = source.Title;
        // The ghost follows the pointer, with Y clamped to between 0 and viewport height minus 28;
        // for example, a 300 px viewport and pointer Y 400 give a top margin of 24 + 272 = 296.
        ghost.Margin = new(12, 24 + Math.Clamp(_reorderPosition.Y, 0,
                                              Math.Max(0, _labelsScroll.Viewport.Height - 28)), 0, 0);
        // Beyond the list width, or more than 32 px above or below the viewport, no target is
        // picked, but the ghost and auto-scroll continue.
        if (_reorderPosition.X < 0 || _reorderPosition.X > _labelsScroll.Bounds.Width ||
            _reorderPosition.Y < -32 || _reorderPosition.Y > _labelsScroll.Viewport.Height + 32)
            return;
        // Converts viewport Y to content Y: pointer Y 50 with scroll offset 120 gives y = 170.
        var y = Math.Clamp(_reorderPosition.Y, 0, Math.Max(0, _labelsScroll.Viewport.Height - 1))
              + _labelsScroll.Offset.Y;
        double top = 0;
        AnimationTimelineRow? target = null;
        double targetTop = 0;
        // Rows are walked while heights are summed. Element drags consider only element rows;
        // entry drags consider element and entry rows. Each candidate's span runs from its top to
        // the next candidate's top, so rows in between count as part of the candidate above them.
        foreach (var row in vm.Rows)
        {
            if (source.IsElementRow ? row.IsElementRow : row.IsElementRow || row.IsEntryRow)
            {
                if (target is not null && y >= targetTop && y < top)
                {
                    SetReorderTarget(target, targetTop, top, y);
                    return;
                }
                target = row;
                targetTop = top;
            }
            top += row.Height;
        }
        // The last candidate's span runs to the end of the rows.
        if (target is not null && y >= targetTop && y < top)
            SetReorderTarget(target, targetTop, top, y);
    }

    void SetReorderTarget(AnimationTimelineRow row, double top, double bottom, double y)
    {
        if (_reorderSource is not { } source) return;
        // An element drop needs a different element, and not one in the source's own group unless
        // the source has no group. An entry drop needs a different entry in the same interaction
        // sequence, where both being null counts as the same. An invalid row leaves the target
        // null, so release does nothing.
        var valid = source.IsElementRow
            ? row is { IsElementRow: true, Element: not null }
                && source.Element is not null
                && !ReferenceEquals(source.Element, row.Element)
                && (source.Element.GroupId is null || source.Element.GroupId != row.Element.GroupId)
            : row is { IsEntryRow: true, Entry: { } entry }
                && source.Entry is not null
                && !ReferenceEquals(source.Entry, entry)
                && source.Entry.Interaction?.SequenceId == entry.Interaction?.SequenceId;
        if (!valid) return;
        _reorderTarget = row;
        // Drops after the row when y is in its lower half; a row from 100 to 140 with y 125 gives
        // after = true and the indicator at 140.
        _reorderAfter = y >= (top + bottom) / 2;
        var indicator = this.FindControl<Border>("ReorderIndicator")!;
        // Subtracting the scroll offset turns the content position back into viewport coordinates.
        indicator.Margin = new(0, 24 + (_reorderAfter ? bottom : top) - _labelsScroll.Offset.Y, 0, 0);
        indicator.IsVisible = true;
    }

    internal void AdvanceReorderScroll(double? elapsedSeconds = null)
    {
        if (!_reorderActive || _reorderPointer is null) return;
        var timestamp = Stopwatch.GetTimestamp();
        // A caller can pass a fixed step; otherwise the time since the last tick is measured.
        var elapsed = elapsedSeconds ?? Stopwatch.GetElapsedTime(_reorderScrollTimestamp, timestamp).TotalSeconds;
        _reorderScrollTimestamp = timestamp;
        var offset = TimelineReorderScroll.NextOffset(
            _labelsScroll.Offset.Y,
            _reorderPosition,
            _labelsScroll.Viewport,
            _labelsScroll.Extent,
            elapsed);
        // Returns when the offset is unchanged, for example when the list is already at its edge.
        if (offset == _labelsScroll.Offset.Y) return;
        // Both viewers get the same offset so labels and canvas stay aligned. The target is then
        // recomputed because rows moved under a still pointer.
        _canvasScroll.Offset = _canvasScroll.Offset.WithY(offset);
        _labelsScroll.Offset = _labelsScroll.Offset.WithY(offset);
        UpdateReorderTarget();
    }

    void OnReorderReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!ReferenceEquals(e.Pointer, _reorderPointer)) return;
        // Snapshots the drag state before CancelReorder clears it.
        var source = _reorderSource;
        var target = _reorderTarget;
        var after = _reorderAfter;
        var active = _reorderActive;
        CancelReorder();
        // Only an active drag with a valid target is applied; a click-only release just ends here.
        // Element moves go to the view model, entry moves to the inspector.
        if (active && source is not null && target is not null)
        {
            if (source.IsElementRow)
                ViewModel?.ReorderElement(source, target, after);
            else if (source.Entry is { } entry && target.Entry is { } targetEntry)
                _inspector?.ReorderEntry(entry, targetEntry, after);
        }
        // The release is consumed once it matches the drag pointer, even when nothing was moved.
        e.Handled = true;
    }

    void CancelReorder()
    {
        var pointer = _reorderPointer;
        _reorderPointer = null;
        _reorderSource = _reorderTarget = null;
        _reorderActive = false;
        _reorderScrollTimer.Stop();
        this.FindControl<Border>("ReorderIndicator")!.IsVisible = false;
        this.FindControl<Border>("ReorderGhost")!.IsVisible = false;
        // Capture is released only if this panel still holds it.
        if (ReferenceEquals(pointer?.Captured, this)) pointer!.Capture(null);
    }

    void OnExpandClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is AnimationTimelineRow row && ViewModel is not null)
        {
            ViewModel.ToggleExpanded(row);
            e.Handled = true;
        }
    }

    void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        // Shortcuts are skipped while a text entry has focus, so typing is not taken as commands.
        if (KeyboardShortcutInputGuard.IsTextEntry(e.Source, TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()))
            return;
        switch (e.Key)
        {
            // Case order matters: Enter opens the key editor when a keyframe is selected, and
            // reaches the entry editor only otherwise.
            case Key.Enter
                when ViewModel?.SelectedKeyFrameRow is not null:
                _canvas.OpenSelectedKeyEditor();
                e.Handled = true;
                break;
            case Key.Escape when _reorderPointer is not null:
                CancelReorder();
                e.Handled = true;
                break;
            case Key.Enter when _inspector?.HasSelectedEntry == true:
                OpenEntryEditor(_editAnimationButton);
                e.Handled = true;
                break;
            case Key.Delete:
                if (ViewModel is not { } deleteVm)
                    break;
                // Delete prefers removing the selected keyframe and falls back to removing the
                // selected row.
                if (deleteVm.TryRemoveSelectedKeyFrame())
                {
                    _canvas.InvalidateVisual();
                    e.Handled = true;
                }
                else if (deleteVm.RemoveSelectedCommand.CanExecute(null))
                {
                    deleteVm.RemoveSelectedCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            case Key.Space or Key.Right when ResolveStudio() is { } animationStudio:
                if (animationStudio.NextStepCommand.CanExecute(null))
                {
                    animationStudio.NextStepCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            case Key.Left when ResolveStudio() is { } stepStudio:
                if (stepStudio.PreviousStepCommand.CanExecute(null))
                {
                    stepStudio.PreviousStepCommand.Execute(null);
                    e.Handled = true;
                }
                break;
            // Ctrl+A replaces the selection with every keyframe index of every property row.
            case Key.A when e.KeyModifiers.HasFlag(KeyModifiers.Control) && ViewModel is { } selectionViewModel:
                selectionViewModel.SelectKeyFrames(
                    selectionViewModel.Rows.Where(static row => row.IsPropertyRow)
                        .SelectMany(row => Enumerable.Range(0, row.KeyFrames.Count)
                            .Select(index => (row, index))),
                    addToSelection: false);
                e.Handled = true;
                break;
            case Key.X when e.KeyModifiers.HasFlag(KeyModifiers.Control) && ViewModel is { } cutViewModel:
                // The key counts as handled only when the copy succeeds, so otherwise it can reach
                // other handlers.
                e.Handled = cutViewModel.CopyKeyFrames(true);
                break;
            case Key.C when e.KeyModifiers.HasFlag(KeyModifiers.Control) && ViewModel is { } copyViewModel:
                e.Handled = copyViewModel.CopyKeyFrames(false);
                break;
            case Key.V when e.KeyModifiers.HasFlag(KeyModifiers.Control) && ViewModel is { SelectedKeyFrameRow: { } target } viewModel:
                // Pastes at the time of the selected keyframe on the selected row.
                e.Handled = viewModel.PasteKeyFrames(target, target.KeyFrames[viewModel.SelectedKeyFrameIndex].KeyTime);
                break;
            case Key.Up or Key.Down when e.KeyModifiers.HasFlag(KeyModifiers.Alt) && ViewModel is { } verticalMoveViewModel:
                // Alt+Up/Down moves the first selected element row, passing whether Shift is held;
                // the key is consumed even with no element selected.
                var selectedElement = verticalMoveViewModel.Rows.FirstOrDefault(candidate => candidate.IsElementRow && candidate.IsSelected);
                var direction = e.Key == Key.Up ? -1 : 1;
                if (selectedElement is not null)
                {
                    verticalMoveViewModel.MoveElement(
                        selectedElement, direction,
                        e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                }
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Zooming multiplies or divides by the same step, so zooming in and then out returns to the
    /// same scale.
    /// </summary>
    void OnZoomInClick(object? sender, RoutedEventArgs e) => _canvas.PixelsPerSecond *= ZoomStep;

    void OnZoomOutClick(object? sender, RoutedEventArgs e) => _canvas.PixelsPerSecond /= ZoomStep;

    void OnZoomFitClick(object? sender, RoutedEventArgs e) => _canvas.FitToWidth(_canvasScroll.Viewport.Width);

    void OnCanvasScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // The sync runs one way: canvas scrolling drives the labels, and the check skips setting
        // an offset that already matches.
        if (_labelsScroll.Offset.Y != _canvasScroll.Offset.Y) _labelsScroll.Offset = _labelsScroll.Offset.WithY(_canvasScroll.Offset.Y);
    }
}
