using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Reads the CodeView (RSDS) identity, PDB GUID and age, of the loaded Windows module that holds
/// a function.
/// </summary>
internal static unsafe partial class LoadedPeBuildIdentity
{
    private const uint FromAddress = 0x4;
    private const uint UnchangedRefCount = 0x2;

    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleExW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetModuleHandleEx(uint flags, nint address, out nint module);

    internal static string? Read(nint function)
    {
        if (function == 0 || !GetModuleHandleEx(FromAddress | UnchangedRefCount, function, out var module) || module == 0)
            return null;
        byte* image = (byte*)module;
        if (*(ushort*)image != 0x5A4D) return null;
        byte* nt = image + *(int*)(image + 0x3C);
        // PE32+ only: the debug data directory is entry 6 of the optional header's directories.
        if (*(uint*)nt != 0x4550 || *(ushort*)(nt + 24) != 0x20B) return null;
        byte* directory = nt + 24 + 112 + 6 * 8;
        uint rva = *(uint*)directory, size = *(uint*)(directory + 4);
        string? identity = null;
        for (uint offset = 0; offset + 28 <= size; offset += 28)
        {
            byte* entry = image + rva + offset;
            if (*(uint*)(entry + 12) != 2) continue; // IMAGE_DEBUG_TYPE_CODEVIEW
            byte* codeView = image + *(uint*)(entry + 20);
            if (*(uint*)(entry + 16) < 24 || *(uint*)codeView != 0x53445352) return null; // "RSDS"
            var candidate = new Guid(new ReadOnlySpan<byte>(codeView + 4, 16)).ToString("N") + "-" + *(uint*)(codeView + 20);
            if (identity != null && identity != candidate) return null;
            identity = candidate;
        }
        return identity;
    }
}
