/*
 * Handles pointer interaction for the slide list. A press updates the active document's slide
 * selection and may navigate, then arms a drag that starts once the pointer travels a few pixels.
 * During a drag, the window receives the move, release, capture-lost and Escape handlers, and a
 * ghost thumbnail follows the pointer in the overlay layer. Hovering a project tab can switch
 * documents after a delay. On release, a drop onto another document transfers the dragged slides
 * through the clipboard service, while a drop inside the list moves them to the resolved insertion
 * index; Cleanup resets all drag state, unhooks the window handlers and releases capture. The
 * panel also follows selection changes, supports select-all, rename and PNG export, and offers hit
 * testing for element drops.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Controls.Layout;

public partial class SlidesPanel
{
    /// <summary>
    /// Ghost width in device-independent units; its height is derived at 16:9, so 160 gives 90.
    /// </summary>
    private const double GhostWidth = 160;
    /// <summary>
    /// Manhattan distance the pointer must travel with the left button held before an armed press
    /// becomes a drag: a move of (4, 3) sums to 7 and starts it, while (3, 2) sums to 5 and does
    /// not.
    /// </summary>
    private const double DragStartDistance = 6;
    private static readonly TimeSpan TabHoverDelay = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Fires once after the pointer has rested on another document's tab for the delay. It is
    /// stopped on each hover change and in Cleanup, and started only when a tab other than the
    /// current document is entered.
    /// </summary>
    private readonly DispatcherTimer _tabHoverTimer = new() { Interval = TabHoverDelay };
    /// <summary>
    /// Window that holds the drag handlers while dragging; null outside a drag, and cleared
    /// together with the handlers in Cleanup.
    /// </summary>
    private TopLevel? _dragCaptureOwner;
    private ProjectTabsControl? _dragTabs;
    private OverlayLayer? _overlay;
    private Border? _ghost;
    private IPointer? _dragPointer;
    private Point _slidesDragStart;
    private bool _dragging;
    private bool _slidesDragArmed;
    /// <summary>
    /// True only while BeginDrag moves capture, so the capture-lost event raised by that move does
    /// not end the drag that just started.
    /// </summary>
    private bool _changingDragCapture;
    /// <summary>
    /// Set by a plain press inside a multiple selection; a release without a drag then collapses
    /// the selection to the pressed slide, and starting a drag clears the flag.
    /// </summary>
    private bool _collapseSelectionOnRelease;
    /// <summary>
    /// Blocks new presses while an asynchronous cross-document transfer is running.
    /// </summary>
    private bool _transferInProgress;
    private int _slidesDragFromIndex = -1;
    /// <summary>
    /// Guid.Empty here and in the scene id means no drag source; TryResolveDragSource rejects empty
    /// ids.
    /// </summary>
    private Guid _slidesDragSessionId;
    private Guid _slidesDragSceneId;
    /// <summary>
    /// Ids of every selected slide, captured at press time in presentation order.
    /// </summary>
    private Guid[] _slidesDragSceneIds = [];
    private PresentationDocumentSession? _dragSourceDocument;
    private PresentationDocumentSession? _hoverDocument;
    /// <summary>
    /// Document that receives the drop; null when the pointer is over neither the list nor a tab.
    /// </summary>
    private PresentationDocumentSession? _dropDocument;
    /// <summary>
    /// Selection model currently subscribed to, kept so its handler can be removed when the
    /// document's selection object is replaced.
    /// </summary>
    private SlideSelectionModel? _shownSelection;

    public SlidesPanel()
    {
        InitializeComponent();
        _dropIndicator = DropIndicator;
        // The same handler object is reused, so the timer never holds more than this one
        // subscription.
        _tabHoverTimer.Tick += OnTabHover;
        // Tunnel and handled events too: the list items handle presses for their own selection.
        SlidesList.AddHandler(PointerPressedEvent, OnSlidesPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Moves and releases are handled here before a drag; once dragging, the window-level
        // handlers added in BeginDrag take over.
        SlidesList.AddHandler(PointerMovedEvent, OnSlidesPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        SlidesList.AddHandler(PointerReleasedEvent, OnSlidesPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        SlidesList.AddHandler(PointerCaptureLostEvent, OnSlidesPointerCaptureLost, RoutingStrategies.Direct, handledEventsToo: true);
        // Removing before adding keeps a single subscription if the same project view model
        // arrives again.
        DataContextChanged += (_, _) =>
        {
            if (CurrentProjectViewModel is { } project)
            {
                project.PropertyChanged -= OnShownSelectionChanged;
                project.PropertyChanged += OnShownSelectionChanged;
            }
            // A synthetic SlideSelection change rebinds the selection subscription and refreshes
            // the list for the new context right away.
            OnShownSelectionChanged(this, new PropertyChangedEventArgs(nameof(ProjectViewModel.SlideSelection)));
        };
    }

    /// <summary>
    /// Follows the active document's slide selection: a document switch, an import, a new slide or
    /// any navigation shows the selection again.
    /// </summary>
    private void OnShownSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // From the project view model only a SlideSelection change matters; events from the
        // selection model itself always pass through.
        if (sender is ProjectViewModel && e.PropertyName != nameof(ProjectViewModel.SlideSelection))
            return;
        // Swaps the subscription only when a different selection instance is shown, for example
        // after a document switch.
        if (!ReferenceEquals(_shownSelection, CurrentProjectViewModel?.SlideSelection))
        {
            if (_shownSelection is not null) _shownSelection.PropertyChanged -= OnShownSelectionChanged;
            _shownSelection = CurrentProjectViewModel?.SlideSelection;
            if (_shownSelection is not null) _shownSelection.PropertyChanged += OnShownSelectionChanged;
        }
        // Posted: the list first takes the new document's slides or the collection change.
        Dispatcher.UIThread.Post(SyncListSelection);
    }

    /// <summary>Raised when the slide list or its selection may have renumbered the slides.</summary>
    internal event EventHandler? SlideNumbersChanged;

    /// <summary>
    /// Each of these yields null when the data context is not a MainViewModel or has no project or
    /// active document.
    /// </summary>
    private ListBox? _slidesList => SlidesList;
    private MainViewModel? ViewModel => DataContext as MainViewModel;
    private ProjectViewModel? CurrentProjectViewModel => ViewModel?.Project;
    private PresentationDocumentSession? CurrentDocument => CurrentProjectViewModel?.ActiveDocument;
    private CallaVia.Studio.Domain.Project.Project? CurrentProject => CurrentProjectViewModel?.Project;

    /// <summary>
    /// A press selects like a list (Shift extends, Ctrl toggles) and arms a drag of the selection;
    /// a plain press inside a multiple selection keeps it until release, so it can be dragged.
    /// </summary>
    private void OnSlidesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var buttons = e.GetCurrentPoint(SlidesList).Properties;
        // Presses are ignored during a drag or a transfer, and when neither the left nor the right
        // button is down.
        if (_dragging || _transferInProgress || !buttons.IsLeftButtonPressed && !buttons.IsRightButtonPressed)
            return;
        // ResolveScene walks up from the hit element to the first ancestor whose data context is a
        // Scene.
        if (CurrentDocument is not { } document || ResolveScene(e.Source as Control) is not { } scene)
            return;
        var sceneId = scene.Metadata.Id;
        var selection = document.SlideSelection;
        // Each branch below returns the slide index the gesture should open.
        int target;
        // A right press opens the card's menu on its slide, keeping a selection that holds it.
        if (buttons.IsRightButtonPressed)
            target = selection.ActivateWithinSelection(sceneId);
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            target = selection.SelectRange(sceneId);
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            target = selection.Toggle(sceneId);
        else if (selection.IsSelected(sceneId) && selection.SelectedSceneIds.Count > 1)
        {
            // Activates the pressed slide but leaves the group selected; the collapse to a single
            // slide is deferred to release.
            target = selection.ActivateWithinSelection(sceneId);
            _collapseSelectionOnRelease = true;
        }
        else
            target = selection.SelectSingle(sceneId);
        // The gesture's slide opens; with no navigation the pending gesture is dropped.
        if (target != document.Project.CurrentSceneIndex && CurrentProjectViewModel?.GoToSlideCommand is { } goToSlide
            && goToSlide.CanExecute(target))
            goToSlide.Execute(target);
        else
            selection.CompleteSelectionWithoutNavigation();
        // Marking the tunnelled press handled keeps list items from applying their own selection
        // over the model's.
        SyncListSelection();
        e.Handled = true;
        // Only a left press whose slide is still selected arms a drag, so a Ctrl press that
        // deselects the slide does not; the session must also still contain the slide.
        if (buttons.IsRightButtonPressed || !selection.IsSelected(sceneId) || !TryResolveDragSource(document, document.SessionId, sceneId, out var index))
            return;
        _slidesDragArmed = true;
        _slidesDragStart = e.GetPosition(this);
        _slidesDragFromIndex = index;
        _slidesDragSessionId = document.SessionId;
        _slidesDragSceneId = sceneId;
        // The dragged slides keep their order in the presentation.
        _slidesDragSceneIds = document.Project.Scenes.Select(item => item.Metadata.Id)
            .Where(selection.IsSelected).ToArray();
        _dragSourceDocument = document;
    }

    /// <summary>
    /// Receives events both from the list and, during a drag, from the window.
    /// </summary>
    private void OnSlidesPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging)
        {
            UpdateDrag(e);
            return;
        }
        if (!_slidesDragArmed)
            return;
        // The button was released where no release handler saw it, so the armed press is dropped.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _slidesDragArmed = false;
            return;
        }
        var delta = e.GetPosition(this) - _slidesDragStart;
        if (Math.Abs(delta.X) + Math.Abs(delta.Y) < DragStartDistance)
            return;
        // A drag keeps the whole selection.
        _collapseSelectionOnRelease = false;
        BeginDrag(e);
    }

    /// <summary>Shows the document's slide selection in the list.</summary>
    private void SyncListSelection()
    {
        var selectedItems = SlidesList.SelectedItems;
        if (selectedItems is null)
            return;
        // The list selection is rebuilt from scratch so it mirrors the model, adding scenes in
        // presentation order.
        selectedItems.Clear();
        if (CurrentDocument is { } document)
        {
            foreach (var scene in document.Project.Scenes)
            {
                if (document.SlideSelection.IsSelected(scene.Metadata.Id))
                    selectedItems.Add(scene);
            }
        }
        // Raised after every sync, because selection changes can renumber the visible slides.
        SlideNumbersChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnSelectAllSlides(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the document has no slides.
        if (CurrentDocument is not { Project.Scenes: { Count: > 0 } scenes } document)
            return;
        // Selecting the first slide and then extending the range to the last one covers every
        // slide, for example 0 through 9 for ten slides.
        document.SlideSelection.SelectSingle(scenes[0].Metadata.Id);
        document.SlideSelection.SelectRange(scenes[^1].Metadata.Id);
        SyncListSelection();
    }

    /// <summary>
    /// Renames the current scene through a modal dialog; it needs a Window owner, and it executes
    /// the command only when the dialog returned a title that the command accepts.
    /// </summary>
    private async void OnRenameSlideClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentProjectViewModel is not { } project || project.Project?.CurrentScene is not { } scene
            || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        var dialog = new CallaVia.Studio.Controls.Dialogs.SlideRenameDialog(scene.Metadata.Title);
        await dialog.ShowDialog(owner);
        if (dialog.SlideTitle is { } title && project.RenameSlideCommand.CanExecute(title))
            project.RenameSlideCommand.Execute(title);
    }

    private async void OnSlidesPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragging)
        {
            // A snapshot is taken because Cleanup clears these fields before the asynchronous work
            // below.
            var dragSessionId = _slidesDragSessionId;
            var dragSceneId = _slidesDragSceneId;
            var dragSceneIds = _slidesDragSceneIds;
            var sourceDocument = _dragSourceDocument;
            var dropDocument = _dropDocument;
            var dropTargetIndex = _dropTargetIndex;
            Cleanup(e.Pointer);

            // A drop onto a different document is a transfer; a drop into the same document is a
            // move.
            if (sourceDocument is not null
                && dropDocument is not null
                && !ReferenceEquals(sourceDocument, dropDocument))
            {
                e.Handled = true;
                _transferInProgress = true;
                try
                {
                    var slideClipboard = App.Services?.GetRequiredService<SlideClipboardService>()
                        ?? throw new InvalidOperationException("Slide transfer service is unavailable.");
                    // Passes whether Ctrl is held at release together with the ids in presentation
                    // order and the target index.
                    var pasted = await slideClipboard.TransferSlidesAsync(
                        sourceDocument, dropDocument, dragSceneIds,
                        dropTargetIndex, e.KeyModifiers.HasFlag(KeyModifiers.Control));
                    // After a non-empty transfer, the target document is activated, the pasted
                    // slides are selected from first to last, and the view navigates to the index
                    // returned by SelectRange.
                    if (pasted.Count > 0 && ViewModel?.Workspace is { } workspace
                        && await workspace.ActivateAsync(dropDocument))
                    {
                        dropDocument.SlideSelection.SelectSingle(pasted[0].Metadata.Id);
                        var index = dropDocument.SlideSelection.SelectRange(pasted[^1].Metadata.Id);
                        dropDocument.Project.Navigate(index, CallaVia.Studio.Domain.Project.NavigationKind.JumpToSlide);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Other failures are logged and shown as a localized notification carrying the
                    // exception message.
                    DiagnosticsLogger.Error("SlidesPanel", exception);
                    App.Services?.GetService<INotificationService>()?
                        .ShowError(LocalizationManager.Instance.Get("SlideTransferFailed"), exception.Message);
                }
                finally
                {
                    // Cleared in finally so presses resume even if the transfer throws.
                    _transferInProgress = false;
                }
                return;
            }

            // Validate the drag session before dereferencing the current document.
            if (CurrentDocument is { } dragDocument
                && TryResolveDragSource(dragDocument, dragSessionId, dragSceneId, out _)
                && dropTargetIndex >= 0
                && dropTargetIndex <= dragDocument.Project.Scenes.Count)
            {
                // The move runs only when the view model's project is the dragged document's
                // project.
                if (ReferenceEquals(CurrentProjectViewModel?.Project, dragDocument.Project))
                {
                    CurrentProjectViewModel.MoveSlidesToInsertion(dragSceneIds, dropTargetIndex);
                    e.Handled = true;
                }
            }
            return;
        }
        else if (_collapseSelectionOnRelease
            && CurrentDocument is { } collapseDocument
            && TryResolveDragSource(collapseDocument, _slidesDragSessionId, _slidesDragSceneId, out _))
        {
            collapseDocument.SlideSelection.SelectSingle(_slidesDragSceneId);
            SyncListSelection();
            e.Handled = true;
        }

        // Reached for every release that is not a drag, so a press that armed but never moved is
        // also reset.
        CancelDrag();
    }

    private void OnSlidesPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Ignored outside a drag, and while BeginDrag itself moves capture.
        if (!_dragging || _changingDragCapture) return;
        Cleanup(e.Pointer);
    }

    private void OnDragKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _dragging)
        {
            CancelDrag();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Starts a drag from an armed press once the pointer has passed DragStartDistance.
    /// </summary>
    private void BeginDrag(PointerEventArgs e)
    {
        _slidesDragArmed = false;
        _dragging = true;
        // The source position is the drop target until UpdateDrag resolves a new one.
        _dropTargetIndex = _slidesDragFromIndex;
        _dragPointer = e.Pointer;
        // Keep route-bubbled move/release handlers on the stable window. The ListBox can remove
        // or recycle the dragged item while the Tab key changes project/notebook.
        _dragCaptureOwner = TopLevel.GetTopLevel(this);
        if (_dragCaptureOwner is not null)
        {
            // Tunnel handlers on the window see moves and the release even if the pressed list
            // item is recycled during the drag.
            _dragCaptureOwner.AddHandler(PointerMovedEvent, OnSlidesPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            _dragCaptureOwner.AddHandler(PointerReleasedEvent, OnSlidesPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            _dragCaptureOwner.AddHandler(PointerCaptureLostEvent, OnSlidesPointerCaptureLost, RoutingStrategies.Direct, handledEventsToo: true);
            _dragCaptureOwner.AddHandler(KeyDownEvent, OnDragKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
            // The first tab strip in the window; when there is none, tab hovering and tab drops
            // are unavailable.
            _dragTabs = _dragCaptureOwner.GetVisualDescendants().OfType<ProjectTabsControl>().FirstOrDefault();
        }
        _changingDragCapture = true;
        // Capture goes to the window, or to the list when there is no top level.
        try { e.Pointer.Capture((IInputElement?)_dragCaptureOwner ?? _slidesList); }
        finally { _changingDragCapture = false; }
        _overlay = OverlayLayer.GetOverlayLayer(this);
        var fromIndex = _slidesDragFromIndex;
        // A ghost needs an overlay and a source index that is valid in the current project.
        if (_overlay is not null && CurrentProject is not null && fromIndex >= 0 && fromIndex < CurrentProject.Scenes.Count)
        {
            var scene = CurrentProject.Scenes[fromIndex];
            var thumb = App.Services?.GetService<SlideThumbnailService>()?.TryGetThumbnail(scene);
            // A ghost appears when a thumbnail exists or when several slides are dragged; for
            // several slides, a half-transparent black layer and the slide count are drawn over
            // the thumbnail.
            if (thumb is not null || _slidesDragSceneIds.Length > 1)
            {
                var overlay = new Grid();
                overlay.Children.Add(new Avalonia.Controls.Image { Source = thumb, Stretch = Stretch.Uniform });
                if (_slidesDragSceneIds.Length > 1)
                {
                    overlay.Children.Add(new Border
                    {
                        Background = Brushes.Black,
                        Opacity = 0.5
                    });
                    overlay.Children.Add(new TextBlock
                    {
                        Text = _slidesDragSceneIds.Length.ToString(CultureInfo.InvariantCulture),
                        FontSize = 28,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }

                // The ghost takes no pointer input, so it does not block what lies under the
                // pointer.
                _ghost = new Border
                {
                    Width = GhostWidth,
                    Height = GhostWidth * 9.0 / 16.0,
                    Opacity = 0.85,
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true,
                    IsHitTestVisible = false,
                    BorderThickness = new Thickness(2),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)),
                    Background = new SolidColorBrush(Color.FromRgb(32, 32, 32)),
                    Child = overlay
                };
                _overlay.Children.Add(_ghost);
            }
        }
        // Places the ghost and resolves the drop target at the starting pointer position.
        UpdateDrag(e);
    }

    /// <summary>
    /// Activates the hovered document while the drag goes on; a failure is logged and cancels the
    /// drag.
    /// </summary>
    private async void OnTabHover(object? sender, EventArgs e)
    {
        _tabHoverTimer.Stop();
        // Checked again, since the drag may have ended or the hover may have changed before the
        // tick.
        if (!_dragging || _hoverDocument is not { } document || ViewModel?.Workspace is not { } workspace)
            return;
        try
        {
            await workspace.ActivateAsync(document);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("SlidesPanel", exception);
            CancelDrag();
        }
    }

    private void UpdateDrag(PointerEventArgs e)
    {
        // Re-position ghost (relative to overlay layer).
        if (_ghost is not null && _overlay is not null)
        {
            var overlayPos = e.GetPosition(_overlay);
            // Before the first layout the bounds are zero, so the constant size is used instead.
            var gw = _ghost.Bounds.Width > 0 ? _ghost.Bounds.Width : GhostWidth;
            var gh = _ghost.Bounds.Height > 0 ? _ghost.Bounds.Height : GhostWidth * 9.0 / 16.0;
            // The ghost is centred horizontally and placed 16 above the pointer, clamped to the
            // overlay. For example, a pointer at (100, 50) with a 160×90 ghost gives x = 20, and y
            // = 50 − 90 − 16 = −56, which clamps to 0.
            var gx = Math.Clamp(overlayPos.X - gw / 2.0, 0, Math.Max(0, _overlay.Bounds.Width - gw));
            var gy = Math.Clamp(overlayPos.Y - gh - 16, 0, Math.Max(0, _overlay.Bounds.Height - gh));
            Canvas.SetLeft(_ghost, gx);
            Canvas.SetTop(_ghost, gy);
        }

        // Finds the document whose tab lies under the pointer, if any, and highlights it as a drop
        // target.
        var hoverDocument = _dragTabs?.DocumentAtPoint(e.GetPosition(_dragTabs));
        _dragTabs?.SetSlideDropTarget(hoverDocument);
        if (!ReferenceEquals(hoverDocument, _hoverDocument))
        {
            _tabHoverTimer.Stop();
            _hoverDocument = hoverDocument;
            if (hoverDocument is not null && !ReferenceEquals(hoverDocument, CurrentDocument))
                _tabHoverTimer.Start();
        }

        // A drop on a tab always appends after that document's last slide.
        if (hoverDocument is not null)
        {
            _dropDocument = hoverDocument;
            _dropTargetIndex = hoverDocument.Project.Scenes.Count;
            if (_dropIndicator is not null) _dropIndicator.IsVisible = false;
            return;
        }

        var listPos = e.GetPosition(_slidesList);
        // The pointer counts as over the list when it is inside it horizontally and not above its
        // top; there is no bottom bound.
        var overList = _slidesList is not null && listPos.X >= 0 && listPos.X <= _slidesList.Bounds.Width
            && listPos.Y >= 0;
        if (overList)
        {
            _dropDocument = CurrentDocument;
            ResolveDrop(listPos);
        }
        else
        {
            // Outside both the list and the tabs, a release drops nothing.
            _dropDocument = null;
            _dropTargetIndex = -1;
            if (_dropIndicator is not null) _dropIndicator.IsVisible = false;
        }
    }

    /// <summary>
    /// Feeds each realized container's index, top and height to SlidesPanelDropResolver. When the
    /// resolver yields no result, the previous target and indicator stay as they were.
    /// </summary>
    private void ResolveDrop(Point listPos)
    {
        // Enumerate realized containers only.
        var list = _slidesList;
        var indicator = _dropIndicator;
        if (list is null) return;
        var resolver = new SlidesPanelDropResolver(listPos.Y);
        foreach (var container in list.GetRealizedContainers())
        {
            var index = list.IndexFromContainer(container);
            if (index < 0) continue;
            // Top-left corner of the container in list coordinates; it is skipped when the two
            // share no visual root.
            var position = container.TranslatePoint(default, list);
            if (position is null) continue;
            resolver.Consider(index, position.Value.Y, container.Bounds.Height);
        }

        if (!resolver.TryGetResult(out var targetIndex, out var indicatorY))
            return;

        _dropTargetIndex = targetIndex;
        if (indicator is null) return;
        // The resolver's Y positions the indicator inside the list, with an inset of 8 on each
        // side.
        indicator.Margin = new Thickness(8, indicatorY, 8, 0);
        indicator.IsVisible = true;
    }

    /// <summary>
    /// The point is in panel coordinates; returns the scene of the first realized container that
    /// contains it, or null outside the panel.
    /// </summary>
    internal Scene? SceneAtPoint(Point point)
    {
        if (_slidesList is null || !new Rect(Bounds.Size).Contains(point)) return null;
        foreach (var container in _slidesList.GetRealizedContainers())
        {
            var position = container.TranslatePoint(default, this);
            if (position is null || !new Rect(position.Value, container.Bounds.Size).Contains(point))
                continue;
            return container.DataContext as Scene;
        }
        return null;
    }

    /// <summary>
    /// Sets the class on the container showing the given scene and clears it on every other one;
    /// null clears all of them.
    /// </summary>
    internal void SetElementDropTarget(Scene? scene)
    {
        if (_slidesList is null) return;
        foreach (var container in _slidesList.GetRealizedContainers())
        {
            container.Classes.Set("element-drop-target", scene is not null && ReferenceEquals(container.DataContext, scene));
        }
    }

    /// <summary>
    /// Walks up logical parents until a data context is a Scene.
    /// </summary>
    private Scene? ResolveScene(Control? source)
    {
        var node = source;
        while (node is not null)
        {
            if (node.DataContext is Scene scene) return scene;
            node = node.Parent as Control;
        }
        return null;
    }

    /// <summary>
    /// Matches by id rather than by reference; returns −1 when there is no project or no match.
    /// </summary>
    internal int ResolveSceneIndex(Scene scene)
    {
        if (CurrentProject is not { } project) return -1;
        for (var i = 0; i < project.Scenes.Count; i++)
        {
            if (project.Scenes[i].Metadata.Id == scene.Metadata.Id) return i;
        }
        return -1;
    }

    internal static bool TryResolveDragSource(
        PresentationDocumentSession? currentDocument,
        Guid sourceSessionId,
        Guid sourceSceneId,
        out int sourceIndex)
    {
        sourceIndex = -1;
        // Fails for a missing document, an empty id, another session, a closed document, or closed
        // storage.
        if (currentDocument is null || sourceSessionId == Guid.Empty || sourceSceneId == Guid.Empty
            || currentDocument.SessionId != sourceSessionId
            || currentDocument.State == PresentationDocumentState.Closed
            || currentDocument.StorageContext.IsClosed)
        {
            return false;
        }

        for (var i = 0; i < currentDocument.Project.Scenes.Count; i++)
        {
            if (currentDocument.Project.Scenes[i].Metadata.Id != sourceSceneId)
                continue;
            sourceIndex = i;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ends a drag using the pointer remembered in BeginDrag.
    /// </summary>
    private void CancelDrag() => Cleanup(_dragPointer);

    private void Cleanup(IPointer? pointer)
    {
        // The pointer is chosen before _dragPointer is cleared below.
        var capturedPointer = pointer ?? _dragPointer;
        _dragging = false;
        _slidesDragArmed = false;
        _slidesDragFromIndex = -1;
        _dropTargetIndex = -1;
        _slidesDragSessionId = Guid.Empty;
        _slidesDragSceneId = Guid.Empty;
        _slidesDragSceneIds = Array.Empty<Guid>();
        _dragSourceDocument = null;
        _dropDocument = null;
        _hoverDocument = null;
        _tabHoverTimer.Stop();
        _dragTabs?.SetSlideDropTarget(null);
        _dragTabs = null;
        if (_dragCaptureOwner is not null)
        {
            _dragCaptureOwner.RemoveHandler(PointerMovedEvent, OnSlidesPointerMoved);
            _dragCaptureOwner.RemoveHandler(PointerReleasedEvent, OnSlidesPointerReleased);
            _dragCaptureOwner.RemoveHandler(PointerCaptureLostEvent, OnSlidesPointerCaptureLost);
            _dragCaptureOwner.RemoveHandler(KeyDownEvent, OnDragKeyDown);
            _dragCaptureOwner = null;
        }
        _collapseSelectionOnRelease = false;
        _dragPointer = null;
        // Released after the handlers are removed and _dragging is false, so the capture-lost
        // event this raises does not run Cleanup again.
        capturedPointer?.Capture(null);
        if (_ghost is not null)
        {
            _overlay?.Children.Remove(_ghost);
            _ghost = null;
        }
        _overlay = null;
        if (_dropIndicator is not null) _dropIndicator.IsVisible = false;
    }

    private async void OnExportSlideImage(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the scene behind the menu's element, or otherwise the current scene.
            var scene = (sender as Control)?.DataContext as Scene
                ?? CurrentProject?.CurrentScene;
            if (scene is null) return;
            var svc = App.Services?.GetService<SlideThumbnailService>();
            if (svc is null) return;

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return;

            // A blank title falls back to the file name "slide".
            var suggestedName = string.IsNullOrWhiteSpace(scene.Metadata.Title)
                ? "slide"
                : scene.Metadata.Title;

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Сохранить слайд как изображение",
                SuggestedFileName = suggestedName,
                DefaultExtension = "png",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("PNG") { Patterns = new[] { "*.png" } }
                }
            });

            if (file is null) return;
            var path = file.Path.LocalPath;

            var size = ComputeExportSize(scene);
            svc.ExportPng(scene, size, path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keeps the long edge at 1280 and the scene's aspect ratio. 1920×1080 gives 1280×720, and
    /// 1080×1920 gives 720×1280. A missing or non-positive size falls back to 1920×1080, and each
    /// side is at least 16, so an aspect of 100 turns a height of 13 into 16.
    /// </summary>
    private static PixelSize ComputeExportSize(Scene scene)
    {
        var w = scene.Metadata.Size.Width > 0 ? scene.Metadata.Size.Width : 1920.0;
        var h = scene.Metadata.Size.Height > 0 ? scene.Metadata.Size.Height : 1080.0;
        var aspect = w / h;
        const int longEdge = 1280;
        int width, height;
        if (aspect >= 1.0)
        {
            width = longEdge;
            height = (int)Math.Round(longEdge / aspect);
        }
        else
        {
            height = longEdge;
            width = (int)Math.Round(longEdge * aspect);
        }
        return new PixelSize(Math.Max(16, width), Math.Max(16, height));
    }
}
