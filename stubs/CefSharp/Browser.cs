// Stand-in for CefSharp's browser, frame and input surface (not served here); no instance of these exists without the Chromium runtime.
using System.Collections.Specialized;
using CefSharp.Enums;
using CefSharp.Structs;

namespace CefSharp;

public interface IWebBrowser;

public interface IBrowser
{
    IFrame? MainFrame { get; }
    IBrowserHost GetHost();
    void GoBack();
    void GoForward();
    void Reload(bool ignoreCache);
}

public interface IFrame
{
    bool IsMain { get; }
    void ExecuteJavaScriptAsync(string code, string scriptUrl);
}

public interface IBrowserHost
{
    void Invalidate(PaintElementType type);
    void SetZoomLevel(double zoomLevel);
    void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave);
    void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount);
    void SendMouseWheelEvent(MouseEvent mouseEvent, int deltaX, int deltaY);
    void SendTouchEvent(TouchEvent evt);
    void SendKeyEvent(KeyEvent keyEvent);
    void SendFocusEvent(bool setFocus);
    void SendExternalBeginFrame();
    void CloseBrowser(bool forceClose);
}

public interface IRequest
{
    string Url { get; }
    string Method { get; }
}

/// <summary>
/// These are empty marker interfaces here, while the CefSharp ones declare the browser and handler
/// callbacks, so a type implementing them here needs none of those members.
/// </summary>
public interface IRequestCallback;
public interface IPopupFeatures;
public interface IWindowInfo;
public interface IBrowserSettings;
public interface IResourceHandler;
public interface IResourceRequestHandler;
public interface IRequestHandler;
public interface ILifeSpanHandler;
public interface IRenderHandler;
public interface IAudioHandler;
public interface IDisplayHandler;
public interface IDownloadHandler;
public interface IJsDialogHandler;
public interface IPermissionHandler;

public interface IJsDialogCallback
{
    void Continue(bool success, string? userInput = null);
}

public interface IPermissionPromptCallback
{
    void Continue(PermissionRequestResult result);
}

public enum PermissionRequestResult { Accept, Deny, Dismiss, Ignore }

/// <summary>
/// Only None is defined here, whereas CefSharp has one flag per permission kind, so no particular
/// request type can be named.
/// </summary>
[Flags]
public enum PermissionRequestType { None = 0 }

public enum CefJsDialogType { Alert, Confirm, Prompt }

public enum WindowOpenDisposition { Unknown }

public enum CefReturnValue { Cancel, Continue, ContinueAsync }

public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed, OutOfMemory }

public enum PaintElementType { View, Popup }

public enum MouseButtonType { Left, Middle, Right }

public enum KeyEventType { RawKeyDown, KeyDown, KeyUp, Char }

[Flags]
public enum CefEventFlags : uint
{
    None = 0,
    ShiftDown = 1 << 1,
    ControlDown = 1 << 2,
    AltDown = 1 << 3,
    LeftMouseButton = 1 << 4,
    MiddleMouseButton = 1 << 5,
    RightMouseButton = 1 << 6,
}

public readonly record struct MouseEvent(int X, int Y, CefEventFlags Modifiers);

public struct KeyEvent
{
    public KeyEventType Type { get; set; }
    public CefEventFlags Modifiers { get; set; }
    public int WindowsKeyCode { get; set; }
    public int NativeKeyCode { get; set; }
    public bool IsSystemKey { get; set; }
    public bool FocusOnEditableField { get; set; }
}

public sealed class WindowInfo : IWindowInfo
{
    public bool WindowlessRenderingEnabled { get; set; }
    public bool SharedTextureEnabled { get; set; }
    public bool ExternalBeginFrameEnabled { get; set; }

    /// <summary>
    /// This ignores parentHandle and only turns windowless rendering on; CefSharp also records the
    /// handle as the parent window.
    /// </summary>
    public void SetAsWindowless(nint parentHandle) => WindowlessRenderingEnabled = true;
}

public sealed class BrowserSettings(bool autoDispose) : IBrowserSettings
{
    public bool AutoDispose { get; } = autoDispose;
    public int WindowlessFrameRate { get; set; }
}

public sealed class AddressChangedEventArgs(string address) : EventArgs
{
    public string Address { get; } = address;
}

public sealed class LoadingStateChangedEventArgs(bool isLoading) : EventArgs
{
    public bool IsLoading { get; } = isLoading;
}

public sealed class ConsoleMessageEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

public sealed class LoadUrlAsyncResponse(int errorCode)
{
    public int ErrorCode { get; } = errorCode;
    public bool Success => ErrorCode == 0;
}

public enum CefPdfPrintMarginType { Default, None, Custom }

public sealed class PdfPrintSettings
{
    public bool PrintBackground { get; set; }
    public bool DisplayHeaderFooter { get; set; }
    public double PaperWidth { get; set; }
    public double PaperHeight { get; set; }
    public string PageRanges { get; set; } = "";
    public bool PreferCssPageSize { get; set; }
    public CefPdfPrintMarginType MarginType { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
}

public sealed class ResourceHandler(string mimeType, Stream stream, bool autoDisposeStream) : IResourceHandler
{
    public string MimeType { get; } = mimeType;
    public Stream Stream { get; } = stream;
    public bool AutoDisposeStream { get; } = autoDisposeStream;
    public NameValueCollection Headers { get; } = new();
}
