// Stand-in for CefSharp's runtime bookkeeping (not served here): no native browser is ever created, so none is counted and the global context never initialises.
namespace CefSharp.Internals;

public sealed class BrowserRefCounter
{
    public static BrowserRefCounter Instance { get; } = new();

    public int Count => 0;

    public void WaitForBrowsersToClose(int timeoutInMilliseconds) { }
}

public static class GlobalContextInitialized
{
    public static Task<bool> Task { get; } = System.Threading.Tasks.Task.FromResult(false);
}
