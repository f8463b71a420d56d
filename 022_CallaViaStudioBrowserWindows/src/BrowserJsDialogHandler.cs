using CefSharp;
using CefSharp.Handler;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// An off-screen browser has nobody to answer dialogs: alerts, confirms and prompts are suppressed,
/// and leaving a page never waits on a before-unload question.
/// </summary>
internal sealed class BrowserJsDialogHandler : JsDialogHandler
{
    protected override bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
    {
        suppressMessage = true;
        return false;
    }

    protected override bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback)
    {
        callback.Continue(true);
        return true;
    }
}
