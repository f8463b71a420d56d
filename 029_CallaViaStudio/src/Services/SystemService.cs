using System.Diagnostics;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services;

/// <summary>Opens links and folders with the platform's handler and switches the UI language.</summary>
public sealed class SystemService : ISystemService
{
    public string CurrentLanguage => LocalizationManager.Instance.ActiveLanguage;

    public void OpenUrl(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        Launch(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public void OpenFolder(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var folder = Path.GetFullPath(path);
        Directory.CreateDirectory(folder);
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("explorer.exe") { ArgumentList = { folder } }
            : OperatingSystem.IsMacOS()
                ? new ProcessStartInfo("open") { ArgumentList = { folder } }
                : new ProcessStartInfo("xdg-open") { ArgumentList = { folder } };
        Launch(startInfo);
    }

    public void SetLanguage(string culture)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(culture);
        LocalizationManager.Instance.SetCulture(culture);
    }

    private static void Launch(ProcessStartInfo startInfo)
    {
        try
        {
            using var process = Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            DiagnosticsLogger.Warn(nameof(SystemService), $"Cannot open {startInfo.FileName}: {exception.GetType().Name}");
        }
    }
}
