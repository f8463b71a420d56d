using CefSharp.OffScreen;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>
/// One close of an off-screen browser, shared by every caller: the first call disposes the browser
/// (which force-closes its native browser) on the thread pool, later calls wait for the same
/// outcome within their own timeout.
/// </summary>
internal sealed class CefBrowserClose(ChromiumWebBrowser browser)
{
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _started;

    internal bool HasStarted => Volatile.Read(ref _started) != 0;

    internal Task CloseAsync(TimeSpan timeout)
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    browser.Dispose();
                    _closed.TrySetResult();
                }
                catch (Exception failure)
                {
                    _closed.TrySetException(failure);
                }
            });
        }

        return _closed.Task.WaitAsync(timeout);
    }

    /// <summary>Fails the close for everyone still waiting, and for later callers.</summary>
    internal void Fail(Exception failure)
    {
        Volatile.Write(ref _started, 1);
        _closed.TrySetException(failure);
    }
}
