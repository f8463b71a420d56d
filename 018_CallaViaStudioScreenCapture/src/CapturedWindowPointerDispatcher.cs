namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Posts pointer, wheel, key and text input to the ledger's current Active target through the
/// native boundary. Every request is admitted only for the exact current snapshot, a live window
/// of the same process and the same client size; held buttons and keys are tracked so they can be
/// released before the target changes.
/// </summary>
internal sealed class CapturedWindowPointerDispatcher : IDisposable
{
    private const int ErrorAccessDenied = 5;
    private const CapturedWindowPointerModifiers SupportedModifiers =
        CapturedWindowPointerModifiers.Shift | CapturedWindowPointerModifiers.Control;

    private readonly CapturedWindowInputTargetLedger _ledger;
    private readonly ICapturedWindowPointerNativeApi _native;
    private readonly Lock _sync = new();
    private readonly Dictionary<CapturedWindowPointerButton, HeldButton> _pressedButtons = [];
    private readonly Dictionary<int, CapturedWindowNativeKey> _pressedKeys = [];
    private nint _rootWindow;
    private CapturedWindowNativeMessageTarget _keyboardTarget;
    private int _lastClientX;
    private int _lastClientY;
    /// <summary>Snapshots published at or before this transition count are no longer admitted.</summary>
    private long _closedThroughTransition;
    private bool _disposed;

    private long _pointerAdmitted, _pointerRejected, _pointerPostFailed, _pointerReleaseAttempted, _pointerReleaseFailed;
    private CapturedWindowPointerDispatchFailure _pointerLastFailure;
    private int _pointerLastNativeError;
    private long _inputAdmitted, _inputRejected, _inputPostFailed, _inputReleaseAttempted, _inputReleaseFailed;
    private CapturedWindowInputDispatchFailure _inputLastFailure;
    private int _inputLastNativeError;

    public CapturedWindowPointerDispatcher(
        CapturedWindowInputTargetLedger ledger,
        ICapturedWindowPointerNativeApi native)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(native);
        _ledger = ledger;
        _native = native;
    }

    public CapturedWindowPointerDispatchResult TryMove(
        CapturedWindowInputTargetSnapshot target, int clientX, int clientY,
        CapturedWindowPointerModifiers modifiers)
    {
        using var scope = _sync.EnterScope();
        if ((modifiers & ~SupportedModifiers) != 0)
            return PointerFailed(CapturedWindowPointerDispatchFailure.UnsupportedModifiers, 0);
        var failure = AdmitPointer(target, clientX, clientY, out var pointerTarget, out int error);
        if (failure != CapturedWindowPointerDispatchFailure.None) return PointerFailed(failure, error);
        return PostPointer(pointerTarget, CapturedWindowPointerMessageKind.Move, modifiers);
    }

    public CapturedWindowPointerDispatchResult TryPress(
        CapturedWindowInputTargetSnapshot target, int clientX, int clientY,
        CapturedWindowPointerButton button, int clickCount, CapturedWindowPointerModifiers modifiers)
    {
        using var scope = _sync.EnterScope();
        if (!Enum.IsDefined(button))
            return PointerFailed(CapturedWindowPointerDispatchFailure.UnsupportedButton, 0);
        if (clickCount is not (1 or 2))
            return PointerFailed(CapturedWindowPointerDispatchFailure.UnsupportedClickCount, 0);
        if ((modifiers & ~SupportedModifiers) != 0)
            return PointerFailed(CapturedWindowPointerDispatchFailure.UnsupportedModifiers, 0);
        if (_pressedButtons.ContainsKey(button))
            return PointerFailed(CapturedWindowPointerDispatchFailure.ButtonAlreadyPressed, 0);
        var failure = AdmitPointer(target, clientX, clientY, out var pointerTarget, out int error);
        if (failure != CapturedWindowPointerDispatchFailure.None) return PointerFailed(failure, error);
        // The pressed window's identity is held until the button goes up, so the release cannot
        // land on a recycled handle.
        if (!_native.TryAcquireMessageTargetIdentity(
                target.WindowHandle, pointerTarget.Target, out var held, out error))
            return PointerFailed(CapturedWindowPointerDispatchFailure.NativeTargetResolutionFailed, error);
        var kind = (button, clickCount) switch
        {
            (CapturedWindowPointerButton.Left, 1) => CapturedWindowPointerMessageKind.LeftButtonDown,
            (CapturedWindowPointerButton.Left, _) => CapturedWindowPointerMessageKind.LeftButtonDoubleClick,
            (CapturedWindowPointerButton.Middle, 1) => CapturedWindowPointerMessageKind.MiddleButtonDown,
            (CapturedWindowPointerButton.Middle, _) => CapturedWindowPointerMessageKind.MiddleButtonDoubleClick,
            (CapturedWindowPointerButton.Right, 1) => CapturedWindowPointerMessageKind.RightButtonDown,
            _ => CapturedWindowPointerMessageKind.RightButtonDoubleClick,
        };
        _pressedButtons[button] = new HeldButton(held);
        var result = PostPointer(pointerTarget with { Target = held }, kind, modifiers);
        if (!result.Succeeded)
        {
            _pressedButtons.Remove(button);
            _native.ReleaseMessageTargetIdentity(held);
        }
        return result;
    }

    public CapturedWindowPointerDispatchResult TryRelease(
        CapturedWindowInputTargetSnapshot target, int clientX, int clientY,
        CapturedWindowPointerButton button, CapturedWindowPointerModifiers modifiers)
    {
        using var scope = _sync.EnterScope();
        if (!Enum.IsDefined(button))
            return PointerFailed(CapturedWindowPointerDispatchFailure.UnsupportedButton, 0);
        if ((modifiers & ~SupportedModifiers) != 0)
            return PointerFailed(CapturedWindowPointerDispatchFailure.UnsupportedModifiers, 0);
        if (!_pressedButtons.TryGetValue(button, out var pressed))
            return PointerFailed(CapturedWindowPointerDispatchFailure.ButtonNotPressed, 0);
        var failure = AdmitGeometry(target, clientX, clientY);
        if (failure != CapturedWindowPointerDispatchFailure.None) return PointerFailed(failure, 0);
        // The release goes to the window that took the press, with the point mapped into it.
        if (!_native.TryMapPointerTarget(target.WindowHandle, pressed.Target, clientX, clientY,
                out var pointerTarget, out int error))
            return PointerFailed(CapturedWindowPointerDispatchFailure.NativeTargetResolutionFailed, error);
        _pressedButtons.Remove(button);
        _native.ReleaseMessageTargetIdentity(pressed.Target);
        return PostPointer(pointerTarget, UpKind(button), modifiers);
    }

    public CapturedWindowPointerDispatchResult ReleasePressedButtons()
    {
        using var scope = _sync.EnterScope();
        CapturedWindowPointerDispatchResult first = new(true, CapturedWindowPointerDispatchFailure.None, 0);
        foreach (var (button, pressed) in _pressedButtons.ToArray())
        {
            Interlocked.Increment(ref _pointerReleaseAttempted);
            _pressedButtons.Remove(button);
            int error = 0;
            bool posted =
                _native.TryValidateMessageTarget(_rootWindow, pressed.Target, out error) &&
                _native.TryMapPointerTarget(_rootWindow, pressed.Target, _lastClientX, _lastClientY,
                    out var pointerTarget, out error) &&
                _native.TryPostPointerMessage(pointerTarget.Target.WindowHandle, UpKind(button),
                    pointerTarget.ClientX, pointerTarget.ClientY, HeldButtonState(),
                    CapturedWindowPointerModifiers.None, out error);
            _native.ReleaseMessageTargetIdentity(pressed.Target);
            if (!posted)
            {
                Interlocked.Increment(ref _pointerReleaseFailed);
                if (first.Succeeded)
                    first = PointerFailed(PostFailure(error), error);
            }
        }
        return first;
    }

    public CapturedWindowPointerTelemetrySnapshot GetTelemetrySnapshot()
    {
        using var scope = _sync.EnterScope();
        return new(_pointerAdmitted, _pointerRejected, _pointerPostFailed, _pointerReleaseAttempted,
            _pointerReleaseFailed, _pointerLastFailure, _pointerLastNativeError);
    }

    public CapturedWindowInputDispatchResult TryWheel(
        CapturedWindowInputTargetSnapshot target, int clientX, int clientY,
        CapturedWindowWheelAxis axis, int delta, CapturedWindowPointerModifiers modifiers)
    {
        using var scope = _sync.EnterScope();
        if (!Enum.IsDefined(axis))
            return InputFailed(CapturedWindowInputDispatchFailure.UnsupportedWheelAxis, 0);
        if (delta == 0)
            return InputFailed(CapturedWindowInputDispatchFailure.WheelDeltaZero, 0);
        // The wheel delta travels in the high word of wParam.
        if (delta is < short.MinValue or > short.MaxValue)
            return InputFailed(CapturedWindowInputDispatchFailure.WheelDeltaNotRepresentable, 0);
        if ((modifiers & ~SupportedModifiers) != 0)
            return InputFailed(CapturedWindowInputDispatchFailure.UnsupportedModifiers, 0);
        var failure = AdmitPointer(target, clientX, clientY, out var pointerTarget, out int error);
        if (failure != CapturedWindowPointerDispatchFailure.None)
            return InputFailed(ToInputFailure(failure), error);
        if (!_native.TryClientToScreen(target.WindowHandle, clientX, clientY,
                out int screenX, out int screenY, out error))
            return InputFailed(CapturedWindowInputDispatchFailure.NativeCoordinateConversionFailed, error);
        Interlocked.Increment(ref _inputAdmitted);
        if (!_native.TryPostWheelMessage(pointerTarget.Target.WindowHandle, axis, screenX, screenY,
                delta, HeldButtonState(), modifiers, out error))
            return InputPostFailed(error, 0);
        return new(true, CapturedWindowInputDispatchFailure.None, 0, 1);
    }

    public CapturedWindowInputDispatchResult TryNavigationKeyDown(
        CapturedWindowInputTargetSnapshot target, CapturedWindowNavigationKey key, bool isRepeat)
    {
        using var scope = _sync.EnterScope();
        if (!Enum.IsDefined(key))
            return InputFailed(CapturedWindowInputDispatchFailure.UnsupportedNavigationKey, 0);
        int virtualKey = VirtualKeyOf(key);
        bool held = _pressedKeys.ContainsKey(virtualKey);
        if (held && !isRepeat)
            return InputFailed(CapturedWindowInputDispatchFailure.KeyAlreadyPressed, 0);
        if (!held && isRepeat)
            return InputFailed(CapturedWindowInputDispatchFailure.KeyNotPressed, 0);
        var failure = AdmitKeyboard(target, out var keyboardTarget, out int error);
        if (failure != CapturedWindowInputDispatchFailure.None) return InputFailed(failure, error);
        if (!_native.TryResolveKey(virtualKey, out var nativeKey))
            return InputFailed(CapturedWindowInputDispatchFailure.KeyMappingFailed, 0);
        Interlocked.Increment(ref _inputAdmitted);
        if (!_native.TryPostKeyMessage(keyboardTarget.WindowHandle, nativeKey, isKeyUp: false,
                wasPreviouslyDown: isRepeat, out error))
            return InputPostFailed(error, 0);
        _pressedKeys[virtualKey] = nativeKey;
        return new(true, CapturedWindowInputDispatchFailure.None, 0, 1);
    }

    public CapturedWindowInputDispatchResult TryNavigationKeyUp(
        CapturedWindowInputTargetSnapshot target, CapturedWindowNavigationKey key)
    {
        using var scope = _sync.EnterScope();
        if (!Enum.IsDefined(key))
            return InputFailed(CapturedWindowInputDispatchFailure.UnsupportedNavigationKey, 0);
        if (!_pressedKeys.TryGetValue(VirtualKeyOf(key), out var nativeKey))
            return InputFailed(CapturedWindowInputDispatchFailure.KeyNotPressed, 0);
        var failure = AdmitKeyboard(target, out var keyboardTarget, out int error);
        if (failure != CapturedWindowInputDispatchFailure.None) return InputFailed(failure, error);
        Interlocked.Increment(ref _inputAdmitted);
        _pressedKeys.Remove(nativeKey.VirtualKey);
        if (!_native.TryPostKeyMessage(keyboardTarget.WindowHandle, nativeKey, isKeyUp: true,
                wasPreviouslyDown: true, out error))
            return InputPostFailed(error, 0);
        return new(true, CapturedWindowInputDispatchFailure.None, 0, 1);
    }

    public CapturedWindowInputDispatchResult TryPrintableText(
        CapturedWindowInputTargetSnapshot target, string text)
    {
        using var scope = _sync.EnterScope();
        if (!IsPrintable(text))
            return InputFailed(CapturedWindowInputDispatchFailure.InvalidPayload, 0);
        var failure = AdmitKeyboard(target, out var keyboardTarget, out int error);
        if (failure != CapturedWindowInputDispatchFailure.None) return InputFailed(failure, error);
        Interlocked.Increment(ref _inputAdmitted);
        int posted = 0;
        foreach (char codeUnit in text)
        {
            if (!_native.TryPostTextMessage(keyboardTarget.WindowHandle, codeUnit, out error))
                return InputPostFailed(error, posted);
            posted++;
        }
        return new(true, CapturedWindowInputDispatchFailure.None, 0, posted);
    }

    public CapturedWindowInputDispatchResult ReleasePressedKeys()
    {
        using var scope = _sync.EnterScope();
        int posted = 0, firstError = 0;
        bool failed = false;
        foreach (var nativeKey in _pressedKeys.Values.ToArray())
        {
            Interlocked.Increment(ref _inputReleaseAttempted);
            _pressedKeys.Remove(nativeKey.VirtualKey);
            int error = 0;
            if (_keyboardTarget.IsValid &&
                _native.TryValidateMessageTarget(_rootWindow, _keyboardTarget, out error) &&
                _native.TryPostKeyMessage(_keyboardTarget.WindowHandle, nativeKey, isKeyUp: true,
                    wasPreviouslyDown: true, out error))
            {
                posted++;
                continue;
            }
            Interlocked.Increment(ref _inputReleaseFailed);
            if (!failed) firstError = error;
            failed = true;
        }
        return failed
            ? InputFailed(CapturedWindowInputDispatchFailure.ReleaseIncomplete, firstError, posted)
            : new(true, CapturedWindowInputDispatchFailure.None, 0, posted);
    }

    public CapturedWindowInputDispatchResult ReleasePressedInput()
    {
        using var scope = _sync.EnterScope();
        var keys = ReleasePressedKeys();
        var buttons = ReleasePressedButtons();
        if (!keys.Succeeded) return keys;
        return buttons.Succeeded
            ? keys
            : InputFailed(CapturedWindowInputDispatchFailure.PointerReleaseFailed, buttons.NativeError, keys.PostedCount);
    }

    /// <summary>
    /// Stops admitting every snapshot published so far, then releases held input; a later
    /// activation in the ledger opens admission again.
    /// </summary>
    public CapturedWindowInputDispatchResult CloseAdmissionAndReleasePressedInput()
    {
        using var scope = _sync.EnterScope();
        _closedThroughTransition = _ledger.GetSnapshot().TransitionCount;
        return ReleasePressedInput();
    }

    public CapturedWindowInputTelemetrySnapshot GetInputTelemetrySnapshot()
    {
        using var scope = _sync.EnterScope();
        return new(_inputAdmitted, _inputRejected, _inputPostFailed, _inputReleaseAttempted,
            _inputReleaseFailed, _inputLastFailure, _inputLastNativeError);
    }

    public void Dispose()
    {
        using var scope = _sync.EnterScope();
        if (_disposed) return;
        CloseAdmissionAndReleasePressedInput();
        _disposed = true;
    }

    private CapturedWindowPointerDispatchFailure AdmitGeometry(
        CapturedWindowInputTargetSnapshot target, int clientX, int clientY)
    {
        if (_disposed) return CapturedWindowPointerDispatchFailure.Disposed;
        if (!target.IsInputEligible) return CapturedWindowPointerDispatchFailure.TargetUnavailable;
        if (target.TransitionCount <= _closedThroughTransition || !_ledger.IsCurrentActive(target))
            return CapturedWindowPointerDispatchFailure.TargetChanged;
        if (!_native.IsWindow(target.WindowHandle)) return CapturedWindowPointerDispatchFailure.WindowDoesNotExist;
        if (!_native.TryGetProcessId(target.WindowHandle, out int processId) || processId != target.ProcessId)
            return CapturedWindowPointerDispatchFailure.ProcessMismatch;
        if (!_native.TryGetClientSize(target.WindowHandle, out int width, out int height) ||
            width != target.ClientWidth || height != target.ClientHeight)
            return CapturedWindowPointerDispatchFailure.ClientGeometryChanged;
        if (clientX < 0 || clientY < 0 || clientX >= width || clientY >= height)
            return CapturedWindowPointerDispatchFailure.CoordinatesOutsideClient;
        _rootWindow = target.WindowHandle;
        return CapturedWindowPointerDispatchFailure.None;
    }

    private CapturedWindowPointerDispatchFailure AdmitPointer(
        CapturedWindowInputTargetSnapshot target, int clientX, int clientY,
        out CapturedWindowNativePointerTarget pointerTarget, out int nativeError)
    {
        pointerTarget = default;
        nativeError = 0;
        var failure = AdmitGeometry(target, clientX, clientY);
        if (failure != CapturedWindowPointerDispatchFailure.None) return failure;
        if (!_native.TryResolvePointerTarget(target.WindowHandle, clientX, clientY, out pointerTarget, out nativeError))
            return CapturedWindowPointerDispatchFailure.NativeTargetResolutionFailed;
        _lastClientX = clientX;
        _lastClientY = clientY;
        return CapturedWindowPointerDispatchFailure.None;
    }

    private CapturedWindowInputDispatchFailure AdmitKeyboard(
        CapturedWindowInputTargetSnapshot target,
        out CapturedWindowNativeMessageTarget keyboardTarget, out int nativeError)
    {
        keyboardTarget = default;
        nativeError = 0;
        var failure = AdmitGeometry(target, 0, 0);
        if (failure != CapturedWindowPointerDispatchFailure.None) return ToInputFailure(failure);
        // While keys are held the focus must stay on the window that took their key-downs.
        bool requirePreferred = _pressedKeys.Count > 0;
        if (!_native.TryResolveKeyboardTarget(target.WindowHandle, _keyboardTarget, requirePreferred,
                out keyboardTarget, out nativeError))
            return requirePreferred
                ? CapturedWindowInputDispatchFailure.KeyboardFocusChanged
                : CapturedWindowInputDispatchFailure.KeyboardFocusUnavailable;
        _keyboardTarget = keyboardTarget;
        return CapturedWindowInputDispatchFailure.None;
    }

    private CapturedWindowPointerDispatchResult PostPointer(
        CapturedWindowNativePointerTarget pointerTarget, CapturedWindowPointerMessageKind kind,
        CapturedWindowPointerModifiers modifiers)
    {
        Interlocked.Increment(ref _pointerAdmitted);
        CapturedWindowPointerTrace.Write($"post {kind} at {pointerTarget.ClientX},{pointerTarget.ClientY}");
        if (_native.TryPostPointerMessage(pointerTarget.Target.WindowHandle, kind, pointerTarget.ClientX,
                pointerTarget.ClientY, HeldButtonState(), modifiers, out int error))
            return new(true, CapturedWindowPointerDispatchFailure.None, 0);
        Interlocked.Increment(ref _pointerPostFailed);
        return PointerFailed(PostFailure(error), error, rejected: false);
    }

    private CapturedWindowPointerDispatchResult PointerFailed(
        CapturedWindowPointerDispatchFailure failure, int nativeError, bool rejected = true)
    {
        if (rejected) Interlocked.Increment(ref _pointerRejected);
        _pointerLastFailure = failure;
        _pointerLastNativeError = nativeError;
        return new(false, failure, nativeError);
    }

    private CapturedWindowInputDispatchResult InputPostFailed(int nativeError, int posted)
    {
        Interlocked.Increment(ref _inputPostFailed);
        var failure = nativeError == ErrorAccessDenied
            ? CapturedWindowInputDispatchFailure.BlockedByUipi
            : CapturedWindowInputDispatchFailure.NativePostFailed;
        _inputLastFailure = failure;
        _inputLastNativeError = nativeError;
        return new(false, failure, nativeError, posted);
    }

    private CapturedWindowInputDispatchResult InputFailed(
        CapturedWindowInputDispatchFailure failure, int nativeError, int posted = 0)
    {
        Interlocked.Increment(ref _inputRejected);
        _inputLastFailure = failure;
        _inputLastNativeError = nativeError;
        return new(false, failure, nativeError, posted);
    }

    private CapturedWindowPointerButtonState HeldButtonState()
    {
        var state = CapturedWindowPointerButtonState.None;
        foreach (var button in _pressedButtons.Keys)
            state |= button switch
            {
                CapturedWindowPointerButton.Left => CapturedWindowPointerButtonState.Left,
                CapturedWindowPointerButton.Middle => CapturedWindowPointerButtonState.Middle,
                _ => CapturedWindowPointerButtonState.Right,
            };
        return state;
    }

    private static CapturedWindowPointerDispatchFailure PostFailure(int nativeError) =>
        nativeError == ErrorAccessDenied
            ? CapturedWindowPointerDispatchFailure.BlockedByUipi
            : CapturedWindowPointerDispatchFailure.NativePostFailed;

    private static CapturedWindowPointerMessageKind UpKind(CapturedWindowPointerButton button) => button switch
    {
        CapturedWindowPointerButton.Left => CapturedWindowPointerMessageKind.LeftButtonUp,
        CapturedWindowPointerButton.Middle => CapturedWindowPointerMessageKind.MiddleButtonUp,
        _ => CapturedWindowPointerMessageKind.RightButtonUp,
    };

    private static CapturedWindowInputDispatchFailure ToInputFailure(CapturedWindowPointerDispatchFailure failure) =>
        failure switch
        {
            CapturedWindowPointerDispatchFailure.Disposed => CapturedWindowInputDispatchFailure.Disposed,
            CapturedWindowPointerDispatchFailure.TargetUnavailable => CapturedWindowInputDispatchFailure.TargetUnavailable,
            CapturedWindowPointerDispatchFailure.TargetChanged => CapturedWindowInputDispatchFailure.TargetChanged,
            CapturedWindowPointerDispatchFailure.WindowDoesNotExist => CapturedWindowInputDispatchFailure.WindowDoesNotExist,
            CapturedWindowPointerDispatchFailure.ProcessMismatch => CapturedWindowInputDispatchFailure.ProcessMismatch,
            CapturedWindowPointerDispatchFailure.ClientGeometryChanged => CapturedWindowInputDispatchFailure.ClientGeometryChanged,
            CapturedWindowPointerDispatchFailure.CoordinatesOutsideClient => CapturedWindowInputDispatchFailure.CoordinatesOutsideClient,
            CapturedWindowPointerDispatchFailure.CoordinatesNotRepresentable => CapturedWindowInputDispatchFailure.CoordinatesNotRepresentable,
            _ => CapturedWindowInputDispatchFailure.NativeTargetResolutionFailed,
        };

    /// <summary>Virtual-key codes of the navigation keys.</summary>
    private static int VirtualKeyOf(CapturedWindowNavigationKey key) => key switch
    {
        CapturedWindowNavigationKey.Backspace => 0x08,
        CapturedWindowNavigationKey.Tab => 0x09,
        CapturedWindowNavigationKey.Enter => 0x0D,
        CapturedWindowNavigationKey.Escape => 0x1B,
        CapturedWindowNavigationKey.PageUp => 0x21,
        CapturedWindowNavigationKey.PageDown => 0x22,
        CapturedWindowNavigationKey.End => 0x23,
        CapturedWindowNavigationKey.Home => 0x24,
        CapturedWindowNavigationKey.Left => 0x25,
        CapturedWindowNavigationKey.Up => 0x26,
        CapturedWindowNavigationKey.Right => 0x27,
        CapturedWindowNavigationKey.Down => 0x28,
        CapturedWindowNavigationKey.Insert => 0x2D,
        _ => 0x2E,
    };

    /// <summary>Non-empty text without control characters or broken surrogate pairs.</summary>
    private static bool IsPrintable(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsControl(c)) return false;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false;
                i++;
            }
            else if (char.IsLowSurrogate(c)) return false;
        }
        return true;
    }

    private readonly record struct HeldButton(CapturedWindowNativeMessageTarget Target);
}
