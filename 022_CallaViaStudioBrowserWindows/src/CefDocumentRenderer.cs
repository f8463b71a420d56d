/*
 * Renders documents in an off-screen Chromium browser that is served only from supplied in-memory
 * resources. CreateAsync initializes the shared CEF runtime, waits for the global context and
 * registers a pending creation before it creates the browser. NavigateAsync, EvaluateAsync and
 * PrintPdfAsync each run through ExecuteAsync, which lets one operation run at a time, caps it at
 * two minutes and closes the browser if it is cancelled. Nested handlers answer every resource
 * request from OfflineDocumentResources and cancel popups and downloads. They also record failures
 * that later operations rethrow through ThrowIfFailed. DisposeAsync tears everything down in a
 * fixed order under a five-second deadline, and it quarantines the instance if any step fails.
 */
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Emulation;
using CefSharp.DevTools.Runtime;
using CefSharp.Handler;
using CefSharp.Internals;
using CefSharp.OffScreen;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// Acts as its own life-span handler so that it can cancel popups and report browser creation to
/// the pending runtime registration.
/// </summary>
internal sealed class CefDocumentRenderer : IBrowserDocumentRenderer, ILifeSpanHandler
{
    /// <summary>
    /// Total budget for DisposeAsync, counted from its start; it is also the close timeout used
    /// when an operation is cancelled.
    /// </summary>
    private static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(5);
    private static Func<long, TimeSpan> _disposeElapsed = Stopwatch.GetElapsedTime;
    private readonly OfflineDocumentResources _resources;
    /// <summary>
    /// An empty CachePath gives an in-memory context, and session cookies are not persisted, so a
    /// render writes no profile data to disk.
    /// </summary>
    private readonly RequestContext _context = new(new RequestContextSettings
    {
        CachePath = "",
        PersistSessionCookies = false,
    });
    private readonly ChromiumWebBrowser _browser;
    private readonly CefBrowserClose _close;
    /// <summary>
    /// Admits one operation at a time; DisposeAsync also takes it, which makes disposal wait for a
    /// running operation to drain.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled when disposal begins, so the linked token of any running operation fires.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Completed by the first DisposeAsync so that repeated callers get the same outcome;
    /// RunContinuationsAsynchronously keeps their continuations from running inline inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _disposeCompletion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 while live and 1 once DisposeAsync has begun, swapped atomically with
    /// Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    private Task<IBrowser>? _creation;
    /// <summary>
    /// Written and read with Volatile because OnAfterCreated reads it from a CEF callback.
    /// </summary>
    private CefRuntimeManager.PendingBrowserCreation? _pendingCreation;
    /// <summary>
    /// Observed task of the latest native operation; DisposeAsync waits on it even after the
    /// caller's own wait was abandoned.
    /// </summary>
    private Task _nativeCompletion = Task.CompletedTask;

    private CefDocumentRenderer(
        IReadOnlyDictionary<string, byte[]> resources,
        bool trustedScripts)
    {
        _resources = new OfflineDocumentResources(resources, trustedScripts);
        // The fourth argument, false, turns off automatic creation so that CreateAsync can
        // register the pending creation before CreateBrowserAsync runs.
        _browser = new ChromiumWebBrowser("about:blank", null, _context, false, null, true)
        {
            Size = new Size(800, 1100),
        };
        // The handlers are attached before the browser exists, so the first load already passes
        // through them.
        _browser.LifeSpanHandler = this;
        _browser.RequestHandler = new OfflineRequestHandler(_resources);
        _browser.DisplayHandler = new OfflineDisplayHandler(_resources);
        _browser.DownloadHandler = new OfflineDownloadHandler();
        _close = new CefBrowserClose(_browser);
    }

    internal static async Task<IBrowserDocumentRenderer> CreateAsync(
        IReadOnlyDictionary<string, byte[]> resources,
        bool trustedScripts,
        CancellationToken cancellationToken)
    {
        // Checked before EnsureInitialized, so an already-cancelled call acquires nothing that
        // would need ReleaseEngine.
        cancellationToken.ThrowIfCancellationRequested();
        CefRuntimeManager.EnsureInitialized();
        CefDocumentRenderer? renderer = null;
        try
        {
            // A false result means CEF reported that initialization failed; no answer within 30
            // seconds throws TimeoutException.
            var initialized = await GlobalContextInitialized.Task
                .WaitAsync(TimeSpan.FromSeconds(30), cancellationToken)
                .ConfigureAwait(false);
            if (!initialized)
            {
                throw new InvalidOperationException("CEF context initialization failed.");
            }

            renderer = new CefDocumentRenderer(resources, trustedScripts);
            // Registered before creation starts, so that OnAfterCreated finds it however early CEF
            // calls back.
            Volatile.Write(
                ref renderer._pendingCreation,
                CefRuntimeManager.BeginBrowserCreation(renderer));
            renderer._creation = renderer._browser.CreateBrowserAsync();
            await renderer._creation.WaitAsync(
                TimeSpan.FromSeconds(30),
                cancellationToken).ConfigureAwait(false);
            // A cancellation that arrives just as creation finishes still fails the call, and the
            // catch then disposes the renderer.
            cancellationToken.ThrowIfCancellationRequested();
            return renderer;
        }
        catch (Exception exception)
        {
            if (renderer is not null)
            {
                // Creation is still running after a timeout or cancellation, so cleanup continues
                // in the background and the caller gets the exception right away instead of
                // waiting up to DisposeTimeout.
                if (renderer._creation is { IsCompleted: false })
                {
                    _ = DrainLateCreationAsync(renderer);
                }
                else
                {
                    // Creation has already settled, so disposal runs inline, and a cleanup failure
                    // is combined with the creation failure.
                    await DisposeFailedCreationAsync(
                        renderer,
                        exception).ConfigureAwait(false);
                }
            }
            else
            {
                // Only the EnsureInitialized reference is held at this point, so releasing the
                // engine undoes it.
                CefRuntimeManager.ReleaseEngine();
            }

            throw;
        }
    }

    /// <summary>
    /// Awaiting a faulted _creation inside DisposeAsync rethrows the same exception object; the
    /// filter lets that case propagate unwrapped, while a distinct cleanup error is paired with the
    /// original.
    /// </summary>
    private static async Task DisposeFailedCreationAsync(
        CefDocumentRenderer renderer,
        Exception creationFailure)
    {
        try
        {
            await renderer.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
            when (!ReferenceEquals(cleanupFailure, creationFailure))
        {
            throw new AggregateException(
                "Offline browser creation and cleanup both failed.",
                creationFailure,
                cleanupFailure);
        }
    }

    /// <summary>
    /// No caller awaits this task, so failures are only traced.
    /// </summary>
    private static async Task DrainLateCreationAsync(CefDocumentRenderer renderer)
    {
        try
        {
            await renderer.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Trace.TraceError(
                "Offline CEF late-create cleanup failed: {0}",
                exception);
        }
    }

    private async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // The state is checked before the gate and again after it, because a close may start while
        // this call is queued.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ObjectDisposedException.ThrowIf(_close.HasStarted, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        // Every operation is bounded to two minutes as well as by the caller's token and the
        // renderer's lifetime.
        linked.CancelAfter(TimeSpan.FromMinutes(2));
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_close.HasStarted, this);
            var nativeOperation = operation(linked.Token);
            // Stored before awaiting so that DisposeAsync can wait for the native work even if
            // this caller stops waiting.
            _nativeCompletion = ObserveNativeCompletionAsync(nativeOperation);
            // On cancellation the native call keeps running past WaitAsync, so the browser is
            // closed. _close.HasStarted then rejects all later calls, and close errors are only
            // traced. Leaving the using block removes the registration, so a successful call never
            // closes.
            using var cancellation = linked.Token.Register(() =>
                ObserveNativeCompletionAsync(
                    _close.CloseAsync(DisposeTimeout)));
            var result = await nativeOperation
                .WaitAsync(linked.Token)
                .ConfigureAwait(false);
            // A result that completes together with cancellation is discarded.
            linked.Token.ThrowIfCancellationRequested();
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Never throws: cancellation is ignored and other faults are traced, so abandoned native tasks
    /// never end up with unobserved exceptions.
    /// </summary>
    private static async Task ObserveNativeCompletionAsync(Task operation)
    {
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.TraceError(
                "Offline document operation failed: {0}",
                exception);
        }
    }

    private static async Task<T> AwaitNativeAsync<T>(
        Task<T> operation,
        CancellationToken cancellationToken)
    {
        // The observer is attached first so that a fault arriving after WaitAsync gave up is still
        // traced.
        _ = ObserveNativeCompletionAsync(operation);
        return await operation.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task NavigateAsync(string resource, CancellationToken cancellationToken)
    => ExecuteAsync(
        async token =>
        {
            // BeginNavigation supplies the URL to load, and OnBeforeBrowse later checks it with
            // CanNavigate.
            var response = await AwaitNativeAsync(
                _browser.LoadUrlAsync(_resources.BeginNavigation(resource)),
                token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (!response.Success)
            {
                throw new IOException("Document navigation failed: " +
                                      response.ErrorCode);
            }

            using var tools = _browser.GetDevToolsClient();
            // Print media emulation makes the page lay out with its print styles before evaluation
            // or PDF output.
            await AwaitNativeAsync(
                tools.Emulation.SetEmulatedMediaAsync("print"),
                token).ConfigureAwait(false);
            // The value is a placeholder, because ExecuteAsync needs a Task<T>.
            return true;
        },
        cancellationToken);

    public Task<string> EvaluateAsync(
        string expression,
        CancellationToken cancellationToken)
    => ExecuteAsync(
        async token =>
        {
            using var tools = _browser.GetDevToolsClient();
            // returnByValue brings the result back as a plain value, and awaitPromise waits for a
            // returned promise to settle.
            var response = await AwaitNativeAsync(
                tools.Runtime.EvaluateAsync(
                    expression,
                    returnByValue: true,
                    awaitPromise: true),
                token).ConfigureAwait(false);
            if (response.ExceptionDetails is not null)
            {
                throw new InvalidDataException("Document rendering failed: " +
                                               response.ExceptionDetails.Text +
                                               " " +
                                               response.ExceptionDetails
                                                       .Exception
                                                       ?.Description);
            }
            // Checked after the script runs, so blocked requests or CSP violations it triggered
            // fail the call.
            _resources.ThrowIfFailed();
            // A null result becomes an empty string; other values are converted with ToString.
            return response.Result.Value?.ToString() ?? "";
        },
        cancellationToken);

    public Task PrintPdfAsync(
        string destination,
        double widthInches,
        double heightInches,
        int maximumPages,
        CancellationToken cancellationToken)
    {
        // Validated before queuing on the gate, so a bad page count never occupies it.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumPages, 1);
        return ExecuteAsync(
            async token =>
            {
                // Failures recorded during navigation or evaluation stop printing before any file
                // is written.
                _resources.ThrowIfFailed();
                // PageRanges is built with the invariant culture, so maximumPages 3 gives "1-3"
                // and printing stops at that page. PreferCssPageSize lets a CSS @page size
                // override the paper width and height.
                if (!await AwaitNativeAsync(
                        _browser.PrintToPdfAsync(
                            destination,
                            new PdfPrintSettings
                            {
                                PrintBackground = true,
                                DisplayHeaderFooter = false,
                                PaperWidth = widthInches,
                                PaperHeight = heightInches,
                                PageRanges = "1-" + maximumPages.ToString(
                                    CultureInfo.InvariantCulture),
                                PreferCssPageSize = true,
                                MarginType =
                                    CefPdfPrintMarginType.Custom,
                                MarginTop = 0,
                                MarginBottom = 0,
                                MarginLeft = 0,
                                MarginRight = 0,
                            }),
                        token).ConfigureAwait(false))
                {
                    throw new IOException(
                        "Chromium did not produce the document PDF.");
                }

                return true;
            },
            cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Later callers wait for the first disposal and receive its exception if that disposal
        // failed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            await _disposeCompletion.Task.ConfigureAwait(false);
            return;
        }

        var started = Stopwatch.GetTimestamp();
        var acquired = false;
        try
        {
            // Cancelling the lifetime runs the close callback registered by any in-flight
            // ExecuteAsync.
            await _lifetime.CancelAsync().WaitAsync(Remaining()).ConfigureAwait(false);
            if (!await _gate.WaitAsync(Remaining()).ConfigureAwait(false))
            {
                throw new TimeoutException(
                    "Offline CEF operation did not drain; renderer remains retained.");
            }

            acquired = true;
            // Creation and its runtime registration must settle before closing, so that the close
            // does not race browser creation.
            if (_creation is not null)
            {
                await _creation.WaitAsync(Remaining()).ConfigureAwait(false);
            }
            var pendingCreation = _pendingCreation;
            if (pendingCreation is not null)
            {
                await pendingCreation.Completion.WaitAsync(Remaining()).ConfigureAwait(false);
            }

            // Placed between steps so that an expired deadline throws instead of running the
            // remaining steps with zero timeouts.
            BoundedWait();
            await _close.CloseAsync(Remaining()).WaitAsync(Remaining()).ConfigureAwait(false);
            BoundedWait();
            await _nativeCompletion.WaitAsync(Remaining()).ConfigureAwait(false);
            BoundedWait();
            _context.Dispose();
            BoundedWait();
            // Balances EnsureInitialized, and it runs only after the browser is closed and its
            // context disposed.
            CefRuntimeManager.ReleaseEngine();
            _lifetime.Dispose();
            BoundedWait();
            _disposeCompletion.TrySetResult();

            TimeSpan Remaining()
            {
                // For example, after 3.2 s this returns 1.8 s; after 6 s it clamps to zero, so
                // WaitAsync on an unfinished task times out at once.
                var remaining = DisposeTimeout - _disposeElapsed(started);
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
            void BoundedWait()
            {
                if (Remaining() == TimeSpan.Zero)
                {
                    throw new TimeoutException(
                        "Offline CEF retirement deadline expired; remaining owners are retained.");
                }
            }
        }
        catch (Exception exception)
        {
            // On any failure the close is marked failed, the error is traced, and the instance
            // goes to NativeResourceQuarantine; waiting callers get the same exception.
            _close?.Fail(exception);
            Trace.TraceError(
                "Offline CEF disposal failed; native owners retained: {0}",
                exception);
            NativeResourceQuarantine.RetainDeferredNotification(
                this,
                exception,
                "cef-offline-retirement",
                0);
            _disposeCompletion.TrySetException(exception);
            throw;
        }
        finally
        {
            // The gate is released only when it was acquired, so a drain timeout does not
            // over-release it.
            if (acquired)
            {
                _gate.Release();
            }
        }
    }

    public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
    {
        newBrowser = null!;
        // Returning true cancels every popup, so no second browser is created.
        return true;
    }

    /// <summary>
    /// Tells the pending creation that the native browser now exists.
    /// </summary>
    public void OnAfterCreated(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser) => Volatile.Read(ref _pendingCreation)
            ?.ObserveCreated(static () => { });

    /// <summary>
    /// Returning false lets the close proceed with CEF's default handling.
    /// </summary>
    public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;

    public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
    {
    }

        private sealed class OfflineRequestHandler(
        OfflineDocumentResources resources) : RequestHandler
    {
        /// <summary>
        /// Returning true cancels the navigation, so only URLs accepted by CanNavigate load.
        /// </summary>
        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect) => !resources.CanNavigate(request.Url);

        protected override IResourceRequestHandler GetResourceRequestHandler(
            IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Every request, including navigations, goes to OfflineResourceHandler.
            disableDefaultHandling = true;
            return new OfflineResourceHandler(resources);
        }
    }

    private sealed class OfflineDisplayHandler(
        OfflineDocumentResources resources) : DisplayHandler
    {
        protected override bool OnConsoleMessage(
            IWebBrowser chromiumWebBrowser,
            ConsoleMessageEventArgs args)
        {
            // CSP violations are recorded as failures except for font-src and script-src reports,
            // which are tolerated. Returning false keeps the default console output.
            if (args.Message.Contains(
                    "Content Security Policy",
                    StringComparison.OrdinalIgnoreCase) &&
                !args.Message.Contains(
                    "font-src",
                    StringComparison.OrdinalIgnoreCase) &&
                !args.Message.Contains(
                    "script-src",
                    StringComparison.OrdinalIgnoreCase))
            {
                resources.RecordFailure(args.Message);
            }

            return false;
        }
    }

    private sealed class OfflineDownloadHandler : CefSharp.Handler.DownloadHandler
    {
        /// <summary>
        /// Every download is refused.
        /// </summary>
        protected override bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod) => false;
    }

    private sealed class OfflineResourceHandler(
        OfflineDocumentResources resources) : ResourceRequestHandler
    {
        protected override IResourceHandler GetResourceHandler(
            IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            // A non-GET request or an unknown URL is recorded, so the next ThrowIfFailed throws,
            // and no in-memory response is supplied.
            if (request.Method != "GET" ||
                !resources.TryGet(
                    request.Url,
                    out var bytes,
                    out var mimeType))
            {
                resources.RecordFailure(request.Url);
                return null!;
            }

            // The bytes are wrapped read-only, and the handler disposes the stream after sending
            // it.
            var handler = new ResourceHandler(
                mimeType,
                new MemoryStream(bytes, writable: false), true);
            // Each response carries the resource set's CSP, and nosniff makes Chromium use the
            // declared MIME type.
            handler.Headers["Content-Security-Policy"] =
                resources.ContentSecurityPolicy;
            handler.Headers["X-Content-Type-Options"] = "nosniff";
            return handler;
        }
    }
}
