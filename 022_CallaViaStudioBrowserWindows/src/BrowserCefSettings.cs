using System.IO;
using CefSharp.OffScreen;

namespace CallaVia.Studio.Browser.Windows;

/// <summary>The fixed process-wide CEF configuration: subprocess beside this plug-in, private cache and log file.</summary>
internal static class BrowserCefSettings
{
    internal static CefSettings Create(string subprocessDirectory, string cachePath, string logFile) => new()
    {
        BrowserSubprocessPath = Path.Combine(subprocessDirectory, "CefSharp.BrowserSubprocess.exe"),
        RootCachePath = cachePath,
        CachePath = cachePath,
        LogFile = logFile,
    };
}
