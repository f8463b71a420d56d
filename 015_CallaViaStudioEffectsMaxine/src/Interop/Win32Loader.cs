using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Effects.Maxine.Interop;

/// <summary>kernel32 DLL search-path calls; each throws the Win32 error when the call fails.</summary>
internal static class Win32Loader
{
    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectoryNative(string? path);

    [DllImport("kernel32.dll", EntryPoint = "AddDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint AddDllDirectoryNative(string path);

    [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories", SetLastError = true)]
    private static extern bool SetDefaultDllDirectoriesNative(uint flags);

    public static void SetDllDirectory(string path)
    {
        if (!SetDllDirectoryNative(path))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    public static nint AddDllDirectory(string path)
    {
        var cookie = AddDllDirectoryNative(path);
        return cookie != 0 ? cookie : throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    public static void SetDefaultDllDirectories(uint flags)
    {
        if (!SetDefaultDllDirectoriesNative(flags))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }
}
