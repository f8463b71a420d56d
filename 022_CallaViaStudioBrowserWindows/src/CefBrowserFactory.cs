/*
 * Exposes the entry points for the CEF-backed browser: storage settings are forwarded to
 * CefRuntimeManager, offline document renderers are created only after the native libraries beside
 * this assembly have been loaded, and live browser engines are constructed directly.
 */
namespace CallaVia.Studio.Browser.Windows;
using System.IO;
using System.Runtime.InteropServices;
using CallaVia.Studio.Core;

public static class CefBrowserFactory
{
    /// <summary>
    /// Loads chrome_elf, libcef and Ijwhost, in that order, from this assembly's directory. The
    /// first access runs the load once per process, and the handles stay in the array without being
    /// freed here.
    /// </summary>
    private static readonly Lazy<nint[]> DocumentNativeLibraries = new(
        () =>
        {
            var directory = Path.GetDirectoryName(typeof(CefBrowserFactory).Assembly.Location);
            return
            [
                NativeLibrary.Load(Path.Combine(directory, "chrome_elf.dll")),
                NativeLibrary.Load(Path.Combine(directory, "libcef.dll")),
                NativeLibrary.Load(Path.Combine(directory, "Ijwhost.dll")),
            ];
        });

    public static void ConfigureStorage(
        string cacheDirectory,
        string logsDirectory) => CefRuntimeManager.ConfigureStorage(
        cacheDirectory,
        logsDirectory);

    public static Task<IBrowserDocumentRenderer> CreateDocumentRendererAsync(
        IReadOnlyDictionary<string, byte[]> resources,
        bool trustedScripts,
        CancellationToken cancellationToken)
    {
        // Reading Value forces the native libraries to load before any CefSharp renderer type
        // runs; the handles themselves are not needed.
        _ = DocumentNativeLibraries.Value;
        return CefDocumentRenderer.CreateAsync(resources, trustedScripts, cancellationToken);
    }

    public static IBrowserEngine Create(string url, int width, int height, int fps)
    => new CefBrowserEngine(url, width, height, fps);
}
