/*
 * Hosts a tab control that switches between a slides panel and an elements/layers panel, and
 * serves as the drop host when an element is dragged out of the layers panel. During such a drag,
 * hovering over another tab for the hover delay selects it, either through the timer tick or
 * through an elapsed-time check on the next pointer move. The tab selected before the drag is
 * remembered and restored when the drag ends. While the slides tab is active, the scene under the
 * pointer becomes the highlighted drop target, unless it is the current scene.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System.Diagnostics;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Layout;

public partial class WorkspaceSidebar : UserControl, IElementLayerDropHost
{
    internal const int SlidesTabIndex = 0;
    internal const int ElementsTabIndex = 1;
    internal static readonly TimeSpan TabHoverDelay = TimeSpan.FromMilliseconds(500);

    private readonly TabControl _tabs;
    private readonly SlidesPanel _slides;
    private readonly ElementsLayersPanel _layers;
    private readonly DispatcherTimer _hoverTimer;
    /// <summary>
    /// -1 means the pointer is over no tab.
    /// </summary>
    private int _hoverTabIndex = -1;
    private long _hoverStartedAt;
    /// <summary>
    /// -1 means no drag is in progress; it is set on the first drag update and reset when the drag
    /// ends.
    /// </summary>
    private int _tabBeforeDrag = -1;

    /// <summary>
    /// Открывает боковую панель на вкладке «Слайды».
    /// </summary>
    public WorkspaceSidebar()
    {
        InitializeComponent();
        _tabs = this.FindControl<TabControl>("SidebarTabs")
            ?? throw new InvalidOperationException("WorkspaceSidebar: нет SidebarTabs.");
        _slides = this.FindControl<SlidesPanel>("Slides")
            ?? throw new InvalidOperationException("WorkspaceSidebar: нет Slides.");
        _layers = this.FindControl<ElementsLayersPanel>("Layers")
            ?? throw new InvalidOperationException("WorkspaceSidebar: нет Layers.");
        _layers.DropHost = this;
        _tabs.SelectedIndex = SlidesTabIndex;
        _tabs.SelectionChanged += (_, _) => ApplyActiveTab();
        _hoverTimer = new DispatcherTimer { Interval = TabHoverDelay };
        _hoverTimer.Tick += OnHoverTimerTick;
        ApplyActiveTab();
    }

    /// <summary>
    /// Текущая вкладка: 0 — слайды, 1 — слои.
    /// </summary>
    public int ActiveTabIndex
    {
        get => _tabs.SelectedIndex;
        // Out-of-range values are clamped, so 5 selects tab 1 and -3 selects tab 0.
        set => _tabs.SelectedIndex = Math.Clamp(value, SlidesTabIndex, ElementsTabIndex);
    }

    /// <summary>
    /// Runs on every selection change and once in the constructor, so exactly one panel is visible
    /// from the start.
    /// </summary>
    private void ApplyActiveTab()
    {
        var idx = _tabs.SelectedIndex;
        _slides.IsVisible = idx == SlidesTabIndex;
        _layers.IsVisible = idx == ElementsTabIndex;
    }

    Control IElementLayerDropHost.CaptureOwner => this;

    Scene? IElementLayerDropHost.UpdateElementDrag(PointerEventArgs e)
    {
        if (_tabBeforeDrag < 0)
        {
            _tabBeforeDrag = _tabs.SelectedIndex;
        }

        var hoveredTab = TabIndexAt(e.GetPosition(this));
        // Entering a different tab restarts the hover clock, and the timer is armed only when that
        // tab is not already selected.
        if (hoveredTab != _hoverTabIndex)
        {
            _hoverTabIndex = hoveredTab;
            _hoverStartedAt = Stopwatch.GetTimestamp();
            _hoverTimer.Stop();

            if (hoveredTab >= SlidesTabIndex && hoveredTab != _tabs.SelectedIndex)
            {
                _hoverTimer.Start();
            }
        }
        else if (hoveredTab >= SlidesTabIndex
                 && hoveredTab != _tabs.SelectedIndex
                 && Stopwatch.GetElapsedTime(_hoverStartedAt) >= TabHoverDelay)
        {
            // Covers the case where the pointer keeps moving before the timer fires, for example
            // 520 ms of hovering against the 500 ms delay.
            SwitchToHoveredTab();
        }

        // Only the slides tab can supply a drop target, so any leftover highlight is cleared here.
        if (_tabs.SelectedIndex != SlidesTabIndex)
        {
            _slides.SetElementDropTarget(null);
            return null;
        }

        var scene = _slides.SceneAtPoint(e.GetPosition(_slides));
        // Dropping onto the scene already being edited is treated as no target.
        if (scene is not null
            && ReferenceEquals(scene, (DataContext as MainViewModel)?.Project.Project.CurrentScene))
        {
            scene = null;
        }

        _slides.SetElementDropTarget(scene);
        return scene;
    }

    void IElementLayerDropHost.EndElementDrag()
    {
        _hoverTimer.Stop();
        _hoverTabIndex = -1;
        _slides.SetElementDropTarget(null);

        // A drag that starts on Elements (1) and is hover-switched to Slides (0) returns to
        // Elements (1) here.
        if (_tabBeforeDrag >= SlidesTabIndex && _tabBeforeDrag != _tabs.SelectedIndex)
        {
            _tabs.SelectedIndex = _tabBeforeDrag;
        }

        _tabBeforeDrag = -1;
    }

    private void OnHoverTimerTick(object? sender, EventArgs e)
        => SwitchToHoveredTab();

    private void SwitchToHoveredTab()
    {
        _hoverTimer.Stop();
        // Guards against a tick that arrives after the pointer has left the tab or after the tab
        // is already selected.
        if (_hoverTabIndex < SlidesTabIndex || _hoverTabIndex == _tabs.SelectedIndex)
        {
            return;
        }

        _tabs.SelectedIndex = _hoverTabIndex;
    }

    private int TabIndexAt(Point point)
    {
        for (var i = 0; i < _tabs.ItemCount; i++)
        {
            if (_tabs.ContainerFromIndex(i) is not { } tab)
            {
                continue;
            }

            // Converts each tab's origin into sidebar coordinates to match the pointer position;
            // tabs without a container or a translatable origin are skipped.
            var origin = tab.TranslatePoint(default, this);
            if (origin is not { } tabOrigin)
            {
                continue;
            }

            if (new Rect(tabOrigin, tab.Bounds.Size).Contains(point))
            {
                return i;
            }
        }

        return -1;
    }
}
