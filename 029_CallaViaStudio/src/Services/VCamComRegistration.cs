using System.Diagnostics;
using CallaVia.Studio.Engine.Windows.VCam;
using CallaVia.Studio.VCamSource.Protocol;

namespace CallaVia.Studio.Services;

/// <summary>
/// Registration of the virtual camera's COM media source (Windows 11). The source DLL sits in the
/// shared vcam folder, where the Frame Server service can read it; regsvr32 runs elevated.
/// </summary>
internal static class VCamComRegistration
{
    private const string SourceDllName = "CallaVia.Studio.VCamSource.dll";

    /// <summary>True when the source's CLSID has an InprocServer32 entry.</summary>
    public static bool IsRegistered() => OperatingSystem.IsWindows() && new DefaultMfVirtualCameraHost().IsAvailable;

    /// <summary>Runs regsvr32 (with /u to unregister) on the source DLL and waits for it to exit.</summary>
    public static void RunRegsvr(bool unregister)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The virtual camera source registers only on Windows.");
        var dll = Path.Combine(VCamProtocol.VCamDir, SourceDllName);
        if (!File.Exists(dll))
            throw new FileNotFoundException("The virtual camera source DLL is not installed.", dll);
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "regsvr32.exe"),
            Arguments = (unregister ? "/s /u " : "/s ") + "\"" + dll + "\"",
            UseShellExecute = true,
            Verb = "runas",
        }) ?? throw new InvalidOperationException("regsvr32 did not start.");
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"regsvr32 failed with exit code {process.ExitCode}.");
    }
}
