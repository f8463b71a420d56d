using CefSharp;
using CefSharp.Handler;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>Permission prompts have no user to ask in an off-screen browser, so every one is denied.</summary>
internal sealed class BrowserPermissionHandler : PermissionHandler
{
    protected override bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType permissionRequestTypes, IPermissionPromptCallback callback)
    {
        callback.Continue(PermissionRequestResult.Deny);
        return true;
    }
}
