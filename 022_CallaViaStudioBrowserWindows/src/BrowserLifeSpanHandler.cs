using CefSharp;
using CefSharp.OffScreen;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// Tracks the engine's native browser creation with the runtime, so shutdown and teardown can wait
/// for it, and keeps the browser to a single window by cancelling popups.
/// </summary>
internal sealed class BrowserLifeSpanHandler(CefBrowserEngine engine) : ILifeSpanHandler
{
    private readonly ObserverNotificationAdmission.Epoch _epoch = engine.CallbackEpoch;
    private CefRuntimeManager.PendingBrowserCreation? _creation;

    internal CefRuntimeManager.PendingBrowserCreation BeginCreation(ChromiumWebBrowser browser)
    {
        var creation = CefRuntimeManager.BeginBrowserCreation(browser);
        Volatile.Write(ref _creation, creation);
        return creation;
    }

    public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
    {
        newBrowser = null!;
        return true;
    }

    /// <summary>
    /// A browser that arrives after its session was stopped or the engine retired is closed at
    /// once; nothing else would close it.
    /// </summary>
    public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        => Volatile.Read(ref _creation)?.ObserveCreated(() =>
        {
            if (engine.TryEnterObserverNotification(_epoch))
            {
                engine.ExitObserverNotification();
                return;
            }

            browser.GetHost().CloseBrowser(true);
        });

    public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;

    public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {
    }
}
