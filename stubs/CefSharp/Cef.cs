// Stand-in for CefSharp (not served here): the Chromium runtime is not part of this build, so Cef.Initialize reports failure and no browser can be created.
namespace CefSharp;

public static class Cef
{
    public static string ChromiumVersion => "";

    public static void EnableWaitForBrowsersToClose() { }

    /// <summary>Without libcef and its subprocess there is nothing to start: initialisation fails.</summary>
    public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck, IBrowserProcessHandler? browserProcessHandler) => false;

    public static void Shutdown() { }

    internal static InvalidOperationException NotInitialized() =>
        new("CEF is not initialised: the Chromium runtime is not part of this build.");
}

public interface IBrowserProcessHandler;

public abstract class CefSettingsBase : IDisposable
{
    public string BrowserSubprocessPath { get; set; } = "";
    public string RootCachePath { get; set; } = "";
    public string CachePath { get; set; } = "";
    public string LogFile { get; set; } = "";

    public void Dispose() { }
}

public sealed class RequestContextSettings
{
    public string CachePath { get; set; } = "";
    public bool PersistSessionCookies { get; set; }
}

public interface IRequestContext : IDisposable;

public sealed class RequestContext : IRequestContext
{
    public RequestContext(RequestContextSettings settings) => throw Cef.NotInitialized();

    public void Dispose() { }
}
