/*
 * Defines the value sets that the captured-window input boundary exchanges with its callers and
 * with the native layer. They cover the pointer buttons, wheel axes, modifiers and navigation keys
 * a caller may request, the failure codes for pointer dispatch and for other input dispatch, the
 * revocation reasons and the target status. Every member carries an explicit number, so the values
 * stay fixed if members are reordered. Two internal enums record which buttons are held, as bit
 * flags, and which native pointer message kind to post.
 */
namespace CallaVia.Studio.ScreenCapture;

/// <summary>Pointer button accepted by the captured-window pointer boundary.</summary>
public enum CapturedWindowPointerButton
{
    /// <summary>
    /// Button values run from 0 to 2 and are not bit flags, so they cannot be combined; sets of
    /// held buttons use CapturedWindowPointerButtonState, where Left, Middle and Right are 1, 2 and
    /// 4.
    /// </summary>
    Left = 0,
    Middle = 1,
    Right = 2
}

/// <summary>Stable reason a captured-window pointer request could not be delivered.</summary>
public enum CapturedWindowPointerDispatchFailure
{
    /// <summary>
    /// Zero is the default enum value, so a result whose failure field was never set reads as None.
    /// </summary>
    None = 0,
    Disposed = 1,
    TargetUnavailable = 2,
    TargetChanged = 3,
    WindowDoesNotExist = 4,
    ProcessMismatch = 5,
    ClientGeometryChanged = 6,
    CoordinatesOutsideClient = 7,
    CoordinatesNotRepresentable = 8,
    NativeTargetResolutionFailed = 9,
    UnsupportedButton = 10,
    UnsupportedClickCount = 11,
    UnsupportedModifiers = 12,
    ButtonAlreadyPressed = 13,
    ButtonNotPressed = 14,
    BlockedByUipi = 15,
    NativePostFailed = 16,
    InputUnavailable = 17,
    SourceDisposed = 18,
    ActivationLost = 19,
    BlockedByInputIsolation = 20,
    InvalidGeometry = 21,
    InvalidVisualState = 22,
    InvalidWindow = 23,
    RejectedGeometry = 24
}

/// <summary>Stable reason a captured-window wheel, key or text request could not be delivered.</summary>
public enum CapturedWindowInputDispatchFailure
{
    None = 0,
    Disposed = 1,
    TargetUnavailable = 2,
    TargetChanged = 3,
    WindowDoesNotExist = 4,
    ProcessMismatch = 5,
    ClientGeometryChanged = 6,
    CoordinatesOutsideClient = 7,
    CoordinatesNotRepresentable = 8,
    NativeCoordinateConversionFailed = 9,
    NativeTargetResolutionFailed = 10,
    UnsupportedWheelAxis = 11,
    WheelDeltaZero = 12,
    WheelDeltaNotRepresentable = 13,
    UnsupportedModifiers = 14,
    UnsupportedNavigationKey = 15,
    KeyMappingFailed = 16,
    KeyAlreadyPressed = 17,
    KeyNotPressed = 18,
    InvalidText = 19,
    Interrupted = 20,
    TextOperationInProgress = 21,
    KeyboardFocusUnavailable = 22,
    KeyboardFocusChanged = 23,
    PointerReleaseFailed = 24,
    BlockedByUipi = 25,
    NativePostFailed = 26,
    InputUnavailable = 27,
    SourceDisposed = 28,
    ActivationLost = 29,
    BlockedByInputIsolation = 30,
    InvalidGeometry = 31,
    InvalidKeyboardState = 32,
    InvalidPayload = 33,
    InvalidVisualState = 34,
    InvalidWindow = 35,
    RejectedGeometry = 36,
    ReleaseIncomplete = 37,
    TargetLost = 38
}

/// <summary>Stable reason captured-window pointer or keyboard authority was revoked.</summary>
public enum CapturedWindowInputRevocationReason
{
    None = 0,
    MonitorCapture = 1,
    CaptureStopped = 2,
    CaptureLost = 3,
    TargetChanged = 4,
    TargetUnavailable = 5,
    InvalidIdentity = 6,
    ReleaseFailed = 7,
    PersistedIdentityNotAuthoritative = 8,
    HeuristicTargetResolution = 9,
    Disposed = 10
}

/// <summary>Stable status for the current public captured-window input target.</summary>
public enum CapturedWindowInputTargetStatus
{
    Unavailable = 0,
    Selected = 1,
    Active = 2,
    Revoked = 3
}

internal enum CapturedWindowInputTargetReconcileOutcome
{
    Unchanged = 0,
    Superseded = 1,
    Refreshed = 2,
    TargetUnavailable = 3,
    ReleaseFailed = 4
}

/// <summary>Key-modifier facts that are provably inferable from queued keyboard messages.</summary>
[Flags]
public enum CapturedWindowPointerModifiers
{
    /// <summary>
    /// These are bit flags, so Shift and Control combine; for example, Shift | Control = 3.
    /// </summary>
    None = 0,
    Shift = 1 << 0,
    Control = 1 << 1
}

/// <summary>
/// Each button has its own bit so several can be held at once; for example, Left held with Right is
/// 1 | 4 = 5.
/// </summary>
[Flags]
internal enum CapturedWindowPointerButtonState
{
    None = 0,
    Left = 1 << 0,
    Middle = 1 << 1,
    Right = 1 << 2
}

/// <summary>Edit and navigation operations that captured-window key injection can represent without loss.</summary>
public enum CapturedWindowNavigationKey
{
    Backspace = 0,
    Tab = 1,
    Enter = 2,
    Escape = 3,
    PageUp = 4,
    PageDown = 5,
    End = 6,
    Home = 7,
    Left = 8,
    Up = 9,
    Right = 10,
    Down = 11,
    Insert = 12,
    Delete = 13,
    /// <summary>
    /// The arrow names are aliases with the same values as Left, Up, Right and Down, so either name
    /// compares equal and stands for the same key.
    /// </summary>
    ArrowLeft = Left,
    ArrowUp = Up,
    ArrowRight = Right,
    ArrowDown = Down
}

/// <summary>Wheel axis accepted by the captured-window wheel boundary.</summary>
public enum CapturedWindowWheelAxis
{
    Vertical = 0,
    Horizontal = 1
}

/// <summary>
/// Each button has separate down, double-click and up kinds, and Move is the only kind with no
/// button transition.
/// </summary>
internal enum CapturedWindowPointerMessageKind
{
    Move = 0,
    LeftButtonDown = 1,
    LeftButtonDoubleClick = 2,
    LeftButtonUp = 3,
    MiddleButtonDown = 4,
    MiddleButtonDoubleClick = 5,
    MiddleButtonUp = 6,
    RightButtonDown = 7,
    RightButtonDoubleClick = 8,
    RightButtonUp = 9
}
