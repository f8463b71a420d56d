/*
 * Synthesizes raw Avalonia pointer, wheel, key and text input against one target control and
 * pushes it through the top-level's platform input callback, which is reached by reflection.
 * DispatchAsync parses and bounds the argument, checks that the target is visible, enabled and
 * hit-testable, builds raw event args through RuntimeApi, and then runs a wheel, pointer,
 * canceled-drag or focus-then-key/text sequence before returning an audit object. A RootState per
 * TopLevel owns a private mouse device, the keys held down and the focus this code took, and it
 * defers its release while events are being routed. Dispatch must run on the UI thread and only
 * one at a time, while Dispose may be called from any thread. Cleanup problems are collected as
 * short codes instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpAvalonia12Input : IDisposable
{
    /// <summary>
    /// Failures raised here carry a short code that is used both as the exception message and as
    /// Code, so callers can switch on a stable string.
    /// </summary>
    internal sealed class InputException : InvalidOperationException
    {
        public InputException(string code) : base(code) => Code = code;
        internal string Code { get; }
    }

    /// <summary>
    /// DispatchAsync maps each accepted inputEvent string one-to-one onto these values. Any other
    /// string is rejected as INVALID_UI_INPUT.
    /// </summary>
    private enum InputKind { Click, Drag, Wheel, KeyDown, KeyUp, Text }

    /// <summary>
    /// Sets how a drag ends. Release sends a button-up through PointerSequence. Escape and
    /// CaptureLoss go through CanceledDragSequence, which sends an Escape key pair or an explicit
    /// CancelCapture.
    /// </summary>
    private enum DragFinish { Release, Escape, CaptureLoss }

    private readonly record struct ClickArguments(
        MouseButton Button,
        RawInputModifiers Modifiers);

    private readonly record struct WheelArguments(
        double X,
        double Y,
        double DeltaX,
        double DeltaY,
        RawInputModifiers Modifiers);

    /// <summary>
    /// Coordinates are fractions of the target's bounds in [0, 1], and Steps is 1 to 32. ParseDrag
    /// enforces both ranges, and it rejects drags whose start and end are the same point.
    /// </summary>
    private readonly record struct DragArguments(
        double FromX,
        double FromY,
        double ToX,
        double ToY,
        int Steps,
        DragFinish Finish)
    {
        /// <summary>
        /// Interpolates linearly between the endpoints. Index 0 and index Steps return the exact
        /// endpoints, so rounding cannot move them. For example, from (0.2, 0.4) to (0.8, 0.4) with
        /// Steps 3, index 1 gives ratio 1/3 and the point (0.4, 0.4).
        /// </summary>
        internal Point PointAt(int index)
        {
            if (index == 0)
            {
                return new Point(FromX, FromY);
            }

            if (index == Steps)
            {
                return new Point(ToX, ToY);
            }

            double ratio = (double)index / Steps;
            return new Point(
                FromX + ((ToX - FromX) * ratio),
                FromY + ((ToY - FromY) * ratio));
        }
    }

    /// <summary>
    /// Pairs the TopLevel's input root with the platform input delegate. Send hands the raw args to
    /// Avalonia as though the platform had produced them.
    /// </summary>
    private sealed record InputRoute(IInputRoot InputRoot, Action<RawInputEventArgs> Send);

    /// <summary>
    /// Marks focus that this code placed on a control, held through a weak reference so the control
    /// is not kept alive. Ownership ends when the control loses focus or leaves the visual tree.
    /// With a recycled callback, it also ends when the control's identity changes, and the callback
    /// then runs.
    /// </summary>
    private sealed class FocusOwnership : IDisposable
    {
        private readonly Action<Control>? _recycled;
        private bool _active = true;

        internal FocusOwnership(Control target, Action<Control>? recycled = null)
        {
            _recycled = recycled;
            Target = new WeakReference<Control>(target);
            target.LostFocus += OnLostFocus;
            target.DetachedFromVisualTree += OnDetached;
            if (recycled is not null)
            {
                target.PropertyChanged += OnIdentityChanged;
            }
        }

        internal WeakReference<Control> Target { get; }
        /// <summary>
        /// False after Dispose, or once the control has been collected. Owns adds a reference check
        /// against a given control.
        /// </summary>
        internal bool IsAlive => _active && Target.TryGetTarget(out _);

        internal bool Owns(Control target) =>
            _active && Target.TryGetTarget(out Control? owned) && ReferenceEquals(owned, target);

        private void OnLostFocus(object? sender, FocusChangedEventArgs args) => Dispose();

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args) => Dispose();

        /// <summary>
        /// Treats a DataContext change as a change of identity, as well as a Content change on a
        /// ListBoxItem or a Header change on a TreeViewItem. Dispose runs before the callback, so
        /// the callback already sees the ownership as inactive.
        /// </summary>
        private void OnIdentityChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (!_active || sender is not Control control)
            {
                return;
            }

            if (ReferenceEquals(args.Property, StyledElement.DataContextProperty) ||
                (control is ListBoxItem && ReferenceEquals(args.Property, ContentControl.ContentProperty)) ||
                (control is TreeViewItem &&
                 ReferenceEquals(args.Property, Avalonia.Controls.Primitives.HeaderedItemsControl.HeaderProperty)))
            {
                Dispose();
                _recycled?.Invoke(control);
            }
        }

        /// <summary>
        /// Idempotent. Handlers are detached only while the control is still reachable, and a
        /// collected control takes its subscriptions with it.
        /// </summary>
        public void Dispose()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            if (Target.TryGetTarget(out Control? target))
            {
                target.LostFocus -= OnLostFocus;
                target.DetachedFromVisualTree -= OnDetached;
                if (_recycled is not null)
                {
                    target.PropertyChanged -= OnIdentityChanged;
                }
            }
        }
    }

    /// <summary>
    /// Resolves the Avalonia members that input injection needs, most of them by reflection over
    /// non-public members. Each lookup throws MissingMemberException when the member is absent, so
    /// a failed construction surfaces through s_api and becomes UI_INPUT_UNAVAILABLE in
    /// DispatchAsync.
    /// </summary>
    private sealed class RuntimeApi
    {
        private const BindingFlags InstanceMembers =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly PropertyInfo _root = RequiredProperty(
            typeof(TopLevel),
            "InputRoot",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly PropertyInfo _platform = RequiredProperty(
            typeof(TopLevel),
            "PlatformImpl",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly PropertyInfo _input;
        private readonly PropertyInfo _locator = RequiredProperty(
            typeof(AvaloniaLocator),
            "Current",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly MethodInfo _getService;
        private readonly PropertyInfo _focused = RequiredProperty(
            typeof(KeyboardDevice),
            "FocusedElement",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly PropertyInfo _mousePointer = RequiredProperty(
            typeof(MouseDevice),
            "Pointer",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Requires the exact four-parameter overload, so that CancelFocus can pass a null element
        /// with explicit navigation, modifiers and a flag.
        /// </summary>
        private readonly MethodInfo _setFocus = typeof(KeyboardDevice).GetMethod(
            "SetFocusedElement",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            binder: null,
            types:
            [
                typeof(IInputElement),
                typeof(NavigationMethod),
                typeof(KeyModifiers),
                typeof(bool)
            ],
            modifiers: null) ?? throw new MissingMemberException();

        /// <summary>
        /// MouseDevice constructor taking a Pointer. Mouse() invokes it with null, so each
        /// RootState gets a separate device object.
        /// </summary>
        private readonly ConstructorInfo _mouse = RequiredConstructor(
            typeof(MouseDevice), [typeof(Avalonia.Input.Pointer)]);
        private readonly ConstructorInfo _pointer = RequiredConstructor(
            typeof(RawPointerEventArgs),
            [
                typeof(IInputDevice),
                typeof(ulong),
                typeof(IInputRoot),
                typeof(RawPointerEventType),
                typeof(Point),
                typeof(RawInputModifiers)
            ]);
        private readonly ConstructorInfo _wheel = RequiredConstructor(
            typeof(RawMouseWheelEventArgs),
            [
                typeof(IInputDevice),
                typeof(ulong),
                typeof(IInputRoot),
                typeof(Point),
                typeof(Vector),
                typeof(RawInputModifiers)
            ]);
        private readonly ConstructorInfo _key = RequiredConstructor(
            typeof(RawKeyEventArgs),
            [
                typeof(IInputDevice),
                typeof(ulong),
                typeof(IInputRoot),
                typeof(RawKeyEventType),
                typeof(Key),
                typeof(RawInputModifiers),
                typeof(PhysicalKey),
                typeof(string),
                typeof(KeyDeviceType)
            ]);
        private readonly ConstructorInfo _text = RequiredConstructor(
            typeof(RawTextInputEventArgs),
            [
                typeof(IKeyboardDevice),
                typeof(ulong),
                typeof(IInputRoot),
                typeof(string)
            ]);

        /// <summary>
        /// These two lookups depend on the declared types of PlatformImpl and
        /// AvaloniaLocator.Current, so they run after the field initializers have resolved those
        /// properties.
        /// </summary>
        internal RuntimeApi()
        {
            _input = RequiredProperty(
                _platform.PropertyType,
                "Input",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _getService = _locator.PropertyType.GetMethod(
                "GetService",
                [typeof(Type)]) ?? throw new MissingMemberException();
        }

        /// <summary>
        /// Reads the input root and the platform's Input delegate on every call. A reflection
        /// error, a null value or a wrong type all become UI_INPUT_UNAVAILABLE.
        /// </summary>
        internal InputRoute Route(TopLevel root)
        {
            try
            {
                return new InputRoute(
                    _root.GetValue(root) as IInputRoot ?? throw new MissingMemberException(),
                    _input.GetValue(_platform.GetValue(root)) as Action<RawInputEventArgs>
                        ?? throw new MissingMemberException());
            }
            catch (Exception)
            {
                throw new InputException("UI_INPUT_UNAVAILABLE");
            }
        }

        /// <summary>
        /// Fetches the keyboard service from the locator and accepts it only as a KeyboardDevice.
        /// Any failure, including a null result, is reported as UI_INPUT_UNAVAILABLE.
        /// </summary>
        internal object Keyboard()
        {
            try
            {
                return _getService.Invoke(_locator.GetValue(null),
                        [typeof(IKeyboardDevice)])
                    as KeyboardDevice
                    ?? throw new InputException("UI_INPUT_UNAVAILABLE");
            }
            catch (Exception)
            {
                throw new InputException("UI_INPUT_UNAVAILABLE");
            }
        }

        internal object? FocusedElement(object keyboard) => _focused.GetValue(keyboard);

        /// <summary>
        /// Clears focus only when target is the focused element. It returns true when target is not
        /// focused afterwards, so a target that was never focused also yields true.
        /// </summary>
        internal bool CancelFocus(object keyboard, Control target)
        {
            if (ReferenceEquals(FocusedElement(keyboard), target))
            {
                _setFocus.Invoke(keyboard, [null, NavigationMethod.Unspecified, KeyModifiers.None, false]);
            }

            return !ReferenceEquals(FocusedElement(keyboard), target);
        }

        /// <summary>
        /// The element currently captured by the device's pointer, or null when there is no pointer
        /// or no capture.
        /// </summary>
        internal IInputElement? CaptureTarget(object mouse) =>
            (_mousePointer.GetValue(mouse) as IPointer)?.Captured;

        internal object Mouse() => _mouse.Invoke([ null ]);

        internal RawInputEventArgs Pointer(
            object mouse,
            IInputRoot root,
            RawPointerEventType kind,
            Point point,
            RawInputModifiers modifiers = RawInputModifiers.None) =>
            (RawInputEventArgs)_pointer.Invoke(
                [ mouse, Timestamp(), root, kind, point, modifiers ]);

        /// <summary>
        /// Uses the first PhysicalKey whose QWERTY mapping equals the gesture key, or the enum
        /// default when none matches. Key symbol text is passed as null.
        /// </summary>
        internal RawInputEventArgs Key(
            object keyboard,
            IInputRoot root,
            RawKeyEventType kind,
            KeyGesture gesture)
        {
            PhysicalKey physicalKey = Enum.GetValues<PhysicalKey>()
                .FirstOrDefault(candidate => candidate.ToQwertyKey() == gesture.Key);
            return (RawInputEventArgs)_key.Invoke(
                [ keyboard, Timestamp(), root, kind, gesture.Key, McpAvalonia12Input.Modifiers(gesture),
                  physicalKey, null, KeyDeviceType.Keyboard ]);
        }

        internal RawInputEventArgs Wheel(
            object mouse,
            IInputRoot root,
            Point point,
            Vector delta,
            RawInputModifiers modifiers) =>
            (RawInputEventArgs)_wheel.Invoke(
                [ mouse, Timestamp(), root, point, delta, modifiers ]);

        internal RawInputEventArgs Text(object keyboard, IInputRoot root, string text) =>
            (RawInputEventArgs)_text.Invoke([ keyboard, Timestamp(), root, text ]);

        /// <summary>
        /// TickCount64 is reinterpreted as an unsigned millisecond timestamp for the raw event
        /// args.
        /// </summary>
        private static ulong Timestamp() => unchecked((ulong)Environment.TickCount64);

        private static PropertyInfo RequiredProperty(Type type, string name, BindingFlags flags) =>
            type.GetProperty(name, flags) ?? throw new MissingMemberException();

        private static ConstructorInfo RequiredConstructor(Type type, Type[] parameters) =>
            type.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    binder: null,
                    types: parameters,
                    modifiers: null) ?? throw new MissingMemberException();
    }

    /// <summary>
    /// Per-TopLevel injection state: the lazily created private mouse, the held keys, a pending
    /// LeaveWindow, and the flags that record how the root ended. It subscribes to Closed and keeps
    /// the root only weakly.
    /// </summary>
    private sealed class RootState : IDisposable
    {
        private readonly WeakReference<TopLevel> _root;
        private readonly RuntimeApi _api;
        private readonly Action<string> _cleanupError;
        /// <summary>
        /// Created on first use through the Mouse property, and cleared only when RetirePointer
        /// succeeds.
        /// </summary>
        private object? _mouse;
        /// <summary>
        /// Set when pointer input begins, so that exactly one LeaveWindow follows, sent by
        /// LeavePointer or by the release path.
        /// </summary>
        private bool _pointerLeavePending;
        private bool _disposed;
        private bool _closedNormally;
        /// <summary>
        /// Set when Dispose arrives while events are being routed. The last EndRouting then
        /// performs the deferred ReleaseResources.
        /// </summary>
        private bool _retirementPending;
        private bool _cleanupFailed;
        /// <summary>
        /// Set when the mouse could not be disposed or still held a capture. It blocks reuse
        /// through Mouse and keeps this state listed as pointer cleanup debt.
        /// </summary>
        private bool _pointerRetirementFailed;
        private int _activeRouting;
        /// <summary>
        /// Key-downs sent without a matching key-up, each tied to focus ownership of its target.
        /// CheckKeyCapacity caps the list at 32 entries.
        /// </summary>
        private readonly List<HeldKey> _keys = [];

        internal RootState(TopLevel root, RuntimeApi api, Action<string> cleanupError)
        {
            _root = new WeakReference<TopLevel>(root);
            _api = api;
            _cleanupError = cleanupError;
            root.Closed += OnClosed;
        }

        internal bool IsDead => _disposed || !_root.TryGetTarget(out _);
        internal bool ClosedNormally => _closedNormally;
        internal bool HasPointerCleanupDebt =>
            _pointerRetirementFailed && _mouse is not null;
        /// <summary>
        /// True only for a root that closed through its Closed event and released everything with
        /// no recorded failure. DispatchAsync tolerates a dead state only in this case.
        /// </summary>
        internal bool ClosedWithCleanup => _closedNormally && _disposed && !_retirementPending &&
                                           !_cleanupFailed && _mouse is null && _keys.Count == 0;
        /// <summary>
        /// Refuses to hand out a device after a failed retirement, so later input never silently
        /// uses a different device for the same root.
        /// </summary>
        internal object Mouse
        {
            get
            {
                if (_pointerRetirementFailed)
                {
                    throw new InputException("UI_INPUT_FAILED");
                }

                return _mouse ??= _api.Mouse();
            }
        }

        internal void BeginRouting() => _activeRouting++;

        /// <summary>
        /// Only the outermost routing exit runs a deferred release, so the resources stay intact
        /// while a sequence is still sending events.
        /// </summary>
        internal void EndRouting()
        {
            if (--_activeRouting == 0 && _retirementPending)
            {
                _retirementPending = false;
                ReleaseResources();
            }
        }

        internal void BeginPointerInput() => _pointerLeavePending = true;

        /// <summary>
        /// Sends LeaveWindow at most once for each BeginPointerInput, and only when a device
        /// exists. The flag is cleared before sending, so a failing send is not repeated.
        /// </summary>
        internal void LeavePointer(InputRoute route, Point point)
        {
            if (!_pointerLeavePending || _mouse is null)
            {
                return;
            }

            _pointerLeavePending = false;
            route.Send(_api.Pointer(
                _mouse, route.InputRoot, RawPointerEventType.LeaveWindow, point));
        }

        /// <summary>
        /// Matches ignores disposed states. OwnsRoot does not, which lets GetRoot find a disposed
        /// state for the same root that still has pointer debt.
        /// </summary>
        internal bool Matches(TopLevel root) => !_disposed && OwnsRoot(root);

        internal bool OwnsRoot(TopLevel root) =>
            _root.TryGetTarget(out TopLevel? owned) && ReferenceEquals(root, owned);

        /// <summary>
        /// Disposes the private mouse and then requires that no capture remains. On success it
        /// clears the device and the flags and returns true. Any failure, including the capture
        /// check, marks pointer debt, records UI_INPUT_POINTER_DISPOSE_FAILED and returns false.
        /// </summary>
        internal bool RetirePointer()
        {
            if (_mouse is null)
            {
                return true;
            }

            try
            {
                if (_mouse is not IDisposable disposable)
                {
                    throw new InputException("UI_INPUT_UNAVAILABLE");
                }

                disposable.Dispose();
                if (_api.CaptureTarget(_mouse) is not null)
                {
                    throw new InputException("UI_INPUT_POINTER_CAPTURE_REMAINED");
                }

                _mouse = null;
                _pointerLeavePending = false;
                _pointerRetirementFailed = false;
                return true;
            }
            catch (Exception)
            {
                _pointerRetirementFailed = true;
                CleanupFailed("UI_INPUT_POINTER_DISPOSE_FAILED");
                return false;
            }
        }

        internal void CleanupFailed(string code)
        {
            _cleanupFailed = true;
            _cleanupError(code);
        }

        /// <summary>
        /// First drops held keys whose focus ownership has ended, then refuses a new pair once 32
        /// remain. A target and key pair that is already held passes, because Hold replaces it.
        /// With 32 held keys, repeating one of them passes and a new one throws UI_INPUT_LIMIT.
        /// </summary>
        internal void CheckKeyCapacity(Control target, Key key)
        {
            foreach (HeldKey held in _keys.Where(held => !held.Focus.IsAlive).ToArray())
            {
                held.Focus.Dispose();
                _keys.Remove(held);
            }

            if (_keys.Count >= 32 && !_keys.Any(held => held.Matches(target, key)))
            {
                throw new InputException("UI_INPUT_LIMIT");
            }
        }

        /// <summary>
        /// Removes any existing entry for the same target and key, so a repeated key-down keeps one
        /// record. The new ownership watches for identity changes and cancels focus if the target
        /// is recycled.
        /// </summary>
        internal void Hold(Control target, KeyGesture gesture)
        {
            Forget(target, gesture.Key);
            _keys.Add(new HeldKey(
                new FocusOwnership(target, CancelRecycledHeldTarget),
                gesture));
        }

        /// <summary>
        /// Runs when a held target changes identity. It clears focus and records a cleanup code
        /// instead of throwing, because it runs inside a property-changed handler.
        /// </summary>
        private void CancelRecycledHeldTarget(Control target)
        {
            try
            {
                if (!_api.CancelFocus(_api.Keyboard(), target))
                {
                    CleanupFailed("UI_INPUT_FOCUS_REMAINED");
                }
            }
            catch (Exception)
            {
                CleanupFailed("UI_INPUT_FOCUS_CANCEL_FAILED");
            }
        }

        internal void Forget(Control target, Key key)
        {
            foreach (HeldKey held in _keys.Where(held => held.Matches(target, key)).ToArray())
            {
                held.Focus.Dispose();
                _keys.Remove(held);
            }
        }

        internal bool OwnsKeyFocus(Control target)
        {
            return _keys.Any(held => held.Focus.Owns(target));
        }

        /// <summary>
        /// Removes every held key on the target, whatever the key, and disposes the ownership of
        /// each.
        /// </summary>
        internal void ForgetTarget(Control target)
        {
            foreach (HeldKey held in _keys.Where(held =>
                         held.Focus.Target.TryGetTarget(out Control? owned) &&
                         ReferenceEquals(owned, target)).ToArray())
            {
                held.Focus.Dispose();
                _keys.Remove(held);
            }
        }

        private sealed record HeldKey(FocusOwnership Focus, KeyGesture Gesture)
        {
            internal bool Matches(Control target, Key key) =>
                Gesture.Key == key && Focus.Target.TryGetTarget(out Control? owned) &&
                ReferenceEquals(owned, target);
        }

        /// <summary>
        /// Marks a normal close before disposing, which ClosedWithCleanup and DispatchAsync use to
        /// tell a close from a disposal.
        /// </summary>
        private void OnClosed(object? sender, EventArgs args)
        {
            _closedNormally = true;
            Dispose();
        }

        /// <summary>
        /// UI thread only. A repeated call does work only while pointer debt remains, and it then
        /// retries retirement. While routing is active it marks the state disposed and defers the
        /// release.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_disposed && !HasPointerCleanupDebt)
            {
                return;
            }

            _disposed = true;
            if (_activeRouting != 0)
            {
                _retirementPending = true;
                return;
            }

            ReleaseResources();
        }

        /// <summary>
        /// Detaches from Closed, cancels focus that held keys still own, and sends a pending
        /// LeaveWindow while the root is visible. Failures in that part are recorded, not thrown.
        /// Keys are then cleared and the pointer retired even if the root has been collected.
        /// </summary>
        private void ReleaseResources()
        {
            if (_root.TryGetTarget(out TopLevel? root))
            {
                root.Closed -= OnClosed;
                try
                {
                    // Fetches the keyboard only when some ownership is still alive. Owns implies
                    // that the ownership is alive, so the keyboard is non-null wherever the loop
                    // uses it.
                    object? keyboard = _keys.Any(held => held.Focus.IsAlive)
                        ? _api.Keyboard()
                        : null;
                    foreach (HeldKey held in _keys)
                    {
                        if (held.Focus.Target.TryGetTarget(out Control? target) && held.Focus.Owns(target))
                        {
                            try
                            {
                                if (!_api.CancelFocus(keyboard!, target))
                                {
                                    CleanupFailed("UI_INPUT_FOCUS_REMAINED");
                                }
                            }
                            catch (Exception)
                            {
                                CleanupFailed("UI_INPUT_FOCUS_CANCEL_FAILED");
                            }
                        }
                    }
                    if (_mouse is not null && _pointerLeavePending && root.IsVisible)
                    {
                        // The leave is sent at the root origin, because no pointer position is
                        // kept here.
                        LeavePointer(_api.Route(root), default);
                    }
                }
                catch (Exception)
                {
                    CleanupFailed("UI_INPUT_ROOT_CLEANUP_FAILED");
                }
            }

            foreach (HeldKey held in _keys)
            {
                held.Focus.Dispose();
            }

            _keys.Clear();
            RetirePointer();
        }
    }

    /// <summary>
    /// One state per TopLevel. GetRoot drops dead entries unless they still carry pointer debt, and
    /// ReleaseRoots keeps only those with debt.
    /// </summary>
    private readonly List<RootState> _roots = [];
    /// <summary>
    /// Guards _cleanupErrors, which state callbacks write on the UI thread and CleanupErrors may
    /// read from any thread.
    /// </summary>
    private readonly object _cleanupGate = new();
    private readonly List<string> _cleanupErrors = [];
    /// <summary>
    /// Rejects a second dispatch while one is suspended at an await, so two sequences never
    /// interleave on the same devices.
    /// </summary>
    private bool _dispatching;
    /// <summary>
    /// Counts dispatches currently routing events. A Dispose that arrives meanwhile sets
    /// _releasePending, and the last routing exit performs ReleaseRoots.
    /// </summary>
    private int _routingDepth;
    private bool _releasePending;
    /// <summary>
    /// An int so that Dispose can flip it with Interlocked from any thread and CheckDisposed can
    /// read it with Volatile.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Shared by all instances. Lazy&lt;T&gt; built from a factory caches an exception thrown by
    /// that factory, so once resolution fails every later dispatch reports UI_INPUT_UNAVAILABLE.
    /// </summary>
    private static readonly Lazy<RuntimeApi> s_api = new(() => new RuntimeApi());

    internal McpAvalonia12Input()
    {
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers never observe the list while it changes.
    /// </summary>
    internal string[] CleanupErrors
    {
        get
        {
            lock (_cleanupGate)
            {
                return [.. _cleanupErrors];
            }
        }
    }

    /// <summary>
    /// Runs one input request end to end on the UI thread. beforeDispatch runs after validation and
    /// just before the first event. recheckAccepted is called between events and may throw to stop
    /// the sequence. recheckAuthority runs once after the pointer kinds finish.
    /// </summary>
    internal async Task<object> DispatchAsync(
        Control target,
        string inputEvent,
        string? arg,
        Action beforeDispatch,
        CancellationToken ct,
        Action? recheckAccepted = null,
        Action? recheckAuthority = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        Dispatcher.UIThread.VerifyAccess();
        ct.ThrowIfCancellationRequested();
        CheckDisposed();
        // The busy check comes after the disposal check, so a disposed instance reports
        // UI_INPUT_DISPOSED even during another dispatch.
        if (_dispatching)
        {
            throw new InputException("UI_INPUT_BUSY");
        }

        if (!McpAvalonia12Diagnostics.IsSupported)
        {
            throw new InputException("UI_INPUT_UNAVAILABLE");
        }

        InputKind kind = inputEvent switch
        {
            "Click" => InputKind.Click,
            "Drag" => InputKind.Drag,
            "Wheel" => InputKind.Wheel,
            "KeyDown" => InputKind.KeyDown,
            "KeyUp" => InputKind.KeyUp,
            "Text" => InputKind.Text,
            _ => throw new InputException("INVALID_UI_INPUT")
        };
        // Text may be up to 4096 characters and every other kind up to 256. A null arg passes this
        // check and is judged by the parser for its kind.
        if (arg?.Length > (kind == InputKind.Text ? 4096 : 256))
        {
            throw new InputException("INVALID_UI_INPUT");
        }

        // All parsing happens before any UI work, so malformed input fails without side effects.
        ClickArguments? click = kind == InputKind.Click ? ParseClick(arg) : null;
        DragArguments? drag = kind == InputKind.Drag ? ParseDrag(arg) : null;
        WheelArguments? wheel = kind == InputKind.Wheel ? ParseWheel(arg) : null;
        // abandoned is true for Click, Drag and Wheel. These use the root's private mouse and need
        // no keyboard.
        bool abandoned = kind is InputKind.Click or InputKind.Drag or InputKind.Wheel;
        // ParseKey rejects a null or blank arg, so the null-forgiving operator only moves that
        // check into the parser.
        KeyGesture? gesture = kind is InputKind.KeyDown or InputKind.KeyUp ? ParseKey(arg!) : null;
        if (kind == InputKind.Text && arg is null)
        {
            throw new InputException("INVALID_UI_INPUT");
        }

        // A read-only TextBox is rejected early. The same check is repeated after focusing, just
        // before text is sent.
        if (kind == InputKind.Text && target is TextBox readOnlyText && readOnlyText.IsReadOnly)
        {
            throw new InputException("UI_TARGET_READ_ONLY");
        }

        RuntimeApi api;
        try
        {
            api = s_api.Value;
        }
        catch (Exception)
        {
            throw new InputException("UI_INPUT_UNAVAILABLE");
        }

        // Set only after the checks that cannot have side effects, and cleared in the outer
        // finally on every exit path.
        _dispatching = true;
        try
        {
            TopLevel root = ValidateTarget(target);
            // Pointer kinds commit the scene first, so that hit testing sees current layout. After
            // the await the thread, the disposal flag and the target's root are all checked again,
            // because other work may have run in between.
            if (abandoned)
            {
                await FlushSceneAsync(root, ct);
                Dispatcher.UIThread.VerifyAccess();
                CheckDisposed();
                if (!ReferenceEquals(root, ValidateTarget(target)))
                {
                    throw new InputException("UI_TARGET_UNAVAILABLE");
                }
            }

            InputRoute route = api.Route(root);
            RootState state = GetRoot(root, api);
            // Clicks aim at the target's centre. PointerPoint throws UI_TARGET_OCCLUDED before any
            // event is sent if that spot does not hit the target.
            Point point = kind == InputKind.Click
                ? PointerPoint(target, root, new Point(0.5, 0.5))
                : default;
            if (wheel is { } wheelArguments)
            {
                point = PointerPoint(
                    target,
                    root,
                    new Point(wheelArguments.X, wheelArguments.Y));
            }

            // Every interpolated drag point is hit-tested up front, so a drag partly off the
            // target fails before the button goes down. Only the start point is kept here.
            if (drag is { } dragArguments)
            {
                for (int index = 0; index <= dragArguments.Steps; index++)
                {
                    Point candidate = PointerPoint(target, root, dragArguments.PointAt(index));
                    if (index == 0)
                    {
                        point = candidate;
                    }
                }
            }

            // The key capacity is checked and the mouse obtained before beforeDispatch, so a limit
            // or a device with pointer debt fails before the caller commits.
            object? keyboard = abandoned ? null : api.Keyboard();
            if (kind == InputKind.KeyDown)
            {
                state.CheckKeyCapacity(target, gesture!.Key);
            }

            object? mouse = abandoned ? state.Mouse : null;
            ct.ThrowIfCancellationRequested();
            beforeDispatch();
            CheckDisposed();
            // Set when a guard recheck throws. The catch below then lets that exception through
            // unchanged instead of wrapping it as UI_INPUT_FAILED.
            bool acceptedGuardFailed = false;
            void RecheckGuards()
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    CheckDisposed();
                    recheckAccepted?.Invoke();
                    ct.ThrowIfCancellationRequested();
                    CheckDisposed();
                }
                catch
                {
                    acceptedGuardFailed = true;
                    throw;
                }
            }

            // Drag and wheel also require that the target still resolves to the same root between
            // events. Click checks only the caller's guards.
            void RecheckAccepted()
            {
                RecheckGuards();
                if (kind is InputKind.Drag or InputKind.Wheel &&
                    !ReferenceEquals(root, ValidateTarget(target)))
                {
                    throw new InputException("UI_TARGET_UNAVAILABLE");
                }
            }

            // Both counters rise before any event is sent, so a Dispose during routing defers its
            // release to the finally blocks below.
            _routingDepth++;
            state.BeginRouting();
            try
            {
                try
                {
                    if (abandoned)
                    {
                        if (wheel is { } wheelInput)
                        {
                            WheelSequence(api, state, route, mouse!, target, root, wheelInput,
                                RecheckAccepted);
                        }
                        else
                        {
                            PointerSequence(api, state, route, mouse!, target, root, point,
                                click?.Button ?? MouseButton.Left,
                                click?.Modifiers ?? RawInputModifiers.None,
                                RecheckAccepted, drag);
                        }
                    }
                    else
                    {
                        using FocusOwnership? focusOwnership =
                            Equals(api.FocusedElement(keyboard!), target)
                                ? null
                                : new FocusOwnership(target);
                        // focusOwnership is null when the target already had focus, so failure
                        // paths never clear focus that this call did not take. Focus must succeed
                        // and the keyboard must report the target before input is sent.
                        try
                        {
                            if (!target.Focus() || !Equals(api.FocusedElement(keyboard!), target))
                            {
                                throw new InputException("UI_FOCUS_FAILED");
                            }

                            CheckDisposed();
                            if (!ReferenceEquals(root, ValidateTarget(target)))
                            {
                                throw new InputException("UI_TARGET_UNAVAILABLE");
                            }

                            RecheckGuards();
                        }
                        catch
                        {
                            // Undoes only the focus this call owns, then rethrows the original
                            // failure.
                            CancelOwnedFocus(api, state, keyboard, target, focusOwnership);
                            throw;
                        }

                        if (kind == InputKind.Text)
                        {
                            if (target is TextBox textBox && textBox.IsReadOnly)
                            {
                                throw new InputException("UI_TARGET_READ_ONLY");
                            }

                            // Text goes through the same input route. The keyboard device is
                            // passed in and the text is not altered.
                            route.Send(api.Text(keyboard!, route.InputRoot, arg!));
                        }
                        else
                        {
                            Key(api, state, route, keyboard!, target, kind, gesture!, focusOwnership);
                        }
                    }
                }
                catch (InputException)
                {
                    throw;
                }
                catch (Exception)
                    when (!acceptedGuardFailed)
                {
                    throw new InputException("UI_INPUT_FAILED");
                }
            }
            finally
            {
                // EndRouting runs first, so a state's deferred release happens before a pending
                // release of every root is considered.
                try
                {
                    state.EndRouting();
                }
                finally
                {
                    if (--_routingDepth == 0 && _releasePending)
                    {
                        _releasePending = false;
                        ReleaseRoots();
                    }
                }
            }

            // After pointer input the caller's authority is rechecked. A state that died without a
            // clean close fails: a normal close with failed cleanup reports UI_INPUT_FAILED,
            // anything else UI_INPUT_DISPOSED.
            if (abandoned)
            {
                CheckDisposed();
                ct.ThrowIfCancellationRequested();
                recheckAuthority?.Invoke();
                CheckDisposed();
                if (state.IsDead && !state.ClosedWithCleanup)
                {
                    throw new InputException(state.ClosedNormally
                        ? "UI_INPUT_FAILED"
                        : "UI_INPUT_DISPOSED");
                }
            }

            // The audit record repeats the parsed drag and adds fixed sequence-length fields that
            // depend only on the finish kind.
            if (drag is { } dragAudit)
            {
                return new
                {
                    inputEvent,
                    backend = "avalonia-raw",
                    coordinateSpace = "normalized-target-local",
                    fromX = dragAudit.FromX,
                    fromY = dragAudit.FromY,
                    toX = dragAudit.ToX,
                    toY = dragAudit.ToY,
                    steps = dragAudit.Steps,
                    finish = dragAudit.Finish == DragFinish.Escape ? "escape" :
                        dragAudit.Finish == DragFinish.CaptureLoss ? "captureLoss" : "release",
                    sequenceLength = dragAudit.Finish == DragFinish.Escape ? 35 : 34,
                    pointerSequenceLength = dragAudit.Finish == DragFinish.Release ? 4 : 3,
                    keySequenceLength = 38
                };
            }

            // The wheel record repeats the parsed wheel. Other kinds report only the backend and,
            // for Text, the number of characters sent.
            return wheel is { } wheelAudit
                ? new
                {
                    inputEvent,
                    backend = "avalonia-raw",
                    coordinateSpace = "normalized-target-local",
                    x = wheelAudit.X,
                    y = wheelAudit.Y,
                    deltaX = wheelAudit.DeltaX,
                    deltaY = wheelAudit.DeltaY,
                    deltaConvention = "avalonia-wheel-vector",
                    modifiers = wheelAudit.Modifiers.ToString(),
                    inverted = false,
                    pointerSequenceLength = 1,
                    retirementSequenceLength = 2,
                    sequenceLength = 3
                }
                : new { inputEvent, backend = "avalonia-raw", textLength = kind == InputKind.Text ? arg!.Length : 0 };
        }
        finally
        {
            _dispatching = false;
        }
    }

    /// <summary>
    /// Trims the text and ignores case. Null, empty or blank text means Left, so " Right " gives
    /// Right and "back" throws.
    /// </summary>
    internal static MouseButton ParseButton(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        null or "" or "left" => MouseButton.Left,
        "right" => MouseButton.Right,
        "middle" => MouseButton.Middle,
        _ => throw new InputException("INVALID_UI_INPUT")
    };

    /// <summary>
    /// Accepts either a bare button name or a JSON object. The object must name both button and
    /// modifiers, for example {"button":"right","modifiers":"Ctrl"}, and may not repeat a property.
    /// The parser itself allows duplicates, so the HashSet catches them. Unlike the bare form, an
    /// empty button string is rejected here.
    /// </summary>
    private static ClickArguments ParseClick(string? arg)
    {
        string? text = arg?.Trim();
        if (text is null || !text.StartsWith('{'))
        {
            return new ClickArguments(ParseButton(text), RawInputModifiers.None);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(
                text, new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            HashSet<string> names = new(StringComparer.Ordinal);
            MouseButton button = MouseButton.Left;
            RawInputModifiers modifiers = RawInputModifiers.None;
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InputException("INVALID_UI_INPUT");
                }

                switch (property.Name)
                {
                    // A non-string button falls through to the default case and is rejected.
                    case "button" when property.Value.ValueKind == JsonValueKind.String:
                        string? name = property.Value.GetString();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            throw new InputException("INVALID_UI_INPUT");
                        }

                        button = ParseButton(name);
                        break;
                    case "modifiers":
                        modifiers = ParseModifiers(property.Value);
                        break;
                    default:
                        throw new InputException("INVALID_UI_INPUT");
                }
            }

            if (!names.Contains("button") || !names.Contains("modifiers"))
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            return new ClickArguments(button, modifiers);
        }
        catch (JsonException)
        {
            throw new InputException("INVALID_UI_INPUT");
        }
    }

    /// <summary>
    /// Requires x and y in [0, 1] and deltaX and deltaY in [-32, 32], and not both deltas zero.
    /// Modifiers are optional. {"x":0.5,"y":0.5,"deltaX":0,"deltaY":-1} is accepted, and any
    /// unknown property is rejected.
    /// </summary>
    private static WheelArguments ParseWheel(string? arg)
    {
        // Integers are accepted as doubles. Strings, NaN, infinities and values outside the bounds
        // are rejected.
        static double Number(JsonElement value, double minimum, double maximum)
        {
            if (value.ValueKind != JsonValueKind.Number ||
                !value.TryGetDouble(out double number) || !double.IsFinite(number) ||
                number < minimum || number > maximum)
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            return number;
        }

        if (string.IsNullOrWhiteSpace(arg))
        {
            throw new InputException("INVALID_UI_INPUT");
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(
                arg, new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            HashSet<string> names = new(StringComparer.Ordinal);
            double x = 0, y = 0, deltaX = 0, deltaY = 0;
            RawInputModifiers modifiers = RawInputModifiers.None;
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InputException("INVALID_UI_INPUT");
                }

                switch (property.Name)
                {
                    case "x":
                        x = Number(property.Value, 0, 1);
                        break;
                    case "y":
                        y = Number(property.Value, 0, 1);
                        break;
                    case "deltaX":
                        deltaX = Number(property.Value, -32, 32);
                        break;
                    case "deltaY":
                        deltaY = Number(property.Value, -32, 32);
                        break;
                    case "modifiers":
                        modifiers = ParseModifiers(property.Value);
                        break;
                    default:
                        throw new InputException("INVALID_UI_INPUT");
                }
            }

            if (!names.Contains("x") || !names.Contains("y") ||
                !names.Contains("deltaX") || !names.Contains("deltaY") ||
                (deltaX == 0 && deltaY == 0))
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            return new WheelArguments(x, y, deltaX, deltaY, modifiers);
        }
        catch (JsonException)
        {
            throw new InputException("INVALID_UI_INPUT");
        }
    }

    /// <summary>
    /// Requires fromX, fromY, toX, toY and steps. finish is optional and defaults to release. For
    /// example {"fromX":0.1,"fromY":0.5,"toX":0.9,"toY":0.5,"steps":4,"finish":"escape"} is
    /// accepted.
    /// </summary>
    private static DragArguments ParseDrag(string? arg)
    {
        // Each coordinate must be a finite JSON number in [0, 1].
        static double Fraction(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Number ||
                !value.TryGetDouble(out double number) || !double.IsFinite(number) ||
                number < 0 || number > 1)
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            return number;
        }

        if (string.IsNullOrWhiteSpace(arg))
        {
            throw new InputException("INVALID_UI_INPUT");
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(
                arg, new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            HashSet<string> names = new(StringComparer.Ordinal);
            double fromX = 0, fromY = 0, toX = 0, toY = 0;
            int steps = 0;
            DragFinish finish = DragFinish.Release;
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InputException("INVALID_UI_INPUT");
                }

                switch (property.Name)
                {
                    case "fromX":
                        fromX = Fraction(property.Value);
                        break;
                    case "fromY":
                        fromY = Fraction(property.Value);
                        break;
                    case "toX":
                        toX = Fraction(property.Value);
                        break;
                    case "toY":
                        toY = Fraction(property.Value);
                        break;
                    // A non-integer such as 2.5 fails TryGetInt32, falls to the default case and
                    // is rejected. The 1 to 32 range matches the per-step hit tests in
                    // DispatchAsync.
                    case "steps" when property.Value.ValueKind == JsonValueKind.Number &&
                                      property.Value.TryGetInt32(out steps):
                        if (steps is < 1 or > 32)
                        {
                            throw new InputException("INVALID_UI_INPUT");
                        }

                        break;
                    // Finish names are case-sensitive. Any other string, or a non-string value, is
                    // rejected.
                    case "finish" when property.Value.ValueKind == JsonValueKind.String:
                        finish = property.Value.GetString() switch
                        {
                            "release" => DragFinish.Release,
                            "escape" => DragFinish.Escape,
                            "captureLoss" => DragFinish.CaptureLoss,
                            _ => throw new InputException("INVALID_UI_INPUT")
                        };
                        break;
                    default:
                        throw new InputException("INVALID_UI_INPUT");
                }
            }

            // A drag whose endpoints coincide is rejected, as is one with a required property
            // missing.
            if (!names.Contains("fromX") || !names.Contains("fromY") ||
                !names.Contains("toX") || !names.Contains("toY") ||
                !names.Contains("steps") || (fromX == toX && fromY == toY))
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            return new DragArguments(fromX, fromY, toX, toY, steps, finish);
        }
        catch (JsonException)
        {
            throw new InputException("INVALID_UI_INPUT");
        }
    }

    /// <summary>
    /// Expects a JSON string of at most 32 characters. An empty string or "None" means no
    /// modifiers. Otherwise the case-sensitive names Ctrl, Shift, Alt and Meta are joined by '+',
    /// each at most once. "Ctrl+Shift" is accepted, while "Ctrl+Ctrl", "Ctrl+" and "None+Ctrl" are
    /// rejected.
    /// </summary>
    private static RawInputModifiers ParseModifiers(JsonElement value)
    {
        string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (text is null || text.Length > 32)
        {
            throw new InputException("INVALID_UI_INPUT");
        }

        if (text.Length == 0 || text == "None")
        {
            return RawInputModifiers.None;
        }

        RawInputModifiers modifiers = RawInputModifiers.None;
        foreach (string part in text.Split('+'))
        {
            RawInputModifiers flag = part switch
            {
                "Ctrl" => RawInputModifiers.Control,
                "Shift" => RawInputModifiers.Shift,
                "Alt" => RawInputModifiers.Alt,
                "Meta" => RawInputModifiers.Meta,
                _ => throw new InputException("INVALID_UI_INPUT")
            };
            if ((modifiers & flag) != RawInputModifiers.None)
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            modifiers |= flag;
        }

        return modifiers;
    }

    /// <summary>
    /// Rejects arguments whose last '+' segment parses as an integer, such as "65" or "Ctrl+5",
    /// before KeyGesture.Parse sees them. Key.None and values outside the Key enum are also
    /// rejected.
    /// </summary>
    private static KeyGesture ParseKey(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg) ||
            int.TryParse(arg.AsSpan(arg.LastIndexOf('+') + 1), out _))
        {
            throw new InputException("INVALID_UI_INPUT");
        }

        try
        {
            KeyGesture gesture = KeyGesture.Parse(arg);
            if (gesture.Key == Avalonia.Input.Key.None || !Enum.IsDefined(gesture.Key))
            {
                throw new InputException("INVALID_UI_INPUT");
            }

            return gesture;
        }
        catch (Exception exception) when (
            exception is FormatException or ArgumentException or OverflowException)
        {
            throw new InputException("INVALID_UI_INPUT");
        }
    }

    /// <summary>
    /// The target needs a TopLevel. The root must be visible and the target effectively enabled,
    /// and the target and each visual ancestor must be visible with opacity above zero. Returns
    /// that root for the same-root checks.
    /// </summary>
    private static TopLevel ValidateTarget(Control target)
    {
        TopLevel root = TopLevel.GetTopLevel(target)
            ?? throw new InputException("UI_TARGET_UNAVAILABLE");
        if (!root.IsVisible || !target.IsEffectivelyEnabled ||
            target.GetSelfAndVisualAncestors().Any(visual => !visual.IsVisible || visual.Opacity <= 0))
        {
            throw new InputException("UI_TARGET_UNAVAILABLE");
        }

        return root;
    }

    /// <summary>
    /// Scales the fraction by the target's size, translates it into root coordinates and requires a
    /// finite point inside the root. The hit-test result must be the target or one of its
    /// descendants. With bounds 200×40, (0.5, 0.5) gives local (100, 20). A zero-size target also
    /// fails as occluded.
    /// </summary>
    private static Point PointerPoint(Control target, TopLevel root, Point normalized)
    {
        Avalonia.Rect bounds = target.Bounds;
        Point local = new(bounds.Width * normalized.X, bounds.Height * normalized.Y);
        if (double.IsFinite(bounds.Width * bounds.Height) &&
            bounds.Width > 0 && bounds.Height > 0 &&
            target.TranslatePoint(local, root) is { } translated &&
            double.IsFinite(translated.X) && double.IsFinite(translated.Y) &&
            new Avalonia.Rect(root.Bounds.Size).Contains(translated) &&
            root.InputHitTest(translated) is Visual hit &&
            hit.GetSelfAndVisualAncestors().Any(ancestor => ReferenceEquals(ancestor, target)))
        {
            return translated;
        }

        throw new InputException("UI_TARGET_OCCLUDED");
    }

    /// <summary>
    /// Scene unavailability is reported as input unavailability. Other scene codes pass through
    /// unchanged.
    /// </summary>
    private static async Task FlushSceneAsync(TopLevel root, CancellationToken ct)
    {
        try
        {
            await McpUiSceneCommit.CommitAsync(root, ct);
        }
        catch (McpUiSceneCommit.SceneCommitException exception)
        {
            throw new InputException(exception.Code == "UI_SCENE_UNAVAILABLE"
                ? "UI_INPUT_UNAVAILABLE"
                : exception.Code);
        }
    }

    /// <summary>
    /// Sends one wheel event between two guard rechecks. While the state lives, it then always
    /// sends CancelCapture and the pending LeaveWindow. A guard rejection wins over other failures
    /// and is rethrown with its original stack. Both outcomes dispose the state, which retires the
    /// private mouse.
    /// </summary>
    private static void WheelSequence(
        RuntimeApi api,
        RootState state,
        InputRoute route,
        object mouse,
        Control target,
        TopLevel root,
        WheelArguments wheel,
        Action recheckAccepted)
    {
        Exception? completed = null;
        Exception? rejected = null;
        void Recheck()
        {
            try
            {
                recheckAccepted();
            }
            catch (Exception exception)
            {
                rejected ??= exception;
                throw;
            }
        }

        Point point = PointerPoint(target, root, new Point(wheel.X, wheel.Y));
        try
        {
            Recheck();
            state.BeginPointerInput();
            route.Send(api.Wheel(mouse, route.InputRoot, point,
                new Vector(wheel.DeltaX, wheel.DeltaY), wheel.Modifiers));
            Recheck();
        }
        catch (Exception exception)
        {
            completed = exception;
        }
        finally
        {
            if (!state.IsDead)
            {
                try
                {
                    route.Send(api.Pointer(
                        mouse, route.InputRoot, RawPointerEventType.CancelCapture, point));
                }
                catch (Exception exception)
                {
                    state.CleanupFailed("UI_INPUT_POINTER_CANCEL_FAILED");
                    completed ??= exception;
                }

                if (!state.IsDead)
                {
                    try
                    {
                        state.LeavePointer(route, point);
                    }
                    catch (Exception exception)
                    {
                        state.CleanupFailed("UI_INPUT_POINTER_LEAVE_FAILED");
                        completed ??= exception;
                    }
                }
            }
        }

        // Guard exceptions are also caught into completed, so rejected is tested first to keep the
        // caller's reason.
        if (rejected is not null)
        {
            state.Dispose();
            ExceptionDispatchInfo.Capture(rejected).Throw();
        }

        if (completed is not null)
        {
            state.Dispose();
            throw new InputException("UI_INPUT_FAILED");
        }

        // A state that died during the wheel sequence, with no exception, still fails as disposed.
        if (state.IsDead)
        {
            throw new InputException("UI_INPUT_DISPOSED");
        }
    }

    /// <summary>
    /// Handles clicks and drags that end in release. It presses, moves through each step, then
    /// rechecks. After a failure it cancels capture and rechecks again. Unless a guard rejected, it
    /// releases the button, and it ends by cancelling capture and leaving the window.
    /// </summary>
    private static void PointerSequence(
        RuntimeApi api,
        RootState state,
        InputRoute route,
        object mouse,
        Control target,
        TopLevel root,
        Point point,
        MouseButton button,
        RawInputModifiers modifiers,
        Action recheckAccepted,
        DragArguments? drag)
    {
        // Drags ending in Escape or CaptureLoss need a capture check and a different ending, so
        // they take their own path.
        if (drag is { Finish: not DragFinish.Release } canceledDrag)
        {
            CanceledDragSequence(
                api, state, route, mouse, target, root, canceledDrag, recheckAccepted);
            return;
        }

        (RawPointerEventType down, RawPointerEventType up) = button switch
        {
            MouseButton.Left => (RawPointerEventType.LeftButtonDown,
                RawPointerEventType.LeftButtonUp),
            MouseButton.Right => (RawPointerEventType.RightButtonDown,
                RawPointerEventType.RightButtonUp),
            _ => (RawPointerEventType.MiddleButtonDown,
                RawPointerEventType.MiddleButtonUp)
        };
        // Any button other than Left or Right maps to the middle button's events. ParseButton
        // produces only those three.
        Exception? completed = null;
        Exception? rejected = null;
        void Recheck()
        {
            try
            {
                recheckAccepted();
            }
            catch (Exception exception)
            {
                rejected ??= exception;
                throw;
            }
        }
        bool pressed = false;
        try
        {
            // A drag recomputes and rechecks its start point just before pressing, because the
            // scene may have changed since DispatchAsync validated it.
            if (drag is { } dragArguments)
            {
                point = PointerPoint(target, root, dragArguments.PointAt(0));
                Recheck();
            }

            state.BeginPointerInput();
            route.Send(api.Pointer(mouse, route.InputRoot,
                down, point, modifiers));
            if (drag is { } activeDrag)
            {
                for (int step = 1; step <= activeDrag.Steps; step++)
                {
                    point = PointerPoint(target, root, activeDrag.PointAt(step));
                    Recheck();
                    // Each move carries the left-button modifier, so receivers see it as a drag
                    // with the button held.
                    route.Send(api.Pointer(mouse, route.InputRoot,
                        RawPointerEventType.Move, point, RawInputModifiers.LeftMouseButton));
                }
            }
        }
        catch (Exception exception)
        {
            completed = exception;
        }
        finally
        {
            if (!state.IsDead)
            {
                try
                {
                    Recheck();
                }
                catch (Exception exception)
                {
                    rejected ??= exception;
                }

                // After a failure, capture is cancelled before the button-up, and the guards are
                // polled again so a rejection seen now prevents the release.
                if (completed is not null || rejected is not null)
                {
                    try
                    {
                        route.Send(api.Pointer(mouse, route.InputRoot,
                            RawPointerEventType.CancelCapture, point));
                    }
                    catch (Exception exception)
                    {
                        state.CleanupFailed("UI_INPUT_POINTER_CANCEL_FAILED");
                        completed ??= exception;
                    }

                    if (!state.IsDead && rejected is null)
                    {
                        try
                        {
                            Recheck();
                        }
                        catch (Exception exception)
                        {
                            rejected ??= exception;
                        }
                    }
                }

                // The button-up is still sent after an ordinary failure, pairing the earlier
                // button-down, but not after a guard rejection. pressed records that the button-up
                // was delivered.
                if (!state.IsDead && rejected is null)
                {
                    try
                    {
                        route.Send(api.Pointer(mouse, route.InputRoot, up, point, modifiers));
                        pressed = true;
                    }
                    catch (Exception exception)
                    {
                        state.CleanupFailed("UI_INPUT_POINTER_UP_FAILED");
                        completed ??= exception;
                    }
                }

                if (!state.IsDead)
                {
                    try
                    {
                        route.Send(api.Pointer(
                            mouse, route.InputRoot, RawPointerEventType.CancelCapture, point));
                    }
                    catch (Exception exception)
                    {
                        state.CleanupFailed("UI_INPUT_POINTER_CANCEL_FAILED");
                        completed ??= exception;
                    }

                    try
                    {
                        state.LeavePointer(route, point);
                    }
                    catch (Exception exception)
                    {
                        state.CleanupFailed("UI_INPUT_POINTER_LEAVE_FAILED");
                        completed ??= exception;
                    }
                }
            }
        }

        // On rejection, focus held through key state for the target is also cancelled before the
        // state is disposed.
        if (rejected is not null)
        {
            CancelOwnedFocus(api, state, null, target, null);
            state.Dispose();
            ExceptionDispatchInfo.Capture(rejected).Throw();
        }

        if (completed is not null)
        {
            state.Dispose();
            throw new InputException("UI_INPUT_FAILED");
        }

        // A state that died after success is accepted only when the button-up went out and the
        // root closed normally, as when the click itself closed the window.
        if (state.IsDead && (!pressed || !state.ClosedNormally))
        {
            throw new InputException("UI_INPUT_DISPOSED");
        }
    }

    /// <summary>
    /// Presses and moves like a normal drag, then requires that the capture sits on the target, an
    /// ancestor or a descendant within the same root. It ends the drag with an Escape key pair sent
    /// to the capturing control, or with CancelCapture, and requires that no capture remains. The
    /// pointer is retired on every exit, so the next drag on this root creates a new mouse.
    /// </summary>
    private static void CanceledDragSequence(
        RuntimeApi api,
        RootState state,
        InputRoute route,
        object mouse,
        Control target,
        TopLevel root,
        DragArguments drag,
        Action recheckAccepted)
    {
        Exception? completed = null;
        Exception? rejected = null;
        // Unlike the other sequences, this Recheck fails immediately as disposed once the state is
        // dead, before consulting the caller's guard.
        void Recheck()
        {
            if (state.IsDead)
            {
                throw new InputException("UI_INPUT_DISPOSED");
            }

            try
            {
                recheckAccepted();
            }
            catch (Exception exception)
            {
                rejected ??= exception;
                throw;
            }
        }
        Point point = default;
        Control? escapeTarget = null;
        object? owningKeyboard = null;
        FocusOwnership? escapeFocus = null;
        bool finished = false;
        try
        {
            point = PointerPoint(target, root, drag.PointAt(0));
            Recheck();
            state.BeginPointerInput();
            route.Send(api.Pointer(
                mouse, route.InputRoot, RawPointerEventType.LeftButtonDown, point));
            for (int step = 1; step <= drag.Steps; step++)
            {
                point = PointerPoint(target, root, drag.PointAt(step));
                Recheck();
                route.Send(api.Pointer(mouse, route.InputRoot, RawPointerEventType.Move, point,
                    RawInputModifiers.LeftMouseButton));
            }

            Recheck();
            // The capturing control must itself pass ValidateTarget for the same root and be
            // related to the target in the visual tree. Otherwise the drag is treated as not
            // captured.
            Control? capture = api.CaptureTarget(mouse) as Control;
            if (capture is null || ValidateTarget(capture) != root ||
                (!capture.GetSelfAndVisualAncestors().Contains(target) &&
                 !target.GetSelfAndVisualAncestors().Contains(capture)))
            {
                throw new InputException("UI_INPUT_CAPTURE_FAILED");
            }

            // Escape is delivered to the capturing control. Its DataContext is recorded, and
            // ownership is taken so that focus can be cancelled afterwards.
            if (drag.Finish == DragFinish.Escape)
            {
                object keyboard = api.Keyboard();
                owningKeyboard = keyboard;
                escapeTarget = capture;
                object? context = capture.DataContext;
                FocusOwnership owner = new(capture);
                escapeFocus = owner;

                // Runs before each key event. Ownership, keyboard focus, DataContext and root must
                // all be unchanged, and the capture must be the same control or already released.
                void CheckFocus()
                {
                    Recheck();
                    if (!owner.Owns(capture) || !ReferenceEquals(api.FocusedElement(keyboard), capture) ||
                        !ReferenceEquals(capture.DataContext, context) ||
                        ValidateTarget(capture) != root)
                    {
                        throw new InputException("UI_FOCUS_FAILED");
                    }

                    IInputElement? currentCapture = api.CaptureTarget(mouse);
                    if (currentCapture is not null && !ReferenceEquals(currentCapture, capture))
                    {
                        throw new InputException("UI_INPUT_CAPTURE_FAILED");
                    }
                }

                KeyGesture gesture = new(Avalonia.Input.Key.Escape, KeyModifiers.None);
                CheckFocus();
                // The capacity check runs before key-down, because Key records the key as held
                // before sending it.
                state.CheckKeyCapacity(capture, gesture.Key);
                Key(api, state, route, keyboard, capture,
                    InputKind.KeyDown, gesture, owner);
                CheckFocus();
                Key(api, state, route, keyboard, capture,
                    InputKind.KeyUp, gesture, owner);
            }
            else
            {
                route.Send(api.Pointer(mouse, route.InputRoot, RawPointerEventType.CancelCapture, point));
            }

            // After the ending, capture must be gone. A remaining capture fails with
            // UI_INPUT_CAPTURE_REMAINED and is then cancelled in the finally block.
            Recheck();
            if (api.CaptureTarget(mouse) is not null)
            {
                throw new InputException("UI_INPUT_CAPTURE_REMAINED");
            }
            finished = true;
        }
        catch (Exception exception)
        {
            completed = exception;
        }
        finally
        {
            // CancelCapture is sent only if something is still captured, so a finished Escape path
            // does not send an extra cancel.
            if (!state.IsDead)
            {
                if (api.CaptureTarget(mouse) is not null)
                {
                    try
                    {
                        route.Send(api.Pointer(
                            mouse, route.InputRoot, RawPointerEventType.CancelCapture, point));
                    }
                    catch (Exception exception)
                    {
                        state.CleanupFailed("UI_INPUT_POINTER_CANCEL_FAILED");
                        completed ??= exception;
                    }
                }

                try
                {
                    state.LeavePointer(route, point);
                }
                catch (Exception exception)
                {
                    state.CleanupFailed("UI_INPUT_POINTER_LEAVE_FAILED");
                    completed ??= exception;
                }
            }

            // Cancels escape focus only while key state still owns that control. A key-up that
            // already succeeded has forgotten it.
            if (escapeTarget is not null && state.OwnsKeyFocus(escapeTarget))
            {
                CancelOwnedFocus(api, state, owningKeyboard, escapeTarget, escapeFocus);
            }

            escapeFocus?.Dispose();
            // Retirement failure marks pointer debt on the state. It is reported as a generic
            // failure unless an earlier error is already recorded.
            if (!state.RetirePointer())
            {
                completed ??= new InputException("UI_INPUT_FAILED");
            }
        }

        if (rejected is not null)
        {
            state.Dispose();
            ExceptionDispatchInfo.Capture(rejected).Throw();
        }

        if (completed is not null)
        {
            state.Dispose();
            // Unlike the other sequences, coded failures are rethrown as they are, so capture and
            // focus codes reach the caller.
            if (completed is InputException exception)
            {
                throw exception;
            }

            throw new InputException("UI_INPUT_FAILED");
        }

        if (!finished || state.IsDead)
        {
            throw new InputException("UI_INPUT_DISPOSED");
        }
    }

    /// <summary>
    /// Key-down is recorded as held before sending, so the failure path can find and cancel it.
    /// Key-up forgets the pair in finally whether or not the send succeeded. A failed send cancels
    /// owned focus and forgets the key.
    /// </summary>
    private static void Key(RuntimeApi api, RootState state, InputRoute route,
        object keyboard, Control target, InputKind kind, KeyGesture gesture,
        FocusOwnership? focusOwnership)
    {
        if (kind == InputKind.KeyDown)
        {
            state.Hold(target, gesture);
        }

        try
        {
            route.Send(api.Key(keyboard, route.InputRoot,
                kind == InputKind.KeyDown ? RawKeyEventType.KeyDown : RawKeyEventType.KeyUp,
                gesture));
        }
        catch (Exception)
        {
            CancelOwnedFocus(api, state, keyboard, target, focusOwnership);
            state.Forget(target, gesture.Key);
            throw;
        }
        finally
        {
            if (kind == InputKind.KeyUp)
            {
                state.Forget(target, gesture.Key);
            }
        }
    }

    /// <summary>
    /// Acts only when this call's ownership or a held key owns focus on the target, and leaves
    /// other focus alone. Failures are recorded as cleanup codes, not thrown. Every held key for
    /// the target is forgotten afterwards.
    /// </summary>
    private static void CancelOwnedFocus(
        RuntimeApi api,
        RootState state,
        object? keyboard,
        Control target,
        FocusOwnership? ownership)
    {
        if (ownership?.Owns(target) != true && !state.OwnsKeyFocus(target))
        {
            return;
        }

        try
        {
            if (!api.CancelFocus(keyboard ?? api.Keyboard(), target))
            {
                state.CleanupFailed("UI_INPUT_FOCUS_REMAINED");
            }
        }
        catch (Exception)
        {
            state.CleanupFailed("UI_INPUT_FOCUS_CANCEL_FAILED");
        }

        state.ForgetTarget(target);
    }

    /// <summary>
    /// Copies each gesture modifier onto its raw flag. Ctrl+Shift becomes Control | Shift.
    /// </summary>
    private static RawInputModifiers Modifiers(KeyGesture gesture)
    {
        RawInputModifiers modifiers = RawInputModifiers.None;
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Control)) modifiers |= RawInputModifiers.Control;
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Shift)) modifiers |= RawInputModifiers.Shift;
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Alt)) modifiers |= RawInputModifiers.Alt;
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Meta)) modifiers |= RawInputModifiers.Meta;
        return modifiers;
    }

    /// <summary>
    /// Drops dead states that have no debt, and refuses a root whose earlier state still owes
    /// pointer cleanup. Otherwise it reuses the live state for the root or adds a new one, up to
    /// 64.
    /// </summary>
    private RootState GetRoot(TopLevel root, RuntimeApi api)
    {
        _roots.RemoveAll(state => state.IsDead && !state.HasPointerCleanupDebt);
        foreach (RootState current in _roots)
        {
            // A closed surface may still own a private device that needs cleanup;
            // never expose a different device as though it were that surface.
            if (current.OwnsRoot(root) && current.HasPointerCleanupDebt)
            {
                throw new InputException("UI_INPUT_FAILED");
            }

            if (current.Matches(root))
            {
                return current;
            }
        }

        if (_roots.Count >= 64)
        {
            throw new InputException("UI_INPUT_LIMIT");
        }

        RootState state = new(root, api, RecordCleanupError);
        _roots.Add(state);
        return state;
    }

    /// <summary>
    /// Keeps the first 64 codes. Later codes are dropped without notice.
    /// </summary>
    private void RecordCleanupError(string code)
    {
        lock (_cleanupGate)
        {
            if (_cleanupErrors.Count < 64)
            {
                _cleanupErrors.Add(code);
            }
        }
    }

    /// <summary>
    /// Only the first call acts. On the UI thread it releases at once, and elsewhere it posts the
    /// release at Send priority. From then on, CheckDisposed fails any dispatch.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            RequestReleaseRoots();
            return;
        }

        Dispatcher.UIThread.Post(RequestReleaseRoots, DispatcherPriority.Send);
    }

    /// <summary>
    /// While a dispatch is routing events, the release is deferred to that dispatch's finally
    /// block.
    /// </summary>
    private void RequestReleaseRoots()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_routingDepth != 0)
        {
            _releasePending = true;
            return;
        }

        ReleaseRoots();
    }

    /// <summary>
    /// Disposes each state and keeps only those with pointer debt, so GetRoot continues to refuse
    /// their roots.
    /// </summary>
    private void ReleaseRoots()
    {
        Dispatcher.UIThread.VerifyAccess();
        foreach (RootState root in _roots)
        {
            root.Dispose();
        }

        _roots.RemoveAll(root => !root.HasPointerCleanupDebt);
    }

    private void CheckDisposed()
    {
        // Volatile read, because Dispose may set the flag from another thread.
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new InputException("UI_INPUT_DISPOSED");
        }
    }
}
