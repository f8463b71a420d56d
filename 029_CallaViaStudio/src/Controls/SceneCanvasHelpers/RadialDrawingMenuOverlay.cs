/*
 * Shows a pie menu on the scene canvas that lets a pointer switch drawing tools, presets, colors
 * and stroke thickness, and run undo, redo, recording toggle, clear and post-recording actions.
 * Show or ShowPostRecording places the square panel, picks a page and starts a scale-in animation
 * driven by a 16 ms timer. Hide runs the reverse animation and then calls the closed callback.
 * Each frame, GetItems yields the current page's items and GetButtons turns them into cached
 * projection buttons, built from Stream Deck key bindings so both surfaces share enabled, active
 * and icon state; CreateProjectionSnapshot exposes the same buttons to the engine. A press inside
 * the panel captures the pointer, moves update hover, and the release activates the item under it,
 * while thickness changes flash a centered value that a second timer clears.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Immutable;
using System.Globalization;
using Material.Icons;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.StreamDeck;
using EngineProjection = CallaVia.Studio.Engine.Projection;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>Transient pie menu for quick drawing-tool and color switching.</summary>
internal sealed class RadialDrawingMenuOverlay : ICanvasOverlay
{
    /// <summary>
    /// Host callbacks: the Action fields apply a choice and the Func fields read live state on each
    /// call. Only RefreshSelection copies the tool and color, for selection highlighting.
    /// </summary>
    private readonly Action<InkTool> _selectTool;
    private readonly Action<string> _selectColor;
    private readonly Action<string> _applyPreset;
    private readonly Action<double> _changeThickness;
    private readonly Action<string> _executeAction;
    private readonly Func<InkTool> _currentTool;
    private readonly Func<string> _currentColor;
    private readonly Func<double> _currentThickness;
    /// <summary>
    /// Optional; when null, GetButtons starts from StudioControlSnapshot.Detached with both color
    /// fields set to the current color.
    /// </summary>
    private readonly Func<StudioControlSnapshot>? _currentSnapshot;
    private readonly Func<bool> _isRecording;
    private readonly Func<bool> _isRecordingChanging;
    private readonly Action _redraw;
    private readonly Action<int> _pageChanged;
    private readonly Action _closed;
    /// <summary>
    /// Receives the hovered index and its display label, or -1 and null when hover clears.
    /// </summary>
    private readonly Action<int, string?> _hoverChanged;
    /// <summary>
    /// Ticks every 16 ms while the scale animation runs and stops once it reaches its target.
    /// </summary>
    private readonly DispatcherTimer _appearanceTimer;
    private readonly DispatcherTimer _feedbackTimer;

    /// <summary>
    /// Formatted thickness text shown in the center. While it is non-null, DrawItem skips the
    /// center item and Render draws it in place of the hover tooltip.
    /// </summary>
    private string? _feedbackValue;
    private long _feedbackStarted;
    /// <summary>
    /// Last thickness seen. NotifyDrawingThickness ignores equal values, so only real changes flash
    /// feedback.
    /// </summary>
    private double _observedThickness;
    /// <summary>
    /// Cache keys for _buttons; GetButtons rebuilds only when state, page or UI culture differ from
    /// these.
    /// </summary>
    private StudioControlSnapshot? _buttonState;
    private MenuPage _buttonPage;
    private string? _buttonCulture;
    private ImmutableArray<EngineProjection.RadialMenuButton> _buttons;
    /// <summary>
    /// Has a value only on the Home page while truly active, not during the closing animation.
    /// </summary>
    internal Point? HistoryNavigationCenter => IsActive && _page == MenuPage.Home ? _panelRect.Center : null;
    /// <summary>
    /// Pointers that were down when the menu opened. Press and move ignore them until
    /// NotifyPointerReleased removes them, so the opening gesture cannot pick an item.
    /// </summary>
    private readonly HashSet<int> _activationPointers = [];
    private long _appearanceStarted;
    /// <summary>
    /// Scale at the moment the current animation began, so a reversal mid-animation continues from
    /// where it was.
    /// </summary>
    private double _appearanceFrom;
    /// <summary>
    /// Current appearance scale from 0 to 1; zero means nothing is drawn and hit tests return -1.
    /// </summary>
    private double _appearanceScale;
    /// <summary>
    /// True while the scale-out runs. IsActive is already false then, but the overlay still
    /// renders.
    /// </summary>
    private bool _closing;
    private OverlayManager? _overlayManager;
    /// <summary>
    /// Center the caller asked for; UpdatePanelBounds clamps the panel around it.
    /// </summary>
    private Point _requestedCenter;
    /// <summary>
    /// Panel size divided by the 432 base size; layout and icon sizes are multiplied by it.
    /// </summary>
    private double _menuScale = 1;
    private Size _canvasSize;
    private Rect _panelRect;
    private MenuPage _page;
    private InkTool _selectedTool;
    private string _selectedColor = "#FF000000";
    /// <summary>
    /// Pointer that pressed inside the panel and holds capture. Other pointers are ignored until it
    /// is released.
    /// </summary>
    private int? _selectionPointerId;
    /// <summary>
    /// -1 means no item is hovered; the unsigned casts used elsewhere turn -1 into an out-of-range
    /// value.
    /// </summary>
    private int _hoveredIndex = -1;
    private int? _hoverPointerId;
    private bool _isActive;
    private bool _canUndo;
    private bool _canRedo;

    private static readonly SolidColorBrush PanelBrush = new(Color.FromArgb(191, 0, 0, 0));
    private static readonly Pen WhitePen = new(Brushes.White, 3);
    private static readonly Pen BlackPen = new(Brushes.Black, 3);
    /// <summary>
    /// Static caches shared by all instances and never trimmed; keyed by path text and by (index,
    /// count) of the sector.
    /// </summary>
    private static readonly Dictionary<string, Geometry> IconGeometryCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<(int Index, int Count), Geometry> SectorGeometryCache = [];

    internal RadialDrawingMenuOverlay(
        Action<InkTool> selectTool,
        Action<string> selectColor,
        Action<string> applyPreset,
        Action<double> changeThickness,
        Action<string> executeAction,
        Func<InkTool> currentTool,
        Func<string> currentColor,
        Func<double> currentThickness,
        Func<bool> isRecording,
        Func<bool> isRecordingChanging,
        Action redraw,
        Action<int> pageChanged,
        Action closed,
        Action<int, string?> hoverChanged,
        Func<StudioControlSnapshot>? currentSnapshot = null)
    {
        _selectTool = selectTool;
        _selectColor = selectColor;
        _applyPreset = applyPreset;
        _changeThickness = changeThickness;
        _executeAction = executeAction;
        _currentTool = currentTool;
        _currentColor = currentColor;
        _currentThickness = currentThickness;
        _currentSnapshot = currentSnapshot;
        _isRecording = isRecording;
        _isRecordingChanging = isRecordingChanging;
        _redraw = redraw;
        _pageChanged = pageChanged;
        _closed = closed;
        _hoverChanged = hoverChanged;
        // The appearance timer only wakes AdvanceAppearance; progress is measured from a Stopwatch
        // timestamp, so late ticks do not slow the animation.
        _appearanceTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        _appearanceTimer.Tick += OnAppearanceTick;
        // The feedback timer fires once the feedback duration has passed; AdvanceFeedback re-arms
        // it when it fires early.
        _feedbackTimer = new() { Interval = StreamDeckAdjustmentFeedback.Duration };
        _feedbackTimer.Tick += OnFeedbackTick;
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Setting true does nothing more, because the Show methods prepare state first.
            // Setting false resets animation, feedback and hover.
            _isActive = value;
            if(!value)
            {
                _appearanceTimer.Stop();
                ClearFeedback();
                _closing = false;
                _appearanceScale = 0;
                ClearHover();
            }
        }
    }

    /// <summary>
    /// Reports active during the closing animation, so the overlay manager keeps rendering and
    /// dispatching until the scale-out ends.
    /// </summary>
    bool ICanvasOverlay.IsActive { get => IsActive || _closing; set => IsActive = value; }
    public int ZOrder => 120;

    internal EngineProjection.RadialMenuSnapshot? CreateProjectionSnapshot()
    {
        // Returns null when the menu is neither open nor closing, or when the canvas size is not
        // known yet. && binds tighter than ||.
        if(!IsActive && !_closing || _canvasSize.Width <= 0 || _canvasSize.Height <= 0)
            return null;
        var items = GetItems();
        var buttons = GetButtons(items);
        // The projected square is the 432 panel plus a 40 border on each side (432 + 80 = 512),
        // scaled. Example: 1920x1080 canvas with the panel at X 744 and scale 1 gives X = (744 -
        // 40) / 1920 ≈ 0.367 and width 512 / 1920 ≈ 0.267.
        double border = 40 * _menuScale;
        double size = 512 * _menuScale;
        return new(
            (float)((_panelRect.X - border) / _canvasSize.Width),
            (float)((_panelRect.Y - border) / _canvasSize.Height),
            (float)(size / _canvasSize.Width), (float)(size / _canvasSize.Height), buttons,
            _hoveredIndex, (uint)_hoveredIndex < (uint)items.Count ? ResolveDisplayLabel(items[_hoveredIndex]) : null,
            (float)_appearanceScale) { FeedbackValue = _feedbackValue };
    }

    private ImmutableArray<EngineProjection.RadialMenuButton> GetButtons(IReadOnlyList<MenuItem> items)
    {
        // Without a snapshot provider, starts from the detached defaults with the live color so
        // color-dependent visuals still resolve.
        StudioControlSnapshot source = _currentSnapshot?.Invoke() ?? StudioControlSnapshot.Detached with
        { DrawingColorHex = _currentColor(), ToolColorHex = _currentColor() };
        // Overrides the snapshot with menu-local facts so the key renderer sees this menu's tool,
        // thickness, undo/redo and recording state.
        var state = source with { IsAttached = true, CurrentTool = _currentTool().Name(),
            DrawingThickness = _currentThickness(), CanUndo = _canUndo, CanRedo = _canRedo,
            IsRecording = _isRecording(), IsRecordingChanging = _isRecordingChanging() };
        string culture = CultureInfo.CurrentUICulture.Name;
        // Record equality compares every state field. Items depend only on the page and on
        // recording and thickness fields held in state, so these three keys are enough to reuse
        // the cached array.
        if(_buttonState == state && _buttonPage == _page && _buttonCulture == culture)
            return _buttons;
        var builder = ImmutableArray.CreateBuilder<EngineProjection.RadialMenuButton>(items.Count);
        foreach(MenuItem item in items)
        {
            StreamDeckKeyBinding? binding = CreateBinding(item);
            StreamDeckKeyVisual? visual = binding is null ? null : StreamDeckKeyRenderer.ResolveVisual(binding, state);
            // An item is disabled if either the local undo/redo check or the key visual says so.
            var enabled = IsEnabled(item) && (visual?.IsEnabled ?? true);
            // Prefers the key visual's active flag and falls back to IsSelected for items without
            // a binding, such as the post-recording actions.
            bool selected = enabled && (visual?.IsActive ?? IsSelected(item));
            // Close and unbound items use ResolveMaterialIcon. The record visual switches icon on
            // recording state, and all others map the visual's icon name.
            MaterialIconKind iconKind = visual is null || item.Kind == ItemKind.Close ? ResolveMaterialIcon(item)
                : visual.Icon == "record" ? state.IsRecording
                    ? MaterialIconKind.RecordRec
                    : MaterialIconKind.PencilPlusOutline
                : StreamDeckKeyRenderer.ResolveMaterialIcon(visual.Icon);
            // Items that open the Colors or Shapes pages get the scene variant of the active
            // background.
            var isScene = item.Kind == ItemKind.Page && (item.Page is MenuPage.Colors or MenuPage.Shapes);
            builder.Add(new(MaterialIconDataProvider.GetData(iconKind),
                item.Kind == ItemKind.Color ? item.Value : null, selected, enabled,
                item.Kind == ItemKind.Page)
            {
                Label = ResolveDisplayLabel(item),
                IconColor = !enabled ? 0xFFA09F98u
                    : visual?.Icon == "record" && state.IsRecording ? 0xFFFFFFFFu
                    : visual?.AccentColor ?? (item.Value is "post-recording-reject" or "post-recording-reject-and-record"
                        ? 0xFFFF4F4Fu : 0xFFC9C7BEu),
                ActiveBackgroundColor = selected && visual is not null && item.Kind != ItemKind.Color
                    ? StreamDeckKeyRenderer.ResolveActiveBackground(visual, isScene) : 0
            });
        }
        _buttonState = state; _buttonPage = _page; _buttonCulture = culture;
        // MoveToImmutable needs the count to equal the capacity; the builder was sized to
        // items.Count and gets exactly one Add per item.
        return _buttons = builder.MoveToImmutable();
    }

    /// <summary>
    /// Maps a menu item to the Stream Deck binding with the same meaning, so the key renderer
    /// decides its state. Close reuses the back action, and post-recording actions get no binding.
    /// </summary>
    private static StreamDeckKeyBinding? CreateBinding(MenuItem item) => item.Kind switch
    {
        ItemKind.Tool => new() { ActionId = "callavia.tool.select", Argument = item.Tool.Name(), Label = item.Label },
        ItemKind.Preset => new() { ActionId = "callavia.drawing.preset.apply", Argument = item.Value, Label = item.Label },
        ItemKind.Page => new()
        {
            ActionId = "callavia.page.open", Label = item.Label,
            TargetPageId = item.Page switch { MenuPage.Drawing => "draw", MenuPage.Shapes => "shapes", _ => "drawing-colors" }
        },
        ItemKind.Back or ItemKind.Close => new() { ActionId = "callavia.page.back", Label = item.Label },
        ItemKind.Color => new() { ActionId = "callavia.drawing.color.set", Argument = item.Value, Label = item.Label },
        ItemKind.Thickness => new() { ActionId = "callavia.drawing.thickness.change", Argument = item.Delta.ToString(System.Globalization.CultureInfo.InvariantCulture), Label = item.Label },
        ItemKind.Action when item.Value is "callavia.edit.undo" or "callavia.edit.redo" or "callavia.output.record.toggle" or "callavia.annotations.clear"
            => new() { ActionId = item.Value!, Label = item.Label },
        _ => null
    };

    /// <summary>
    /// Shared slot-0 items: Back leads every sub-page, and Close leads the Home and post-recording
    /// pages.
    /// </summary>
    private static readonly MenuItem BackItem = new(ItemKind.Back, "BACK", MenuPage.Home, 0, null, 0);
    private static readonly MenuItem CloseItem = new(ItemKind.Close, "CLOSE", MenuPage.Home, 0, null, 0);

    /// <summary>
    /// Stores the value even while hidden so the next Show reflects it, but redraws only when open
    /// and the value changed.
    /// </summary>
    internal void SetCanUndo(bool canUndo)
    {
        if(_canUndo == canUndo)
            return;
        _canUndo = canUndo;
        if(IsActive)
            _redraw();
    }

    internal void SetCanRedo(bool canRedo)
    {
        if(_canRedo == canRedo)
            return;
        _canRedo = canRedo;
        if(IsActive)
            _redraw();
    }

    internal void SetOverlayManager(OverlayManager? overlayManager)
        => _overlayManager = overlayManager;

    /// <summary>
    /// Opens on the Home page. The order matters: bounds must be computed before IsActive and the
    /// animation, and the clamped center is returned. Reopening during a close animates from the
    /// current partial scale because BeginAppearance clears _closing.
    /// </summary>
    internal Point Show(Point center, Size canvasSize, HashSet<int> activationPointers)
    {
        _requestedCenter = center;
        ClearFeedback();
        // Baseline thickness so feedback appears only for changes made after opening.
        _observedThickness = _currentThickness();
        _canvasSize = canvasSize;
        _page = MenuPage.Home;
        _pageChanged((int)_page);
        _activationPointers.Clear();
        // Copies the caller's set so later releases do not change it.
        _activationPointers.UnionWith(activationPointers);
        RefreshSelection();
        _selectionPointerId = null;
        ClearHover();
        UpdatePanelBounds();
        IsActive = true;
        BeginAppearance(false);
        return _panelRect.Center;
    }

    /// <summary>
    /// Like Show, but it opens the post-recording page and records no activation pointers, so the
    /// first press can select. It also leaves the thickness baseline alone, since thickness
    /// feedback is suppressed on that page.
    /// </summary>
    internal Point ShowPostRecording(Point center, Size canvasSize)
    {
        _requestedCenter = center;
        ClearFeedback();
        _canvasSize = canvasSize;
        _page = MenuPage.PostRecording;
        _pageChanged((int)_page);
        _activationPointers.Clear();
        RefreshSelection();
        _selectionPointerId = null;
        ClearHover();
        UpdatePanelBounds();
        IsActive = true;
        BeginAppearance(false);
        return _panelRect.Center;
    }

    internal void NotifyPointerReleased(int pointerId)
        => _activationPointers.Remove(pointerId);

    internal void Hide(bool animate = true)
    {
        // Returns when already hidden, or when an animated hide is asked for while closing; a
        // non-animated hide during closing still finishes at once.
        if(!IsActive && !_closing || _closing is true && animate)
            return;
        // Writes the field rather than the property so the setter's reset does not zero
        // _appearanceScale before the closing animation starts from it.
        _isActive = false;
        if(_selectionPointerId is not null)
            _overlayManager?.ReleaseCapture();
        _selectionPointerId = null;
        ClearHover();
        _activationPointers.Clear();
        // Animates only when something is visible; otherwise it falls through to the immediate
        // close.
        if(animate && _appearanceScale > 0)
        {
            BeginAppearance(true);
            return;
        }
        // Immediate path: the setter resets state, and then the closed callback runs. The animated
        // path calls it at the end of AdvanceAppearance instead.
        IsActive = false;
        _closed();
        _redraw();
    }

    private void BeginAppearance(bool closing)
    {
        _closing = closing;
        _appearanceFrom = _appearanceScale;
        _appearanceStarted = Stopwatch.GetTimestamp();
        _appearanceTimer.Start();
        _redraw();
    }

    /// <summary>
    /// Elapsed time is measured from _appearanceStarted, so missed ticks skip ahead instead of
    /// stretching the 180 ms animation.
    /// </summary>
    private void OnAppearanceTick(object? _, EventArgs e)
        => AdvanceAppearance(Stopwatch.GetElapsedTime(_appearanceStarted));

    /// <summary>
    /// Internal and time-driven, so it can be advanced directly. Opening uses ease-out cubic and
    /// closing ease-in cubic over 180 ms. Example: 90 ms into an open from 0 gives progress 0.5,
    /// eased 1 - 0.125 = 0.875 and scale 0.875; a close from 1 at 90 ms gives eased 0.125 and scale
    /// 0.875.
    /// </summary>
    internal void AdvanceAppearance(TimeSpan elapsed)
    {
        if(!IsActive && !_closing)
            return;
        double progress = Math.Clamp(elapsed.TotalMilliseconds / 180, 0, 1);
        double eased = _closing ? progress * progress * progress : 1 - Math.Pow(1 - progress, 3);
        _appearanceScale = _appearanceFrom + ((_closing ? 0 : 1) - _appearanceFrom) * eased;
        // At the end the timer stops; a finished close clears _closing and notifies the host, and
        // IsActive was already false.
        if(progress >= 1)
        {
            _appearanceTimer.Stop();
            if(_closing)
            {
                _closing = false;
                _closed();
            }
        }
        _redraw();
    }

    public void Render(DrawingContext context, Size canvasSize)
    {
        if(!IsActive && !_closing || _appearanceScale <= 0)
            return;
        var items = GetItems();
        // A resized canvas re-clamps the panel before drawing and asks for another frame.
        if(canvasSize != _canvasSize)
        {
            _canvasSize = canvasSize;
            UpdatePanelBounds();
            _redraw();
        }
        var renderButtons = GetButtons(items);
        var center = _panelRect.Center;
        // Scales about the panel center: x' = s·x + cx·(1 − s) maps cx to itself, so the menu
        // grows from its center.
        using var transform = context.PushTransform(new Matrix(_appearanceScale, 0, 0, _appearanceScale, center.X * (1 - _appearanceScale), center.Y * (1 - _appearanceScale)));
        context.DrawEllipse(PanelBrush, null, _panelRect.Center, 210 * _menuScale, 210 * _menuScale);
        for(var index = 0; index < items.Count; index++)
        {
            // While a sector is hovered, the center item shows that sector's button as a preview.
            // The highlight flag still uses the center's own index, so the center is not
            // highlighted.
            DrawItem(context, ItemRect(index, items), index == 0 && (uint)_hoveredIndex < (uint)items.Count && _hoveredIndex > 0
                ? renderButtons[_hoveredIndex]
                : renderButtons[index], index == _hoveredIndex, index, items.Count);
        }
        // Feedback takes the center and replaces the hover tooltip.
        if(_feedbackValue is not null)
        {
            DrawTooltip(context, _feedbackValue, feedback: true);
            return;
        }
        if((uint)_hoveredIndex < (uint)items.Count)
            DrawTooltip(context, ResolveDisplayLabel(items[_hoveredIndex]));
    }

    /// <summary>
    /// Consumes every press while open. Presses during a zero scale, from activation pointers, or
    /// from a second pointer during a selection are swallowed without effect.
    /// </summary>
    public bool OnPointerPressed(PointerPressedEventArgs e, Point position)
    {
        if(!IsActive)
            return false;
        if(_appearanceScale <= 0)
            return true;
        if(_activationPointers.Contains(e.Pointer.Id) ||
           _selectionPointerId is not null && _selectionPointerId != e.Pointer.Id)
            return true;
        // ToMenuPosition undoes the appearance scale, so the test matches the panel as drawn
        // mid-animation; a press outside it closes the menu.
        if(!_panelRect.Contains(ToMenuPosition(position)))
        {
            Hide();
            e.Handled = true;
            return true;
        }

        _selectionPointerId = e.Pointer.Id;
        SetHoveredItem(HitTest(position), e.Pointer.Id);
        _overlayManager?.Capture(this, e.Pointer.Id);
        _redraw();
        e.Handled = true;
        return true;
    }
    /// <summary>
    /// Returns IsActive so moves stay consumed while open. Touch pointers hover only after
    /// pressing, while mouse and pen hover freely.
    /// </summary>
    public bool OnPointerMoved(PointerEventArgs e, Point position)
    {
        if(!IsActive || _activationPointers.Contains(e.Pointer.Id) ||
           _selectionPointerId is not null && _selectionPointerId != e.Pointer.Id ||
           _selectionPointerId is null && e.Pointer.Type == PointerType.Touch)
            return IsActive;
        SetHoveredItem(HitTest(position), e.Pointer.Id);
        return true;
    }

    public bool OnPointerReleased(PointerReleasedEventArgs e, Point position)
    {
        // Only the capturing pointer can activate; other releases are consumed while open.
        if(_selectionPointerId != e.Pointer.Id)
            return IsActive;

        // Hit-tested at the release point, so a drag from one sector to another picks the one
        // under the release.
        int index = HitTest(position);
        _overlayManager?.ReleaseCapture();
        _selectionPointerId = null;
        ClearHover();
        var items = GetItems();
        if(index >= 0 && index < items.Count)
        {
            Activate(items[index], index);
            // If the menu stayed open (navigation, thickness, undo or redo), a mouse regains hover
            // at once. Touch does not, because it has no hover without contact.
            if(IsActive && e.Pointer.Type == PointerType.Mouse)
                SetHoveredItem(HitTest(position), e.Pointer.Id);
        }
        else
        {
            _redraw();
        }
        return true;
    }

    private void Activate(MenuItem item, int index)
    {
        // Rechecks the cached button state, so disabled items, such as undo with nothing to undo,
        // do nothing.
        if(!GetButtons(GetItems())[index].Enabled)
        {
            _redraw();
            return;
        }

        switch(item.Kind)
        {
            case ItemKind.Page:
                Navigate(item.Page);
                break;
            case ItemKind.Back:
                Navigate(MenuPage.Home);
                break;
            case ItemKind.Close:
                Hide();
                break;
            case ItemKind.Tool:
                _selectTool(item.Tool);
                Hide();
                break;
            case ItemKind.Preset:
                _applyPreset(item.Value!);
                Hide();
                break;
            case ItemKind.Color:
                _selectColor(item.Value!);
                Hide();
                break;
            // Thickness keeps the menu open, refreshes the selection and flashes the new value.
            case ItemKind.Thickness:
                _changeThickness(item.Delta);
                RefreshSelection();
                ShowThicknessFeedback();
                _redraw();
                break;
            case ItemKind.Action:
                _executeAction(item.Value!);
                // Undo and redo keep the menu open for repeated use; every other action closes it.
                if(item.Value is not ("callavia.edit.undo" or "callavia.edit.redo"))
                    Hide();
                else
                    _redraw();
                break;
        }
    }

    /// <summary>
    /// Switches pages in place. Bounds are recomputed and hover and feedback cleared, because the
    /// item count and therefore the sector layout change.
    /// </summary>
    private void Navigate(MenuPage page)
    {
        _page = page;
        ClearFeedback();
        _pageChanged((int)_page);
        ClearHover();
        UpdatePanelBounds();
        _redraw();
    }

    /// <summary>
    /// Called for thickness changes from outside the menu. The baseline still updates on the
    /// post-recording page, but no feedback is shown there.
    /// </summary>
    internal void NotifyDrawingThickness(double value)
    {
        if(!IsActive || _observedThickness == value)
            return;
        _observedThickness = value;
        if(_page != MenuPage.PostRecording)
        {
            ShowThicknessFeedback(value);
            _redraw();
        }
    }

    /// <summary>
    /// Restarts the timer so repeated changes extend the display. "0.#" keeps one optional decimal:
    /// 7.0 shows as 7 and 7.5 as 7.5.
    /// </summary>
    private void ShowThicknessFeedback(double? value = null)
    {
        _observedThickness = value ?? _currentThickness();
        _feedbackValue = _observedThickness.ToString("0.#", CultureInfo.CurrentCulture);
        _feedbackStarted = Stopwatch.GetTimestamp();
        _feedbackTimer.Stop();
        _feedbackTimer.Interval = StreamDeckAdjustmentFeedback.Duration;
        _feedbackTimer.Start();
    }

    private void OnFeedbackTick(object? _, EventArgs e)
        => AdvanceFeedback(Stopwatch.GetElapsedTime(_feedbackStarted));

    /// <summary>
    /// A tick can arrive before the full duration has elapsed since the last restart; the interval
    /// is then shortened to the remaining time instead of clearing.
    /// </summary>
    internal void AdvanceFeedback(TimeSpan elapsed)
    {
        if(_feedbackValue is null)
            return;
        if(elapsed < StreamDeckAdjustmentFeedback.Duration)
        {
            _feedbackTimer.Interval = StreamDeckAdjustmentFeedback.Duration - elapsed;
            return;
        }
        ClearFeedback();
        _redraw();
    }

    /// <summary>
    /// Always stops the timer, even when nothing is shown, so a stale tick cannot fire after a
    /// reset.
    /// </summary>
    private void ClearFeedback()
    {
        _feedbackTimer.Stop();
        if(_feedbackValue is null)
            return;
        _feedbackValue = null;
    }

    private void RefreshSelection()
    {
        _selectedTool = _currentTool();
        _selectedColor = _currentColor();
    }

    /// <summary>
    /// Any page without its own list, including Home, falls back to the home items.
    /// </summary>
    private IReadOnlyList<MenuItem> GetItems() => _page switch
    {
        MenuPage.Drawing => GetDrawingItems(), MenuPage.Shapes => ShapeItems, MenuPage.Colors => ColorItems,
        MenuPage.PostRecording => PostRecordingItems, _ => GetHomeItems()
    };

    /// <summary>
    /// A pending recording change takes precedence, then the idle/recording split picks the record
    /// item's label.
    /// </summary>
    private IReadOnlyList<MenuItem> GetHomeItems()
        => _isRecordingChanging() ? HomeChangingItems : !_isRecording() ? HomeIdleItems : HomeRecordingItems;

    /// <summary>
    /// Built on each call because the thickness items carry the current value. Delta is ±5 per
    /// activation.
    /// </summary>
    private IReadOnlyList<MenuItem> GetDrawingItems()
    {
        string value = _currentThickness().ToString("0.#", CultureInfo.CurrentCulture);
        return [BackItem,
            new(ItemKind.Preset, "PENCIL", MenuPage.Home, 0, "pencil", 0),
            new(ItemKind.Preset, "PEN", MenuPage.Home, 0, "pen", 0),
            new(ItemKind.Preset, "MARKER", MenuPage.Home, 0, "marker", 0),
            new(ItemKind.Thickness, "THINNER", MenuPage.Home, 0, value, -5),
            new(ItemKind.Thickness, "THICKER", MenuPage.Home, 0, value, 5)];
    }

    private static IReadOnlyList<MenuItem> CreateColorItems()
    {
        // Back sits at index 0, followed by one swatch per catalog color in catalog order.
        var items = new List<MenuItem>(DrawingQuickSettingsCatalog.Colors.Count + 1) { BackItem };
        foreach(var preset in DrawingQuickSettingsCatalog.Colors)
            items.Add(new(ItemKind.Color, preset.Label, MenuPage.Home, 0, preset.ColorHex, 0));
        return items;
    }

    /// <summary>
    /// List order fixes sector positions; index 0 is the center circle, which DrawItem draws
    /// differently from the sectors.
    /// </summary>
    private static IReadOnlyList<MenuItem> CreateHomeItems(string recordingLabel) =>
    [
        CloseItem,
        new(ItemKind.Action, recordingLabel, MenuPage.Home, 0, "callavia.output.record.toggle", 0),
        new(ItemKind.Page, "DRAW", MenuPage.Drawing, 0, null, 0),
        new(ItemKind.Page, "COLOR", MenuPage.Colors, 0, null, 0),
        new(ItemKind.Action, "REDO", MenuPage.Home, 0, "callavia.edit.redo", 0),
        new(ItemKind.Tool, "MOVE", MenuPage.Home, InkTool.Move, null, 0),
        new(ItemKind.Tool, "SELECT", MenuPage.Home, InkTool.Select, null, 0),
        new(ItemKind.Page, "SHAPES", MenuPage.Shapes, 0, null, 0),
        new(ItemKind.Action, "UNDO", MenuPage.Home, 0, "callavia.edit.undo", 0),
        new(ItemKind.Tool, "ERASER", MenuPage.Home, InkTool.Eraser, null, 0),
        new(ItemKind.Action, "CLEAR", MenuPage.Home, 0, "callavia.annotations.clear", 0)
    ];
    /// <summary>
    /// The three home variants differ only in the record item's label.
    /// </summary>
    private static readonly IReadOnlyList<MenuItem> HomeIdleItems = CreateHomeItems("REC");
    private static readonly IReadOnlyList<MenuItem> HomeRecordingItems = CreateHomeItems("STOP");
    private static readonly IReadOnlyList<MenuItem> HomeChangingItems = CreateHomeItems("WAIT");
    private static readonly IReadOnlyList<MenuItem> ColorItems = CreateColorItems();
    private static readonly IReadOnlyList<MenuItem> ShapeItems =
    [
        BackItem,
        new(ItemKind.Tool, "LINE", MenuPage.Home, InkTool.Line, null, 0),
        new(ItemKind.Tool, "ARROW", MenuPage.Home, InkTool.Arrow, null, 0),
        new(ItemKind.Tool, "RECT", MenuPage.Home, InkTool.Rectangle, null, 0),
        new(ItemKind.Tool, "CIRCLE", MenuPage.Home, InkTool.Circle, null, 0)
    ];
    /// <summary>
    /// Action values here are plain ids handled by the host's execute callback; they have no key
    /// binding, so their icons come from ResolveMaterialIcon.
    /// </summary>
    private static readonly IReadOnlyList<MenuItem> PostRecordingItems =
    [
        CloseItem,
        new(ItemKind.Action, "PREVIEW", MenuPage.Home, 0, "post-recording-preview", 0),
        new(ItemKind.Action, "ACCEPT", MenuPage.Home, 0, "post-recording-accept", 0),
        new(ItemKind.Action, "REJECT", MenuPage.Home, 0, "post-recording-reject", 0),
        new(ItemKind.Action, "ACCEPT NEXT", MenuPage.Home, 0, "post-recording-accept-and-record", 0),
        new(ItemKind.Action, "REJECT NEXT", MenuPage.Home, 0, "post-recording-reject-and-record", 0)
    ];

    /// <summary>
    /// Fits a square of at most 432 inside a 12-unit margin. Example: 300x200 canvas gives
    /// available max(140, 176) = 176, size 176, scale ≈ 0.41, and max X 112. On a 100x100 canvas
    /// the floor of 140 wins, and X pins at 12 even though the panel overflows.
    /// </summary>
    private void UpdatePanelBounds()
    {
        var available = Math.Max(140, Math.Min(_canvasSize.Width, _canvasSize.Height) - 24);
        var size = Math.Min(432, available);
        _menuScale = size / 432;
        var maximumX = Math.Max(12, _canvasSize.Width - size - 12);
        var maximumY = Math.Max(12, _canvasSize.Height - size - 12);
        _panelRect = new Rect(Math.Clamp(_requestedCenter.X - size / 2, 12, maximumX),
            Math.Clamp(_requestedCenter.Y - size / 2, 12, maximumY), size, size);
    }

    private Rect ItemRect(int index, IReadOnlyList<MenuItem> items)
    {
        var bounds = EngineProjection.RadialMenuLayout.GetItemBounds(_panelRect.Center.X, _panelRect.Center.Y, index, items.Count, _menuScale);
        return new(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Converts to unscaled layout units relative to the panel center before asking the shared
    /// layout, and returns -1 while invisible.
    /// </summary>
    private int HitTest(Point point)
    {
        if(_appearanceScale <= 0)
            return -1;
        point = ToMenuPosition(point);
        Point localPoint = (point - _panelRect.Center) / _menuScale;
        return EngineProjection.RadialMenuLayout.HitTest(localPoint.X, localPoint.Y, GetItems().Count);
    }

    /// <summary>
    /// Inverse of the appearance transform. Callers reach it only when the scale is above zero,
    /// which avoids dividing by zero.
    /// </summary>
    private Point ToMenuPosition(Point position)
    {
        Point center = _panelRect.Center;
        return center + (position - center) / _appearanceScale;
    }

    /// <summary>
    /// Sectors use cached layout-space geometry placed with the menu scale and center, while the
    /// center item is a plain ellipse. Icons and swatches are then drawn around the item center.
    /// </summary>
    private void DrawItem(DrawingContext context, Rect rect, EngineProjection.RadialMenuButton button,
        bool hovered, int index, int count)
    {
        if(index == 0 && _feedbackValue is not null)
            return;
        var enabled = button.Enabled;
        // Disabled items never show a hover highlight.
        hovered &= enabled;
        if(index > 0)
        {
            if(!SectorGeometryCache.TryGetValue((index, count), out Geometry? sector))
            {
                sector = Geometry.Parse(EngineProjection.RadialMenuLayout.GetSectorPathData(index, count));
                SectorGeometryCache.Add((index, count), sector);
            }
            using (context.PushTransform(new Matrix(_menuScale, 0, 0, _menuScale,
                _panelRect.Center.X, _panelRect.Center.Y)))
            {
                if(button.Selected && button.ActiveBackgroundColor != 0)
                    context.DrawGeometry(new SolidColorBrush(ToColor(button.ActiveBackgroundColor)), null, sector);
                if(hovered)
                    context.DrawGeometry(Brushes.White, null, sector);
            }
        }
        else if(hovered)
        {
            context.DrawEllipse(Brushes.White, null, rect.Center, rect.Width / 2, rect.Height / 2);
        }

        var center = rect.Center;
        // Scales about the item center so the fixed 32-unit swatch and 28-unit icon shrink with
        // the menu.
        using var transform = context.PushTransform(new Matrix(_menuScale, 0, 0, _menuScale,
            center.X * (1 - _menuScale), center.Y * (1 - _menuScale)));
        if(button.ColorHex is { } color)
        {
            var colorRect = new Rect(center.X - 16, center.Y - 16, 32, 32);
            DrawColor(context, colorRect, color, button.Selected);
            return;
        }
        // Hovered items sit on a white fill, so their icon turns black.
        IBrush brush = hovered ? Brushes.Black
            : new SolidColorBrush(ToColor(button.IconColor));
        DrawMaterialIcon(context, center, button.IconPath, brush);
        if(index > 0 && button.HasSubmenu)
            DrawSubmenuIndicator(context, center + new Vector(25, 0),
                new Pen(brush, 1.5));
    }

    /// <summary>
    /// Unpacks 0xAARRGGBB; for example 0x80FF0000 gives A 128, R 255, G 0 and B 0.
    /// </summary>
    private static Color ToColor(uint value)
        => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);

    private bool IsEnabled(MenuItem item) => item.Value switch
    {
        "callavia.edit.undo" => _canUndo,
        "callavia.edit.redo" => _canRedo,
        _ => true
    };

    /// <summary>
    /// Color comparison ignores case, so "#ff000000" matches "#FF000000".
    /// </summary>
    private bool IsSelected(MenuItem item) =>
        item.Kind == ItemKind.Tool && _selectedTool == item.Tool ||
        item.Kind == ItemKind.Color && string.Equals(_selectedColor, item.Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Draws a filled circle and, when selected, a checkmark whose pen contrasts with the swatch.
    /// </summary>
    private static void DrawColor(DrawingContext context, Rect rect, string colorHex, bool checkedState)
    {
        var color = Color.Parse(colorHex);
        context.DrawEllipse(new SolidColorBrush(color), null, rect.Center, rect.Width / 2, rect.Height / 2);
        if(!checkedState)
            return;
        var pen = IsLight(color) ? BlackPen : WhitePen;
        var center = rect.Center;
        context.DrawLine(pen, center + new Vector(-10, 0), center + new Vector(-3, 8));
        context.DrawLine(pen, center + new Vector(-3, 8), center + new Vector(12, -9));
    }

    /// <summary>
    /// Some items map to fixed localization keys, and colors use a key built from their label. The
    /// rest go through the Stream Deck standard labels with line breaks flattened to spaces.
    /// </summary>
    private static string ResolveLabel(MenuItem item)
    {
        if(item.Kind == ItemKind.Color)
            return LocalizationManager.Instance.Get("RadialMenu_Color_" + item.Label);
        if(item.Kind == ItemKind.Tool && item.Tool == InkTool.Move)
            return LocalizationManager.Instance.Get("ToolInteract");
        if(item.Kind == ItemKind.Tool && item.Tool == InkTool.Rectangle)
            return LocalizationManager.Instance.Get("ToolRectangle");
        if(item.Value == "callavia.edit.undo")
            return LocalizationManager.Instance.Get("Undo");
        if(item.Value == "callavia.edit.redo")
            return LocalizationManager.Instance.Get("Redo");
        if(item.Kind == ItemKind.Tool && item.Tool == InkTool.Eraser)
            return LocalizationManager.Instance.Get("ToolVectorEraser");
        return StreamDeckLabelLocalizer.ResolveStandardLabel(item.Label, CultureInfo.CurrentUICulture)
            .Replace('\n', ' ');
    }

    /// <summary>
    /// Lowercases and then capitalizes the first character in the UI culture, so a label such as
    /// ACCEPT NEXT becomes Accept next. An empty label is returned unchanged.
    /// </summary>
    private static string ResolveDisplayLabel(MenuItem item)
    {
        var culture = CultureInfo.CurrentUICulture;
        var label = ResolveLabel(item).ToLower(culture);
        return label.Length == 0 ? label : culture.TextInfo.ToUpper(label[..1]) + label[1..];
    }

    /// <summary>
    /// Feedback uses double-size text centered in the panel, and hover labels sit below the center.
    /// Text turns black when the white-highlighted center is hovered, and it is trimmed to one
    /// line.
    /// </summary>
    private void DrawTooltip(DrawingContext context, string label, bool feedback = false)
    {
        var size = (feedback ? 26 : 13) * _menuScale;
        var text = new FormattedText(label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Typeface.Default, size, !feedback && _hoveredIndex == 0 ? Brushes.Black : Brushes.White)
        { MaxTextWidth = 180 * _menuScale, MaxLineCount = 1,
            TextAlignment = TextAlignment.Left, Trimming = TextTrimming.CharacterEllipsis };
        context.DrawText(text, new Point(_panelRect.Center.X - text.Width / 2,
            feedback ? _panelRect.Center.Y - text.Height / 2 : _panelRect.Center.Y + 23 * _menuScale));
    }

    /// <summary>
    /// Clears hover only when the exiting pointer is the one that set it.
    /// </summary>
    internal void NotifyPointerExited(int pointerId)
    {
        if(_hoverPointerId == pointerId)
            ClearHover();
    }

    /// <summary>
    /// The pointer id is always dropped, but the callback and redraw fire only when an item was
    /// hovered.
    /// </summary>
    private void ClearHover()
    {
        _hoverPointerId = null;
        if(_hoveredIndex == -1)
            return;
        _hoveredIndex = -1;
        _hoverChanged(-1, null);
        _redraw();
    }

    /// <summary>
    /// An index of -1 records hover as cleared without a pointer. Any non-negative index must be
    /// within the current page's items.
    /// </summary>
    private void SetHoveredItem(int index, int pointerId)
    {
        if(_hoveredIndex == index && _hoverPointerId == pointerId)
            return;
        ClearHover();
        _hoveredIndex = index;
        if(index >= 0)
            _hoverPointerId = pointerId;
        _hoverChanged(index, index < 0 ? null : ResolveDisplayLabel(GetItems()[index]));
        _redraw();
    }

    private static MaterialIconKind ResolveMaterialIcon(MenuItem item) => item.Value switch
    {
        "post-recording-preview" => MaterialIconKind.PictureInPictureBottomRight,
        "post-recording-accept" => MaterialIconKind.CheckCircleOutline,
        "post-recording-reject" => MaterialIconKind.Close,
        "post-recording-accept-and-record" => MaterialIconKind.RecordCircle,
        "post-recording-reject-and-record" => MaterialIconKind.CloseCircle,
        _ => MaterialIconKind.Square,
    };

    /// <summary>
    /// Fits each icon path into a 28-unit box around the center. Dark brushes get a white outline
    /// whose 2 / scale width stays 2 units after the transform.
    /// </summary>
    private static void DrawMaterialIcon(DrawingContext context, Point center, string path, IBrush brush)
    {
        if(!IconGeometryCache.TryGetValue(path, out Geometry? geometry))
        {
            geometry = Geometry.Parse(path);
            IconGeometryCache.Add(path, geometry);
        }
        var bounds = geometry.Bounds;
        if(bounds.Width <= 0 || bounds.Height <= 0)
            return;
        var scale = 28 / Math.Max(bounds.Width, bounds.Height);
        var transform = new Matrix(scale, 0, 0, scale, center.X - bounds.Center.X * scale,
            center.Y - bounds.Center.Y * scale);
        using var icon = context.PushTransform(transform);
        if(brush is ISolidColorBrush { Color: { R: < 64, G: < 64, B: < 64 } })
            context.DrawGeometry(null, new Pen(Brushes.White, 2 / scale), geometry);
        context.DrawGeometry(brush, null, geometry);
    }

    /// <summary>
    /// Draws a small chevron using only the given pen's brush at a fixed width.
    /// </summary>
    private static void DrawSubmenuIndicator(DrawingContext context, Point center, Pen pen)
    {
        var arrowPen = new Pen(pen.Brush, 1.5);
        context.DrawLine(arrowPen, center + new Vector(-2, -3), center + new Vector(2, 0));
        context.DrawLine(arrowPen, center + new Vector(2, 0), center + new Vector(-2, 3));
    }

    /// <summary>
    /// Weighted luminance over 150 counts as light: white scores 255 (light), while a gray of 128
    /// scores 128 (dark).
    /// </summary>
    private static bool IsLight(Color color)
        => color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 150;

    /// <summary>
    /// Each kind reads only some fields: Page for page items, Tool for tools, Value for action ids,
    /// presets and color hex, and Delta for thickness.
    /// </summary>
    private readonly record struct MenuItem(ItemKind Kind, string Label, MenuPage Page,
        InkTool Tool, string? Value, double Delta);
    private enum ItemKind { Back, Close, Page, Tool, Preset, Color, Thickness, Action }
    /// <summary>
    /// Page values cross to the host as ints through the page-changed callback and
    /// PostRecordingPage.
    /// </summary>
    private enum MenuPage { Home, Drawing, Shapes, Colors, PostRecording }

    // The page number the projection mirror shows for the post-recording menu.
    internal const int PostRecordingPage = (int)MenuPage.PostRecording;
}
