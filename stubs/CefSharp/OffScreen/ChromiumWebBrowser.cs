// Stand-in for CefSharp.OffScreen (not served here): without the Chromium runtime no off-screen browser can be constructed.
using System.Drawing;
using CefSharp.DevTools;

namespace CefSharp.OffScreen;

public sealed class CefSettings : CefSettingsBase;

public sealed class ChromiumWebBrowser : IWebBrowser, IDisposable
{
    /// <summary>
    /// The constructor always throws here, so no instance exists and the members below are never
    /// reached; CefSharp creates an off-screen browser.
    /// </summary>
    public ChromiumWebBrowser(
        string address = "",
        IBrowserSettings? browserSettings = null,
        IRequestContext? requestContext = null,
        bool automaticallyCreateBrowser = true,
        Action<IBrowser>? onAfterBrowserCreated = null,
        bool useLegacyRenderHandler = true) => throw Cef.NotInitialized();

    public event EventHandler<AddressChangedEventArgs>? AddressChanged;
    public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged;

    public string? Address { get; private set; }
    public bool IsBrowserInitialized { get; private set; }
    public bool IsLoading { get; private set; }
    public Size Size { get; set; }
    public float DeviceScaleFactor { get; set; }
    public IRenderHandler? RenderHandler { get; set; }
    public IRequestHandler? RequestHandler { get; set; }
    public IJsDialogHandler? JsDialogHandler { get; set; }
    public IPermissionHandler? PermissionHandler { get; set; }
    public ILifeSpanHandler? LifeSpanHandler { get; set; }
    public IAudioHandler? AudioHandler { get; set; }
    public IDisplayHandler? DisplayHandler { get; set; }
    public IDownloadHandler? DownloadHandler { get; set; }

    public IBrowser? GetBrowser() => null;
    public IBrowserHost? GetBrowserHost() => null;
    public void Load(string url) => throw Cef.NotInitialized();
    public void CreateBrowser(IWindowInfo windowInfo, IBrowserSettings browserSettings) => throw Cef.NotInitialized();
    public Task<IBrowser> CreateBrowserAsync() => Task.FromException<IBrowser>(Cef.NotInitialized());
    public Task<LoadUrlAsyncResponse> LoadUrlAsync(string url) => Task.FromException<LoadUrlAsyncResponse>(Cef.NotInitialized());
    public Task<bool> PrintToPdfAsync(string path, PdfPrintSettings settings) => Task.FromException<bool>(Cef.NotInitialized());
    public DevToolsClient GetDevToolsClient() => throw Cef.NotInitialized();

    public void Dispose() { }
}
