/*
 * Turns pointer, keyboard and menu input on the layer list into calls on the
 * ElementsPanelViewModel, which owns the rows, the selection and every edit. A left press selects
 * a row and remembers it. Moving past a small threshold starts a drag. The pointer is then
 * captured on an owner control, and that owner's handlers move a ghost label and resolve either a
 * target scene from DropHost or an insertion gap in the list. On release, CancelDrag clears all
 * the drag state before the snapshot taken just beforehand is applied as a move to another slide
 * or as a reorder. Context menus, rename editors and the group-rename flyout are built in code per
 * request and act on the row they were opened for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels.Layers;
using MouseButton = Avalonia.Input.MouseButton;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>The elements layer list: multi-select, search-as-you-type, rename, hide/lock, grouping,
/// arrange (bring-to-front / send-to-back / move to another slide), drag reorder and a filters shortcut.</summary>
public partial class ElementsLayersPanel : UserControl
{
    public ElementsLayersPanel() => InitializeComponent();

    /// <summary>
    /// Row under the last accepted left press. It is the row a drag carries, and it is cleared on a
    /// new press, a release, a buttonless move or CancelDrag.
    /// </summary>
    private ElementLayerRowViewModel? _pressedRow;
    /// <summary>
    /// Pointer of the most recent press, recorded even when the press is then ignored. The list
    /// move and release handlers skip every other pointer.
    /// </summary>
    private IPointer? _pressPointer;
    /// <summary>
    /// Press position in panel coordinates, compared against DragThresholdPx to decide when a drag
    /// begins.
    /// </summary>
    private Point _pressPoint;
    /// <summary>
    /// True from BeginDrag until CancelDrag. While set, the list press, move and release handlers
    /// return early and the handlers attached to _captureOwner take over.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Control that holds pointer capture and carries the three drag handlers. CancelDrag detaches
    /// them from this same instance.
    /// </summary>
    private Control? _captureOwner;
    private IPointer? _dragPointer;
    /// <summary>
    /// Target index in vm.Rows, where vm.Rows.Count means the bottom and -1 means there is no list
    /// drop (over a scene, outside the list, or the panel is hidden).
    /// </summary>
    private int _insertionIndex;
    /// <summary>
    /// Scene reported by DropHost under the pointer. When non-null, a release moves the element to
    /// that slide instead of reordering.
    /// </summary>
    private Scene? _dropScene;
    /// <summary>
    /// Drag label and the overlay layer it was added to, kept together so HideGhost removes it from
    /// the right layer.
    /// </summary>
    private Border? _ghost;
    private OverlayLayer? _ghostLayer;
    /// <summary>
    /// Only one group-rename flyout is tracked. A newer one replaces this reference, and the
    /// deferred show checks the reference so a superseded flyout never opens.
    /// </summary>
    private Flyout? _groupNameFlyout;

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Null whenever DataContext is not the panel view model, in which case the handlers return
    /// without acting.
    /// </summary>
    private ElementsPanelViewModel? ViewModel => DataContext as ElementsPanelViewModel;

    /// <summary>
    /// Optional host for drags that leave the panel. When null, the capture owner falls back to the
    /// scroll viewer or the panel, and a drag can only reorder.
    /// </summary>
    internal IElementLayerDropHost? DropHost { get; set; }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Any open group-rename flyout is hidden once its anchor leaves the tree.
        base.OnDetachedFromVisualTree(e);
        _groupNameFlyout?.Hide();
        // Without a host the capture owner lives inside this panel, so the drag must end here.
        // With a host the drag goes on through the host's owner, and only the local indicator is
        // hidden.
        if (_dragging && DropHost is null)
            CancelDrag();
        else
            HideInsertionIndicator();
    }

    // The per-row hide / lock toggles (same ItemsControl ⇒ row resolved via DataContext).
    private void OnVisibilityClick(object? sender, RoutedEventArgs e) { if (RowOf(sender) is { } r && ViewModel is { } vm) { vm.ToggleVisibility(r); e.Handled = true; } }
    private void OnGroupClick(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } r) ViewModel?.ToggleGroup(r);
        // Marked handled even when no row is resolved.
        e.Handled = true;
    }
    private void OnGroupVisibilityClick(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } r) ViewModel?.ToggleGroupVisibility(r);
        e.Handled = true;
    }
    /// <summary>
    /// Group header press. A right press selects the whole group and opens the group variant of the
    /// menu. A left press selects the group unless it started on a button or text box inside the
    /// header.
    /// </summary>
    private void OnGroupPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control source || RowOf(sender) is not { } row || ViewModel is not { } vm) return;
        if (e.GetCurrentPoint(source).Properties.IsRightButtonPressed)
        {
            vm.SelectGroup(row);
            OpenRowMenu(source, row, group: true);
            e.Handled = true;
        }
        else if (e.GetCurrentPoint(source).Properties.IsLeftButtonPressed
            && e.Source is Control c && !IsInsideInteractive(c))
        {
            vm.SelectGroup(row);
            // Focus moves to the panel so the keyboard shortcuts in OnPanelKeyDown apply to the
            // new selection.
            Focus();
            e.Handled = true;
        }
    }
    private void OnGroupLockClick(object? sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } r) ViewModel?.ToggleGroupLock(r);
        e.Handled = true;
    }
    private void OnLockClick(object? sender, RoutedEventArgs e) { if (RowOf(sender) is { } r && ViewModel is { } vm) { vm.ToggleLock(r); e.Handled = true; } }

    private void OnListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_dragging || e.Handled)
            return;
        // Cleared up front so a press that is rejected below cannot leave an earlier row armed for
        // dragging.
        _pressedRow = null;
        _pressPointer = e.Pointer;
        // Presses on buttons or the rename box inside a row keep their own behaviour and never
        // select or arm a drag.
        if (ViewModel is not { } vm || e.Source is not Control source || IsInsideInteractive(source) || RowOf(source) is not { } row)
            return;
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsRightButtonPressed)
        {
            // Right-clicking an unselected row makes it the only selection, while right-clicking
            // inside an existing multi-selection keeps it.
            if (!row.IsSelected)
                vm.SelectRow(row, LayerSelectionMode.Replace);
            OpenRowMenu(source, row);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed)
            return;

        Focus();
        // A double-click opens the rename editor instead of changing the selection.
        if (e.ClickCount == 2)
        {
            StartRename(row);
            e.Handled = true;
            return;
        }
        // Shift takes priority, so Shift+Ctrl gives Range. Ctrl or Meta alone gives Toggle, and no
        // modifier gives Replace.
        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var mode = extend
            ? LayerSelectionMode.Range
            : toggle
                ? LayerSelectionMode.Toggle
                : LayerSelectionMode.Replace;
        // A plain press on an already selected row leaves the selection alone so a multi-selection
        // can still be dragged. The release handler narrows it afterwards if no drag happened.
        if (mode != LayerSelectionMode.Replace || !row.IsSelected)
            vm.SelectRow(row, mode);
        _pressedRow = row;
        _pressPoint = e.GetPosition(this);
    }

    /// <summary>
    /// Either axis must move at least 4 px. A press at (10,10) stays a click at (13,12) and becomes
    /// a drag at (14,10).
    /// </summary>
    private const double DragThresholdPx = 4;

    private void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging || _pressedRow is null || e.Pointer != _pressPointer)
            return;
        // The left button is no longer down, so the press is abandoned rather than turned into a
        // drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _pressedRow = null;
            return;
        }
        var p = e.GetPosition(this);
        if (Math.Abs(p.X - _pressPoint.X) < DragThresholdPx && Math.Abs(p.Y - _pressPoint.Y) < DragThresholdPx)
            return;
        BeginDrag(e);
    }

    private void OnListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // During a drag the release is handled by OnDragPointerReleased on the capture owner
        // instead.
        if (_dragging || e.Pointer != _pressPointer)
            return;
        // A plain left click on one row of a multi-selection, without a drag, collapses the
        // selection to that row. This completes the choice deferred at press time.
        if (_pressedRow is { } row
            && e.InitialPressMouseButton == MouseButton.Left
            && e.KeyModifiers == KeyModifiers.None
            && ViewModel is { } vm
            && vm.SelectedRows().Count > 1)
        {
            vm.SelectRow(row, LayerSelectionMode.Replace);
        }
        _pressedRow = null;
    }

    private void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a rename TextBox must not trigger these shortcuts, for example Back
        // deleting the layer.
        if (ViewModel is not { } vm || e.Source is TextBox)
            return;
        var rows = vm.SelectedRows();
        // Every shortcut acts on rows[0], so with no selection there is nothing to do.
        if (rows.Count == 0)
            return;
        switch (e.Key)
        {
            // The modifier match is exact, so Ctrl+Shift+C falls through unhandled.
            case Key.C when e.KeyModifiers == KeyModifiers.Control:
                CopyRow(rows[0]);
                e.Handled = true;
                break;
            case Key.D when e.KeyModifiers == KeyModifiers.Control:
                vm.Clone(rows[0]);
                e.Handled = true;
                break;
            case Key.F2:
                StartRename(rows[0]);
                e.Handled = true;
                break;
            case Key.Delete or Key.Back:
                vm.Delete(rows[0]);
                e.Handled = true;
                break;
        }
    }

    private async void CopyRow(ElementLayerRowViewModel row)
    {
        // With no TopLevel or clipboard the copy silently does nothing. The view model receives a
        // delegate that writes the produced text to the clipboard.
        if (ViewModel is { } vm && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await vm.CopyAsync(row, text => clipboard.SetTextAsync(text));
    }

    /// <summary>Rename flyout anchored to the group row; opening a new one closes the previous one.</summary>
    private void StartGroupRename(Control anchor, ElementLayerRowViewModel row)
    {
        // Only rows that belong to a group can open this editor.
        if (ViewModel is not { } vm || row.Element.GroupId is not { } groupId)
            return;

        _groupNameFlyout?.Hide();
        var input = new TextBox { Text = row.GroupLabel, MaxLength = 128, MinWidth = 180 };
        var commit = new Button { Content = LocalizationManager.Instance.Get("LayersRename") };
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(12) };
        panel.Children.Add(input);
        panel.Children.Add(commit);
        // Declared before the handlers that reference it and assigned further down, hence the
        // null-conditional calls.
        Flyout? flyout = null;
        void Commit()
        {
            // The flyout can stay open while the data changes, so the view model, the row's group
            // and the row's membership are checked again. If any has changed, the flyout just
            // closes without renaming.
            if (!ReferenceEquals(ViewModel, vm)
                || row.Element.GroupId != groupId
                || !vm.Rows.Contains(row))
            {
                flyout?.Hide();
                return;
            }
            vm.RenameGroup(row, input.Text);
            flyout?.Hide();
        }
        commit.Click += (_, _) => Commit();
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                flyout?.Hide();
                e.Handled = true;
            }
        };
        flyout = new Flyout { Content = panel };
        _groupNameFlyout = flyout;
        // Showing is deferred to a later dispatcher turn. By then a newer rename may have replaced
        // _groupNameFlyout, the anchor may have left the tree or the data may have changed, so
        // every condition is verified before ShowAt.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_groupNameFlyout, flyout)
                && TopLevel.GetTopLevel(anchor) is not null
                && ReferenceEquals(ViewModel, vm)
                && row.Element.GroupId == groupId
                && vm.Rows.Contains(row))
            {
                flyout.ShowAt(anchor);
                input.Focus();
                input.SelectAll();
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void StartRename(ElementLayerRowViewModel row)
    {
        if (ViewModel is not { } vm) return;
        vm.BeginRename(row);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The TextBox appears only after BeginRename has run, so focus is claimed on the next turn.
            if (!row.IsRenaming || FindRenameBox(row) is not { } box)
                return;
            // The editor is reset to the current display name each time, so earlier unsaved text
            // is discarded.
            box.Text = row.DisplayName;
            box.Focus();
            box.SelectAll();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnRenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box
            || RowOf(box) is not { } row
            || ViewModel is not { } vm)
            return;
        // Enter commits and Escape cancels. Either way focus returns to the panel so the list
        // shortcuts work again.
        switch (e.Key)
        {
            case Key.Enter:
                vm.CommitRename(row, box.Text);
                Focus();
                e.Handled = true;
                break;
            case Key.Escape:
                vm.CancelRename(row);
                Focus();
                e.Handled = true;
                break;
        }
    }

    private void OnRenameLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box
            || RowOf(box) is not { } row
            || ViewModel is not { } vm)
            return;
        // Escape and Enter resolve the editor first, so a focus loss here is a genuine click-away.
        if (row.IsRenaming)
            vm.CommitRename(row, box.Text);
    }

    /// <summary>
    /// Locates the realized rename box for a row. The container index is the row's position in
    /// DisplayRows, the filtered list the ItemsControl shows, not in Rows.
    /// </summary>
    private TextBox? FindRenameBox(ElementLayerRowViewModel row)
    {
        var list = this.FindControl<ItemsControl>("LayersList");
        if (list is null || ViewModel is not { } vm)
            return null;
        var index = vm.DisplayRows.IndexOf(row);
        // Returns null when the row is not displayed or its container is not realized, and
        // StartRename then just skips focusing.
        if (index < 0 || list.ContainerFromIndex(index) is not { } container)
            return null;
        foreach (var visual in container.GetVisualDescendants())
        {
            // Only a TextBox with the "layer-rename" class counts, so other text boxes in the row
            // template are ignored.
            if (visual is TextBox box && box.Classes.Contains("layer-rename"))
                return box;
        }
        return null;
    }

    /// <summary>
    /// Builds a fresh menu on every open. When group is true, rename, reset, visibility and lock
    /// act on the group, and the pin and filter entries are left out.
    /// </summary>
    private void OpenRowMenu(Control anchor, ElementLayerRowViewModel row, bool group = false)
    {
        if (ViewModel is not { } vm)
            return;

        var menu = new ContextMenu();
        // Pinned rows get a short menu: configure, show or hide, unpin (done through ToggleLock),
        // and delete.
        if (row.IsPinned)
        {
            menu.Items.Add(Item("LayersPinnedConfigure", MaterialIconKind.Cog,
                () => vm.ConfigurePinned(row.Element)));
            menu.Items.Add(Item(row.Element.IsVisible ? "LayersHide" : "LayersShow",
                row.Element.IsVisible ? MaterialIconKind.Eye : MaterialIconKind.EyeOff,
                () => vm.ToggleVisibility(row)));
            menu.Items.Add(Item("LayersPinnedUnpin", MaterialIconKind.PinOff,
                () => vm.ToggleLock(row)));
            menu.Items.Add(Item("LayersDelete", MaterialIconKind.Delete,
                () => vm.Delete(row)));
            menu.Open(anchor);
            return;
        }

        menu.Items.Add(Item("SlideMenuCopy", MaterialIconKind.ContentCopy, () => CopyRow(row),
            new KeyGesture(Key.C, KeyModifiers.Control)));
        menu.Items.Add(Item("LayersClone", MaterialIconKind.ContentDuplicate, () => vm.Clone(row),
            new KeyGesture(Key.D, KeyModifiers.Control)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(group ? "LayersRenameGroup" : "LayersRename", MaterialIconKind.Rename,
            () =>
            {
                if (group)
                    StartGroupRename(anchor, row);
                else
                    StartRename(row);
            },
            group ? null : new KeyGesture(Key.F2)));
        // Reset is offered only while the layer (or group) carries an explicit name override.
        if (group ? row.Element.GroupName is not null : row.Element.Name is not null)
        {
            menu.Items.Add(Item("LayersResetName", MaterialIconKind.Restart, () =>
            {
                if (group)
                    vm.RenameGroup(row, null);
                else
                    vm.ResetName(row);
            }));
        }
        menu.Items.Add(Item((group ? row.IsGroupVisible : row.Element.IsVisible) ? "LayersHide" : "LayersShow",
            (group ? row.IsGroupVisible : row.Element.IsVisible) ? MaterialIconKind.Eye : MaterialIconKind.EyeOff,
            () =>
            {
                if (group)
                    vm.ToggleGroupVisibility(row);
                else
                    vm.ToggleVisibility(row);
            }));
        menu.Items.Add(Item((group ? row.IsGroupLocked : row.Element.IsLocked) ? "LayersUnlock" : "LayersLock",
            (group ? row.IsGroupLocked : row.Element.IsLocked) ? MaterialIconKind.LockOpenVariantOutline : MaterialIconKind.Lock,
            () =>
            {
                if (group)
                    vm.ToggleGroupLock(row);
                else
                    vm.ToggleLock(row);
            }));
        // "Select group" is offered only on a single member row of a group, because the group
        // header already selects its group.
        if (!group && row.Element.GroupId is not null)
        {
            menu.Items.Add(Item("LayersSelectGroup", MaterialIconKind.Group,
                () => vm.SelectGroup(row)));
        }
        var groupItem = Item("LayersGroup", MaterialIconKind.Group,
            () => vm.GroupSelection(row), new KeyGesture(Key.G, KeyModifiers.Control));
        // Grouping needs at least two selected rows, so the item is shown but disabled otherwise.
        groupItem.IsEnabled = vm.SelectedRows().Count > 1;
        menu.Items.Add(groupItem);
        if (row.Element.GroupId is not null)
        {
            menu.Items.Add(Item("Ungroup", MaterialIconKind.Ungroup,
                () => vm.Ungroup(row),
                new KeyGesture(Key.G, KeyModifiers.Control | KeyModifiers.Shift)));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("LayersBringToFront", MaterialIconKind.ArrangeBringToFront,
            () => vm.BringToFront(row)));
        menu.Items.Add(Item("LayersSendToBack", MaterialIconKind.ArrangeSendToBack,
            () => vm.SendToBack(row)));
        menu.Items.Add(new Separator());

        // Parent item for one submenu entry per move target. It has no action of its own and is
        // disabled when there are no targets.
        var move = Item("LayersMoveToSlide", MaterialIconKind.FileMove, null);
        var targets = vm.GetMoveTargets();
        foreach (var t in targets)
        {
            // The scene is copied into a local so each submenu entry's handler captures its own
            // target.
            var scene = t.Scene;
            var sub = new MenuItem { Header = t.Label, Icon = new MaterialIcon { Kind = MaterialIconKind.FileMove, Width = 16, Height = 16 } };
            sub.Click += (_, _) => vm.MoveToSlide(row, scene);
            move.Items.Add(sub);
        }
        move.IsEnabled = targets.Count > 0;
        menu.Items.Add(move);

        if (!group)
        {
            menu.Items.Add(Item("LayersPinOverlay", MaterialIconKind.Pin,
                () => vm.Pin(row, SceneSlotKind.Overlay)));
            menu.Items.Add(Item("LayersPinBackground", MaterialIconKind.PinOutline,
                () => vm.Pin(row, SceneSlotKind.Background)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("LayersFilters", MaterialIconKind.Tune,
                () => vm.OpenFilters(row)));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("LayersDelete", MaterialIconKind.Delete,
            () => vm.Delete(row), new KeyGesture(Key.Delete)));
        menu.Open(anchor);
    }

    /// <summary>
    /// Builds a localized menu entry. The icon is optional. A null action attaches no click
    /// handler, which is used for submenu parents. The gesture only sets the item's displayed
    /// InputGesture.
    /// </summary>
    private static MenuItem Item(string key, MaterialIconKind? icon, Action? action, KeyGesture? gesture = null)
    {
        var item = new MenuItem { Header = LocalizationManager.Instance.Get(key), InputGesture = gesture };
        if (icon is { } kind)
            item.Icon = new MaterialIcon { Kind = kind, Width = 16, Height = 16 };
        if (action is not null)
            item.Click += (_, _) => action();
        return item;
    }

    private void BeginDrag(PointerEventArgs e)
    {
        // Pinned rows cannot be dragged, and without an armed row nothing starts.
        if (_pressedRow is not { IsPinned: false } row)
            return;
        _dragging = true;
        _dragPointer = e.Pointer;
        // Owner preference: the host's capture owner, then the scroll viewer, then the panel
        // itself.
        _captureOwner = DropHost?.CaptureOwner ?? this.FindControl<ScrollViewer>("LayersScroll") ?? (Control)this;
        // CaptureOwner belongs to the shell/window, so its lifetime protects us from panel rebuilds while the
        // pointer remains captured after the panel leaves the visual tree.
        _captureOwner.AddHandler(PointerMovedEvent, OnDragPointerMoved, RoutingStrategies.Bubble,
            handledEventsToo: true);
        // handledEventsToo lets the drag see moves and releases even when controls under the
        // pointer mark them handled.
        _captureOwner.AddHandler(PointerReleasedEvent, OnDragPointerReleased, RoutingStrategies.Bubble,
            handledEventsToo: true);
        _captureOwner.AddHandler(PointerCaptureLostEvent, OnDragCaptureLost, RoutingStrategies.Direct,
            handledEventsToo: true);
        // Capturing on the owner routes every later move and release of this pointer to it, even
        // outside the list.
        e.Pointer.Capture(_captureOwner);
        ShowGhost(row);
        // The first update runs at once so the ghost and indicator appear on the move that crossed
        // the threshold.
        UpdateDrag(e);
    }

    private void OnDragPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging || e.Pointer != _dragPointer)
            return;
        UpdateDrag(e);
    }

    private void UpdateDrag(PointerEventArgs e)
    {
        MoveGhost(e);
        // The host decides first. If it reports a scene, the list's insertion gap is cleared so
        // the release means a move to another slide.
        _dropScene = DropHost?.UpdateElementDrag(e);
        // A panel that is detached or not effectively visible cannot show a gap, so list
        // reordering is disabled for that move.
        if (_dropScene is not null || TopLevel.GetTopLevel(this) is null || !IsEffectivelyVisible)
        {
            HideInsertionIndicator();
            _insertionIndex = -1;
            return;
        }
        // Gap geometry is measured in scroll-viewer coordinates, the same space ResolveInsertion
        // translates each container into.
        ResolveInsertion(e.GetPosition(this.FindControl<ScrollViewer>("LayersScroll")!));
    }

    private void OnDragPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging || e.Pointer != _dragPointer)
            return;
        // State is snapshotted first because CancelDrag resets every field before the drop is
        // applied.
        var pressed = _pressedRow;
        var targetScene = _dropScene;
        var target = _insertionIndex;
        CancelDrag();
        if (pressed is null || ViewModel is not { } vm)
            return;
        if (targetScene is not null)
        {
            vm.MoveToSlide(pressed, targetScene);
            return;
        }
        var from = vm.Rows.IndexOf(pressed);
        // Gaps from and from+1 sit directly before and after the dragged row, so they leave the
        // order unchanged. For example, with the row at 3, gaps 3 and 4 are skipped and gap 6
        // calls ReorderByIndex(3, 6).
        if (from >= 0 && target >= 0 && target != from && target != from + 1)
            vm.ReorderByIndex(from, target);
    }

    private void OnDragCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (!_dragging || e.Pointer != _dragPointer)
            return;
        // Losing capture ends the drag with no drop.
        CancelDrag();
    }

    private void CancelDrag()
    {
        var captureOwner = _captureOwner;
        var pointer = _dragPointer;
        // Fields are cleared before capture is released, so a capture-lost event raised by
        // Capture(null) sees _dragging false and does not re-enter.
        _dragging = false;
        _captureOwner = null;
        _dragPointer = null;
        _pressedRow = null;
        _dropScene = null;
        _insertionIndex = -1;
        if (captureOwner is not null)
        {
            captureOwner.RemoveHandler(PointerMovedEvent, OnDragPointerMoved);
            captureOwner.RemoveHandler(PointerReleasedEvent, OnDragPointerReleased);
            captureOwner.RemoveHandler(PointerCaptureLostEvent, OnDragCaptureLost);
        }
        // Capture is released only if it is still held by this drag's owner, so capture taken
        // elsewhere in the meantime is left untouched.
        if (pointer?.Captured is not null && ReferenceEquals(pointer.Captured, captureOwner))
            pointer.Capture(null);
        HideInsertionIndicator();
        HideGhost();
        // The host is told last so it can clear its own drag feedback.
        DropHost?.EndElementDrag();
    }

    /// <summary>Find the row gap under the cursor and remember its target index.</summary>
    private void ResolveInsertion(Point pointInScroll)
    {
        var list = this.FindControl<ItemsControl>("LayersList");
        var scroll = this.FindControl<ScrollViewer>("LayersScroll");
        if (list is null || scroll is null || ViewModel is not { } vm)
            return;
        // Outside the list's width there is no gap, so the index becomes -1 and a release will not
        // reorder.
        if (pointInScroll.X < 0 || pointInScroll.X > scroll.Bounds.Width)
        {
            HideInsertionIndicator();
            _insertionIndex = -1;
            return;
        }

        int? target = null;
        double indicatorY = 0;
        double lastY = 0;
        int lastFrom = -1;
        for (var i = 0; i < vm.DisplayRows.Count; i++)
        {
            // Unrealized or zero-height containers, such as collapsed rows, are skipped, and gaps
            // are computed only among visible rows.
            var container = list.ContainerFromIndex(i);
            if (container is null || container.Bounds.Height <= 0d)
                continue;
            var top = container.TranslatePoint(default, scroll);
            if (top is null)
                continue;
            var topY = top.Value.Y;
            var bottomY = topY + container.Bounds.Height;
            lastY = bottomY;
            // Display positions are mapped to indices in vm.Rows, which is the index space
            // ReorderByIndex uses.
            lastFrom = vm.Rows.IndexOf(vm.DisplayRows[i]);
            // The first row whose midpoint lies below the cursor takes the drop before it.
            if (pointInScroll.Y < (topY + bottomY) / 2d)
            {
                // With 30 px rows at tops 0, 30 and 60, a cursor at y=40 passes row 0 (midpoint
                // 15) and stops at row 1 (midpoint 45). The target becomes row 1's Rows index,
                // with the indicator at 30.
                target = lastFrom;
                indicatorY = topY;
                break;
            }
        }
        if (target is null)
        {
            // If no row was measurable, the previous index and indicator are left unchanged.
            if (lastFrom < 0)
                return;
            // Below every row's midpoint the drop goes to the end of Rows, and the indicator sits
            // at the bottom of the last measured row.
            target = vm.Rows.Count; // bottom
            indicatorY = lastY;
        }

        _insertionIndex = target.Value;
        ShowInsertionIndicator(indicatorY);
    }

    private void ShowInsertionIndicator(double y)
    {
        var indicator = this.FindControl<Border>("InsertionIndicator");
        if (indicator is null) return;
        // The line is pulled up one pixel to straddle the gap and clamped at 0 so a gap at the
        // very top stays inside the panel.
        indicator.Margin = new Thickness(8, Math.Max(0, y - 1), 8, 0);
        indicator.IsVisible = true;
    }

    private void HideInsertionIndicator()
    {
        var indicator = this.FindControl<Border>("InsertionIndicator");
        if (indicator is not null) indicator.IsVisible = false;
    }

    private void ShowGhost(ElementLayerRowViewModel row)
    {
        // The ghost lives in the overlay of the capture owner's window, so it can follow the
        // pointer beyond the panel. Without an overlay the drag still runs without a ghost.
        _ghostLayer = _captureOwner is null ? null : OverlayLayer.GetOverlayLayer(_captureOwner);
        if (_ghostLayer is null)
            return;
        var selected = ViewModel?.SelectedRows().Count ?? 1;
        // With three rows selected and the dragged row among them, the label reads "Name +2". An
        // unselected dragged row shows only its own name.
        var label = selected > 1 && row.IsSelected ? $"{row.DisplayName} +{selected - 1}" : row.DisplayName;
        _ghost = new Border
        {
            IsHitTestVisible = false,
            Opacity = 0.92,
            CornerRadius = new CornerRadius(6.0),
            Padding = new Thickness(8, 4),
            MaxWidth = 240,
            Background = ResourceBrush("SecondaryColor"),
            BorderBrush = ResourceBrush("PrimaryColor"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = label,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            },
        };
        _ghostLayer.Children.Add(_ghost);
    }

    private void MoveGhost(PointerEventArgs e)
    {
        if (_ghost is null || _ghostLayer is null)
            return;
        var position = e.GetPosition(_ghostLayer);
        // Offset from the cursor so the label does not hide the drop position. Being hit-test
        // invisible, it also never intercepts the pointer.
        Canvas.SetLeft(_ghost, position.X + 14);
        Canvas.SetTop(_ghost, position.Y + 10);
    }

    private void HideGhost()
    {
        if (_ghost is not null)
            _ghostLayer?.Children.Remove(_ghost);
        _ghost = null;
        _ghostLayer = null;
    }

    /// <summary>
    /// The resource must resolve to a Color for the current theme variant. Anything else, including
    /// a brush resource, yields the fallback, and a new brush is created on every call.
    /// </summary>
    private IBrush Brush(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var value) && value is Avalonia.Media.Color color
            ? new Avalonia.Media.SolidColorBrush(color)
            : fallback;

    private IBrush ResourceBrush(string key)
        => Brush(key, Avalonia.Media.Brushes.Gray);

    private static ElementLayerRowViewModel? RowOf(object? source)
    {
        // Walks up the logical parents and returns the first row view model found as a
        // DataContext. Returns null when none exists or the source is not a StyledElement.
        for (var current = source as StyledElement; current is not null; current = current.Parent)
        {
            if (current.DataContext is ElementLayerRowViewModel row)
                return row;
        }
        return null;
    }

    /// <summary>
    /// True when a Button or TextBox is met before the row's "layer-row" border. Reaching that
    /// border, or the top of the tree, means the press landed on the row itself.
    /// </summary>
    private static bool IsInsideInteractive(Control? source)
    {
        for (var current = source; current is not null; current = current.Parent as Control)
        {
            if (current is Button or TextBox)
                return true;
            if (current is Border { Classes: var classes } && classes.Contains("layer-row"))
                return false;
        }
        return false;
    }
}
