// Stand-in for CefSharp.Handler's base classes (not served here): nothing calls these without a native browser.
namespace CefSharp.Handler;

/// <summary>
/// These bases keep only the protected virtual hooks with their default results. They lack the
/// interface members through which CefSharp calls such hooks, and nothing in these classes calls
/// them.
/// </summary>
public class RequestHandler : IRequestHandler
{
    protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect) => false;

    protected virtual IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) => null;

    protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage) { }
}

public class ResourceRequestHandler : IResourceRequestHandler
{
    protected virtual IResourceHandler? GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => null;

    protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) => CefReturnValue.Continue;
}

public class DisplayHandler : IDisplayHandler
{
    protected virtual bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs) => false;
}

public class DownloadHandler : IDownloadHandler
{
    protected virtual bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod) => true;
}

public class JsDialogHandler : IJsDialogHandler
{
    protected virtual bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage) => false;

    protected virtual bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback) => false;
}

public class PermissionHandler : IPermissionHandler
{
    protected virtual bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType permissionRequestTypes, IPermissionPromptCallback callback) => false;
}
