/*
 * Checks how the Windows screen-capture plugin is loaded from its assembly path. A valid absolute
 * path to the plugin in the build's screen-capture folder yields the plugin's factory. A relative
 * path or a different file name is rejected with ArgumentException. A plugin copy whose dependency
 * manifest is absent fails with FileNotFoundException naming that manifest.
 */
using CallaVia.Studio.ScreenCapture;
using Xunit;

namespace CallaVia.Studio.Tests.ScreenCapture;

public class ScreenCapturePlatformLoaderTests
{
    private const string PluginName = "CallaVia.Studio.ScreenCapture.Windows.dll";

    [Fact]
    public void WindowsPluginLoadsFromTheScreenCaptureFolder()
    {
        // The plugin must have been copied to a screen-capture folder under the test output
        // directory for this path to exist.
        var platform = ScreenCapturePlatformLoader.LoadWindowsBackend(
            Path.Combine(AppContext.BaseDirectory, "screen-capture", PluginName));

        Assert.Equal("CallaVia.Studio.ScreenCapture.Windows.ScreenCaptureFactory", platform.GetType().FullName);
        Assert.False(platform.UsesSystemPicker);
    }

    [Fact]
    public void RelativeOrForeignPluginPathIsRefusedBeforeTouchingDisk()
    {
        // A path that is not absolute, and one naming another file, both fail argument checks
        // rather than producing a file error.
        Assert.Throws<ArgumentException>(() =>
            ScreenCapturePlatformLoader.LoadWindowsBackend(Path.Combine("screen-capture", PluginName)));
        Assert.Throws<ArgumentException>(() =>
            ScreenCapturePlatformLoader.LoadWindowsBackend(Path.Combine(AppContext.BaseDirectory, "Other.dll")));
    }

    [Fact]
    public void PluginWithoutItsDependencyManifestIsRefused()
    {
        // The temporary folder gets only the plugin DLL and not its .deps.json, so loading must
        // fail on the manifest.
        var directory = Directory.CreateTempSubdirectory("callavia-capture-");
        try
        {
            var plugin = Path.Combine(directory.FullName, PluginName);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "screen-capture", PluginName), plugin);

            var missing = Assert.Throws<FileNotFoundException>(() => ScreenCapturePlatformLoader.LoadWindowsBackend(plugin));
            Assert.EndsWith(".deps.json", missing.FileName);
        }
        finally
        {
            // Deleting recursively removes the copied plugin along with the folder.
            directory.Delete(recursive: true);
        }
    }
}
