/*
 * Shows and edits the shared properties of the current selection, or of the element in DataContext
 * when nothing is selected. Changes to the selection, data context, project or scene all go
 * through OnSelectionChanged, which notifies authoring listeners, closes any pending history
 * record, rebuilds event subscriptions and resyncs the controls. Control handlers lead into Apply,
 * SetLayerState or methods that build undo commands. The _syncing flag stops control updates made
 * by SyncAllUi from writing back to elements, and _applying stops the panel's own writes from
 * triggering a resync in the middle of a write. Edits that need several commands run as one
 * composite command that rolls back on failure.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>Единая панель свойств выделенных элементов. Показывает несколько элементов только как общие значения.</summary>
public partial class CommonElementPropertiesPanel : UserControl, IElementPropertyAuthoringHost
{
    public static readonly StyledProperty<IReadOnlyList<SceneElement>?> SelectedElementsProperty =
        AvaloniaProperty.Register<CommonElementPropertiesPanel, IReadOnlyList<SceneElement>?>(
            nameof(SelectedElements));
    public static readonly StyledProperty<CallaVia.Studio.ViewModels.Project.ProjectViewModel?> ProjectContextProperty =
        AvaloniaProperty.Register<CommonElementPropertiesPanel, CallaVia.Studio.ViewModels.Project.ProjectViewModel?>(
            nameof(ProjectContext));
    /// <summary>
    /// Read by Pvm only when ProjectContext is unset, and the accessor may return null. The
    /// constructor rejects a null accessor.
    /// </summary>
    private readonly Func<ProjectViewModel?> _projectViewModelAccessor;
    /// <summary>
    /// Holds the exact instances that carry an ElementChanged handler, so Unsubscribe can detach
    /// from them after the selection has moved to other elements.
    /// </summary>
    private readonly List<SceneElement> _subscribedElements = [];

    /// <summary>
    /// Gates subscriptions, SyncAllUi and Apply. While detached, the panel neither listens nor
    /// writes.
    /// </summary>
    private bool _isAttached;
    /// <summary>
    /// Set while SyncAllUi assigns control values. The change handlers that those assignments raise
    /// reach Apply or SetLayerState, and both return early while this is set.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set while the panel writes to elements, so OnElementChanged and OnPinnedElementsChanged skip
    /// the resync until the writes are done.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked, so that element changes arriving off the UI thread post
    /// at most one refresh at a time.
    /// </summary>
    private int _refreshQueued;
    private ProjectViewModel? _subscribedViewModel;
    private CallaVia.Studio.Domain.Project.Project? _subscribedProject;
    private Scene? _subscribedScene;
    /// <summary>
    /// The recorder left unflushed by a continuous control. FlushPending is the only place that
    /// closes it from the panel's side.
    /// </summary>
    private IHistoryRecorder? _pendingRecorder;
    /// <summary>
    /// The first element written by the pending edit. A later write whose first target is a
    /// different element closes the pending record before writing.
    /// </summary>
    private SceneElement? _pendingAnchor;
    /// <summary>
    /// Paired with AuthoringElements. GetDisplayedTargets shows the authored elements only for this
    /// path.
    /// </summary>
    private string? _authoringPropertyPath;
    public ProjectViewModel? ProjectContext
    {
        get => GetValue(ProjectContextProperty);
        set => SetValue(ProjectContextProperty, value);
    }
    /// <summary>
    /// Raised before a pending flush and before command execution, so a listening authoring host
    /// can close its scope while the old targets are still current.
    /// </summary>
    internal event Action? AuthoringContextInvalidated;
    event Action? IElementPropertyAuthoringHost.AuthoringContextInvalidated
    {
        add => AuthoringContextInvalidated += value;
        remove => AuthoringContextInvalidated -= value;
    }
    SceneElement[] IElementPropertyAuthoringHost.GetAuthoringElements(Scene scene, string path) =>
        GetAuthoringElements(scene, path);
    void IElementPropertyAuthoringHost.SetAuthoringElements(IReadOnlyList<SceneElement> elements, string? path) =>
        SetAuthoringElements(elements, path);
    /// <summary>
    /// When set, Apply writes to these elements instead of the selection and leaves history to the
    /// authoring scope.
    /// </summary>
    internal IReadOnlyList<SceneElement>? AuthoringElements { get; private set; }

    /// <summary>
    /// A change to either styled property reruns the full selection change path.
    /// </summary>
    static CommonElementPropertiesPanel()
    {
        SelectedElementsProperty.Changed.AddClassHandler<CommonElementPropertiesPanel>(static (panel, _) => panel.OnSelectionChanged());
        ProjectContextProperty.Changed.AddClassHandler<CommonElementPropertiesPanel>(static (panel, _) => panel.OnSelectionChanged());
    }

    public IReadOnlyList<SceneElement>? SelectedElements
    {
        get => GetValue(SelectedElementsProperty);
        set => SetValue(SelectedElementsProperty, value);
    }

    /// <summary>
    /// The default constructor looks up the project view model in the application services each
    /// time Pvm is read.
    /// </summary>
    public CommonElementPropertiesPanel()
        : this(ResolveApplicationProjectViewModel)
    {
    }

    internal CommonElementPropertiesPanel(Func<ProjectViewModel?> projectViewModelAccessor)
    {
        _projectViewModelAccessor = projectViewModelAccessor
            ?? throw new ArgumentNullException(nameof(projectViewModelAccessor));
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        // handledEventsToo lets the panel still see pointer releases and key presses after an
        // inner control has marked them handled. These handlers then re-apply the final slider
        // value.
        AddHandler(PointerReleasedEvent, OnExplicitSliderApply, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(KeyUpEvent, OnExplicitSliderKeyApply, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private SceneElement? Element => DataContext as SceneElement;

    /// <summary>
    /// An explicit ProjectContext takes precedence over the accessor.
    /// </summary>
    private ProjectViewModel? Pvm => ProjectContext ?? _projectViewModelAccessor();

    private static ProjectViewModel? ResolveApplicationProjectViewModel() =>
        App.Services?.GetService<ProjectViewModel>();

    /// <summary>
    /// Keeps the unlocked targets that belong to the given scene and have an animatable property at
    /// the path. For example, three targets with one locked and one from another scene give one
    /// element.
    /// </summary>
    internal SceneElement[] GetAuthoringElements(Scene scene, string path)
    {
        return GetTargets().Where(element =>
            !element.IsLocked && scene.Elements.Contains(element)
            && AnimatableProperties.Find(element.Type, path) is not null).ToArray();
    }

    /// <summary>
    /// Passing null elements ends authoring mode, and Apply goes back to the selection and history
    /// recording.
    /// </summary>
    internal void SetAuthoringElements(IReadOnlyList<SceneElement>? elements, string? propertyPath)
    {
        AuthoringElements = elements;
        _authoringPropertyPath = propertyPath;
        SyncAllUi();
    }

    /// <summary>
    /// The order matters: listeners and the pending record are closed against the old targets
    /// before Resubscribe switches to the new ones.
    /// </summary>
    private void OnSelectionChanged()
    {
        // Перед сменой выделения отложенная запись панели сливается.
        AuthoringContextInvalidated?.Invoke();
        FlushPending();
        Resubscribe();
        SyncAllUi();
    }

    private void OnDataContextChanged(object? sender, EventArgs args)
    {
        OnSelectionChanged();
    }

    /// <summary>
    /// Subscriptions are made only while attached, so attaching has to rebuild them and refresh the
    /// stale controls.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs args)
    {
        _isAttached = true;
        Resubscribe();
        SyncAllUi();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs args)
    {
        // Уход панели сливает отложенную запись до потери ссылки на неё.
        AuthoringContextInvalidated?.Invoke();
        FlushPending();
        // Clearing the flag before Unsubscribe means that refreshes posted later see the panel as
        // detached and do nothing.
        _isAttached = false;
        Unsubscribe();
    }

    /// <summary>
    /// Starts by unsubscribing everything, so repeated calls never stack handlers. When detached,
    /// it leaves nothing subscribed. Only the project's scene at this moment is watched, and
    /// navigation reruns the selection path to move to the new scene.
    /// </summary>
    private void Resubscribe()
    {
        Unsubscribe();
        if (!_isAttached)
            return;
        _subscribedViewModel = Pvm;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged += OnProjectContextChanged;
            _subscribedProject = _subscribedViewModel.Project;
            _subscribedProject.PinnedElementsChanged += OnPinnedElementsChanged;
            _subscribedProject.SceneNavigated += OnSceneNavigated;
            _subscribedScene = _subscribedProject.CurrentScene;
            if (_subscribedScene is not null)
                _subscribedScene.ElementsChanged += OnPinnedElementsChanged;
        }
        // Element handlers are attached even when no view model is available.
        foreach (var element in GetTargets())
        {
            _subscribedElements.Add(element);
            element.ElementChanged += OnElementChanged;
        }
    }

    /// <summary>
    /// Each field is nulled after detaching, so a second call is a no-op.
    /// </summary>
    private void Unsubscribe()
    {
        foreach (var element in _subscribedElements)
            element.ElementChanged -= OnElementChanged;
        _subscribedElements.Clear();
        if (_subscribedProject is not null)
        {
            _subscribedProject.PinnedElementsChanged -= OnPinnedElementsChanged;
            _subscribedProject.SceneNavigated -= OnSceneNavigated;
            _subscribedProject = null;
        }
        if (_subscribedScene is not null)
        {
            _subscribedScene.ElementsChanged -= OnPinnedElementsChanged;
            _subscribedScene = null;
        }
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnProjectContextChanged;
            _subscribedViewModel = null;
        }
    }

    private void OnProjectContextChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only replacing the project or switching the active document counts as a context change.
        // Other view-model property changes are ignored.
        if (args.PropertyName is nameof(ProjectViewModel.Project) or nameof(ProjectViewModel.ActiveDocument))
            OnSelectionChanged();
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent args)
    {
        OnSelectionChanged();
    }

    private void OnElementChanged(SceneElement element, string property)
    {
        // Changes made by this panel's own Apply are skipped. Apply resyncs the controls itself
        // once its writes are done, so a mid-write resync would feed values back into them.
        if (!_applying && property is nameof(SceneElement.Opacity) or nameof(SceneElement.GroupId)
            or nameof(SceneElement.Rotation) or nameof(SceneElement.IsLocked) or nameof(SceneElement.IsVisible)
            or nameof(SceneElement.LayerHint) or nameof(SceneElement.IsIncludedInCapture) or nameof(SceneElement.ShowInteractiveControls)
            or nameof(SceneElement.AudioVolume) or nameof(SceneElement.MediaSource) or nameof(SceneElement.AudioMuted)
            or "Batch")
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                // A GroupId or "Batch" change also rebuilds subscriptions before the resync. A
                // plain value change only resyncs.
                if (property is nameof(SceneElement.GroupId) or "Batch") Resubscribe();
                SyncAllUi();
            }
            else if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // The flag is reset before the refresh runs, so a change that arrives during
                    // the refresh queues another one.
                    Interlocked.Exchange(ref _refreshQueued, 0);
                    // The panel may have detached between posting and running.
                    if (_isAttached)
                    {
                        Resubscribe();
                        SyncAllUi();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Handles both pinned-element changes and the current scene's ElementsChanged. Unlike
    /// OnElementChanged, every off-thread event posts its own refresh.
    /// </summary>
    private void OnPinnedElementsChanged(object? sender, SceneElementChangedEventArgs args)
    {
        if (!_applying)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                Resubscribe();
                SyncAllUi();
            }
            else
            {
                Dispatcher.UIThread.Post(() => { if (_isAttached) { Resubscribe(); SyncAllUi(); } });
            }
        }
    }

    /// <summary>
    /// Audio controls apply only to elements whose media source reports the Audio capability flag.
    /// </summary>
    private static bool SupportsAudio(SceneElement element) =>
        element.MediaSource is IMediaSource source && source.Capabilities.HasFlag(MediaCapabilities.Audio);

    private static bool SupportsInteractiveControls(SceneElement element) =>
        element.Type is ElementType.YouTube or ElementType.Vimeo or ElementType.YouTubeLive or ElementType.Html;

    /// <summary>Возвращает значение только тогда, когда все цели совпадают; иначе панель показывает состояние неопределённости.</summary>
    private static T? CommonValue<T>(SceneElement[] elements, Func<SceneElement, T> read) where T : struct =>
        elements.Length > 0 && elements.All(element => EqualityComparer<T>.Default.Equals(read(element), read(elements[0])))
            ? read(elements[0])
            : null;

    private void SyncAllUi()
    {
        // The _syncing check also makes SyncAllUi non-reentrant when a control change handler
        // leads back into it.
        if (!_isAttached || _syncing)
            return;
        _syncing = true;
        try
        {
            var targets = GetTargets();
            // With no targets, the whole panel is disabled.
            IsEnabled = targets.Length > 0;
            // Значения сначала сводятся к общему, и только потом UI берёт первый элемент.
            var opacityTargets = GetDisplayedTargets(targets, nameof(SceneElement.Opacity));
            var commonOpacity = CommonValue(opacityTargets, element => element.Opacity);
            // Formats as a percentage with no decimals, so 0.5 shows as about 50 % depending on
            // culture. Mixed values show a dash while the slider still sits at the first element's
            // value.
            OpacityValueLabel.Content = commonOpacity.HasValue ? $"{commonOpacity.Value:P0}" : "—";
            OpacitySlider.Value = opacityTargets.FirstOrDefault()?.Opacity ?? 1;

            // Authoring is matched on the "RotationOffset" path, but the control reads Rotation.
            // Locked elements are dropped because rotation writes skip them. For example, if both
            // selected elements are locked, every rotation control is disabled.
            var rotationTargets = GetDisplayedTargets(targets, "RotationOffset")
                .Where(element => !element.IsLocked).ToArray();
            var commonRotation = CommonValue(rotationTargets, element => element.Rotation);
            // The numeric box is cleared when the unlocked elements' rotations differ.
            RotationNumeric.Value = commonRotation is { } rotation ? (decimal)rotation : null;
            RotationNumeric.IsEnabled = RotationSlider.IsEnabled = RotationResetBtn.IsEnabled =
                rotationTargets.Length > 0;
            RotationSlider.Value = rotationTargets.FirstOrDefault()?.Rotation ?? 0;
            EditorVisibilityToggle.IsChecked =
                CommonValue(GetDisplayedTargets(targets, nameof(SceneElement.IsVisible)), element => element.IsVisible);
            CaptureVisibilityToggle.IsChecked = CommonValue(targets, element => element.IsIncludedInCapture);
            LockToggle.IsChecked = CommonValue(targets, element => element.IsLocked);
            // The layer hint doubles as the combo index. Mixed hints give -1, which clears the
            // selection, and OnLayerChanged ignores -1.
            LayerCombo.SelectedIndex = CommonValue(targets, element => element.LayerHint) ?? -1;

            var audioTargets = targets.Where(SupportsAudio).ToArray();
            AudioSection.IsVisible = audioTargets.Length > 0;
            var commonVolume = CommonValue(audioTargets, element => element.AudioVolume);
            AudioVolumeValueLabel.Content = commonVolume.HasValue ? $"{commonVolume.Value:P0}" : "—";
            AudioVolumeSlider.Value = audioTargets.FirstOrDefault()?.AudioVolume ?? 1;
            AudioMutedToggle.IsChecked = CommonValue(audioTargets, element => element.AudioMuted);

            var interactiveTargets = targets.Where(SupportsInteractiveControls).ToArray();
            InteractiveControlsSection.IsVisible = interactiveTargets.Length > 0;
            InteractiveControlsToggle.IsChecked = CommonValue(interactiveTargets, element => element.ShowInteractiveControls);
            // The group section shows when at least one target belongs to a group.
            GroupSection.IsVisible = targets.Any(element => element.GroupId is not null);

            var pinned = Pvm?.Project.PinnedElements;
            // A mixed selection shows both the pin and unpin buttons. Without a view model, pinned
            // is null, so the pin buttons show and unpin is hidden.
            PinButtons.IsVisible = targets.Any(element => pinned?.Contains(element) != true);
            UnpinButton.IsVisible = targets.Any(element => pinned?.Contains(element) == true);
            FiltersBtn.IsEnabled = targets.Length == 1;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// The selected elements, or the element the panel is bound to when nothing is selected.
    /// </summary>
    private SceneElement[] GetTargets() =>
        SelectedElements is { Count: > 0 } selected ? selected.Distinct().ToArray()
        : Element is { } element ? [element]
        : [];

    /// <summary>
    /// While a property path is being authored, that path shows the authored elements.
    /// </summary>
    private SceneElement[] GetDisplayedTargets(SceneElement[] targets, string propertyPath) =>
        AuthoringElements is { } authoring && _authoringPropertyPath == propertyPath ? authoring.ToArray() : targets;

    /// <summary>
    /// Writes the value to every target that passes the filter and differs from it. The project's
    /// history recorder records the writes: continuous controls (sliders, marked rightClickReset)
    /// leave the record pending so a drag stays one entry; other edits flush at once. A write
    /// without mergeWithPending, or on other elements, first closes the pending record.
    /// </summary>
    private void Apply<T>(
        T value,
        Func<SceneElement, T> read,
        Action<SceneElement, T> write,
        Func<SceneElement, bool>? filter = null,
        bool mergeWithPending = true,
        bool rightClickReset = false)
    {
        // Returning while _syncing is what keeps SyncAllUi's control assignments from writing to
        // elements.
        if (!_isAttached || _syncing)
            return;
        // Authored elements replace the selection. The filter then applies, and elements already
        // holding the value are dropped. For example, with opacities 0.5 and 0.8, setting 0.8
        // writes only the first. If nothing differs, the method returns before touching the
        // pending record.
        var targets = (AuthoringElements?.ToArray() ?? GetTargets())
            .Where(element => filter?.Invoke(element) ?? true)
            .Where(element => !EqualityComparer<T>.Default.Equals(read(element), value))
            .ToArray();
        if (targets.Length == 0)
            return;
        // Example: the user drags opacity on A and B, which sets A as the anchor. A rotation drag
        // with A locked has B as its first target, so the opacity record is flushed first.
        if (!mergeWithPending || !ReferenceEquals(_pendingAnchor, targets[0]))
            FlushPending();
        // The finally block resyncs once, even if a write throws, because the per-element resyncs
        // were suppressed.
        _applying = true;
        try
        {
            foreach (var element in targets)
                write(element, value);
        }
        finally
        {
            _applying = false;
            SyncAllUi();
        }
        // Authored writes belong to the open auto-key scope, not to the panel's history record.
        if (AuthoringElements is not null || Pvm?.HistoryRecorder is not { } recorder)
            return;
        if (rightClickReset)
        {
            // Only the recorder and the first written element are kept. The next merging write to
            // the same anchor continues this record.
            _pendingRecorder = recorder;
            _pendingAnchor = targets[0];
        }
        else
        {
            recorder.Flush();
        }
    }

    /// <summary>Сливает отложенную запись истории и обнуляет ссылку на неё.</summary>
    private void FlushPending()
    {
        // The fields are cleared before Flush, so if Flush throws, the panel no longer holds the
        // record.
        var recorder = _pendingRecorder;
        _pendingRecorder = null;
        _pendingAnchor = null;
        recorder?.Flush();
    }

    private void OnOpacityChanged(object? sender, RangeBaseValueChangedEventArgs args)
    {
        // Fires on every value step during a drag. Each step merges into the same pending record.
        ApplyOpacity((float)args.NewValue);
    }

    private void ApplyOpacity(float value)
    {
        Apply(value, element => element.Opacity, (element, opacity) => element.Opacity = opacity,
            rightClickReset: true);
    }

    private void OnRotationChanged(object? sender, RangeBaseValueChangedEventArgs args)
    {
        ApplyRotation((float)args.NewValue);
    }

    private void ApplyRotation(float value)
    {
        Apply(value, element => element.Rotation, (element, rotation) => element.Rotation = rotation,
            element => !element.IsLocked, rightClickReset: true);
    }

    private void OnRotationNumericChanged(object? sender, NumericUpDownValueChangedEventArgs args)
    {
        if (args.NewValue is { } rotation)
            Apply((float)rotation, element => element.Rotation, (element, value) => element.Rotation = value,
                element => !element.IsLocked, rightClickReset: true);
    }

    private void OnRotationReset(object? sender, RoutedEventArgs args)
    {
        // The int literal is inferred as float from the accessors. With mergeWithPending false, a
        // reset closes any drag record and starts its own pending record.
        Apply(0, element => element.Rotation, (element, value) => element.Rotation = value,
            element => !element.IsLocked, false, true);
    }

    private void OnAudioVolumeChanged(object? sender, RangeBaseValueChangedEventArgs args)
    {
        ApplyAudioVolume((float)args.NewValue);
    }

    private void ApplyAudioVolume(float value)
    {
        Apply(value, element => element.AudioVolume, (element, volume) => element.AudioVolume = volume,
            SupportsAudio, rightClickReset: true);
    }

    private void OnCaptureVisibilityChanged(object? sender, RoutedEventArgs args)
    {
        // An indeterminate (null) toggle state writes nothing.
        if (_isAttached && CaptureVisibilityToggle.IsChecked is { } include)
            Apply(include, element => element.IsIncludedInCapture,
                (element, included) => element.IsIncludedInCapture = included);
    }

    private void OnInteractiveControlsChanged(object? sender, RoutedEventArgs args)
    {
        if (_isAttached && InteractiveControlsToggle.IsChecked is { } show)
        {
            Apply(show, element => element.ShowInteractiveControls,
                (element, value) => element.ShowInteractiveControls = value, SupportsInteractiveControls);
        }
    }

    private void OnAudioMutedChanged(object? sender, RoutedEventArgs args)
    {
        if (_isAttached && AudioMutedToggle.IsChecked is { } muted)
            Apply(muted, element => element.AudioMuted,
                (element, value) => element.AudioMuted = value, SupportsAudio);
    }

    private void OnLayerChanged(object? sender, SelectionChangedEventArgs args)
    {
        // -1 comes from SyncAllUi showing mixed layers and must not be written as a layer.
        if (_isAttached && LayerCombo.SelectedIndex >= 0)
            Apply(LayerCombo.SelectedIndex, element => element.LayerHint,
                (element, value) => element.LayerHint = value);
    }

    private void OnVisibilityChanged(object? sender, RoutedEventArgs args)
    {
        if (_isAttached && EditorVisibilityToggle.IsChecked is { } visible)
            SetLayerState(visible: visible);
    }

    private void OnLockToggleChanged(object? sender, RoutedEventArgs args)
    {
        if (_isAttached && LockToggle.IsChecked is { } locked)
            SetLayerState(locked: locked);
    }

    /// <summary>Задаёт видимость или блокировку выделенных элементов одной записью истории.</summary>
    private void SetLayerState(bool? visible = null, bool? locked = null)
    {
        // Also returns during the panel's own writes, since those can fire the toggle handlers
        // indirectly through a resync.
        if (_syncing || _applying)
            return;
        // During authoring, visibility goes through Apply so it lands in the auto-key scope. Lock
        // is not authored and takes the path below.
        if (visible is { } shown && AuthoringElements is not null)
        {
            Apply(shown, element => element.IsVisible, (element, value) => element.IsVisible = value);
            return;
        }
        var targets = GetTargets();
        var pvm = Pvm;
        // With a view model and targets, one undoable operation covers both visible and locked.
        // Otherwise the values are written directly, with visible taking precedence when both are
        // given.
        if (pvm is not null && targets.Length > 0)
        {
            // Новая запись истории: предыдущая отложенная запись сливается.
            FlushPending();
            pvm.UndoableOps.SetElementsLayerState(targets, visible, locked);
        }
        else if (visible is { } show)
            Apply(show, element => element.IsVisible, (element, value) => element.IsVisible = value);
        else if (locked is { } block)
            Apply(block, element => element.IsLocked, (element, value) => element.IsLocked = value);
        // Brings the toggles back in line with the elements even when nothing was written, for
        // example when there are no targets.
        SyncAllUi();
    }
    private Slider? FindSlider(object? source)
    {
        // Walks visual parents from the event source up to, but not including, the panel. For
        // example, a release on a slider's thumb finds the enclosing slider.
        for (var visual = source as Visual; visual is not null && visual != this; visual = visual.GetVisualParent())
            if (visual is Slider slider)
                return slider;
        return null;
    }

    private void ApplySlider(Slider? slider)
    {
        // Events from anything other than the three property sliders are ignored.
        if (slider is null)
            return;
        if (slider == OpacitySlider)
            ApplyOpacity((float)slider.Value);
        else if (slider == RotationSlider)
            ApplyRotation((float)slider.Value);
        else if (slider == AudioVolumeSlider)
            ApplyAudioVolume((float)slider.Value);
    }

    /// <summary>
    /// Re-applies the slider's final value. Apply skips elements already at that value, so after a
    /// drag this usually writes nothing and the pending record stays open.
    /// </summary>
    private void OnExplicitSliderApply(object? sender, PointerReleasedEventArgs args) =>
        ApplySlider(FindSlider(args.Source));

    private void OnExplicitSliderKeyApply(object? sender, KeyEventArgs args)
    {
        // These keys can change a slider's value, so the value is re-applied after them.
        if (args.Key is Key.Enter or Key.Space or Key.Right or Key.Left or Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
            ApplySlider(FindSlider(args.Source));
    }

    private void OnUngroup(object? sender, RoutedEventArgs args)
    {
        // Ungrouping needs a current scene and passes every target through one undoable operation.
        if (Pvm is { } pvm && pvm.Project.CurrentScene is { } scene)
        {
            // Отложенная запись сливается до разгруппировки.
            FlushPending();
            pvm.UndoableOps.UngroupElements(scene, GetTargets());
        }
    }

    private void OnOpenFilters(object? sender, RoutedEventArgs args)
    {
        // The filter editor opens only for exactly one target, and only if a launcher service is
        // registered.
        if (GetTargets() is { Length: 1 } targets && App.Services?.GetService<IFilterEditorLauncher>() is { } launcher)
            launcher.OpenFor(targets[0], Animation.Timeline.AnimationLocalization.ElementTypeDisplayName(targets[0].Type));
    }

    private void OnBringForward(object? sender, RoutedEventArgs args) => ReorderSelection(front: true);

    private void OnSendBackward(object? sender, RoutedEventArgs args) => ReorderSelection(front: false);

    private void OnPinOverlay(object? sender, RoutedEventArgs args) => PinSelected(2);

    private void OnPinBackground(object? sender, RoutedEventArgs args) => PinSelected(0);

    /// <summary>
    /// Builds one pin command per target that is not already pinned. ExecuteSelectionCommands turns
    /// them into a single history entry.
    /// </summary>
    private void PinSelected(int layerHint)
    {
        if (Pvm is not ProjectViewModel pvm)
            return;
        var commands = GetTargets().Where(element => !pvm.Project.PinnedElements.Contains(element))
            .Select(element => (IUndoRedoCommand)new PinElementCommand(pvm.Project, element, layerHint))
            .ToArray();
        ExecuteSelectionCommands(commands, "Закрепить выделенные элементы");
    }

    private void OnUnpin(object? sender, RoutedEventArgs args)
    {
        if (Pvm is not ProjectViewModel pvm || pvm.Project.CurrentScene is not { } scene)
            return;
        // Only targets that are currently pinned get an unpin command, and unpinning needs the
        // current scene.
        var commands = GetTargets().Where(pvm.Project.PinnedElements.Contains)
            .Select(element => (IUndoRedoCommand)new UnpinElementCommand(pvm.Project, scene, element))
            .ToArray();
        ExecuteSelectionCommands(commands, "Открепить выделенные элементы");
    }

    private void ReorderSelection(bool front)
    {
        if (Pvm is not ProjectViewModel pvm || pvm.Project.CurrentScene is not { } scene)
            return;
        // Scene elements and pinned elements are reordered as two separate stacks, each producing
        // at most one command.
        var targets = GetTargets().ToHashSet();
        var commands = new List<IUndoRedoCommand>();
        AddOrderCommand(scene.Elements, targets, front, commands);
        AddOrderCommand(pvm.Project.PinnedElements, targets, front, commands);
        ExecuteSelectionCommands(commands, front ? "Выделенные элементы на передний план" : "Выделенные элементы на задний план");
    }

    private static void AddOrderCommand(
        IEnumerable<SceneElement> members,
        HashSet<SceneElement> targets,
        bool front,
        ICollection<IUndoRedoCommand> commands)
    {
        // Example: members by ZIndex [A,B,C,D] with targets {B,D}. Moving to the front gives
        // [A,C,B,D], and moving to the back gives [B,D,A,C]. Relative order within each part is
        // kept.
        var ordered = members.OrderBy(element => element.ZIndex).ToArray();
        var selected = ordered.Where(targets.Contains).ToArray();
        if (selected.Length == 0)
            return;
        var unselected = ordered.Where(element => !targets.Contains(element));
        var newOrder = (front ? unselected.Concat(selected) : selected.Concat(unselected)).ToArray();
        // If nothing would move, no command is added. For example, moving {C,D} to the front in
        // [A,B,C,D] adds nothing.
        if (!ordered.SequenceEqual(newOrder))
            commands.Add(new SetElementsLayerOrderCommand(newOrder, front ? "На передний план" : "На задний план"));
    }

    private void ExecuteSelectionCommands(IReadOnlyList<IUndoRedoCommand> commands, string description)
    {
        // Returns with no invalidation or flush when there is nothing to do.
        if (commands.Count == 0)
            return;
        if (Pvm is not ProjectViewModel pvm)
        {
            // Commands that are never executed are disposed here, because nothing else takes
            // ownership of them.
            foreach (var command in commands) command.Dispose();
            return;
        }
        AuthoringContextInvalidated?.Invoke();
        FlushPending();
        // Per-element resyncs are suppressed while the commands run. Afterwards, Resubscribe runs
        // because pinning and reordering can change which elements and collections are watched.
        _applying = true;
        try
        {
            // Одна пользовательская смена остаётся одной записью истории.
            pvm.UndoRedoManager.ExecuteCommand(commands.Count == 1 ? commands[0] : new SelectionCommand(commands, description));
        }
        finally
        {
            _applying = false;
            Resubscribe();
            SyncAllUi();
        }
    }

    /// <summary>
    /// Runs several commands as one undoable step and rolls back the completed part when one of
    /// them fails.
    /// </summary>
    private sealed class SelectionCommand(IReadOnlyList<IUndoRedoCommand> commands, string description) : IUndoRedoCommand
    {
        public string Description { get; } = description;
        public DateTime Timestamp { get; } = DateTime.UtcNow;
        /// <summary>
        /// Reports the sum of the children's estimates.
        /// </summary>
        public long EstimatedRetainedBytes => commands.Sum(command => command.EstimatedRetainedBytes);
        public void Execute()
        {
            // appliedCount counts completed commands. For example, with three commands where the
            // third throws, appliedCount is 2, so commands 1 and 0 are undone in that order.
            var appliedCount = 0;
            try
            {
                while (appliedCount < commands.Count)
                {
                    commands[appliedCount].Execute();
                    appliedCount++;
                }
            }
            catch (Exception executeException)
            {
                // При ошибке уже выполненные команды откатываются.
                var rollbackExceptions = new List<Exception> { executeException };
                for (var index = appliedCount - 1; index >= 0; index--)
                {
                    try
                    {
                        commands[index].Undo();
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackExceptions.Add(rollbackException);
                    }
                }
                // Undo failures are bundled with the original error first. If there were none, the
                // original exception is rethrown with its stack intact.
                if (rollbackExceptions.Count > 1)
                    throw new AggregateException(rollbackExceptions);
                throw;
            }
        }
        public void Undo()
        {
            var undoneCount = 0;
            try
            {
                // Undoes in reverse: ^1 is the last command, then ^2, and so on.
                for (; undoneCount < commands.Count; undoneCount++)
                    commands[^(undoneCount + 1)].Undo();
            }
            catch (Exception undoException)
            {
                // При ошибке уже отменённые команды выполняются заново.
                var rollbackExceptions = new List<Exception> { undoException };
                // Re-executes only the commands already undone, in forward order. For example,
                // with three commands where the second undo throws, undoneCount is 1, so only
                // commands[2] runs again.
                for (var index = commands.Count - undoneCount; index < commands.Count; index++)
                {
                    try
                    {
                        commands[index].Execute();
                    }
                    catch (Exception rollbackException)
                    {
                        rollbackExceptions.Add(rollbackException);
                    }
                }
                if (rollbackExceptions.Count > 1)
                    throw new AggregateException(rollbackExceptions);
                throw;
            }
        }
        /// <summary>
        /// The composite never merges, so MergeWith is not reached through CanMergeWith.
        /// </summary>
        public bool CanMergeWith(IUndoRedoCommand other) => false;
        public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
        public void Dispose()
        {
            // Disposing the composite disposes every child command.
            foreach (var command in commands) command.Dispose();
        }
    }
}
