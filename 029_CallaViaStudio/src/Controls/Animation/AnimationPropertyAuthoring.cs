/*
 * Turns each direct edit on a property field inside a host control into one undoable operation
 * scope, which is committed when the gesture ends or rolled back when it is cancelled. Setting
 * Enabled creates a controller and stores it on the host. The controller watches pointer, wheel,
 * key, text, clipboard and focus events, maps each event source to its field control, and opens a
 * scope through either the timeline's auto-key path or the host's selection input. Finishing is
 * posted to the dispatcher and checked against a generation counter, so posts left over from an
 * earlier gesture do nothing. A shared weak table counts, for each scene element, how many
 * controllers are editing it; IsAuthoringElement reads this count.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Animation;

/// <summary>
/// Wraps each direct editing gesture on a property field in a single operation
/// scope that is committed or rolled back when the gesture ends.
/// </summary>
internal sealed class AnimationPropertyAuthoring : AvaloniaObject
{
    /// <summary>
    /// Toggling this creates or tears down the controller through the class handler in the static
    /// constructor.
    /// </summary>
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<AnimationPropertyAuthoring, Control, bool>("Enabled");
    /// <summary>
    /// A non-null path marks a control as a field, so Target stops on it. It is also the property
    /// path passed to auto-key.
    /// </summary>
    public static readonly AttachedProperty<string?> PathProperty =
        AvaloniaProperty.RegisterAttached<AnimationPropertyAuthoring, Control, string?>("Path");
    /// <summary>
    /// Holds the live controller so that a later change to Enabled can detach it before replacing
    /// it.
    /// </summary>
    private static readonly AttachedProperty<AnimationPropertyAuthoring?> ControllerProperty =
        AvaloniaProperty.RegisterAttached<AnimationPropertyAuthoring, Control, AnimationPropertyAuthoring?>("Controller");
    /// <summary>
    /// Weak keys keep entries from holding scene elements alive. The count allows two controllers
    /// to edit one element at once. Every access is made under ActiveElementsGate.
    /// </summary>
    private static readonly ConditionalWeakTable<Domain.Elements.SceneElement, AuthoringOwners> ActiveElements = new();
    private static readonly object ActiveElementsGate = new();
    private sealed class AuthoringOwners { public int Count; }

    /// <summary>
    /// True only while at least one controller has registered the element and not yet unregistered
    /// it.
    /// </summary>
    internal static bool IsAuthoringElement(Domain.Elements.SceneElement element)
    {
        lock (ActiveElementsGate)
            return ActiveElements.TryGetValue(element, out var owners) && owners.Count > 0;
    }

    /// <summary>
    /// Adds one owner per array entry and keeps the array, so that unregistering decrements exactly
    /// the same set. A duplicate element is counted twice and is also decremented twice.
    /// </summary>
    private void RegisterAuthoringElements(Domain.Elements.SceneElement[] elements)
    {
        lock (ActiveElementsGate)
        {
            _authoringElements = elements;
            foreach (var element in elements)
                ActiveElements.GetValue(element, _ => new AuthoringOwners()).Count++;
        }
    }

    /// <summary>
    /// Decrements each stored element and removes it at zero. For example, with two owners the
    /// first call leaves 1 and the second removes the entry. Afterwards the stored array is empty,
    /// so a repeated call does nothing.
    /// </summary>
    private void UnregisterAuthoringElements()
    {
        lock (ActiveElementsGate)
        {
            foreach (var element in _authoringElements)
                if (ActiveElements.TryGetValue(element, out var owners) && --owners.Count == 0)
                    ActiveElements.Remove(element);
            _authoringElements = [];
        }
    }

    static AnimationPropertyAuthoring()
    {
        // Any existing controller is detached first so its handlers never stack. The timeline
        // lookup is deferred until a gesture starts. At that point it walks to the host's Window
        // and yields null if there is no window or the data context is not a MainViewModel.
        EnabledProperty.Changed.AddClassHandler<Control>((host, _) =>
        {
            host.GetValue(ControllerProperty)?.Detach();
            host.SetValue(ControllerProperty, GetEnabled(host)
                ? new AnimationPropertyAuthoring(host, () => (host.FindAncestorOfType<Avalonia.Controls.Window>(false)?.DataContext as MainViewModel)?.AnimationTimelineVm)
                : null);
        });
    }

    public static bool GetEnabled(Control control) => control.GetValue(EnabledProperty);
    public static void SetEnabled(Control control, bool value) => control.SetValue(EnabledProperty, value);
    public static string? GetPath(Control control) => control.GetValue(PathProperty);
    public static void SetPath(Control control, string? value) => control.SetValue(PathProperty, value);

    private readonly Control _host;
    private readonly Func<AnimationTimelineViewModel?> _resolveTimeline;
    /// <summary>
    /// A non-null scope means a gesture is in progress.
    /// </summary>
    private ISceneOperationScope? _scope;
    private Control? _active;
    private FlyoutBase? _activeFlyout;
    private Control? _flyoutContent;
    private IUndoRedoManager? _history;
    /// <summary>
    /// Incremented by every Begin that opens a scope and by every Finish, so a posted finish can
    /// tell whether its gesture is still current.
    /// </summary>
    private long _generation;
    private Domain.Elements.SceneElement[] _authoringElements = [];

    internal AnimationPropertyAuthoring(Control host, Func<AnimationTimelineViewModel?> resolveTimeline)
    {
        _host = host;
        _resolveTimeline = resolveTimeline;
        // Passing handledEventsToo as true lets these run even when the field marks the event
        // handled. Start events tunnel so the scope opens before the control applies the change,
        // and end events bubble so the scope closes after it.
        host.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
        host.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, true);
        // Registered twice: the tunnel pass begins before the NumericUpDown spins, and the bubble
        // pass queues the finish after it.
        host.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelStarting, RoutingStrategies.Tunnel, true);
        host.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelCompleted, RoutingStrategies.Bubble, true);
        host.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, true);
        host.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Bubble, true);
        host.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, true);
        host.AddHandler(TextBox.PastingFromClipboardEvent, OnClipboardEdit, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        host.AddHandler(TextBox.CuttingToClipboardEvent, OnClipboardEdit, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        host.AddHandler(InputElement.LostFocusEvent, OnLostFocus, RoutingStrategies.Bubble, true);
        host.DataContextChanged += OnContextChanged;
        host.DetachedFromVisualTree += OnDetached;
        if (host is Properties.IElementPropertyAuthoringHost hostContext)
            hostContext.AuthoringContextInvalidated += OnAuthoringContextInvalidated;
    }

    /// <summary>
    /// Walks up from the event source to the first control that has a Path or that the host's
    /// selection input reports as a field. The walk stops at the host, and returns null when
    /// nothing matches.
    /// </summary>
    private Control? Target(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Control control &&
                (GetPath(control) is not null ||
                 (_host is Properties.ISelectionPropertyInputHost input && input.IsFieldControl(control))))
                return control;
            if (ReferenceEquals(visual, _host))
                break;
        }
        return null;
    }

    private void Begin(Control? control)
    {
        // Repeated input on the same control keeps one scope, so typing several characters in a
        // field becomes one operation.
        if (ReferenceEquals(control, _active) && control is not null)
            return;
        // A different control, or none, first commits the previous gesture.
        Finish(false);
        if (control is null)
            return;
        var vm = _resolveTimeline();
        if (vm is { AutoKeyEnabled: true, Scene: { } scene } && GetPath(control) is { } path)
        {
            var context = _host.DataContext;
            // The owning element is the scene element that is the host's data context, or whose
            // Properties object is.
            var ownerElement = scene.Elements.FirstOrDefault(candidate => ReferenceEquals(candidate, context) || ReferenceEquals(candidate.Properties, context));
            // Hosts with their own authoring logic choose the elements. Otherwise only the owner
            // counts, and only if it is unlocked and the path is animatable for its type.
            var elements = _host is Properties.IElementPropertyAuthoringHost authoringHost
                ? authoringHost.GetAuthoringElements(scene, path)
                : ownerElement is { IsLocked: false } && Domain.Animations.AnimatableProperties.Find(ownerElement.Type, path) is not null
                    ? [ownerElement]
                    : [];
            // A plain host with no eligible element opens no scope. An authoring host still calls
            // BeginAutoKeyOperation with the empty set.
            if (elements.Length == 0 && _host is not Properties.IElementPropertyAuthoringHost)
                return;
            _scope = vm.BeginAutoKeyOperation(scene, elements, path);
            if (_scope is not null)
            {
                // Elements are registered only when a scope was actually returned.
                RegisterAuthoringElements(elements);
                (_host as Properties.IElementPropertyAuthoringHost)?.SetAuthoringElements(elements, path);
            }
            _history = vm.AuthoringHistory;
        }
        else if (_host is Properties.ISelectionPropertyInputHost selection)
        {
            _scope = selection.BeginPropertyInput(control);
            _history = selection.InputHistory;
        }
        if (_scope is null)
            return;
        // Any other undo/redo command that starts mid-gesture rolls the open scope back.
        if (_history is not null)
            _history.CommandStarting += OnCommandStarting;
        _active = control;
        _generation++;
        if (control is ComboBox combo)
            combo.DropDownClosed += OnDropDownClosed;
        if (control is ColorPicker picker)
        {
            // Uses the first button inside the picker that carries a flyout. Closing that flyout
            // ends the gesture, and Escape inside its content cancels it.
            _activeFlyout = picker.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Select(button => button.Flyout).FirstOrDefault(flyout => flyout is not null);
            if (_activeFlyout is not null)
                _activeFlyout.Closed += OnDropDownClosed;
            _flyoutContent = (_activeFlyout as Flyout)?.Content as Control;
            _flyoutContent?.AddHandler(InputElement.KeyDownEvent, OnFlyoutKeyDown, RoutingStrategies.Tunnel, true);
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        var target = Target(args.Source);
        var properties = args.GetCurrentPoint(_host).Properties;
        // A right press starts a gesture only when it would reset an enabled slider to a finite
        // default value. A left press always does, and other buttons never do.
        var resetSlider = properties.PointerUpdateKind == Avalonia.Input.PointerUpdateKind.RightButtonPressed &&
                          target is Avalonia.Controls.Slider slider &&
                          target.IsEffectivelyEnabled &&
                          Helpers.SliderReset.GetDefaultValue(slider) is { } defaultValue &&
                          double.IsFinite(defaultValue);
        if (properties.IsLeftButtonPressed || resetSlider)
            Begin(target);
    }

    private NumericUpDown? WheelTarget(PointerWheelEventArgs args)
    {
        // Only a spinnable, editable, enabled NumericUpDown whose inner TextBox has focus
        // qualifies, and only for a non-zero vertical delta. Wheeling over an unfocused field
        // therefore opens no scope.
        if (args.Delta.Y == 0 || Target(args.Source) is not NumericUpDown { AllowSpin: true, IsReadOnly: false } numeric || !numeric.IsEffectivelyEnabled ||
            !numeric.GetVisualDescendants().OfType<TextBox>().Any(text => text.IsFocused))
            return null;
        return numeric;
    }

    private void OnPointerWheelStarting(object? sender, PointerWheelEventArgs args)
    {
        if (WheelTarget(args) is { } numeric)
            Begin(numeric);
    }

    private void OnPointerWheelCompleted(object? sender, PointerWheelEventArgs args)
    {
        // Queues a commit only if the wheel spun the control that is still active.
        if (WheelTarget(args) is { } numeric && ReferenceEquals(numeric, _active))
            QueueFinish();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        // Releases are ignored while a flyout or drop-down is open or a text box is active. Those
        // gestures end on close, Enter or focus loss instead.
        if (_activeFlyout?.IsOpen == true)
            return;
        if (_active is ComboBox { IsDropDownOpen: true } || _active is TextBox)
            return;
        QueueFinish();
    }

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        // Escape cancels the gesture, rolling back what it changed.
        if (args.Key is Key.Escape)
        {
            Finish(cancel: true);
            return;
        }
        // Bare Tab, Shift and Ctrl presses do not open a scope.
        if (args.Key is Key.Tab or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl)
            return;
        // Of the Ctrl chords, only the editing ones (Back, Delete, V, X) start a gesture.
        if (args.KeyModifiers.HasFlag(KeyModifiers.Control) && args.Key is not (Key.Back or Key.Delete or Key.V or Key.X))
            return;
        Begin(Target(args.Source));
    }

    private void OnTextInput(object? sender, TextInputEventArgs args) =>
        Begin(Target(args.Source));

    private void OnClipboardEdit(object? sender, RoutedEventArgs args) =>
        Begin(Target(args.Source));

    private void OnCommandStarting(object? sender, CommandExecutedEventArgs args) =>
        Finish(cancel: true);

    private void OnKeyUp(object? sender, KeyEventArgs args)
    {
        if (_activeFlyout?.IsOpen == true)
            return;
        if (_active is ComboBox { IsDropDownOpen: true })
            return;
        // Text and numeric fields commit only on Enter. Other fields commit on any key release,
        // such as an arrow key on a slider.
        if ((_active is TextBox or NumericUpDown) && args.Key is not Key.Enter)
            return;
        QueueFinish();
    }

    private void OnDropDownClosed(object? sender, EventArgs args) => QueueFinish();

    private void OnFlyoutKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key is Key.Escape)
            Finish(cancel: true);
    }

    private void OnLostFocus(object? sender, RoutedEventArgs args)
    {
        if (_activeFlyout?.IsOpen == true)
            return;
        if (_active is ComboBox { IsDropDownOpen: true })
            return;
        if (_scope is null)
            return;
        // The check is deferred because focus may simply move between parts of the active control.
        // It commits only if the generation is unchanged, no popup is open, and keyboard focus has
        // left the control.
        var generation = _generation;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (generation != _generation || _activeFlyout?.IsOpen == true || (_active as ComboBox)?.IsDropDownOpen == true)
                return;
            if (_active?.IsKeyboardFocusWithin == true)
                return;
            Finish(cancel: false);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void QueueFinish()
    {
        if (_scope is null)
            return;
        var generation = _generation;
        // Background priority lets the control apply its value before the commit. For example, if
        // the post captures generation 4 and Escape then runs Finish, making it 5, the post does
        // nothing.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (generation == _generation)
                Finish(cancel: false);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void Finish(bool cancel)
    {
        // All state is cleared before the scope is touched, so a reentrant call, for example from
        // CommandStarting during rollback, finds no scope.
        var scope = _scope;
        _scope = null;
        if (_history is not null)
            _history.CommandStarting -= OnCommandStarting;
        _history = null;
        if (_active is ComboBox combo)
            combo.DropDownClosed -= OnDropDownClosed;
        if (_activeFlyout is not null)
            _activeFlyout.Closed -= OnDropDownClosed;
        _flyoutContent?.RemoveHandler(InputElement.KeyDownEvent, OnFlyoutKeyDown);
        _activeFlyout = null;
        _flyoutContent = null;
        _active = null;
        // Invalidates any finish still waiting in the dispatcher.
        _generation++;
        if (scope is null)
            return;
        // Rollback runs only on cancel, while dispose always runs. The nested finally blocks still
        // release element ownership and clear the host's authoring elements if rollback or dispose
        // throws.
        try
        {
            if (cancel)
                scope.Rollback();
        }
        finally
        {
            try { scope.Dispose(); }
            finally
            {
                UnregisterAuthoringElements();
                (_host as Properties.IElementPropertyAuthoringHost)?.SetAuthoringElements(null, null);
            }
        }
    }

    /// <summary>
    /// A new data context makes the open scope refer to stale elements, so it is cancelled.
    /// </summary>
    private void OnContextChanged(object? sender, EventArgs args) => Finish(cancel: true);

    private void OnAuthoringContextInvalidated() => Finish(cancel: true);

    /// <summary>
    /// Leaving the visual tree cancels the gesture, because no end event will arrive afterwards.
    /// </summary>
    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args) => Finish(cancel: true);

    /// <summary>
    /// Cancels any open gesture, then removes every handler the constructor added.
    /// </summary>
    private void Detach()
    {
        Finish(cancel: true);
        _host.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _host.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        _host.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelStarting);
        _host.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelCompleted);
        _host.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _host.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
        _host.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        _host.RemoveHandler(TextBox.PastingFromClipboardEvent, OnClipboardEdit);
        _host.RemoveHandler(TextBox.CuttingToClipboardEvent, OnClipboardEdit);
        _host.RemoveHandler(InputElement.LostFocusEvent, OnLostFocus);
        _host.DataContextChanged -= OnContextChanged;
        _host.DetachedFromVisualTree -= OnDetached;
        if (_host is Properties.IElementPropertyAuthoringHost hostContext)
            hostContext.AuthoringContextInvalidated -= OnAuthoringContextInvalidated;
    }
}
