/*
 * Declares the contract for a browser engine that takes navigation, script, history, resize,
 * scale, focus and input calls, and pushes results back through events: CPU frames, GPU frame
 * pointers with two sizes, audio packets, audio stream boundaries and address changes. Input calls
 * carry a modifier flag set that mixes keyboard keys and held mouse buttons. Separate small
 * interfaces add asynchronous document navigation, evaluation and PDF printing, a readback
 * telemetry snapshot, session isolation, zoom and scrollbar mode.
 */
using System;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Browser;

public interface IBrowserEngine : IDisposable
{
    event Action<BrowserCpuFrame>? FrameReady;
    event Action<nint, int, int>? GpuFrameReady;
    event Action<nint, int, int, int, long>? AudioPacketReady;
    event Action? AudioStreamBoundary;
    event Action<string>? AddressChanged;

    string CurrentAddress { get; }
    bool IsRunning { get; }
    nint CaptureTexturePointer { get; }

    void Start();
    void Stop();
    void Navigate(string url);
    void ExecuteScript(string script);
    void GoBack();
    void GoForward();
    void Reload(bool ignoreCache);
    void Resize(int width, int height);
    void SetRenderScale(float scale);
    int ViewportWidth { get; }
    int ViewportHeight { get; }
    void SendMouseMove(int x, int y, BrowserInputModifiers modifiers, bool leave);
    void SendMouseButton(int x, int y, BrowserMouseButton button, bool isUp, int clickCount, BrowserInputModifiers modifiers);
    void SendMouseWheel(int x, int y, int deltaX, int deltaY, BrowserInputModifiers modifiers);
    void SendTouch(int id, BrowserTouchKind kind, float x, float y, float pressure, BrowserInputModifiers modifiers);
    void SendKey(BrowserKeyEventKind kind, int windowsKeyCode, int nativeKeyCode, char character, BrowserInputModifiers modifiers);
    void SetFocus(bool focused);
}

/// <summary>
/// Each base member is a separate bit, so values combine: Shift | LeftButton is 1 | 8 = 9, and
/// holding Control with the right button gives 2 | 32 = 34.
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
    RightButton = 1 << 5,
    /// <summary>
    /// The LeftMouse, MiddleMouse, RightMouse, Left, Middle and Right members reuse the three
    /// button bits and add no new values, so a test for Left matches LeftButton exactly.
    /// </summary>
    LeftMouse = LeftButton,
    MiddleMouse = MiddleButton,
    RightMouse = RightButton,
    Left = LeftButton,
    Middle = MiddleButton,
    Right = RightButton
}

public enum BrowserMouseButton { Left, Middle, Right }

/// <summary>
/// Down, Move, Up and Cancel equal Pressed, Moved, Released and Cancelled, so either spelling
/// compares equal and switches cannot list both as separate cases.
/// </summary>
public enum BrowserTouchKind { Pressed, Moved, Released, Cancelled, Down = Pressed, Move = Moved, Up = Released, Cancel = Cancelled }

/// <summary>
/// Character has the same value as Char.
/// </summary>
public enum BrowserKeyEventKind { RawKeyDown, KeyDown, KeyUp, Char, Character = Char }

enum DeferredBrowserActionKind
{
    None,
    Navigation,
    Script
}

enum ObserverLifecycleRequest
{
    None,
    Stop,
    Dispose
}

public interface ICpuReadbackTelemetrySource
{
    CpuReadbackTelemetrySnapshot GetCpuReadbackTelemetrySnapshot();
}

public interface IBrowserDocumentRenderer : IAsyncDisposable
{
    Task NavigateAsync(string resource, CancellationToken cancellationToken);
    Task<string> EvaluateAsync(string expression, CancellationToken cancellationToken);
    Task PrintPdfAsync(
        string destination,
        double widthInches,
        double heightInches,
        int maximumPages,
        CancellationToken cancellationToken);
}

public interface IBrowserSessionPolicy
{
    void SetUseIsolatedSession(bool isolated);
}

public interface IBrowserZoom
{
    void SetZoomFactor(double factor);
}

public interface IBrowserScrollbarAppearance
{
    void SetScrollbarMode(int mode);
}
