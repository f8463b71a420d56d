/*
 * Declares the Media Foundation and registry entry points and constants used to start the
 * platform, create a software virtual camera and open registry keys for reading.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.Windows.VCam.Native;

internal static partial class MfNative
{
    public const uint MF_VERSION = 0x0002_0070;
    public const uint MFSTARTUP_FULL = 0x00000000;

    /// <summary>
    /// MFStartup must succeed before other Media Foundation calls, and each success is balanced by
    /// one MFShutdown.
    /// </summary>
    [LibraryImport("mfplat.dll")]
    public static partial int MFStartup(uint version, uint flags);

    [LibraryImport("mfplat.dll")]
    public static partial int MFShutdown();

    /// <summary>
    /// Returns an HRESULT, and on success the out pointer holds a COM reference that is later
    /// released through IMFVirtualCameraVTable.Release.
    /// </summary>
    [LibraryImport("mfsensorgroup.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static partial int MFCreateVirtualCamera(
        MFVirtualCameraType type,
        MFVirtualCameraLifetime lifetime,
        MFVirtualCameraAccess access,
        string friendlyName,
        string? sourceId,
        nint categories, // LPCGUID — pass IntPtr.Zero for NULL
        uint categoryCount,
        out nint virtualCamera);

    public static readonly nint HKEY_CLASSES_ROOT = unchecked((nint)0x80000000);
    public const uint KEY_READ = 0x0002_0019;

    [LibraryImport("advapi32.dll", EntryPoint = "RegCloseKey")]
    public static partial int RegCloseKey(nint hKey);

    /// <summary>
    /// Returns a Win32 code where zero is success and failures are positive, so ThrowOnError would
    /// not catch them; an opened key is closed with RegCloseKey.
    /// </summary>
    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16, EntryPoint = "RegOpenKeyExW")]
    public static partial int RegOpenKeyEx(
        nint hKey, string subKey, uint options, uint samDesired, out nint hkResult);
}
