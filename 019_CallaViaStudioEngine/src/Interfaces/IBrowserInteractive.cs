// BrowserSource interaction contract: the scene's
// preview/scene-editor promote a browser source to an interactive surface by
// forwarding input events straight into the chromium view — callers never
// touch CEF types, and windowless CEF rejects committed input without these
// focus calls; the host may use
// Chromium's public widget host implementation for that boundary.
// Coordinates are view pixels at (possibly) fractional device scale — the
// implementation converts to CEF's DIP coordinate space using the frame's
// DeviceScaleFactor, so pointer coordinates map exactly onto the composited
// frame (no DPI drift).

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Bit flags, so keyboard modifiers and held mouse buttons can be combined in one value.
/// </summary>
[Flags]
public enum BrowserInputModifiers
{
    None = 0,
    Shift = 1 << 0,
    Control = 1 << 1,
    Alt = 1 << 2,
    LeftButton = 1 << 3,
    MiddleButton = 1 << 4,
    RightButton = 1 << 5
}

/// <summary>
/// RawKeyDown, KeyDown, KeyUp and Char mirror the separate key event phases a Chromium view
/// expects.
/// </summary>
public enum BrowserKeyEventKind
{
    RawKeyDown,
    KeyDown,
    KeyUp,
    Char
}

public enum BrowserMouseButton
{
    Left,
    Middle,
    Right
}

public enum BrowserTouchKind
{
    Pressed,
    Moved,
    Released,
    Cancelled,
    Began = Pressed,
    Ended = Released,
    Down = Pressed,
    Move = Moved,
    Up = Released,
    Cancel = Cancelled
}

/// <summary>
/// Viewport size in view pixels; callers clamp pointer coordinates to these bounds before sending.
/// </summary>
public interface IBrowserInteractive
{
    int ViewportWidth { get; }

    int ViewportHeight { get; }

    /// <summary>
    /// leave is true when the pointer exits the view, so hover state can be cleared.
    /// </summary>
    void SendMouseMove(int x, int y, BrowserInputModifiers modifiers, bool gone);

    /// <summary>
    /// clickCount lets double and triple clicks be told apart from a series of single clicks.
    /// </summary>
    void SendMouseButton(int x, int y, BrowserMouseButton button, bool isUp,
        int clickCount, BrowserInputModifiers modifiers);

    void SendMouseWheel(int x, int y, int deltaX, int deltaY, BrowserInputModifiers modifiers);

    /// <summary>
    /// The touch id ties Pressed, Moved and Released events to one contact; pressure is passed
    /// through as given.
    /// </summary>
    void SendTouch(int id, BrowserTouchKind kind, float x, float y, float pressure,
        BrowserInputModifiers modifiers);

    /// <summary>
    /// Raw key event. <paramref name="character"/> is the UTF-16 unit
    /// accompanying a <see cref="BrowserKeyEventKind.Char"/> event (0 for other
    /// kinds). <paramref name="windowsKeyCode"/> is the Win32 virtual key code;
    /// hosts translate DOM key codes at this boundary.
    /// </summary>
    void SendKey(BrowserKeyEventKind kind, int windowsKeyCode, int nativeKeyCode,
        char character, BrowserInputModifiers modifiers);

    /// <summary>
    /// Notifies the engine-owned Chromium Widget-host implementation whether editable
    /// content should accept committed keyboard events.
    /// </summary>
    void SetFocus(bool focused);
}
