/*
 * Represents one projection target monitor in the UI, holding its fixed identity, preview snapshot
 * status, per-monitor display settings and its overlay widget toggles. Each display property
 * stores its value and calls the matching constructor callback, but only when the value actually
 * changes. Widget edits arrive as property-change events from each widget, its presentation and
 * its teleprompter settings, and go into RecordWidgets. RecordWidgets compares a full snapshot
 * with a stored baseline and pushes a before/after command into an undo manager. BeginWidgetEdit
 * batches several changes into one entry, Undo/Redo replay snapshots through RestoreWidgets, and
 * any change to the Widgets collection itself clears the history.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.Managers;

public sealed class MonitorProjectionItem : BaseViewModel
{
    /// <summary>
    /// Undo/redo history that holds only this item's widget edits; its property changes drive the
    /// availability of the undo, redo and clear commands.
    /// </summary>
    private readonly UndoRedoManager _widgetHistory = new(100, 1L << 20);
    /// <summary>
    /// Snapshot from the last recorded or restored state; RecordWidgets compares against it to
    /// decide whether anything changed and uses it as the "before" side of the next command.
    /// </summary>
    private WidgetState[] _widgetBaseline = Array.Empty<WidgetState>();

    /// <summary>投送目标的视口像素尺寸。</summary>
    public int ViewportWidth { get; init; } = 1920;
    public int ViewportHeight { get; init; } = 1080;

    /// <summary>
    /// Shorter overload that fills in 85% scale, 100% opacity, no-op scale, opacity and reset
    /// callbacks, no mirroring, gestures and menus shown, and no remove action.
    /// </summary>
    public MonitorProjectionItem(
        string monitorId,
        string name,
        string resolution,
        bool isPrimary,
        Func<string, Task> toggle,
        IReadOnlyList<OverlayWidgetToggle> widgets,
        bool showGrid,
        Action<bool> onGridVisibilityChanged,
        bool showSceneBackground,
        Action<bool> onSceneBackgroundChanged)
        : this(
            monitorId,
            name,
            resolution,
            isPrimary,
            toggle,
            widgets,
            85m,
            _ => { },
            100m,
            _ => { },
            showGrid,
            onGridVisibilityChanged,
            showSceneBackground,
            onSceneBackgroundChanged,
            () => { },
            false,
            null,
            true,
            null,
            null)
    {
    }

    /// <summary>
    /// Widgets whose events are currently hooked, so that widgets leaving the collection can be
    /// unhooked and none is hooked twice.
    /// </summary>
    private readonly HashSet<OverlayWidgetToggle> _widgetSubscriptions = new();

    public MonitorProjectionItem(
        string monitorId,
        string name,
        string resolution,
        bool isPrimary,
        Func<string, Task> toggle,
        IReadOnlyList<OverlayWidgetToggle> widgets,
        decimal widgetScalePercent,
        Action<float> onWidgetScaleChanged,
        decimal widgetOpacityPercent,
        Action<float> onWidgetOpacityChanged,
        bool showGrid,
        Action<bool> onGridVisibilityChanged,
        bool showSceneBackground,
        Action<bool> onSceneBackgroundChanged,
        Action onResetWidgetPresentation,
        bool mirrorHorizontal = false,
        Action<bool>? onMirrorChanged = null,
        bool showGesturesAndMenus = true,
        Action<bool>? onGesturesChanged = null,
        Action? onRemove = null)
    {
        MonitorId = monitorId;
        Name = name;
        Resolution = resolution;
        IsPrimary = isPrimary;
        // The command captures monitorId, so invoking it always passes this item's id to the
        // toggle delegate.
        ToggleCommand = new AsyncCommand(() => toggle(monitorId));
        // The collection must be filled and subscribed before InitializeWidgetHistory runs,
        // because that method captures the initial baseline from Widgets.
        Widgets = new ObservableCollection<OverlayWidgetToggle>(widgets);
        Widgets.CollectionChanged += OnWidgetCollectionChanged;
        UpdateWidgetSubscriptions();
        // Constructor values go straight into the fields, so they skip the clamping and callbacks
        // that the property setters apply.
        _widgetScalePercent = widgetScalePercent;
        _onWidgetScaleChanged = onWidgetScaleChanged;
        _widgetOpacityPercent = widgetOpacityPercent;
        _onWidgetOpacityChanged = onWidgetOpacityChanged;
        _showGrid = showGrid;
        _onGridVisibilityChanged = onGridVisibilityChanged;
        _showSceneBackground = showSceneBackground;
        _onSceneBackgroundChanged = onSceneBackgroundChanged;
        _onResetWidgetPresentation = onResetWidgetPresentation;
        _mirrorHorizontal = mirrorHorizontal;
        // Missing optional callbacks become no-ops, so the setters can invoke them without null
        // checks.
        _onMirrorChanged = onMirrorChanged ?? (_ => { });
        _showGesturesAndMenus = showGesturesAndMenus;
        _onGesturesChanged = onGesturesChanged ?? (_ => { });
        RemoveMonitorCommand = new Command(onRemove ?? (() => { }));
        // The reset command and the stored field share one delegate.
        ResetWidgetPresentationCommand = new Command(_onResetWidgetPresentation);
        InitializeWidgetHistory();
    }

    public string MonitorId { get; }
    public string Name { get; }
    public string Resolution { get; }
    public bool IsPrimary { get; }

    private bool isProjecting;
    public bool IsProjecting
    {
        get => isProjecting;
        set => SetProperty(ref isProjecting, value);
    }

    public System.Windows.Input.ICommand ToggleCommand { get; }

    public ObservableCollection<OverlayWidgetToggle> Widgets { get; }

    private bool _useGpuPreview;
    internal bool UseGpuPreview
    {
        get => _useGpuPreview;
        set => SetProperty(ref _useGpuPreview, value);
    }

    private bool _isPreviewSnapshotLive;
    public bool IsPreviewSnapshotLive
    {
        get => _isPreviewSnapshotLive;
        internal set => SetProperty(ref _isPreviewSnapshotLive, value);
    }

    private Avalonia.Media.IImage? _previewSnapshot;
    public Avalonia.Media.IImage? PreviewSnapshot
    {
        get => _previewSnapshot;
        internal set
        {
            if (SetProperty(ref _previewSnapshot, value))
            {
                OnPropertyChanged(nameof(CanClearPreviewSnapshot));
            }
        }
    }

    private bool _isPreviewSnapshotBusy;
    public bool IsPreviewSnapshotBusy
    {
        get => _isPreviewSnapshotBusy;
        internal set
        {
            if (SetProperty(ref _isPreviewSnapshotBusy, value))
            {
                OnPropertyChanged(nameof(CanClearPreviewSnapshot));
            }
        }
    }

    private bool _hasPreviewSnapshotError;
    public bool HasPreviewSnapshotError
    {
        get => _hasPreviewSnapshotError;
        internal set => SetProperty(ref _hasPreviewSnapshotError, value);
    }

    /// <summary>
    /// 当下有快照可清除或回读进行中时为真。
    /// </summary>
    public bool CanClearPreviewSnapshot => PreviewSnapshot is not null || IsPreviewSnapshotBusy;

    /// <summary>
    /// Assigned in InitializeWidgetHistory, which the constructor calls, so these are non-null once
    /// construction finishes.
    /// </summary>
    public System.Windows.Input.ICommand UndoWidgetCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand RedoWidgetCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand ClearWidgetsCommand { get; private set; } = null!;

    /// <summary>
    /// Nesting count of open BeginWidgetEdit scopes; recording is deferred while it is above zero.
    /// </summary>
    private int _widgetEditDepth;
    /// <summary>
    /// Set while RestoreWidgets writes values, so the change events it triggers do not record new
    /// history.
    /// </summary>
    private bool _restoringWidgets;
    /// <summary>
    /// Bumped on every undo or redo and built into merge keys, so an edit made after navigating can
    /// never merge with a command from before it.
    /// </summary>
    private int _widgetMergeEpoch;

    private void InitializeWidgetHistory()
    {
        // Undo and redo stay disabled while a batch edit is open, because the batch's changes have
        // not been recorded yet.
        UndoWidgetCommand = new Command(
            () => NavigateWidgetHistory(redo: false),
            () => _widgetEditDepth == 0 && _widgetHistory.CanUndo);
        RedoWidgetCommand = new Command(
            () => NavigateWidgetHistory(redo: true),
            () => _widgetEditDepth == 0 && _widgetHistory.CanRedo);
        // Clearing is only offered while at least one widget is enabled.
        ClearWidgetsCommand = new Command(ClearWidgets, () => Widgets.Any(widget => widget.IsEnabled));
        _widgetBaseline = CaptureWidgets();
        // Any change reported by the history manager re-evaluates all three commands.
        _widgetHistory.PropertyChanged += (_, _) => NotifyWidgetHistory();
    }

    private void NotifyWidgetHistory()
    {
        (UndoWidgetCommand as Command)?.RaiseCanExecuteChanged();
        (RedoWidgetCommand as Command)?.RaiseCanExecuteChanged();
        (ClearWidgetsCommand as Command)?.RaiseCanExecuteChanged();
    }

    private void NavigateWidgetHistory(bool redo)
    {
        // Repeats the canExecute guard for callers that invoke this directly.
        if (_widgetEditDepth != 0)
        {
            return;
        }

        _widgetMergeEpoch++;
        if (redo)
        {
            _widgetHistory.Redo();
        }
        else
        {
            _widgetHistory.Undo();
        }
    }

    /// <summary>将一次用户操作内的多个挂件变更合并为一次可撤销更改。</summary>
    internal IDisposable BeginWidgetEdit()
    {
        // Scopes may nest; only the outermost scope ending records an entry. For example,
        // ClearWidgets disabling three widgets raises three IsEnabled changes, but each returns
        // early in RecordWidgets at depth 1, and disposal at depth 0 records a single entry.
        _widgetEditDepth++;
        NotifyWidgetHistory();
        return new WidgetEdit(this);
    }

    private void EndWidgetEdit()
    {
        // Decrements first, so only the dispose that brings the depth back to zero records.
        if (--_widgetEditDepth == 0)
        {
            RecordWidgets();
        }
        NotifyWidgetHistory();
    }

    private void ClearWidgets()
    {
        // The using scope makes disabling every widget one undoable step.
        using var edit = BeginWidgetEdit();
        foreach (OverlayWidgetToggle widget in Widgets)
        {
            widget.IsEnabled = false;
        }
    }

    private void OnWidgetHistoryChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Teleprompter settings only count as history changes for their geometry properties; other
        // teleprompter properties are ignored.
        if (sender is TeleprompterOverlaySettings
            && args.PropertyName is not (nameof(TeleprompterOverlaySettings.FullWindow)
                or nameof(TeleprompterOverlaySettings.Width)
                or nameof(TeleprompterOverlaySettings.Height)
                or nameof(TeleprompterOverlaySettings.HorizontalPosition)
                or nameof(TeleprompterOverlaySettings.VerticalPosition)))
        {
            return;
        }

        // On the toggle itself only IsEnabled counts; changes from the presentation object pass
        // through whatever their property name.
        if (sender is OverlayWidgetToggle && args.PropertyName != nameof(OverlayWidgetToggle.IsEnabled))
        {
            return;
        }

        // Keying by source object and property name lets rapid repeats of the same change merge,
        // such as successive values while dragging one slider.
        RecordWidgets(mergeKey: (sender, args.PropertyName));
    }

    private void ResetWidgetHistory()
    {
        // The old commands hold snapshots of the previous collection, so they are discarded and
        // the baseline restarts from the current widgets.
        _widgetHistory.Clear();
        _widgetBaseline = CaptureWidgets();
    }

    private void RecordWidgets(object? mergeKey = null)
    {
        // Skips while a batch is open, while the manager is running a command, and while snapshots
        // are being restored; the last two would otherwise re-record the replay itself.
        if (_widgetEditDepth != 0 || _widgetHistory.IsExecuting || _restoringWidgets)
        {
            return;
        }

        WidgetState[] after = CaptureWidgets();
        // Identical snapshots add no entry, so turning a widget on and off inside one batch leaves
        // the history untouched.
        if (_widgetBaseline.AsSpan().SequenceEqual(after))
        {
            return;
        }

        WidgetState[] before = _widgetBaseline;
        // The baseline moves forward before the command is added, so the next diff starts from
        // this state.
        _widgetBaseline = after;
        var command = new WidgetEditCommand(
            this,
            before,
            after,
            mergeKey is null ? null : (_widgetMergeEpoch, mergeKey));
        // When the manager rejects the command, the widgets go back to the before state, and
        // RestoreWidgets recaptures the baseline so it matches again.
        if (!_widgetHistory.AddExecutedCommand(command))
        {
            RestoreWidgets(before);
            command.Dispose();
        }
        NotifyWidgetHistory();
    }

    /// <summary>
    /// Produces one state per widget in collection order; because WidgetState is a record struct,
    /// SequenceEqual compares every field of every entry.
    /// </summary>
    private WidgetState[] CaptureWidgets() => Widgets.Select(widget =>
    {
        OverlayWidgetPresentation presentation = widget.Presentation;
        TeleprompterOverlaySettings teleprompter = widget.Teleprompter;
        return new WidgetState(
            widget.Kind,
            widget.IsEnabled,
            presentation.IsLocked,
            presentation.Layer,
            presentation.Scale,
            presentation.Opacity,
            presentation.WidthFraction,
            presentation.HeightFraction,
            presentation.UseCustomPosition,
            presentation.HorizontalPosition,
            presentation.VerticalPosition,
            teleprompter.FullWindow,
            teleprompter.Width,
            teleprompter.Height,
            teleprompter.HorizontalPosition,
            teleprompter.VerticalPosition);
    }).ToArray();

    private void RestoreWidgets(WidgetState[] states)
    {
        _restoringWidgets = true;
        try
        {
            foreach (WidgetState state in states)
            {
                // Widgets are matched by Kind, not position; a kind with no widget is skipped, and
                // if two widgets share a kind only the first is written.
                OverlayWidgetToggle? widget = Widgets.FirstOrDefault(candidate => candidate.Kind == state.Kind);
                if (widget is null)
                {
                    continue;
                }

                OverlayWidgetPresentation presentation = widget.Presentation;
                presentation.IsLocked = state.Locked;
                presentation.Layer = state.Layer;
                presentation.Scale = state.Scale;
                presentation.Opacity = state.Opacity;
                // Size and position go through the setter methods, and UseCustomPosition is set
                // after them.
                presentation.SetSize(state.Width, state.Height);
                presentation.SetPosition(state.X, state.Y);
                presentation.UseCustomPosition = state.Custom;
                // Teleprompter values are only written back for teleprompter widgets, even though
                // every snapshot carries them.
                if (widget.IsTeleprompter)
                {
                    TeleprompterOverlaySettings settings = widget.Teleprompter;
                    settings.FullWindow = state.FullWindow;
                    settings.Width = state.PrompterWidth;
                    settings.Height = state.PrompterHeight;
                    settings.HorizontalPosition = state.PrompterX;
                    settings.VerticalPosition = state.PrompterY;
                }
                // Setting IsEnabled still reaches OnWidgetAvailabilityChanged, which refreshes the
                // added-widget lists, while the history handler returns early because of the
                // restoring flag.
                widget.IsEnabled = state.Enabled;
            }
            // Re-baselining after the restore keeps the next diff from treating the replayed
            // values as a new edit.
            _widgetBaseline = CaptureWidgets();
        }
        finally
        {
            _restoringWidgets = false;
        }
    }

    /// <summary>
    /// Flat, value-equal copy of every recorded setting for one widget; nullable Width and Height
    /// mirror the presentation's optional size fractions.
    /// </summary>
    private readonly record struct WidgetState(
        OverlayWidgetKind Kind,
        bool Enabled,
        bool Locked,
        int Layer,
        double Scale,
        double Opacity,
        double? Width,
        double? Height,
        bool Custom,
        double X,
        double Y,
        bool FullWindow,
        double PrompterWidth,
        double PrompterHeight,
        double PrompterX,
        double PrompterY);

    /// <summary>
    /// Handle returned by BeginWidgetEdit; disposing it closes the scope.
    /// </summary>
    private sealed class WidgetEdit(MonitorProjectionItem owner) : IDisposable
    {
        private MonitorProjectionItem? _owner = owner;
        /// <summary>
        /// The exchange clears the owner on the first Dispose, so disposing twice ends the scope
        /// only once and cannot drive the depth below zero.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndWidgetEdit();
    }

    private sealed class WidgetEditCommand : IUndoRedoCommand, IDisposable
    {
        private WidgetState[] _before;
        private WidgetState[] _after;
        private readonly MonitorProjectionItem _owner;
        private readonly object? _mergeKey;

        public WidgetEditCommand(
            MonitorProjectionItem owner,
            WidgetState[] before,
            WidgetState[] after,
            object? mergeKey)
        {
            _owner = owner;
            _before = before;
            _after = after;
            _mergeKey = mergeKey;
            // The creation time is what CanMergeWith measures; a merged command gets a new
            // timestamp when it is built.
            Timestamp = DateTime.UtcNow;
        }

        public string Description => "Projection widgets";
        public DateTime Timestamp { get; }
        /// <summary>
        /// Counts a fixed 160 per stored state; four widgets before and after gives (4 + 4) × 160 =
        /// 1280.
        /// </summary>
        public long EstimatedRetainedBytes => (_before.Length + _after.Length) * 160L;
        /// <summary>
        /// Execute reapplies the after snapshot, which the manager uses for redo, and Undo
        /// reapplies the before snapshot.
        /// </summary>
        public void Execute() => _owner.RestoreWidgets(_after);
        public void Undo() => _owner.RestoreWidgets(_before);

        /// <summary>
        /// Merging needs a merge key, the same owner, an equal key (same epoch, sender and
        /// property) and the other command made within 400 ms. For example, Scale changes on one
        /// presentation at 0 ms and 300 ms merge, but a change at 500 ms starts a new entry.
        /// </summary>
        public bool CanMergeWith(IUndoRedoCommand other)
            => _mergeKey is not null &&
               other is WidgetEditCommand edit &&
               ReferenceEquals(_owner, edit._owner) &&
               Equals(_mergeKey, edit._mergeKey) &&
               edit.Timestamp - Timestamp <= TimeSpan.FromMilliseconds(400);

        /// <summary>
        /// The combined command keeps this command's before snapshot and the newer command's after
        /// snapshot, so one undo returns to the state before the whole run.
        /// </summary>
        public IUndoRedoCommand MergeWith(IUndoRedoCommand other)
            => new WidgetEditCommand(_owner, _before, ((WidgetEditCommand)other).After, _mergeKey);

        private WidgetState[] After => _after;
        public void Dispose()
        {
        }
    }

    /// <summary>Widget toggles currently added to this projection's overlay canvas.</summary>
    public IEnumerable<OverlayWidgetToggle> AddedWidgets => Widgets.Where(widget => widget.IsEnabled);

    /// <summary>Whether this monitor can still receive more overlay widgets.</summary>
    public bool HasAvailableWidgets => Widgets.Any(widget => !widget.IsEnabled);

    /// <summary>
    /// Fires for adds, removes and moves, including the moves made by ApplyWidgetPresentation, so
    /// reordering also clears the undo history.
    /// </summary>
    private void OnWidgetCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        UpdateWidgetSubscriptions();
        NotifyAddedWidgets();
        ResetWidgetHistory();
    }

    private void UpdateWidgetSubscriptions()
    {
        // Copied to an array first because entries are removed from the set inside the loop.
        foreach (OverlayWidgetToggle widget in _widgetSubscriptions.Where(widget => !Widgets.Contains(widget)).ToArray())
        {
            widget.PropertyChanged -= OnWidgetAvailabilityChanged;
            widget.PropertyChanged -= OnWidgetHistoryChanged;
            widget.Presentation.PropertyChanged -= OnWidgetHistoryChanged;
            widget.Teleprompter.PropertyChanged -= OnWidgetHistoryChanged;
            _widgetSubscriptions.Remove(widget);
        }

        foreach (OverlayWidgetToggle widget in Widgets)
        {
            // Add returns false for widgets that are already hooked, which keeps handlers from
            // being attached twice when this runs after every collection change.
            if (_widgetSubscriptions.Add(widget))
            {
                widget.PropertyChanged += OnWidgetAvailabilityChanged;
                widget.PropertyChanged += OnWidgetHistoryChanged;
                widget.Presentation.PropertyChanged += OnWidgetHistoryChanged;
                // Teleprompter settings are only observed for teleprompter widgets.
                if (widget.IsTeleprompter)
                {
                    widget.Teleprompter.PropertyChanged += OnWidgetHistoryChanged;
                }
            }
        }
    }

    private void OnWidgetAvailabilityChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(OverlayWidgetToggle.IsEnabled))
        {
            NotifyAddedWidgets();
        }
    }

    private void NotifyAddedWidgets()
    {
        OnPropertyChanged(nameof(AddedWidgets));
        OnPropertyChanged(nameof(HasAvailableWidgets));
    }

    /// <summary>Scale percentage per type for this monitor (50–200 range).</summary>
    private decimal _widgetScalePercent;
    /// <summary>Callback to propagate scale changes to the renderer.</summary>
    private readonly Action<float> _onWidgetScaleChanged = null!;

    public decimal WidgetScalePercent
    {
        get => _widgetScalePercent;
        set
        {
            // Out-of-range input is clamped before it is stored: 250 becomes 200 and the callback
            // receives 2.0f, while 85 passes through as 0.85f.
            var clamped = Math.Clamp(value, 50m, 200m);
            if (SetProperty(ref _widgetScalePercent, clamped))
            {
                _onWidgetScaleChanged((float)clamped / 100f);
            }
        }
    }

    /// <summary>Opacity percentage per type for this monitor (20–100 range).</summary>
    private decimal _widgetOpacityPercent;
    /// <summary>Callback to propagate opacity changes to the renderer.</summary>
    private readonly Action<float> _onWidgetOpacityChanged = null!;

    public decimal WidgetOpacityPercent
    {
        get => _widgetOpacityPercent;
        set
        {
            // Clamped to 20–100, so 10 is stored as 20 and reported as 0.2f.
            var clamped = Math.Clamp(value, 20m, 100m);
            if (SetProperty(ref _widgetOpacityPercent, clamped))
            {
                _onWidgetOpacityChanged((float)clamped / 100f);
            }
        }
    }

    /// <summary>
    /// Writes the fields through SetProperty without invoking the scale and opacity callbacks, so
    /// only bound views are notified, not the renderer.
    /// </summary>
    public void ApplyWidgetPresentation(decimal scalePercent, decimal opacityPercent, IReadOnlyList<OverlayWidgetKind> order)
    {
        SetProperty(ref _widgetScalePercent, Math.Clamp(scalePercent, 50m, 200m), nameof(WidgetScalePercent));
        SetProperty(ref _widgetOpacityPercent, Math.Clamp(opacityPercent, 20m, 100m), nameof(WidgetOpacityPercent));
        // Each position takes the first widget of the wanted kind at or after it. For example,
        // Widgets [A, B, C] with order [C, A] first moves C from 2 to 0, giving [C, A, B], and
        // then finds A already at 1. Kinds with no match are skipped.
        for (int index = 0; index < order.Count && index < Widgets.Count; index++)
        {
            int sourceIndex = -1;
            // Searching from the current index leaves widgets placed earlier alone, so a repeated
            // kind in order takes the next match.
            for (int candidate = index; candidate < Widgets.Count; candidate++)
            {
                if (Widgets[candidate].Kind == order[index])
                {
                    sourceIndex = candidate;
                    break;
                }
            }
            if (sourceIndex >= 0 && sourceIndex != index)
            {
                Widgets.Move(sourceIndex, index);
            }
        }
        // Runs after all moves so the helper sees the final order.
        ProjectionManager.UpdateWidgetMoveStates(Widgets);
    }

    /// <summary>Whether the grid is visible on this monitor.</summary>
    private bool _showGrid;
    /// <summary>Callback to propagate grid visibility changes to the renderer.</summary>
    private readonly Action<bool> _onGridVisibilityChanged = null!;

    public bool ShowGrid
    {
        get => _showGrid;
        set
        {
            // Only a real change reaches the callback; setting the current value again does
            // nothing.
            if (SetProperty(ref _showGrid, value))
            {
                _onGridVisibilityChanged(value);
            }
        }
    }

    /// <summary>
    /// 是否将场景背景合成到此显示器上。
    /// </summary>
    private bool _showSceneBackground;
    /// <summary>当 <see cref="ShowSceneBackground"/> 修改时调用的回调。</summary>
    private readonly Action<bool> _onSceneBackgroundChanged = null!;

    public bool ShowSceneBackground
    {
        get => _showSceneBackground;
        set
        {
            // Same pattern as ShowGrid: the callback runs only when the stored value changes.
            if (SetProperty(ref _showSceneBackground, value))
            {
                _onSceneBackgroundChanged(value);
            }
        }
    }

    /// <summary>
    /// Caller-supplied action run by ResetWidgetPresentationCommand; the short constructor passes a
    /// no-op.
    /// </summary>
    private readonly Action _onResetWidgetPresentation;

    public System.Windows.Input.ICommand ResetWidgetPresentationCommand { get; } = null!;

    /// <summary>是否水平镜像此投送目标。</summary>
    private bool _mirrorHorizontal;
    /// <summary>当 <see cref="MirrorHorizontal"/> 修改时调用的回调。</summary>
    private readonly Action<bool> _onMirrorChanged = null!;
    public bool MirrorHorizontal
    {
        get => _mirrorHorizontal;
        // The callback runs only when the value changes; with no callback given, it is the no-op
        // set in the constructor.
        set { if (SetProperty(ref _mirrorHorizontal, value)) _onMirrorChanged(value); }
    }

    /// <summary>是否在此显示器上显示手势与菜单。</summary>
    private bool _showGesturesAndMenus;
    /// <summary>当 <see cref="ShowGesturesAndMenus"/> 修改时调用的回调。</summary>
    private readonly Action<bool> _onGesturesChanged = null!;
    public bool ShowGesturesAndMenus
    {
        get => _showGesturesAndMenus;
        // Same change-only rule as MirrorHorizontal, with a no-op default callback.
        set { if (SetProperty(ref _showGesturesAndMenus, value)) _onGesturesChanged(value); }
    }

    /// <summary>移除此投送目标。</summary>
    public System.Windows.Input.ICommand RemoveMonitorCommand { get; }
}
