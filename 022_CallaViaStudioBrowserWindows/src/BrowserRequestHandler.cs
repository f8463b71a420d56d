/*
 * Cancels requests that BrowserPrivacyPolicy classifies as known analytics, using one shared
 * handler that stops them before load. It also passes renderer process terminations to the engine
 * with CEF's status, error code and message.
 */
using CefSharp;
using CefSharp.Handler;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// Cancels subresource requests to known analytics collectors and reports renderer deaths to the
/// engine.
/// </summary>
internal sealed class BrowserRequestHandler(CefBrowserEngine engine) : RequestHandler
{
    /// <summary>
    /// Holds no state, so one instance serves every blocked request.
    /// </summary>
    private static readonly BlockedResourceRequestHandler Blocked = new();

    /// <summary>
    /// Null keeps CEF's default handling. The policy is told whether this is a main-frame
    /// navigation and whether it is a download.
    /// </summary>
    protected override IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        => BrowserPrivacyPolicy.ShouldBlockKnownAnalyticsRequest(request.Url, isNavigation && frame?.IsMain == true, isDownload)
            ? Blocked
            : null;

    protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        => engine.OnRendererProcessTerminated(status, errorCode, errorMessage);

    private sealed class BlockedResourceRequestHandler : ResourceRequestHandler
    {
        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            => CefReturnValue.Cancel;
    }
}
